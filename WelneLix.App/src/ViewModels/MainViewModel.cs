/*
 * Drives the main window: it holds the open connection tabs, a batched log view and the transfer
 * queue view, and turns quick-connect input, site-manager picks, URLs and a saved queue into
 * connected tabs. Each connection path builds a SiteProfile and creates a ConnectionTabViewModel.
 * It appends the tab to Tabs, selects it and then connects, an order RestoreQueueAsync relies on
 * to find a tab it opened. Log entries from any thread are filtered and buffered under a lock, and
 * a 250 ms dispatcher timer moves them into LogLines. Commands also open dialogs, copy settings
 * into the queue view, and run an update check that can launch an installer and exit.
 */
using System.Collections.ObjectModel;
using WelneLix.Core.Updates;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelneLix.App.Views;
using WelneLix.Core;
using WelneLix.Core.Logging;
using WelneLix.Core.Protocols;
using WelneLix.Core.Sites;
using WelneLix.Core.Transfers;

namespace WelneLix.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// New tabs are always appended at the end, which lets RestoreQueueAsync find the tab it just
    /// opened by taking the last match.
    /// </summary>
    public ObservableCollection<ConnectionTabViewModel> Tabs { get; } = new();
    /// <summary>
    /// Changed only on the UI thread by the timer, the clear command and the trim step, and kept at
    /// most MaxLogLines long.
    /// </summary>
    public ObservableCollection<LogEntry> LogLines { get; } = new();
    public QueueViewModel Queue { get; } = new();

    /// <summary>Protocol choices for the quick-connect bar. Internal schemes not offered.</summary>
    public IReadOnlyList<IProtocolProvider> Protocols =>
        AppServices.Registry.Providers.Where(p => p.Id != "file").ToList();

    /// <summary>Asks for a password when quick-connecting.</summary>
    public Func<string>? QuickPasswordProvider { get; set; }

    [ObservableProperty] private ConnectionTabViewModel? _selectedTab;
    [ObservableProperty] private IProtocolProvider? _quickProtocol;
    [ObservableProperty] private string _quickHost = "";
    [ObservableProperty] private string _quickUser = "";
    /// <summary>
    /// Kept as text, so only a value int.TryParse accepts changes the profile's port; other input
    /// leaves the profile's initial port.
    /// </summary>
    [ObservableProperty] private string _quickPort = "";
    /// <summary>
    /// When false, Debug entries and Info or Warning entries whose source ends in "(transfer)" are
    /// dropped before buffering, so switching it on affects only entries written afterwards.
    /// </summary>
    [ObservableProperty] private bool _verboseLog;

    public MainViewModel()
    {
        // Defaults to the first offered provider; if none is left after excluding "file" this is
        // null and quick connect falls back to "sftp".
        _quickProtocol = Protocols.FirstOrDefault();

        // Log arrives on background threads; funnel to the UI thread in small
        // batches so a transfer storm can't flood the dispatcher.
        var pending = new List<LogEntry>();
        Log.Written += e =>
        {
            // Runs on whichever thread wrote the entry, so it touches only the pending list, and
            // only under its lock.
            if (e.Level == LogLevel.Debug && !VerboseLog) return;
            // Per-item transfer progress floods the view.
            if (e.Level is LogLevel.Info or LogLevel.Warning
                && !VerboseLog && e.Source.EndsWith("(transfer)")) return;
            lock (pending) pending.Add(e);
        };
        // Each tick swaps the buffer out under the lock and appends outside it, so writers wait
        // only for the copy. Example: with 4900 lines shown and 300 buffered, 5200 are added and
        // the oldest 200 removed, leaving 5000.
        var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
            (_, _) =>
            {
                List<LogEntry> mine;
                lock (pending)
                {
                    // An empty buffer ends the tick without touching LogLines.
                    if (pending.Count == 0) return;
                    mine = pending.ToList();
                    pending.Clear();
                }
                foreach (var e in mine) LogLines.Add(e);
                while (LogLines.Count > MaxLogLines) LogLines.RemoveAt(0);
            }, Application.Current.Dispatcher);
        timer.Start();

        // Every open tab is told about each finished item; which items concern it is left to the
        // tab.
        Queue.Finished += i =>
        {
            foreach (var t in Tabs) t.OnTransferFinished(i);
        };
    }

    const int MaxLogLines = 5000;

    /// <summary>Open a site in a new tab and connect.</summary>
    public async Task OpenSiteAsync(SiteProfile site)
    {
        var pw = AppServices.Sites.GetPassword(site);
        var kp = AppServices.Sites.GetKeyPassphrase(site);
        var tab = new ConnectionTabViewModel(site, pw, kp);
        // The tab is added and selected before connecting, so it is visible while the connection
        // is in progress.
        Tabs.Add(tab);
        SelectedTab = tab;
        await tab.ConnectAsync();
    }

    [RelayCommand]
    private async Task QuickConnectAsync()
    {
        string input = QuickHost.Trim();
        // Blank input returns before the password prompt runs.
        if (input.Length == 0) return;

        // The prompt runs before parsing, so URLs are prompted for too; with no provider set the
        // password stays null.
        string? password = QuickPasswordProvider?.Invoke();

        SiteProfile profile;
        // In the URL branch the protocol and port from the bar are not used; only the quick user
        // can change the parsed profile.
        if (input.Contains("://"))
        {
            if (!SiteUri.TryParse(input, AppServices.Registry,
                                  out profile, out string? urlPassword, out string error))
            {
                MessageBox.Show(error, "Quick connect");
                return;
            }
            // URL credential is used when no password was given in the prompt.
            password = string.IsNullOrEmpty(password) ? urlPassword : password;
            // A user typed in the quick bar overrides the user in the URL, and logs in with a
            // password where the URL alone would have been anonymous.
            if (QuickUser.Length > 0) profile.User = QuickUser.Trim();
            if (QuickUser.Length > 0 && profile.Auth == AuthMethod.Anonymous) profile.Auth = AuthMethod.Password;
        }
        else
        {
            // The raw input serves as both the tab name and the host.
            profile = new SiteProfile
            {
                Name = input, Host = input,
                Protocol = QuickProtocol?.Id ?? "sftp",
                User = QuickUser.Trim(),
            };
            if (int.TryParse(QuickPort, out int p)) profile.Port = p;
            // FTP without a user logs in anonymously.
            if (profile.Protocol.StartsWith("ftp") && profile.User.Length == 0)
                profile.Auth = AuthMethod.Anonymous;
        }

        // Example: an anonymous URL plus a typed quick user becomes password auth above; with no
        // password from the prompt or URL it ends up as agent auth here.
        if (string.IsNullOrEmpty(password) && profile.Auth == AuthMethod.Password)
            profile.Auth = AuthMethod.Agent;

        // An empty password is passed as null, matching the check just above.
        var tab = new ConnectionTabViewModel(profile,
            string.IsNullOrEmpty(password) ? null : password, null);
        Tabs.Add(tab);
        SelectedTab = tab;
        await tab.ConnectAsync();
    }

    /// <summary>Connects straight away when the URL carries a password; otherwise goes through the quick-connect bar.</summary>
    public void QuickConnectFromUrl(string url)
    {
        // A direct connect needs a successful parse and a non-null password; an empty password
        // string still counts.
        if (SiteUri.TryParse(url, AppServices.Registry,
                             out var profile, out string? password, out _)
            && password != null)
        {
            var tab = new ConnectionTabViewModel(profile, password, null);
            Tabs.Add(tab);
            SelectedTab = tab;
            _ = tab.ConnectAsync();
        }
        else
        {
            // Fall back to filling the quick bar.
            QuickHost = url;
            _ = QuickConnectAsync();
        }
    }

    [RelayCommand]
    private async Task CloseTabAsync(ConnectionTabViewModel? tab)
    {
        // With no argument the selected tab is closed; with neither, nothing happens.
        tab ??= SelectedTab;
        if (tab == null) return;
        // The prompt appears only when the shared queue has an unfinished item whose Target equals
        // this tab's; answering No keeps the tab open.
        if (AppServices.Queue.Items.Any(i => i.Target == tab.Target && !i.IsFinished)
            && MessageBox.Show(
                   "Transfers for this connection are still queued. Close it and cancel them?",
                   "Close connection", MessageBoxButton.YesNo, MessageBoxImage.Warning)
               != MessageBoxResult.Yes)
            return;
        Tabs.Remove(tab);
        await tab.DisposeAsync();
    }

    [RelayCommand]
    private async Task SiteManagerAsync()
    {
        var win = new SiteManagerWindow { Owner = Application.Current.MainWindow };
        // A tab opens only when the dialog is confirmed and it set a site to connect to.
        if (win.ShowDialog() == true && win.ConnectTo is { } site)
            await OpenSiteAsync(site);
    }

    [RelayCommand]
    private void Settings()
    {
        var win = new SettingsWindow { Owner = Application.Current.MainWindow };
        if (win.ShowDialog() == true)
        {
            // After applying and saving, the three queue limits are copied into the queue view;
            // this class updates them nowhere else.
            AppServices.ApplySettings();
            AppServices.Settings.Save();
            Queue.MaxParallel = AppServices.Settings.MaxParallelTransfers;
            Queue.DownloadLimitKiB = AppServices.Settings.DownloadLimitKiB;
            Queue.UploadLimitKiB = AppServices.Settings.UploadLimitKiB;
        }
    }

    [RelayCommand]
    private void KnownHosts()
    {
        new KnownHostsWindow { Owner = Application.Current.MainWindow }.ShowDialog();
    }

    [RelayCommand]
    private void ClearLog() => LogLines.Clear();

    [RelayCommand]
    private void OpenLogFolder()
    {
        Process.Start(new ProcessStartInfo(AppPaths.LogDirectory) { UseShellExecute = true });
    }

    [RelayCommand]
    private async Task SyncAsync()
    {
        var tab = SelectedTab;
        if (tab == null || !tab.IsConnected)
        {
            MessageBox.Show("Connect to a server first.");
            return;
        }
        // The ThisPc placeholder is not a real folder, so sync also needs a local folder to be
        // open.
        if (tab.Local.CurrentPath == LocalBrowserViewModel.ThisPc)
        {
            MessageBox.Show("Open a local folder first.");
            return;
        }
        new SyncWindow(tab) { Owner = Application.Current.MainWindow }.ShowDialog();
        await Task.CompletedTask;
    }

    [RelayCommand]
    private Task CheckForUpdatesAsync() => RunUpdateCheckAsync(manual: true);

    /// <summary>Startup and manual checks. Automatic ones are throttled to once
    /// per 20 hours and stay silent unless there is something to install.</summary>
    public async Task RunUpdateCheckAsync(bool manual)
    {
        var s = AppServices.Settings;
        // Manual checks always proceed. Example: last automatic check at 08:00 UTC; a startup 12
        // hours later is skipped, one 22 hours later runs.
        if (!manual && (!s.CheckForUpdates
                        || s.LastUpdateCheckUtc is { } last && last > DateTime.UtcNow.AddHours(-20)))
            return;
        try
        {
            var info = await UpdateChecker.CheckAsync();
            // The timestamp is saved only after a fetch succeeds, so a check that throws leaves
            // the 20-hour window where it was.
            s.LastUpdateCheckUtc = DateTime.UtcNow;
            s.Save();
            if (info == null || !info.IsNewer)
            {
                Log.Info("update", $"Up to date ({UpdateChecker.CurrentVersion}).");
                if (manual) MessageBox.Show(Application.Current.MainWindow,
                    $"WelneLix {UpdateChecker.CurrentVersion} is the latest version.",
                    "Check for updates");
                return;
            }
            // A skipped version silences only automatic checks, and never a mandatory update; a
            // manual check still offers it.
            if (!manual && s.SkippedVersion == info.Latest.ToString() && !info.Manifest.Mandatory)
                return;

            Log.Info("update", $"Version {info.Latest} is available (installed {info.Current}).");
            var answer = MessageBox.Show(Application.Current.MainWindow,
                $"WelneLix {info.Latest} is available (you have {info.Current}).\n\n" +
                $"{info.Manifest.Notes}\n\nDownload and install it now? The app closes during the " +
                "update; unfinished transfers are offered again afterwards.\n\n" +
                "Yes = install now, No = skip this version, Cancel = remind me later.",
                "Update available", MessageBoxButton.YesNoCancel, MessageBoxImage.Information);
            // No records the skip; Cancel or closing the box records nothing, so the next
            // automatic check asks again.
            if (answer == MessageBoxResult.No)
            {
                s.SkippedVersion = info.Latest.ToString();
                s.Save();
                return;
            }
            if (answer != MessageBoxResult.Yes) return;

            Queue.Summary = "Downloading update...";
            // Progress<T> posts reports to the context captured when it is built, so Summary is
            // updated on the UI thread.
            var file = await UpdateChecker.DownloadAsync(info.Build, new Progress<double>(pc =>
                Queue.Summary = $"Downloading update {pc:0}%"));
            Log.Info("update", $"Verified {file}; starting installer.");
            // Services shut down and the application exits only after the launch, so a launch that
            // fails or is refused leaves the app running with its services.
            Process.Start(new ProcessStartInfo(file)
            {
                UseShellExecute = true,
                ArgumentList = { "/SILENT", "/SUPPRESSMSGBOXES", "/NORESTART",
                                 "/CLOSEAPPLICATIONS", "/RESTARTAPPLICATIONS" },
            });
            AppServices.Shutdown();
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // Failures in fetching, downloading or launching all end here; only a manual check
            // shows them to the user.
            Log.Warn("update", "Update check failed: " + ex.Message);
            if (manual) MessageBox.Show(Application.Current.MainWindow,
                $"Could not check for updates: {ex.Message}", "Check for updates");
        }
    }

    [RelayCommand]
    private void About()
    {
        // Taken from the assembly metadata; a null version prints as empty text.
        var v = typeof(MainViewModel).Assembly.GetName().Version;
        string protos = string.Join("\n",
            AppServices.Registry.Providers.Select(p => "  " + p.Id + ": " + p.DisplayName));
        MessageBox.Show(
            $"WelneLix {v}\nSFTP, FTP and FTPS client for Windows.\n\n" +
            $"Protocols:\n{protos}\n\nData folder: {AppPaths.Root}\n\n" +
            "(c) 2026 Contoso Ltd\nUses SSH.NET and FluentFTP (MIT).",
            "About WelneLix");
    }

    /// <summary>Ask whether to resume the transfers left from a previous run.</summary>
    public async Task RestoreQueueAsync()
    {
        // Nothing happens when the setting is off or the saved queue is empty.
        if (!AppServices.Settings.RestoreQueueOnStart) return;
        var saved = AppServices.LoadSavedQueue();
        if (saved.Count == 0) return;
        if (MessageBox.Show(
                $"{saved.Count} transfer(s) were not finished last time. Resume them?",
                "WelneLix", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
        {
            // Declining deletes the queue file; any error while deleting is ignored.
            try { File.Delete(AppPaths.QueueFile); } catch { }
            return;
        }
        // Grouping by SiteId gives each site one tab lookup and one EnqueueRange call.
        foreach (var grp in saved.GroupBy(s => s.SiteId))
        {
            var site = AppServices.Sites.Get(grp.Key);
            // Example: three items for an existing site and two for a deleted one; the two are
            // logged and dropped, and the three are restored.
            if (site == null)
            {
                Log.Warn("queue", $"Saved site {grp.Key} no longer exists; {grp.Count()} transfer(s) dropped");
                continue;
            }
            // Reuse an open tab for the site, or open one now.
            var tab = Tabs.FirstOrDefault(t => t.Site.Id == site.Id);
            if (tab == null)
            {
                await OpenSiteAsync(site);
                // OpenSiteAsync appends its tab before connecting, so the last tab of this site is
                // the one it opened, whatever other tabs were opened or closed meanwhile. Closed
                // itself, it takes its transfers with it, as closing a tab does.
                tab = Tabs.LastOrDefault(t => t.Site.Id == site.Id);
                if (tab == null) continue;
            }
            // Every restored item points at the tab's Target and uses Resume, whatever overwrite
            // choice it originally had.
            AppServices.Queue.EnqueueRange(grp.Select(s => new TransferItem
            {
                Direction = s.Direction,
                Target = tab.Target,
                LocalPath = s.LocalPath,
                RemotePath = s.RemotePath,
                IsDirectory = s.IsDirectory,
                Overwrite = OverwriteAction.Resume,
            }));
        }
    }
}
