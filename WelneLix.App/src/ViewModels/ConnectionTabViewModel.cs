/*
 * Connects one site for browsing, runs remote file operations one at a time, and queues uploads
 * and downloads on the shared transfer queue. ConnectAsync creates and connects the browsing
 * session, then opens the start folders in both panes; every later remote operation goes through
 * UseSessionAsync, which needs that session and throws without it. Queued transfers run through
 * Target, which is built from the same request but uses its own connections. Editing downloads a
 * file to a temporary path and starts an editor; each save queues an upload. DisposeAsync cancels
 * this tab's unfinished queue items before it disposes Target.
 */
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelneLix.App.Services;
using WelneLix.App.Views;
using WelneLix.Core;
using WelneLix.Core.Editing;
using WelneLix.Core.Protocols;
using WelneLix.Core.Sites;
using WelneLix.Core.Transfers;

namespace WelneLix.App.ViewModels;

/// <summary>One connection: a local pane, a remote pane, and the session that links them.</summary>
public sealed partial class ConnectionTabViewModel : ObservableObject, IAsyncDisposable
{
    private readonly IProtocolProvider _provider;
    private readonly ConnectRequest _request;
    /// <summary>
    /// Held by UseSessionAsync for the whole of each operation, including its awaits, so two
    /// operations never overlap on the browsing session.
    /// </summary>
    private readonly SemaphoreSlim _sessionGate = new(1, 1);
    /// <summary>
    /// Cancelled by DisconnectAsync and DisposeAsync, and replaced by ConnectAsync so that a new
    /// connection does not start with an already cancelled token.
    /// </summary>
    private CancellationTokenSource _cts = new();

    public SiteProfile Site { get; }
    public RemoteBrowserViewModel Remote { get; }
    public LocalBrowserViewModel Local { get; } = new();
    public TransferTarget Target { get; }

    [ObservableProperty] private string _state = "Not connected";
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private bool _isConnecting;

    public string Header => Site.Name;
    public string ProtocolName => _provider.DisplayName;
    /// <summary>
    /// Only the provider with id "ftp" counts as insecure.
    /// </summary>
    public bool IsInsecure => _provider.Id == "ftp";

    public ConnectionTabViewModel(SiteProfile site, string? password, string? passphrase)
    {
        Site = site;
        _provider = AppServices.Registry.Get(site.Protocol);
        // The browsing session and the transfer target share this one request, including the
        // password and key passphrase.
        _request = new ConnectRequest
        {
            Site = site,
            Password = password,
            KeyPassphrase = passphrase,
            KnownHosts = AppServices.KnownHosts,
        };
        Remote = new RemoteBrowserViewModel(this);

        // Transfers get their own connections, so a big download never blocks listing or
        // renaming remote files.
        var maxConn = site.MaxConnections > 0 ? site.MaxConnections : AppServices.Settings.MaxParallelTransfers;
        Target = new TransferTarget(_provider, _request, new UiCallbacks($"{site.Name} (transfer)"), maxConn);
    }

