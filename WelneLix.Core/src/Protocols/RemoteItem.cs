namespace WelneLix.Core.Protocols;

/// <summary>One entry of a remote listing or stat, whatever the protocol.</summary>
public sealed class RemoteItem
{
    public required string Name { get; init; }
    public required string FullPath { get; init; }
    public bool IsDirectory { get; init; }
    public bool IsSymlink { get; init; }
    public string? LinkTarget { get; init; }
    public long Size { get; init; }
    public DateTime? ModifiedUtc { get; init; }
    /// <summary>Unix permission bits (0x1ED is 0755), null when the server sends none.</summary>
    public int? Mode { get; init; }
    public string? Owner { get; init; }
    public string? Group { get; init; }

    /// <summary>"drwxr-xr-x" style text, empty when the mode is unknown.</summary>
    public string PermissionsText => Mode is { } m ? UnixMode.ToSymbolic(m, IsDirectory, IsSymlink) : "";
}
