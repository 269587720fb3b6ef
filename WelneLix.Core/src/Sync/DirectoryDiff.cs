using WelneLix.Core.Protocols;

namespace WelneLix.Core.Sync;

/// <summary>
/// Same is the zero value, so an unset DiffKind reads as Same.
/// </summary>
public enum DiffKind
{
    Same,
    LocalOnly,
    RemoteOnly,
    LocalNewer,
    RemoteNewer,
    SizeDiffers,
    TypeConflict
}

public enum SyncDirection
{
    /// <summary>Local to remote.</summary>
    Upload,

    /// <summary>Remote to local.</summary>
    Download,

    /// <summary>Both directions.</summary>
    Both
}