    [RelayCommand]
    public async Task ConnectAsync()
    {
        // IsConnecting is set before the first await, so a second click during a connect returns
        // here.
        if (IsConnecting) return;
        IsConnecting = true;
        State = $"Connecting to {Site.Host}...";
        try
        {
            // An earlier session is closed and _session is cleared before a new one is created.
            await DisposeSessionAsync();
            _cts = new CancellationTokenSource();
            var cb = new UiCallbacks(Site.Name);
            var s = _provider.CreateSession(_request, cb);
            // The session is stored only after ConnectAsync succeeds, so a failed connect leaves
            // _session null; the failed session is disposed.
            try { await Task.Run(() => s.ConnectAsync(_cts.Token)); }
            catch { await s.DisposeAsync(); throw; }
            // _session is set before the start directory is resolved, because UseSessionAsync
            // below throws while _session is null.
            _session = s;
            IsConnected = true;
            State = $"Connected - {_provider.DisplayName}";

            // An empty or blank site remote directory falls back to the server's home directory.
            var startDir = string.IsNullOrWhiteSpace(Site.RemoteDirectory)
                ? await UseSessionAsync((x, ct) => x.GetHomeDirectoryAsync(ct))
                : Site.RemoteDirectory;
            await Remote.NavigateAsync(startDir);
            // Fallback order: the site's local folder if it exists, then the last local folder
            // used if it exists, then the user's profile folder.
            var startLocal =
                !string.IsNullOrWhiteSpace(Site.LocalDirectory) && Directory.Exists(Site.LocalDirectory)
                    ? Site.LocalDirectory
                    : Directory.Exists(AppServices.Settings.LastLocalDirectory)
                        ? AppServices.Settings.LastLocalDirectory
                        : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // A local pane that already shows a folder keeps it.
            if (string.IsNullOrEmpty(Local.CurrentPath))
                await Local.NavigateAsync(startLocal);

            Site.LastUsedUtc = DateTime.UtcNow;
            // Only a profile that the site store already holds under the same Id is saved again,
            // and only its LastUsedUtc is copied into it.
            if (AppServices.Sites.Get(Site.Id) is { } saved)
            {
                saved.LastUsedUtc = Site.LastUsedUtc;
                AppServices.Sites.Save(saved);
            }
        }
        catch (Exception ex)
        {
            // Failures after the session is stored, such as a failed navigation, also end up here
            // and are reported as a failed connection.
            IsConnected = false;
            State = "Connection failed: " + ex.Message;
            Logging.Log.Error(Site.Name, $"Connect failed: {ex.GetType().Name}: {ex.Message}");
            // The hint is chosen by the exception's type name, so any exception type whose name
            // contains "Authentication" gets it.
            if (ex.GetType().Name.Contains("Authentication"))
                State += "  (check the user name and password; for ElsaDex use the subscription id and the password from \"Create SFTP password\")";
        }
        finally
        {
            // Cleared in every case, so the user can try to connect again.
            IsConnecting = false;
        }
    }

    [RelayCommand]
    public async Task DisconnectAsync()
    {
        // Cancelling before disposing lets an operation that is still running see the token.
        _cts.Cancel();
        await DisposeSessionAsync();
        IsConnected = false;
        State = "Disconnected";
    }

    /// <summary>
    /// Null whenever the tab is not connected. Only ConnectAsync sets it, after a successful
    /// connect, and only DisposeSessionAsync clears it.
    /// </summary>
    private IRemoteSession? _session;

    /// <summary>
    /// Runs one operation on the browsing session, one at a time, with the tab's cancellation.
    /// Throws when the tab is not connected.
    /// </summary>
    public async Task<T> UseSessionAsync<T>(Func<IRemoteSession, CancellationToken, Task<T>> op)
    {
        await _sessionGate.WaitAsync();
        try
        {
            // The session is read only after the gate is taken, so an operation that was waiting
            // sees a disconnect that happened in the meantime.
            var s = _session ?? throw new InvalidOperationException("Not connected.");
            return await op(s, _cts.Token);
        }
        finally { _sessionGate.Release(); }
    }

    /// <summary>
    /// Wraps the operation so it can use the generic overload; the returned true is discarded.
    /// </summary>
    public Task UseSessionAsync(Func<IRemoteSession, CancellationToken, Task> op) => UseSessionAsync<bool>(async (s, ct) =>
    {
        await op(s, ct);
        return true;
    });

    // --- queueing transfers ------------------------------------------------------------------

    public void Upload(IEnumerable<string> localPaths, string? remoteDir = null)
    {
        remoteDir ??= Remote.CurrentPath;
        var items = new List<TransferItem>();
        foreach (var path in localPaths)
        {
            // A path that is neither a folder nor a file is skipped without any message.
            var isDir = Directory.Exists(path);
            if (!isDir && !File.Exists(path)) continue;
            // Trimming the trailing separator makes a folder path like "C:\data\" give "data"
            // instead of an empty name.
            var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
            items.Add(new TransferItem
            {
                Direction = TransferDirection.Upload,
                Target = Target,
                LocalPath = path,
                RemotePath = RemotePath.Combine(remoteDir, name),
                IsDirectory = isDir,
                Overwrite = AppServices.Settings.DefaultOverwrite,
                Size = isDir ? 0 : new FileInfo(path).Length,
                SourceModifiedUtc = isDir ? null : File.GetLastWriteTimeUtc(path),
            });
        }
        // Both Upload and Download call this before they enqueue a batch.
        AppServices.Queue.ResetOverwriteForAll();
        AppServices.Queue.EnqueueRange(items);
    }

