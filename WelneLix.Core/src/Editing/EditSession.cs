using System.Security.Cryptography;
using WelneLix.Core.Logging;

namespace WelneLix.Core.Editing;

/// <summary>
/// Watches one temp file. Every save — whatever the editor's save pattern
/// (write-in-place, truncate, or atomic replace via temp+rename) — raises
/// Saved, after debouncing and content-hash verification so atomic-save
/// rename events do not upload twice.
/// </summary>
public sealed class EditSession : IDisposable
{
    private readonly FileSystemWatcher _watcher;
    private readonly Timer _debounce;
    private readonly object _checkGate = new();
    private string _lastHash;

    public Guid SiteId { get; }
    public string RemotePath { get; }
    public string LocalPath { get; }

    public event Action<EditSession>? Saved;

    public DateTime OpenedAt { get; } = DateTime.Now;

    internal EditSession(Guid siteId, string remotePath, string localPath)
    {
        SiteId = siteId;
        RemotePath = remotePath;
        LocalPath = localPath;
        // The baseline hash stops the first event on unchanged content from raising Saved. It is
        // empty if the file is missing.
        _lastHash = Hash(localPath);

        // The timer starts disarmed. Each Change call below re-arms it.
        _debounce = new Timer(_ => Check(), null, Timeout.Infinite, Timeout.Infinite);
        // The filter is the exact file name, so Created and Renamed catch an editor that renames
        // its temp file onto this name.
        _watcher = new FileSystemWatcher(Path.GetDirectoryName(localPath)!, Path.GetFileName(localPath))
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true
        };
        // Every event restarts the 700 ms wait, so a burst of events collapses into one Check 700
        // ms after the last.
        _watcher.Changed += (_, _) => _debounce.Change(700, Timeout.Infinite);
        _watcher.Renamed += (_, _) => _debounce.Change(700, Timeout.Infinite);
        _watcher.Created += (_, _) => _debounce.Change(700, Timeout.Infinite);
    }

    private void Check()
    {
        // A timer tick that comes while a long hash is still running waits for it, so one save
        // raises Saved once.
        lock (_checkGate)
        try
        {
            var hash = Hash(LocalPath);
            // An empty hash means the file is absent mid-replace. The baseline is kept so the next
            // event compares against the last real content.
            if (hash.Length == 0 || hash == _lastHash)
                return;
            _lastHash = hash;
            // Raised on a thread-pool timer thread, not the UI thread.
            Saved?.Invoke(this);
        }
        catch (IOException)
        {
            // Still locked by the editor mid-save — retry after the debounce delay
            _debounce.Change(700, Timeout.Infinite);
        }
    }

    private static string Hash(string path)
    {
        if (!File.Exists(path))
            return "";
        // Read through a share-everything handle — the editor still holds it and an
        // exclusive open would fail right when a save is happening
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // Upper-case hex SHA-256, always 64 characters.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    public void Dispose()
    {
        _watcher.Dispose();
        _debounce.Dispose();
    }
}

/// <summary>Owns all live edit sessions; one per open remote file.</summary>
public sealed class EditManager : IDisposable
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, EditSession> _sessions = new();

    public event Action<EditSession>? FileSaved;

    /// <summary>
    /// A snapshot copy, so callers can enumerate while sessions are added or removed.
    /// </summary>
    public IReadOnlyCollection<EditSession> Sessions => _sessions.Values.ToList();

    public static string TempPathFor(Guid siteId, string remotePath)
    {
        // Stable location per (site, remote file) so reopening the same file
        // lands in the same folder instead of spawning duplicates
        var digest = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(siteId + remotePath))).Substring(0, 12);
        var dir = Path.Combine(AppPaths.EditDirectory, digest);
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, Transfers.LocalNames.Sanitize(Protocols.RemotePath.GetName(remotePath)));
    }

    public EditSession Watch(Guid siteId, string remotePath, string localPath)
    {
        // The key format "siteId|remotePath" must match the one built in Stop.
        var key = siteId + "|" + remotePath;
        // Watching the same file again disposes the earlier session, so each file has at most one
        // watcher.
        if (_sessions.TryRemove(key, out var old))
            old.Dispose();
        var session = new EditSession(siteId, remotePath, localPath);
        // Subscribers attach once on the manager instead of per session.
        session.Saved += s => FileSaved?.Invoke(s);
        _sessions[key] = session;
        return session;
    }

    public void Stop(EditSession s)
    {
        if (_sessions.TryRemove(s.SiteId + "|" + s.RemotePath, out var session))
            session.Dispose();
    }

    public void Dispose()
    {
        foreach (var s in _sessions.Values)
            s.Dispose();
        _sessions.Clear();
    }
}
