/*
 * Browses the local file system for the shared browser base. LoadAsync turns a path into a list of
 * FileEntry rows, and the special path "This PC" yields drives plus a few user folders instead of
 * a directory listing. ParentOf links the two modes, so walking up from a drive root leads back to
 * "This PC". Creating, renaming and deleting act on disk first and then call RefreshAsync so the
 * listing shows the change.
 */
using System.Diagnostics;
using FileEntry = WelneLix.App.ViewModels.FileEntry;

namespace WelneLix.App.ViewModels;

/// <summary>Local file-system browser. CurrentPath == "This PC" lists drives
/// and the special folders.</summary>
public sealed class LocalBrowserViewModel : BrowserViewModel
{
    public const string ThisPc = "This PC";

    public override string Title => "Local";
    public override bool IsRemote => false;

    public override string ParentOf(string path)
    {
        // "This PC" is the top of the tree, so its parent is itself.
        if (path == ThisPc) return ThisPc;
        // GetParent returns null at a root, so "C:\" maps to "This PC".
        return Directory.GetParent(path)?.FullName ?? ThisPc;
    }

    /// <summary>
    /// Runs on the thread pool because drive queries and directory enumeration block on I/O.
    /// </summary>
    protected override Task<List<FileEntry>> LoadAsync(string path) => Task.Run(() =>
    {
        var list = new List<FileEntry>();
        if (path == ThisPc)
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                string label = drive.Name;
                // Reading a drive's volume label or free space can throw, and on failure the row
                // keeps the bare drive name.
                try
                {
                    if (drive.IsReady)
                        label = $"{drive.Name.TrimEnd('\\')} {drive.VolumeLabel} " +
                                $"({Converters.Format.Bytes(drive.AvailableFreeSpace)} free)";
                }
                catch { }
                list.Add(new FileEntry
                {
                    Name = label,
                    FullPath = drive.RootDirectory.FullName,
                    IsDrive = true,
                    IsDirectory = true,
                    Type = drive.DriveType.ToString()
                });
            }
            // Special folders for convenience
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (var (name, p) in new[]
            {
                ("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.Desktop)),
                ("Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
                ("Downloads", Path.Combine(home, "Downloads")),
                ("Home", home)
            })
            {
                // Folders that do not exist on this machine are left out.
                if (Directory.Exists(p))
                    list.Add(new FileEntry { Name = name, FullPath = p, IsDirectory = true, Type = "Folder" });
            }
            return list;
        }

        var dir = new DirectoryInfo(path);
        if (!dir.Exists) throw new DirectoryNotFoundException(path);
        // The ".." row comes first, and at a drive root ParentOf makes it lead back to "This PC".
        list.Add(new FileEntry { Name = "..", FullPath = ParentOf(dir.FullName), IsParent = true, IsDirectory = true });
        bool hidden = AppServices.Settings.ShowHiddenFiles;
        // With ShowHiddenFiles on, AttributesToSkip is 0 and nothing is skipped; otherwise hidden
        // and system entries are dropped, and unreadable entries are ignored rather than failing
        // the listing.
        foreach (var info in dir.EnumerateFileSystemInfos("*",
            new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = hidden
                ? 0
                : FileAttributes.Hidden | FileAttributes.System }))
        {
            list.Add(FileEntry.FromLocal(info));
        }
        return list;
    });

    protected override Task OpenFileAsync(FileEntry e)
    {
        // Shell execution opens the file with its associated program.
        Process.Start(new ProcessStartInfo(e.FullPath) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    // File-operation helpers ------------------

    public Task CreateFolderAsync(string name)
    {
        // The name is resolved against CurrentPath, and CreateDirectory does nothing if the folder
        // already exists.
        Directory.CreateDirectory(Path.Combine(CurrentPath, name));
        return RefreshAsync();
    }

    public Task RenameAsync(FileEntry e, string newName)
    {
        // The entry stays in its own parent folder and only its name changes.
        string target = Path.Combine(Path.GetDirectoryName(e.FullPath)!, newName);
        if (e.IsDirectory) Directory.Move(e.FullPath, target);
        else File.Move(e.FullPath, target);
        return RefreshAsync();
    }

    public async Task DeleteAsync(IEnumerable<FileEntry> entries)
    {
        // Entries go to the recycle bin one at a time on a background thread; an exception ends
        // the loop, propagates through the await and skips the refresh.
        await Task.Run(() =>
        {
            foreach (var e in entries)
            {
                if (e.IsDirectory)
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(e.FullPath,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                else
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(e.FullPath,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
        });
        await RefreshAsync();
    }
}
