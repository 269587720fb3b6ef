/*
 * Runs a queue of transfer items (uploads, downloads, deletes and whole folders) on a fixed pool
 * of worker tasks that wake on a shared semaphore. Each worker takes the next queued item, marks
 * it Running and hands it to RunItemAsync. RunItemAsync retries failed attempts with doubling
 * waits and sends each item to the delete, folder-expansion or file-copy path. Folder expansion
 * enqueues child items back into the same list, and file copies settle name clashes through Decide
 * before streaming through CopyAsync with throttling and progress figures. The item list, the
 * running count and the remembered overwrite answer are shared by all workers, and the list is
 * guarded by one lock.
 */
namespace WelneLix.Core.Transfers;

using System.Linq;
using System.Threading;
using WelneLix.Core.Protocols;

/// <summary>
/// Runs transfers in parallel slots (three by default, at most sixteen) over connections rented
/// from each item's <see cref="TransferTarget"/>. Failed attempts are retried with growing delays
/// up to <see cref="MaxRetries"/>, then the item stays Failed for manual retry.
/// Paused and cancelled items are recorded as such, never as Failed.
/// </summary>
public sealed class TransferQueue : IAsyncDisposable
{
    /// <summary>
    /// Guards _items and _workers; events are raised after the lock is released.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<TransferItem> _items = new();
    /// <summary>
    /// Starts at zero; each Release lets one waiting worker scan the list, and workers also time
    /// out every second, so a lost signal only delays pickup.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Only ever grows; when the limit shrinks, the extra slots stay alive but parked.
    /// </summary>
    private readonly List<Task> _workers = new();
    /// <summary>
    /// Changed only through Interlocked; counts items currently inside RunItemAsync.
    /// </summary>
    private int _running;
    private int _maxParallel;
    /// <summary>
    /// Set when a prompt answer asks to apply to all, and then replaces Ask for later items until
    /// ResetOverwriteForAll clears it.
    /// </summary>
    private OverwriteAction? _overwriteForAll;

    /// <summary>
    /// CopyAsync shrinks its reads only when a limiter's BytesPerSecond is above zero.
    /// </summary>
    public BandwidthLimiter DownloadLimiter { get; } = new(0);
    public BandwidthLimiter UploadLimiter { get; } = new(0);

    /// <summary>
    /// A failure becomes final when Attempts exceeds this value, so 3 allows four attempts;
    /// permanent errors end on the first attempt.
    /// </summary>
    public int MaxRetries { get; set; } = 3;
    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Downloads stamp the remote time on the local file; uploads do so only when the protocol
    /// reports SetModifiedTime.
    /// </summary>
    public bool PreserveTimestamps { get; set; } = true;
    /// <summary>
    /// Read when each CopyAsync call starts, and also caps the read size under a bandwidth limit.
    /// </summary>
    public int BufferSize { get; set; } = 256 * 1024;
    public bool IsPaused { get; private set; }

    /// <summary>
    /// Called by Decide only when the action is Ask and no apply-to-all answer is stored; without a
    /// handler the file is overwritten.
    /// </summary>
    public Func<TransferItem, ExistingFileInfo, OverwriteAnswer>? AskOverwrite { get; set; }
    public event Action<TransferItem>? ItemAdded;
    public event Action<TransferItem>? ItemRemoved;
    public event Action<TransferItem>? ItemFinished;
    /// <summary>Fires whenever the last queued/running item completes.</summary>
    public event Action? Drained;

    /// <summary>
    /// Going through the setter starts the worker tasks right away.
    /// </summary>
    public TransferQueue(int maxParallel = 3) => MaxParallel = maxParallel;

    public int MaxParallel
    {
        get => _maxParallel;
        set
        {
            lock (_gate)
            {
                // A request for 0 gives 1 slot and a request for 20 gives 16.
                _maxParallel = Math.Clamp(value, 1, 16);
                while (_workers.Count < _maxParallel)
                {
                    // Copied into a local so each lambda captures its own slot number, not the
                    // changing count.
                    int index = _workers.Count;
                    _workers.Add(Task.Run(() => WorkerLoop(index)));
                }
            }
            // Released outside the lock, once per slot, so new and existing slots rescan
            // immediately.
            _wake.Release(_maxParallel);
        }
    }

