using System.IO.Enumeration;
using WelneLix.Core.Protocols;
using WelneLix.Core.Transfers;

namespace WelneLix.Core.Sync;

public sealed class SyncOptions
{
    public SyncDirection Direction { get; set; }
    /// <summary>Delete what exists only on the target side (never with Both).</summary>
    public bool DeleteExtraneous { get; set; }
    public bool CompareSizeOnly { get; set; }
    public bool Recursive { get; set; } = true;
    public TimeSpan TimeTolerance { get; set; } = TimeSpan.FromSeconds(2);
    /// <summary>Names or * and ? wildcards, matched against each entry's name ignoring case.</summary>
    public List<string> Exclude { get; set; } = new();
}

/// <summary>One compared path. Sizes are null for folders and for the side that lacks it.</summary>
public sealed class SyncEntry
{
    /// <summary>'/'-separated, relative to the compared folders.</summary>
    public required string RelativePath { get; init; }
    public bool IsDirectory { get; init; }
    public DiffKind Kind { get; init; }
    public long? LocalSize { get; init; }
    public DateTime? LocalModifiedUtc { get; init; }
    public long? RemoteSize { get; init; }
    public DateTime? RemoteModifiedUtc { get; init; }
}

/// <summary>Compares a local folder with a remote one, and plans the transfers that make them alike.</summary>
public static class FolderComparer
{
    public static async Task<List<SyncEntry>> CompareAsync(string localDir, IRemoteSession session, string remoteDir,
        SyncOptions options, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var result = new List<SyncEntry>();
        await WalkAsync(localDir, session, remoteDir, "", options, progress, result, ct).ConfigureAwait(false);
        return result;
    }

    private static async Task WalkAsync(string localDir, IRemoteSession session, string remoteDir, string rel,
        SyncOptions o, IProgress<string>? progress, List<SyncEntry> result, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        progress?.Report(remoteDir);
        var local = new DirectoryInfo(localDir).EnumerateFileSystemInfos()
            .Where(e => !Excluded(e.Name, o)).ToDictionary(e => e.Name);
        var remote = (await session.ListAsync(remoteDir, ct).ConfigureAwait(false))
            .Where(i => i.Name is not ("." or "..") && !Excluded(i.Name, o)).ToDictionary(i => i.Name);

        foreach (var name in local.Keys.Union(remote.Keys).Order(StringComparer.Ordinal))
        {
            var path = rel.Length == 0 ? name : rel + "/" + name;
            local.TryGetValue(name, out var l);
            remote.TryGetValue(name, out var r);
            var localIsDir = l is DirectoryInfo;
            // A folder on one side only is one entry; it is not walked.
            if (r is null) result.Add(Entry(path, localIsDir, DiffKind.LocalOnly, l, null));
            else if (l is null) result.Add(Entry(path, r.IsDirectory, DiffKind.RemoteOnly, null, r));
            else if (localIsDir != r.IsDirectory) result.Add(Entry(path, localIsDir, DiffKind.TypeConflict, l, r));
            else if (localIsDir)
            {
                result.Add(Entry(path, true, DiffKind.Same, l, r));
                if (o.Recursive)
                    await WalkAsync(l.FullName, session, RemotePath.Combine(remoteDir, name), path, o, progress, result, ct).ConfigureAwait(false);
            }
            else result.Add(Entry(path, false, CompareFiles((FileInfo)l, r, o), l, r));
        }
    }

    private static DiffKind CompareFiles(FileInfo l, RemoteItem r, SyncOptions o)
    {
        if (l.Length != r.Size) return DiffKind.SizeDiffers;
        if (o.CompareSizeOnly || r.ModifiedUtc is not { } remoteTime) return DiffKind.Same;
        var diff = l.LastWriteTimeUtc - remoteTime;
        // Times within the tolerance count as equal: servers round them, some to the minute.
        if (diff.Duration() <= o.TimeTolerance) return DiffKind.Same;
        return diff > TimeSpan.Zero ? DiffKind.LocalNewer : DiffKind.RemoteNewer;
    }

    private static SyncEntry Entry(string path, bool isDir, DiffKind kind, FileSystemInfo? l, RemoteItem? r) => new()
    {
        RelativePath = path,
        IsDirectory = isDir,
        Kind = kind,
        LocalSize = l is FileInfo f ? f.Length : null,
        LocalModifiedUtc = l?.LastWriteTimeUtc,
        RemoteSize = r is { IsDirectory: false } ? r.Size : null,
        RemoteModifiedUtc = r?.ModifiedUtc,
    };

    private static bool Excluded(string name, SyncOptions o) =>
        o.Exclude.Any(pattern => FileSystemName.MatchesSimpleExpression(pattern, name, ignoreCase: true));

    /// <summary>
    /// Upload makes the remote like the local, Download the local like the remote; with
    /// DeleteExtraneous what the target alone has is deleted. Both copies each one-sided entry
    /// across, the newer side wins, and nothing is deleted. Same and TypeConflict plan nothing.
    /// </summary>
    public static List<TransferItem> Plan(List<SyncEntry> diff, string localDir, string remoteDir, SyncOptions options, TransferTarget target)
    {
        var plan = new List<TransferItem>();
        foreach (var e in diff)
        {
            var direction = options.Direction switch
            {
                SyncDirection.Upload => e.Kind is DiffKind.LocalOnly or DiffKind.LocalNewer or DiffKind.RemoteNewer or DiffKind.SizeDiffers
                    ? TransferDirection.Upload : (TransferDirection?)null,
                SyncDirection.Download => e.Kind is DiffKind.RemoteOnly or DiffKind.LocalNewer or DiffKind.RemoteNewer or DiffKind.SizeDiffers
                    ? TransferDirection.Download : null,
                _ => e.Kind switch
                {
                    DiffKind.LocalOnly or DiffKind.LocalNewer => TransferDirection.Upload,
                    DiffKind.RemoteOnly or DiffKind.RemoteNewer => TransferDirection.Download,
                    DiffKind.SizeDiffers => e.LocalModifiedUtc >= e.RemoteModifiedUtc ? TransferDirection.Upload : TransferDirection.Download,
                    _ => null,
                },
            };
            // A delete keeps the side it acts on in its direction: Upload deletes on the server.
            var delete = direction is null && options.DeleteExtraneous && options.Direction != SyncDirection.Both
                && e.Kind == (options.Direction == SyncDirection.Upload ? DiffKind.RemoteOnly : DiffKind.LocalOnly);
            if (delete) direction = options.Direction == SyncDirection.Upload ? TransferDirection.Upload : TransferDirection.Download;
            if (direction is not { } d) continue;
            var up = d == TransferDirection.Upload;
            plan.Add(new TransferItem
            {
                Direction = d,
                Target = target,
                LocalPath = Path.Combine(localDir, e.RelativePath.Replace('/', Path.DirectorySeparatorChar)),
                RemotePath = RemotePath.Combine(remoteDir, e.RelativePath),
                IsDirectory = e.IsDirectory,
                IsDelete = delete,
                Overwrite = OverwriteAction.Overwrite,
                Size = (up ? e.LocalSize : e.RemoteSize) ?? 0,
                SourceModifiedUtc = up ? e.LocalModifiedUtc : e.RemoteModifiedUtc,
            });
        }
        return plan;
    }
}