    public void Download(IEnumerable<FileEntry> remote, string? localDir = null)
    {
        localDir ??= Local.CurrentPath;
        // A virtual folder such as "This PC" cannot be a transfer destination.
        if (localDir == LocalBrowserViewModel.ThisPc || !Directory.Exists(localDir))
        {
            MessageBox.Show("Open a local folder first.");
            return;
        }
        // Stored so that a later ConnectAsync can open this folder when the site has no local
        // folder of its own.
        AppServices.Settings.LastLocalDirectory = localDir;
        // The ".." parent row is dropped, and remote names are made safe for local file names
        // before they are combined with the folder.
        var items = remote.Where(e => !e.IsParent).Select(e => new TransferItem
        {
            Direction = TransferDirection.Download,
            Target = Target,
            RemotePath = e.FullPath,
            LocalPath = Path.Combine(localDir, LocalNames.Sanitize(e.Name)),
            IsDirectory = e.IsDirectory,
            Overwrite = AppServices.Settings.DefaultOverwrite,
            Size = e.Size,
            SourceModifiedUtc = e.Modified,
        }).ToList();
        AppServices.Queue.ResetOverwriteForAll();
        AppServices.Queue.EnqueueRange(items);
    }

    /// <summary>
    /// Refreshes the pane a finished transfer wrote into.
    /// </summary>
    public void OnTransferFinished(TransferItem item)
    {
        // The queue is shared by all tabs, so only completed items that belong to this tab's
        // target trigger a refresh.
        if (!ReferenceEquals(item.Target, Target) || item.Status != TransferStatus.Completed) return;
        // Remote paths are compared exactly, while local paths ignore case, as Windows paths do.
        if (item.Direction == TransferDirection.Upload && RemotePath.Parent(item.RemotePath) == Remote.CurrentPath)
            Remote.RefreshAsync();
        if (item.Direction == TransferDirection.Download
            && string.Equals(Path.GetDirectoryName(item.LocalPath), Local.CurrentPath, StringComparison.OrdinalIgnoreCase))
            Local.RefreshAsync();
    }

    public async Task CreateRemoteFolderAsync(string name)
    {
        await UseSessionAsync((s, ct) => s.CreateDirectoryAsync(RemotePath.Combine(Remote.CurrentPath, name), ct));
        await Remote.RefreshAsync();
    }

    public async Task RenameRemoteAsync(FileEntry e, string newName)
    {
        // The entry keeps its parent folder: /var/www/a.txt renamed to b.txt becomes
        // /var/www/b.txt.
        var dest = RemotePath.Combine(RemotePath.Parent(e.FullPath), newName);
        await UseSessionAsync((s, ct) => s.RenameAsync(e.FullPath, dest, ct));
        await Remote.RefreshAsync();
    }

    public async Task DeleteRemoteAsync(IReadOnlyList<FileEntry> entries)
    {
        // Each entry takes the gate on its own. If one delete throws, the remaining entries are
        // skipped and the pane is not refreshed.
        foreach (var e in entries.Where(x => !x.IsParent))
        {
            Remote.Status = $"Deleting {e.Name}...";
            // A folder cannot be removed with a single-file delete; the helper walks the tree.
            await UseSessionAsync(async (s, ct) =>
            {
                // A symlink to a directory is deleted as a single entry, so the tree it points to
                // is not walked.
                if (e.IsDirectory && !e.IsSymlink)
                    await RemoteOps.DeleteRecursiveAsync(s, e.FullPath, ct);
                else
                    await s.DeleteFileAsync(e.FullPath, ct);
            });
            Logging.Log.Info(Site.Name, $"Deleted {e.FullPath}");
        }
        await Remote.RefreshAsync();
    }

    public async Task ChmodAsync(IReadOnlyList<FileEntry> entries, PermissionsDialog.Result r)
    {
        foreach (var e in entries.Where(x => !x.IsParent))
        {
            await UseSessionAsync(async (s, ct) =>
            {
                if (r.Recursive && e.IsDirectory)
                {
                    // Directories get x wherever r is set, so they stay enterable, the selected one
                    // too.
                    var dirMode = r.Mode | ((r.Mode & 0b100_100_100) >> 2);
                    await RemoteOps.ChmodRecursiveAsync(s, e.FullPath, r.Mode, dirMode,
                        r.ApplyToFiles, r.ApplyToDirs, ct);
                    // The selected directory is set last, after the recursive walk below it.
                    await s.SetPermissionsAsync(e.FullPath, dirMode, ct);
                }
                // Otherwise the selected entry itself is set to r.Mode.
                else await s.SetPermissionsAsync(e.FullPath, r.Mode, ct);
            });
            Logging.Log.Info(Site.Name, $"chmod {UnixMode.ToOctal(r.Mode)} {e.FullPath}{(r.Recursive ? " (recursive)" : "")}");
        }
        await Remote.RefreshAsync();
    }