    public IReadOnlyList<TransferItem> Items
    {
        // Returns a copy so callers can enumerate it while workers change the list.
        get { lock (_gate) return _items.ToList(); }
    }

    public int ActiveCount => _running;

    public void ResetOverwriteForAll() => _overwriteForAll = null;

    public void Enqueue(TransferItem item)
    {
        // The item is added under the lock, but the event and the wake-up happen after the lock is
        // released.
        lock (_gate) _items.Add(item);
        ItemAdded?.Invoke(item);
        _wake.Release();
    }

    public void EnqueueRange(IEnumerable<TransferItem> items)
    {
        foreach (var item in items) Enqueue(item);
    }

    /// <summary>
    /// Only stops TakeNext from handing out new items; running transfers carry on.
    /// </summary>
    public void Pause() => IsPaused = true;

    public void Resume()
    {
        IsPaused = false;
        // One release per slot, so every active worker rescans the list.
        _wake.Release(_maxParallel);
    }

    public void Cancel(TransferItem item)
    {
        // Completed, failed, skipped or already cancelled items are left as they are.
        if (item.IsFinished) return;
        if (item.Status == TransferStatus.Running)
        {
            // A running item is cancelled through its token; RunItemAsync then records it as
            // Cancelled because PauseRequested is false.
            item.Cts?.Cancel();
        }
        else
        {
            // TakeNext picks only Queued items, so a queued or paused item marked here is not
            // started.
            item.Status = TransferStatus.Cancelled;
        }
    }

    /// <summary>
    /// Pauses one transfer. A queued item just tells the scheduler to leave it until resumed.
    /// A running item keeps the file it wrote so far, so resume continues where it stopped
    /// instead of starting over.
    /// </summary>
    public void PauseItem(TransferItem item)
    {
        if (item.Status == TransferStatus.Running)
        {
            // Set before cancelling, so the catch in RunItemAsync sees it and records Paused
            // instead of Cancelled.
            item.PauseRequested = true;
            item.Cts?.Cancel();
        }
        else if (item.Status == TransferStatus.Queued)
        {
            // Retry accepts a Paused item and puts it back to Queued.
            item.Status = TransferStatus.Paused;
        }
    }

    public void Retry(TransferItem item)
    {
        // Items that are waiting or running are not touched.
        if (item.Status is TransferStatus.Running or TransferStatus.Queued) return;
        item.Error = null;
        // Resetting Attempts restores the full retry budget and the shortest first wait.
        item.Attempts = 0;
        // A manual retry continues a partial file instead of prompting for it again, or starting
        // it over or skipping it under an overwrite rule.
        if (item.Overwrite == OverwriteAction.Ask
            || item.Overwrite is OverwriteAction.Overwrite or OverwriteAction.OverwriteIfNewer && item.Transferred > 0 && item.Transferred < item.Size)
            item.Overwrite = OverwriteAction.Resume;
        item.Status = TransferStatus.Queued;
        _wake.Release();
    }

    public void Remove(TransferItem item)
    {
        // Cancelling first stops a running transfer; the worker keeps its own reference, so
        // removing the item from the list alone would not stop it.
        Cancel(item);
        bool removed;
        lock (_gate) removed = _items.Remove(item);
        if (removed) ItemRemoved?.Invoke(item);
    }

    public void ClearFinished()
    {
        List<TransferItem> removed;
        lock (_gate)
        {
            // Materialised before removing, so the list is not changed while the query is being
            // read.
            removed = _items.Where(i => i.IsFinished).ToList();
            foreach (var i in removed) _items.Remove(i);
        }
        foreach (var i in removed) ItemRemoved?.Invoke(i);
    }

    public void CancelAll()
    {
        // Iterates a snapshot taken under the lock; Cancel itself runs without the lock.
        foreach (var i in Items) Cancel(i);
    }

    // ---- scheduling ----

    private TransferItem? TakeNext()
    {
        lock (_gate)
        {
            // Checked under the same lock that hands out items.
            if (IsPaused) return null;
            // Directories expand quickly and feed more items, so they go first.
            var next = _items.FirstOrDefault(i => i.Status == TransferStatus.Queued && i.IsDirectory)
                    ?? _items.FirstOrDefault(i => i.Status == TransferStatus.Queued);
            // The status changes under the lock, so two workers cannot take the same item.
            if (next is not null) next.Status = TransferStatus.Running;
            return next;
        }
    }

