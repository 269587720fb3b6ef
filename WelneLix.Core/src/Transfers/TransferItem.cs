using CommunityToolkit.Mvvm.ComponentModel;

namespace WelneLix.Core.Transfers;

/// <summary>One queued transfer (file or whole directory).</summary>
public sealed partial class TransferItem : ObservableObject
{
    /// <summary>
    /// Assigned once per instance, so two items with identical paths still have distinct ids.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    public required TransferDirection Direction { get; init; }
    /// <summary>Absolute local path (file or folder).</summary>
    public required string LocalPath { get; set; }
    /// <summary>Remote path inside the share (relative to root, e.g. "Movies/a.mkv").</summary>
    public required string RemotePath { get; set; }
    public required TransferTarget Target { get; init; }
    public bool IsDirectory { get; init; }
    public OverwriteAction Overwrite { get; set; } = OverwriteAction.Ask;

    /// <summary>Source file's last-modified time (UTC) from when the transfer was queued, if known.</summary>
    public DateTime? SourceModifiedUtc { get; set; }

    /// <summary>True for delete operations, no byte transfer.</summary>
    public bool IsDelete { get; init; }

    /// <summary>
    /// Remote paths use '/', so downloads swap it for the local separator before taking the last
    /// segment: "Movies/a.mkv" gives "a.mkv".
    /// </summary>
    public string FileName => Direction is TransferDirection.Upload
        ? Path.GetFileName(LocalPath)
        : Path.GetFileName(RemotePath.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>Human-readable source of this transfer (shown in the queue).</summary>
    public string Source => Direction is TransferDirection.Upload
        ? LocalPath
        : $"{Target.Label}:{RemotePath}";

    /// <summary>Human-readable destination of this transfer (shown in the queue).</summary>
    public string Destination => Direction is TransferDirection.Upload
        ? $"{Target.Label}:{RemotePath}"
        : LocalPath;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Percent))]
    private long _size;

    /// <summary>
    /// Percent is capped at 100, so 150 bytes done of a 100-byte Size still shows 100.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Percent))]
    private long _transferred;

    /// <summary>
    /// Status also refreshes Percent because a zero-size item reads 0% until Completed and then
    /// 100%, so an empty file jumps straight from 0 to 100.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Percent))]
    private TransferStatus _status = TransferStatus.Queued;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private int _attempts;

    /// <summary>Currently best-estimated speed (bytes/sec) while running.</summary>
    [ObservableProperty]
    private double _bytesPerSecond;

    /// <summary>Remaining time to completion, or null when it can't be estimated yet.</summary>
    [ObservableProperty]
    private TimeSpan? _eta;

    [ObservableProperty]
    private DateTime? _finishedAt;

    /// <summary>Progress in percent (0–100).</summary>
    public double Percent => Size > 0
        ? Math.Min(100.0, Transferred * 100.0 / Size)
        : (Status == TransferStatus.Completed ? 100 : 0);

    /// <summary>
    /// Only these four statuses end an item; every other status counts as still pending.
    /// </summary>
    public bool IsFinished => Status is TransferStatus.Completed
        or TransferStatus.Failed or TransferStatus.Cancelled or TransferStatus.Skipped;

    internal CancellationTokenSource? Cts;

    /// <summary>True while a user-requested pause/remove is in flight, so a cancellation maps to the right status.</summary>
    internal bool PauseRequested;
}