    public async Task EditAsync(FileEntry e)
    {
        if (e.IsDirectory) return;
        // The threshold is 200 MiB (209,715,200 bytes); only larger files ask for confirmation.
        if (e.Size > 200 * 1024 * 1024)
        {
            if (MessageBox.Show($"{e.Name} is {Converters.Format.Bytes(e.Size)}. Download and open it anyway?",
                    "Edit", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        }
        // The temporary path is derived from the site id and the remote path.
        var local = EditManager.TempPathFor(Site.Id, e.FullPath);
        Remote.Status = $"Downloading {e.Name} for editing...";
        await UseSessionAsync(async (s, ct) =>
        {
            await using var src = await s.OpenReadAsync(e.FullPath, 0, ct);
            await using var dst = File.Create(local);
            await src.CopyToAsync(dst, ct);
        });
        // The local copy gets the remote modification time, when the listing has one.
        if (e.Modified is { } m) File.SetLastWriteTimeUtc(local, m);

        // Watching starts before the editor is launched, so a save made right away is also
        // reported.
        var session = AppServices.Edits.Watch(Site.Id, e.FullPath, local);
        session.Saved += OnEditedFileSaved;

        var editor = AppServices.Settings.EditorPath;
        System.Diagnostics.ProcessStartInfo psi;
        if (!string.IsNullOrWhiteSpace(editor))
        {
            // The editor gets the plain path as a separate argument.
            psi = new System.Diagnostics.ProcessStartInfo(editor);
            psi.ArgumentList.Add(local);
            psi.UseShellExecute = false;
        }
        else
        {
            // With no editor configured, the shell opens the file with whatever program is
            // associated with its type.
            psi = new System.Diagnostics.ProcessStartInfo(local) { UseShellExecute = true };
        }
        try
        {
            // If starting the editor throws, Notepad is started with the temporary path instead.
            System.Diagnostics.Process.Start(psi);
        }
        catch (Exception ex)
        {
            Logging.Log.Warn(Site.Name, $"Could not open {local}: {ex.Message}; using Notepad");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "notepad.exe") { ArgumentList = { local } });
        }
        Remote.Status = $"Editing {e.Name} - changes are uploaded when you save.";
        Logging.Log.Info(Site.Name, $"Editing {e.FullPath} as {local}");
    }

    private void OnEditedFileSaved(EditSession es)
    {
        // Save events for files from other sites are ignored here.
        if (es.SiteId != Site.Id) return;
        // The prompt and the enqueue run on the UI dispatcher, because the Saved event may be
        // raised on another thread.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            if (!AppServices.Settings.AutoUploadEdits &&
                MessageBox.Show(Application.Current.MainWindow!,
                    $"{Path.GetFileName(es.LocalPath)} was changed.\n\nUpload it to {Site.Name}:{es.RemotePath}?",
                    "File changed", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // The upload always overwrites, whatever DefaultOverwrite says, so the saved copy
            // replaces the remote file.
            AppServices.Queue.Enqueue(new TransferItem
            {
                Direction = TransferDirection.Upload,
                Target = Target,
                LocalPath = es.LocalPath,
                RemotePath = es.RemotePath,
                Overwrite = OverwriteAction.Overwrite,
                Size = new FileInfo(es.LocalPath).Length,
            });
        });
    }

    public async ValueTask DisposeAsync()
    {
        // Order: stop running operations, close the browsing session, cancel this tab's queue
        // items, then dispose the target they used.
        _cts.Cancel();
        await DisposeSessionAsync();
        // The shared queue outlives this tab, so cancel anything still pointing at the target
        // being disposed.
        foreach (var item in AppServices.Queue.Items.Where(i => ReferenceEquals(i.Target, Target) && !i.IsFinished))
            AppServices.Queue.Cancel(item);
        await Target.DisposeAsync();
    }

    private async Task DisposeSessionAsync()
    {
        // _session is cleared before disposal, so later calls to UseSessionAsync throw "Not
        // connected." Any error raised while disposing is ignored.
        var s = _session;
        _session = null;
        if (s != null)
        {
            try { await s.DisposeAsync(); } catch { }
        }
    }
}
