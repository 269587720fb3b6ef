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