    /// <summary>
    /// Each slot waits for a signal, then takes items one after another until none is queued, and
    /// quits only at shutdown.
    /// </summary>
    private async Task WorkerLoop(int index)
    {
        var ct = _shutdown.Token;
        while (!ct.IsCancellationRequested)
        {
            // A timeout returns false but is treated like a signal, so every slot polls the list
            // once per second.
            try { await _wake.WaitAsync(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            if (index >= _maxParallel) continue; // this slot is parked because the limit shrank

            // The limit is checked again after each item, so a shrink parks a slot once its
            // current transfer ends.
            while (!ct.IsCancellationRequested && index < _maxParallel)
            {
                var item = TakeNext();
                if (item is null) break;

                Interlocked.Increment(ref _running);
                // The finally block keeps the count right even if RunItemAsync throws.
                try { await RunItemAsync(item, ct).ConfigureAwait(false); }
                finally { Interlocked.Decrement(ref _running); }

                if (item.IsFinished) ItemFinished?.Invoke(item);
                bool drained;
                // A folder enqueues its children while it is still Running, so this check sees
                // them as Queued and does not report drained between a folder and its files.
                lock (_gate) drained = _running == 0 && !_items.Any(i => i.Status is TransferStatus.Queued or TransferStatus.Running);
                if (drained) Drained?.Invoke();
            }
        }
    }

    /// <summary>
    /// Each pass of the loop is one attempt; success, pause, cancel, shutdown or a final failure
    /// breaks out, and any other failure waits and tries again.
    /// </summary>
    private async Task RunItemAsync(TransferItem item, CancellationToken shutdown)
    {
        while (true)
        {
            // A new linked source each attempt lets Cancel and PauseItem stop just this item while
            // shutdown still reaches it.
            item.Cts = CancellationTokenSource.CreateLinkedTokenSource(shutdown);
            item.Attempts++;
            item.Error = null;
            try
            {
                if (item.IsDelete)
                {
                    await DeleteAsync(item, item.Cts.Token).ConfigureAwait(false);
                }
                else if (item.IsDirectory)
                {
                    await ExpandDirectoryAsync(item, item.Cts.Token).ConfigureAwait(false);
                }
                else
                {
                    await TransferFileAsync(item, item.Cts.Token).ConfigureAwait(false);
                }

                // A Skipped status set by the upload or download path is kept; only a
                // still-Running item becomes Completed.
                if (item.Status == TransferStatus.Running)
                {
                    item.Status = TransferStatus.Completed;
                    item.FinishedAt = DateTime.Now;
                    Logging.Log.Info("queue", $"{item.Direction} done: {item.Source} -> {item.Destination} ({item.Transferred:N0} bytes)");
                }
                break;
            }
            catch (OperationCanceledException) when (!shutdown.IsCancellationRequested)
            {
                // Per-item pause or cancel - never a retry, never a Failed state.
                item.Status = item.PauseRequested ? TransferStatus.Paused : TransferStatus.Cancelled;
                item.PauseRequested = false;
                item.BytesPerSecond = 0;
                break;
            }
            catch (OperationCanceledException)
            {
                // Shutting down: put it back in the queue.
                item.Status = TransferStatus.Queued;
                break;
            }
            catch (Exception ex)
            {
                item.Error = ex.Message;
                Logging.Log.Warn("queue", $"{item.FileName}: attempt {item.Attempts} failed: {ex.Message}");
                // With MaxRetries 3, the fourth failed attempt gives 4 > 3 and the item ends as
                // Failed.
                if (item.Attempts > MaxRetries || IsPermanent(ex))
                {
                    item.Status = TransferStatus.Failed;
                    item.FinishedAt = DateTime.Now;
                    item.BytesPerSecond = 0;
                    break;
                }
                // Continue from the partial file on the next attempt. Under the newer-wins rule the
                // partial file is newer than the source, and would otherwise be skipped.
                if (item.Overwrite is OverwriteAction.Ask or OverwriteAction.Overwrite or OverwriteAction.OverwriteIfNewer && item.Transferred > 0)
                    item.Overwrite = OverwriteAction.Resume;
                // With the defaults (3 s, MaxRetries 3) the waits after attempts 1, 2 and 3 are 3
                // s, 6 s and 12 s. Pausing or cancelling the item during a wait ends it as Paused or
                // Cancelled, and shutting down puts it back in the queue.
                try { await Task.Delay(RetryDelay * Math.Pow(2, item.Attempts - 1), item.Cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException)
                {
                    item.Status = shutdown.IsCancellationRequested ? TransferStatus.Queued
                        : item.PauseRequested ? TransferStatus.Paused : TransferStatus.Cancelled;
                    item.PauseRequested = false;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The last three are matched by type name only, so any exception type with one of those names
    /// counts, whatever its namespace.
    /// </summary>
    private static bool IsPermanent(Exception ex) =>
        ex is UnauthorizedAccessException or FileNotFoundException or DirectoryNotFoundException or PermanentTransferException
        || ex.GetType().Name is "SshAuthenticationException" or "SftpPermissionDeniedException" or "SftpPathNotFoundException";

    /// <summary>
    /// The Upload direction deletes on the server and any other direction deletes locally; a folder
    /// is removed with everything inside it.
    /// </summary>
    private async Task DeleteAsync(TransferItem item, CancellationToken ct)
    {
        if (item.Direction == TransferDirection.Upload)
        {
            using var lease = await item.Target.RentAsync(ct).ConfigureAwait(false);
            try
            {
                if (item.IsDirectory) await RemoteOps.DeleteRecursiveAsync(lease.Session, item.RemotePath, ct).ConfigureAwait(false);
                else await lease.Session.DeleteFileAsync(item.RemotePath, ct).ConfigureAwait(false);
            }
            catch { lease.Broken = !lease.Session.IsConnected; throw; }
        }
        else if (item.IsDirectory)
        {
            Directory.Delete(item.LocalPath, recursive: true);
        }
        else
        {
            File.Delete(item.LocalPath);
        }
    }

    /// <summary>Turns a folder item into per-file items.</summary>
    private async Task ExpandDirectoryAsync(TransferItem dir, CancellationToken ct)
    {
        // One lease is held for the whole listing, and it is released only after the children are
        // enqueued.
        using var lease = await dir.Target.RentAsync(ct).ConfigureAwait(false);
        var s = lease.Session;
        var children = new List<TransferItem>();
        try
        {
            if (dir.Direction == TransferDirection.Upload)
            {
                // A remote folder is created only when Stat finds nothing at that path.
                if (await s.StatAsync(dir.RemotePath, ct).ConfigureAwait(false) is null)
                    await s.CreateDirectoryAsync(dir.RemotePath, ct).ConfigureAwait(false);
                var di = new DirectoryInfo(dir.LocalPath);
                foreach (var entry in di.EnumerateFileSystemInfos())
                {
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue; // skip symlinks to avoid cycles
                    bool isDir = (entry.Attributes & FileAttributes.Directory) != 0;
                    children.Add(new TransferItem
                    {
                        Direction = TransferDirection.Upload,
                        Target = dir.Target,
                        IsDirectory = isDir,
                        LocalPath = entry.FullName,
                        RemotePath = RemotePath.Combine(dir.RemotePath, entry.Name),
                        Overwrite = dir.Overwrite,
                        Size = isDir ? 0 : ((FileInfo)entry).Length,
                        SourceModifiedUtc = entry.LastWriteTimeUtc,
                    });
                }
            }
            else
            {
                // The local folder is created before listing, so even an empty remote folder
                // leaves a local folder.
                Directory.CreateDirectory(dir.LocalPath);
                foreach (var entry in await s.ListAsync(dir.RemotePath, ct).ConfigureAwait(false))
                {
                    // Skipping these stops a folder from enqueueing itself or its parent.
                    if (entry.Name is "." or "..") continue;
                    children.Add(new TransferItem
                    {
                        Direction = TransferDirection.Download,
                        Target = dir.Target,
                        IsDirectory = entry.IsDirectory,
                        LocalPath = Path.Combine(dir.LocalPath, LocalNames.Sanitize(entry.Name)),
                        RemotePath = entry.FullPath,
                        Overwrite = dir.Overwrite,
                        Size = entry.Size,
                        SourceModifiedUtc = entry.ModifiedUtc,
                    });
                }
            }
        }
        catch { lease.Broken = !s.IsConnected; throw; }
        // Children are enqueued only after the whole listing succeeds, so a failed attempt adds
        // none and a retry lists again; each child inherits the folder's overwrite rule.
        EnqueueRange(children);
    }

    private async Task TransferFileAsync(TransferItem item, CancellationToken ct)
    {
        // Any failure here, cancellation included, marks the lease Broken without checking
        // IsConnected.
        using var lease = await item.Target.RentAsync(ct).ConfigureAwait(false);
        var s = lease.Session;
        try
        {
            if (item.Direction == TransferDirection.Download) await DownloadAsync(item, s, ct).ConfigureAwait(false);
            else await UploadAsync(item, s, ct).ConfigureAwait(false);
        }
        catch { lease.Broken = true; throw; }
    }

    private async Task DownloadAsync(TransferItem item, IRemoteSession s, CancellationToken ct)
    {
        // A missing remote file is permanent, so it fails without retries.
        var remote = await s.StatAsync(item.RemotePath, ct).ConfigureAwait(false)
            ?? throw new PermanentTransferException("Remote file not found: " + item.RemotePath);
        // The size is refreshed from the server on every attempt; a modified time already taken
        // from the folder listing is kept.
        item.Size = remote.Size;
        item.SourceModifiedUtc ??= remote.ModifiedUtc;

        long offset = 0;
        var localInfo = new FileInfo(item.LocalPath);
        if (localInfo.Exists)
        {
            // Decide is consulted only when a local file already exists.
            var decision = Decide(item, new ExistingFileInfo(localInfo.Length, localInfo.LastWriteTimeUtc));
            if (decision.Action == OverwriteAction.Skip) { item.Status = TransferStatus.Skipped; return; }
            if (decision.Action == OverwriteAction.Rename)
                item.LocalPath = Path.Combine(localInfo.DirectoryName!, decision.NewName ?? LocalNames.Unique(item.LocalPath));
            else if (decision.Action == OverwriteAction.Resume && localInfo.Length < remote.Size
                     && s.Capabilities.HasFlag(ProtocolCapabilities.ResumeDownload))
                offset = localInfo.Length;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(item.LocalPath)!);
        // Append keeps the partial bytes, while Create truncates any existing file.
        await using (var dst = new FileStream(item.LocalPath, offset > 0 ? FileMode.Append : FileMode.Create,
                         FileAccess.Write, FileShare.Read, 64 * 1024, useAsync: true))
        {
            if (offset > 0) { dst.SetLength(offset); dst.Position = offset; }
            await using var src = await s.OpenReadAsync(item.RemotePath, offset, ct).ConfigureAwait(false);
            // CopyAsync counts progress from the offset, so Transferred includes the bytes already
            // on disk.
            await CopyAsync(src, dst, item, offset, DownloadLimiter, ct).ConfigureAwait(false);
        }

        // Verify: a stream that ended early should not be kept as a finished download.
        var final = new FileInfo(item.LocalPath).Length;
        // A remote size of zero skips this check.
        if (remote.Size > 0 && final != remote.Size)
            throw new IOException($"Download incomplete: {final:N0} of {remote.Size:N0} bytes.");

        if (PreserveTimestamps && remote.ModifiedUtc is { } t)
            File.SetLastWriteTimeUtc(item.LocalPath, t);
    }

    private async Task UploadAsync(TransferItem item, IRemoteSession s, CancellationToken ct)
    {
        var localInfo = new FileInfo(item.LocalPath);
        // FileNotFoundException is treated as permanent, so a missing local file fails on the
        // first attempt.
        if (!localInfo.Exists) throw new FileNotFoundException("Local file not found", item.LocalPath);
        item.Size = localInfo.Length;

        long offset = 0;
        // A null result means nothing exists remotely, so the upload starts at zero without
        // consulting Decide.
        var remote = await s.StatAsync(item.RemotePath, ct).ConfigureAwait(false);
        if (remote is not null)
        {
            if (remote.IsDirectory) throw new PermanentTransferException("A folder with that name exists: " + item.RemotePath);
            var decision = Decide(item, new ExistingFileInfo(remote.Size, remote.ModifiedUtc));
            if (decision.Action == OverwriteAction.Skip) { item.Status = TransferStatus.Skipped; return; }
            if (decision.Action == OverwriteAction.Rename)
                item.RemotePath = RemotePath.Combine(RemotePath.Parent(item.RemotePath), decision.NewName ?? RemoteNames.Unique(RemotePath.GetName(item.RemotePath)));
            else if (decision.Action == OverwriteAction.Resume && remote.Size < localInfo.Length
                     && s.Capabilities.HasFlag(ProtocolCapabilities.ResumeUpload))
                offset = remote.Size;
        }

        // The share flags let other programs write to or delete the local file while it is read.
        await using (var src = new FileStream(item.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024, useAsync: true))
        {
            // Skips the bytes the server already holds.
            src.Position = offset;
            await using var dst = await s.OpenWriteAsync(item.RemotePath, offset, ct).ConfigureAwait(false);
            await CopyAsync(src, dst, item, offset, UploadLimiter, ct).ConfigureAwait(false);
        }

        // Verify, and spot a stream that ended early before deciding the upload succeeded.
        var uploaded = await s.StatAsync(item.RemotePath, ct).ConfigureAwait(false);
        if (uploaded is not null && !uploaded.IsDirectory && uploaded.Size != localInfo.Length)
        {
            // Keep the real partial size visible so an error can say how far it got.
            item.Transferred = uploaded.Size;
            throw new IOException($"Upload incomplete: server has {uploaded.Size:N0} of {localInfo.Length:N0} bytes.");
        }

        // A failure to set the time is only logged; the upload still counts as done.
        if (PreserveTimestamps && s.Capabilities.HasFlag(ProtocolCapabilities.SetModifiedTime))
        {
            try { await s.SetModifiedTimeAsync(item.RemotePath, localInfo.LastWriteTimeUtc, ct).ConfigureAwait(false); }
            catch (Exception ex) { Logging.Log.Warn("queue", $"Could not set time on {item.RemotePath}: {ex.Message}"); }
        }
    }

    /// <summary>
    /// An Ask rule first falls back to the stored apply-to-all answer; any other rule is resolved
    /// here without a prompt.
    /// </summary>
    private OverwriteAnswer Decide(TransferItem item, ExistingFileInfo existing)
    {
        var action = item.Overwrite;
        if (action == OverwriteAction.Ask && _overwriteForAll is { } all) action = all;
        if (action != OverwriteAction.Ask)
        {
            return action switch
            {
                OverwriteAction.OverwriteIfNewer => new OverwriteAnswer(
                    item.SourceModifiedUtc is { } s && existing.ModifiedUtc is { } e && s <= e.AddSeconds(2)
                        ? OverwriteAction.Skip : OverwriteAction.Overwrite),
                OverwriteAction.OverwriteIfDifferentSize => new OverwriteAnswer(
                    existing.Size != item.Size ? OverwriteAction.Overwrite : OverwriteAction.Skip),
                _ => new OverwriteAnswer(action),
            };
        }

        var answer = AskOverwrite?.Invoke(item, existing)
                     ?? new OverwriteAnswer(OverwriteAction.Overwrite); // no prompt handler: default to overwrite
        // Only a prompt answer can set the remembered choice.
        if (answer.ApplyToAll) _overwriteForAll = answer.Action;
        return answer;
    }

    private async Task CopyAsync(Stream src, Stream dst, TransferItem item, long offset, BandwidthLimiter limiter, CancellationToken ct)
    {
        // A fresh buffer for each call, sized from BufferSize at that moment.
        var buffer = new byte[BufferSize];
        long done = offset;
        item.Transferred = done;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        long windowBytes = 0, windowStart = 0, lastUi = 0;
        while (true)
        {
            int want = buffer.Length;
            // Smaller reads under a low limit so the throttle hands back control often enough.
            if (limiter.BytesPerSecond > 0) want = (int)Math.Clamp(limiter.BytesPerSecond / 8, 4 * 1024, buffer.Length);
            int n = await src.ReadAsync(buffer.AsMemory(0, want), ct).ConfigureAwait(false);
            if (n <= 0) break;
            // The limiter is charged with the bytes actually read before they are written.
            await limiter.WaitAsync(n, ct).ConfigureAwait(false);
            await dst.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            done += n; windowBytes += n;

            long now = sw.ElapsedMilliseconds;
            // Progress figures change at most every 200 ms.
            if (now - lastUi >= 200)
            {
                item.Transferred = done;
                // The 0.001 s floor avoids dividing by zero right after a window starts.
                double seconds = Math.Max(0.001, (now - windowStart) / 1000.0);
                double bps = windowBytes / seconds;
                // A previous rate of 1000 B/s and a new sample of 2000 B/s give 1300 B/s.
                item.BytesPerSecond = item.BytesPerSecond <= 0 ? bps : item.BytesPerSecond * 0.7 + bps * 0.3; // smoothed
                item.Eta = item.BytesPerSecond > 1 && item.Size > done
                    ? TimeSpan.FromSeconds((item.Size - done) / item.BytesPerSecond) : null;
                lastUi = now;
                // The window restarts after 2 s, so each sample covers roughly the last two
                // seconds.
                if (now - windowStart > 2000) { windowStart = now; windowBytes = 0; }
            }
        }
        // Flushed before the final figures are set and the size check below runs.
        await dst.FlushAsync(ct).ConfigureAwait(false);
        item.Transferred = done;
        item.BytesPerSecond = 0;
        item.Eta = null;
        // A stream that ended on a remembered size but fewer real bytes is a truncated copy.
        if (item.Size > 0 && done < item.Size)
            throw new IOException($"Transfer ended early at {done:N0} of {item.Size:N0} bytes.");
    }

    public async ValueTask DisposeAsync()
    {
        // Running items see cancellation and go back to Queued; waiting workers leave their loops.
        _shutdown.Cancel();
        // Exceptions from the workers are ignored during disposal.
        try { await Task.WhenAll(_workers).ConfigureAwait(false); } catch { }
    }
}

/// <summary>
/// IsPermanent recognises this type, so throwing it ends an item as Failed on its first attempt.
/// </summary>
public sealed class PermanentTransferException : Exception
{
    public PermanentTransferException(string message) : base(message) { }
}

/// <summary>Keeps downloaded names valid on Windows, so a file with a '?' or ':' in its name does not fail the whole transfer.</summary>
public static class LocalNames
{
    /// <summary>
    /// Adds the Windows-invalid characters to the platform's own list, so downloads get the same
    /// names on every OS.
    /// </summary>
    private static readonly char[] Invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '|', '?', '*', '\\' }).Distinct().ToArray();

    public static string Sanitize(string name)
    {
        // "a?b. " becomes "a_b": the '?' is replaced, then trailing spaces and dots are trimmed.
        var safe = new string(name.Select(c => Invalid.Contains(c) || c < 32 ? '_' : c).ToArray()).TrimEnd(' ', '.');
        // A name made only of dots or spaces, such as "...", trims to nothing and becomes "_".
        if (safe.Length == 0) safe = "_";
        var upper = Path.GetFileNameWithoutExtension(safe).ToUpperInvariant();
        // "con.txt" becomes "_con.txt" and "COM1" becomes "_COM1", while "COM" or "COMX" is left
        // alone.
        if (upper is "CON" or "PRN" or "AUX" or "NUL" || upper.Length == 4 && (upper.StartsWith("COM") || upper.StartsWith("LPT")) && char.IsDigit(upper[3]))
            safe = "_" + safe; // reserved device names cannot be opened by Windows
        return safe;
    }

    /// <summary>
    /// Returns only the file name, not the full path; with "report (1).pdf" already taken,
    /// "report.pdf" yields "report (2).pdf".
    /// </summary>
    public static string Unique(string path)
    {
        string dir = Path.GetDirectoryName(path)!;
        string stem = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        int n = 1;
        while (true)
        {
            var candidate = $"{stem} ({n}){ext}";
            if (!File.Exists(Path.Combine(dir, candidate))) return candidate;
            n++;
        }
    }
}

/// <summary>Remote names get a timestamp added rather than a counter.</summary>
public static class RemoteNames
{
    /// <summary>
    /// Uses local time to the second, so two calls within the same second return the same name.
    /// </summary>
    public static string Unique(string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        // The stem keeps its extension after the suffix, giving the stem, a space, the timestamp
        // in parentheses, then the extension.
        return $"{stem} ({DateTime.Now:yyyyMMdd-HHmmss}){ext}";
    }
}
