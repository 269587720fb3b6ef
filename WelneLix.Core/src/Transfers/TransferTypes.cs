using WelneLix.Core.Protocols;

namespace WelneLix.Core.Transfers;

public enum TransferDirection
{
    Upload,
    Download
}

public enum TransferStatus
{
    /// <summary>
    /// Queued is the zero value, so a new default status reads Queued.
    /// </summary>
    Queued,
    Running,
    Paused,
    Completed,
    Failed,
    Skipped,
    Cancelled
}

/// <summary>
/// What to do when the target already exists.
/// </summary>
public enum OverwriteAction
{
    /// <summary>
    /// Ask is the zero value, so default(OverwriteAction) is Ask, not Overwrite.
    /// </summary>
    Ask,
    Overwrite,
    Resume,
    Skip,
    OverwriteIfNewer,
    OverwriteIfDifferentSize,
    Rename
}
