using System.IO;
using WelneLix.Core.Protocols;

namespace WelneLix.App.ViewModels;

/// <summary>One row in a file pane. Local and remote panes share this shape so the UI does not
/// need to know which side a listing came from.</summary>
public sealed class FileEntry
{
    public required string Name { get; init; }

    /// <summary>The remote path for remote rows, the local path for local rows.</summary>
    public required string FullPath { get; init; }

    public bool IsDirectory { get; init; }
    public bool IsParent { get; init; }
    public bool IsDrive { get; init; }
    public bool IsSymlink { get; init; }

    public long Size { get; init; }

    public DateTime? Modified { get; init; }

    /// <summary>Pre-rendered so the UI does not allocate a new string per row per frame. </summary>
    public string Permissions { get; init; } = "";

    public int? Mode { get; init; }
    public string Owner { get; init; } = "";
    public string Type { get; init; } = "";

    /// <summary>Segoe MDL2 glyph for the row's icon.</summary>
    public string Glyph => IsParent ? "\uE74A" :   // Up
                           IsDrive ? "\uEDA2" :    // InternalStorage
                           IsDirectory ? "\uE8B7" : // Folder
                           IsSymlink ? "\uE71B" :   // Link
                           "\uE8A5";                // Page

    /// <summary>
    /// Directories report null so the size column stays blank for folders instead of showing 0.
    /// </summary>
    public long? SizeOrNull => IsDirectory ? null : Size;

    /// <summary>Folders first, then files; each group sorted case-insensitively.</summary>
    public string SortKey => (IsParent ? "0" : (IsDirectory || IsDrive ? "1" : "2")) + Name.ToLowerInvariant();

    /// <summary>
    /// Permissions joins the text form with the octal mode when the server sent one. Owner shows
    /// "owner:group" only when an owner is known; an empty owner gives an empty string even if a
    /// group is set.
    /// </summary>
    public static FileEntry FromRemote(RemoteItem i) => new()
    {
        Name = i.Name,
        FullPath = i.FullPath,
        IsDirectory = i.IsDirectory,
        IsSymlink = i.IsSymlink,
        Size = i.Size,
        Modified = i.ModifiedUtc,
        Mode = i.Mode,
        Permissions = i.PermissionsText + (i.Mode is { } m ? $" ({UnixMode.ToOctal(m)})" : ""),
        Owner = string.IsNullOrEmpty(i.Owner) ? "" : $"{i.Owner}:{i.Group}",
        Type = i.IsDirectory ? "Folder" : TypeOf(i.Name),
    };

    /// <summary>
    /// Only ReadOnly, Hidden and System are kept. For a plain file the masked value is zero, which
    /// prints as "0" and becomes "". ReadOnly|Hidden prints as "ReadOnly, Hidden". Any reparse
    /// point is flagged as a symlink. Directories get size 0.
    /// </summary>
    public static FileEntry FromLocal(FileSystemInfo e) => new()
    {
        Name = e.Name,
        FullPath = e.FullName,
        IsDirectory = (e.Attributes & FileAttributes.Directory) != 0,
        IsSymlink = (e.Attributes & FileAttributes.ReparsePoint) != 0,
        Size = e is FileInfo f ? f.Length : 0,
        Modified = e.LastWriteTimeUtc,
        Permissions = (e.Attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)).ToString().Replace("0", ""),
        Type = ((e.Attributes & FileAttributes.Directory) != 0) ? "Folder" : TypeOf(e.Name),
    };

    /// <summary>
    /// Uses only the last extension: "archive.tar.gz" gives "GZ file", and "README" gives "File".
    /// </summary>
    private static string TypeOf(string name)
    {
        var ext = Path.GetExtension(name);
        return string.IsNullOrEmpty(ext) ? "File" : ext.TrimStart('.').ToUpperInvariant() + " file";
    }
}
