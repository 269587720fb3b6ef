/*
 * Serves a local directory tree through the remote-session interface by mapping each
 * slash-separated remote path under a fixed root folder. Every operation that takes a path goes
 * through Map, which normalizes it and refuses any result outside the root. All work happens
 * synchronously, and each method returns an already completed task. ConnectAsync only checks that
 * the root exists and sets the connected flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelneLix.Core.Protocols.File;

public sealed class LocalFileSession : IRemoteSession
{
    private string _root;
    private bool _connected;

    public LocalFileSession(string root) { _root = root; }

    public string ProtocolId => "file";
    public bool IsConnected => _connected;
    public ProtocolCapabilities Capabilities =>
        ProtocolCapabilities.SetModifiedTime | ProtocolCapabilities.ResumeDownload |
        ProtocolCapabilities.ResumeUpload | ProtocolCapabilities.Rename;

    /// <summary>
    /// Example: with root C:\data, "/sub/f.txt" becomes "sub/f.txt" and maps to C:\data\sub\f.txt.
    /// "/" becomes an empty relative path and maps to C:\data itself, which passes the check
    /// because a separator is appended before comparing.
    /// </summary>
    private string Map(string path)
    {
        var rel = RemotePath.Normalize(path).TrimStart('/');
        var full = Path.GetFullPath(Path.Combine(_root, rel.Replace('/', Path.DirectorySeparatorChar)));
        var rootFull = Path.GetFullPath(_root);
        // The trailing separator stops a sibling such as C:\data2 from matching the root C:\data
        // as a plain prefix.
        if (!Path.EndsInDirectorySeparator(rootFull)) rootFull += Path.DirectorySeparatorChar;
        // GetFullPath has already resolved any "..", so a result that is not the root or below it
        // (the root's full path and a separator) is refused; case is ignored.
        if (!(full + Path.DirectorySeparatorChar).StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Path escapes root");
        return full;
    }

    public Task ConnectAsync(CancellationToken ct)
    {
        if (!Directory.Exists(_root)) throw new DirectoryNotFoundException(_root);
        _connected = true;
        return Task.CompletedTask;
    }

    public Task DisconnectAsync() { _connected = false; return Task.CompletedTask; }

    /// <summary>
    /// The remote home is always the root, since remote paths are expressed relative to it.
    /// </summary>
    public Task<string> GetHomeDirectoryAsync(CancellationToken ct) => Task.FromResult("/");

    public Task<IReadOnlyList<RemoteItem>> ListAsync(string path, CancellationToken ct)
    {
        var dir = new DirectoryInfo(Map(path));
        var items = dir.EnumerateFileSystemInfos()
            .Select(e => ToItem(e, RemotePath.Combine(RemotePath.Normalize(path), e.Name))).ToList();
        return Task.FromResult<IReadOnlyList<RemoteItem>>(items);
    }

    private static RemoteItem ToItem(FileSystemInfo e, string full) => new()
    {
        Name = e.Name,
        FullPath = full,
        IsDirectory = (e.Attributes & FileAttributes.Directory) != 0,
        Size = e is FileInfo f ? f.Length : 0,
        ModifiedUtc = e.LastWriteTimeUtc
    };

    public Task<RemoteItem?> StatAsync(string path, CancellationToken ct)
    {
        var p = Map(path);
        FileSystemInfo? info = System.IO.File.Exists(p) ? new FileInfo(p) :
                               Directory.Exists(p) ? new DirectoryInfo(p) : null;
        // A path that is neither a file nor a directory yields null rather than an exception.
        return Task.FromResult(info == null ? null : ToItem(info, RemotePath.Normalize(path)));
    }

    public Task<Stream> OpenReadAsync(string path, long offset, CancellationToken ct)
    {
        // FileShare.ReadWrite lets other processes keep the file open while it is read, and the
        // start position comes from offset for resumed downloads.
        var s = new FileStream(Map(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024, useAsync: true) { Position = offset };
        return Task.FromResult<Stream>(s);
    }

    public Task<Stream> OpenWriteAsync(string path, long offset, CancellationToken ct)
    {
        // With offset > 0 the file is opened or created, then cut to offset and positioned there,
        // so a resumed upload overwrites any tail beyond that point; offset 0 truncates through
        // FileMode.Create.
        var s = new FileStream(Map(path), offset > 0 ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
        if (offset > 0) { s.SetLength(offset); s.Position = offset; }
        return Task.FromResult<Stream>(s);
    }

    public Task CreateDirectoryAsync(string path, CancellationToken ct) { Directory.CreateDirectory(Map(path)); return Task.CompletedTask; }
    public Task DeleteFileAsync(string path, CancellationToken ct) { System.IO.File.Delete(Map(path)); return Task.CompletedTask; }
    /// <summary>
    /// Directory.Delete without the recursive flag throws if the directory is not empty.
    /// </summary>
    public Task DeleteDirectoryAsync(string path, CancellationToken ct) { Directory.Delete(Map(path)); return Task.CompletedTask; }

    public Task RenameAsync(string from, string to, CancellationToken ct)
    {
        var fromM = Map(from);
        // Directories and files need different move calls; both ends go through Map, so a rename
        // cannot leave the root.
        if (Directory.Exists(fromM)) Directory.Move(fromM, Map(to));
        else System.IO.File.Move(fromM, Map(to));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Permissions are absent from Capabilities, and this method always throws.
    /// </summary>
    public Task SetPermissionsAsync(string path, int mode, CancellationToken ct) =>
        throw new NotSupportedException("Permissions are not supported on local folders.");

    public Task SetModifiedTimeAsync(string path, DateTime utc, CancellationToken ct)
    {
        var p = Map(path);
        if (Directory.Exists(p)) Directory.SetLastWriteTimeUtc(p, utc);
        else System.IO.File.SetLastWriteTimeUtc(p, utc);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the flag is cleared; streams returned by the Open methods are not tracked here and must
    /// be disposed by the caller.
    /// </summary>
    public ValueTask DisposeAsync() { _connected = false; return ValueTask.CompletedTask; }
}
