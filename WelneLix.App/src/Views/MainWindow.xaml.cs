using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelneLix.App.ViewModels;

namespace WelneLix.App.Views;

public partial class MainWindow : Window
{
    public MainViewModel ViewModel { get; }

    public MainWindow()
    {
        InitializeComponent();
        // PasswordBox.Password can't be data-bound, so the view model reads it through this
        // delegate when it connects.
        ViewModel = new MainViewModel { QuickPasswordProvider = () => QuickPassword.Password };
        DataContext = ViewModel;

        ViewModel.Tabs.CollectionChanged += (_, _) => UpdateWelcome();
        // Both panes act on the selected connection.
        foreach (var pane in new[] { LocalPane, RemotePane })
        {
            pane.TransferRequested += Transfer;
            pane.LocalFilesDropped += (_, paths, dir) => ViewModel.SelectedTab?.Upload(paths, dir);
            pane.RemoteEntriesDropped += (_, entries, dir) => ViewModel.SelectedTab?.Download(entries, dir);
            pane.KeyCommand += RunPaneCommand;
            pane.ContextMenuRequested += FillContextMenu;
        }
        // Autoscroll the log as it lands.
        ((System.Collections.Specialized.INotifyCollectionChanged)LogList.Items).CollectionChanged += (_, e) =>
        {
            // Only additions scroll. Removals and resets leave the position alone.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add
                && LogList.Items.Count > 0)
                LogList.ScrollIntoView(LogList.Items[LogList.Items.Count - 1]);
        };
        UpdateWelcome();

        // The saved queue is restored before the update check runs, and neither starts until the
        // window has loaded.
        Loaded += async (_, _) =>
        {
            await ViewModel.RestoreQueueAsync();
            await ViewModel.RunUpdateCheckAsync(false);
        };
        Closing += OnClosing;
    }

    private void UpdateWelcome()
    {
        bool any = ViewModel.Tabs.Count > 0;
        Welcome.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        ConnTabs.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Enter in a quick-connect field means connect.</summary>
    private void Quick_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Make sure bindings pushed (password is not a normal binding).
        (sender as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // TextBox.Text bindings push on focus loss by default. Without the explicit update, Enter
        // would connect with the previous host text.
        ViewModel.QuickConnectCommand.Execute(null);
    }

    /// <summary>Local rows go up to the server's folder, remote rows come down into the local one.</summary>
    private void Transfer(PaneView pane, IReadOnlyList<FileEntry> entries)
    {
        var tab = ViewModel.SelectedTab;
        if (tab == null || entries.Count == 0) return;
        if (pane == RemotePane) tab.Download(entries);
        else tab.Upload(entries.Where(x => !x.IsDrive).Select(x => x.FullPath));
    }

    /// <summary>
    /// The pane's file commands, from its keys, its New folder button and its context menu. Errors
    /// reach the app's error handler, which shows them.
    /// </summary>
    private async void RunPaneCommand(PaneView pane, string command)
    {
        var tab = ViewModel.SelectedTab;
        if (tab == null || pane.ViewModel == null) return;
        bool remote = pane == RemotePane;
        // The drive list holds drives and special folders, which are not to be created, renamed or deleted.
        if (!remote && tab.Local.CurrentPath == LocalBrowserViewModel.ThisPc) return;
        var entries = pane.SelectedEntries;
        switch (command)
        {
            case "delete" when entries.Count > 0:
                var what = entries.Count == 1 ? entries[0].Name : $"{entries.Count} items";
                if (MessageBox.Show(this, $"Delete {what}{(remote ? " on the server" : "")}?", "Delete",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                if (remote) await tab.DeleteRemoteAsync(entries);
                else await tab.Local.DeleteAsync(entries);
                break;
            case "rename" when entries.Count == 1:
                var name = InputDialog.Ask("Rename", "New name:", entries[0].Name);
                if (string.IsNullOrWhiteSpace(name) || name == entries[0].Name) return;
                if (remote) await tab.RenameRemoteAsync(entries[0], name);
                else await tab.Local.RenameAsync(entries[0], name);
                break;
            case "mkdir":
                var folder = InputDialog.Ask("New folder", "Name:");
                if (string.IsNullOrWhiteSpace(folder)) return;
                if (remote) await tab.CreateRemoteFolderAsync(folder);
                else await tab.Local.CreateFolderAsync(folder);
                break;
            case "edit" when remote && entries.Count == 1 && !entries[0].IsDirectory:
                await tab.EditAsync(entries[0]);
                break;
        }
    }

    private void FillContextMenu(PaneView pane, ContextMenu menu, IReadOnlyList<FileEntry> entries)
    {
        var tab = ViewModel.SelectedTab;
        if (tab == null || pane.ViewModel is not { } browser) return;
        bool remote = pane == RemotePane;
        void Add(string header, Action action, bool enabled = true)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        Add(remote ? "Download" : "Upload", () => Transfer(pane, entries), entries.Count > 0);
        if (remote) Add("Edit", () => RunPaneCommand(pane, "edit"), entries.Count == 1 && !entries[0].IsDirectory);
        menu.Items.Add(new Separator());
        Add("New folder...", () => RunPaneCommand(pane, "mkdir"));
        Add("Rename...", () => RunPaneCommand(pane, "rename"), entries.Count == 1);
        Add("Delete", () => RunPaneCommand(pane, "delete"), entries.Count > 0);
        if (remote) Add("Permissions...", () => ChangePermissions(tab, entries), entries.Count > 0);
        menu.Items.Add(new Separator());
        Add("Refresh", () => browser.RefreshCommand.Execute(null));
    }

    private async void ChangePermissions(ConnectionTabViewModel tab, IReadOnlyList<FileEntry> entries)
    {
        var result = PermissionsDialog.Ask(entries.Count == 1 ? entries[0].FullPath : $"{entries.Count} items",
            entries.Count == 1 ? entries[0].Mode : null, entries.Any(x => x.IsDirectory));
        if (result != null) await tab.ChmodAsync(entries, result);
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    // Opens the downloads page.
    private void DownloadsPage_Click(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo("https://www.vendor.example/downloads/") { UseShellExecute = true });

    // Warn when transfers are running; unfinished ones are offered again next time anyway.
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Only items actively transferring count. Queued or waiting items never trigger the
        // prompt.
        int running = AppServices.Queue.Items
            .Count(i => i.Status == Core.Transfers.TransferStatus.Running);
        // Any answer other than Yes, including closing the message box, keeps the window open.
        if (running > 0 && MessageBox.Show(this,
                $"{running} transfer(s) are running. Quit anyway? Unfinished transfers are offered again next time.",
                "WelneLix", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            e.Cancel = true;
    }
}
