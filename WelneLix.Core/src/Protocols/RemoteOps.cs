namespace WelneLix.Core.Protocols;

/// <summary>
/// Recursive operations composed from the primitives on <see cref="IRemoteSession"/>.
/// Shared by FTP and SFTP so delete/permissions semantics are identical.
/// </summary>
public static class RemoteOps
{
    /// <summary>
    /// Depth-first: the contents of a directory are removed before the directory itself, because
    /// servers refuse to delete a non-empty directory.
    /// </summary>
    public static async Task DeleteRecursiveAsync(IRemoteSession s, string path, CancellationToken ct)
    {
        var items = await s.ListAsync(path, ct).ConfigureAwait(false);
        foreach (var item in items)
        {
            // Some servers list the dot entries. Recursing into them would revisit the same or the
            // parent directory.
            if (item.Name is "." or "..") continue;
            // A symlink to a directory is deleted as a file, so the delete never follows the link
            // into its target tree.
            if (item.IsDirectory && !item.IsSymlink)
                await DeleteRecursiveAsync(s, item.FullPath, ct).ConfigureAwait(false);
            else
                await s.DeleteFileAsync(item.FullPath, ct).ConfigureAwait(false);
        }
        await s.DeleteDirectoryAsync(path, ct).ConfigureAwait(false);
    }

    /// <summary>Apply numeric permissions to an entry and (optionally) every child beneath it.</summary>
    public static async Task ChmodRecursiveAsync(IRemoteSession s, string path, int fileMode, int dirMode,
        bool applyToFiles, bool applyToDirs, CancellationToken ct)
    {
        var items = await s.ListAsync(path, ct).ConfigureAwait(false);
        foreach (var item in items)
        {
            // Symlinks are skipped so modes are never applied through a link to its target.
            if (item.Name is "." or ".." || item.IsSymlink) continue;
            if (item.IsDirectory)
            {
                await ChmodRecursiveAsync(s, item.FullPath, fileMode, dirMode, applyToFiles, applyToDirs, ct).ConfigureAwait(false);
                // Children are handled before their directory, so a restrictive dirMode cannot
                // block listing them partway through.
                if (applyToDirs) await s.SetPermissionsAsync(item.FullPath, dirMode, ct).ConfigureAwait(false);
            }
            else if (applyToFiles)
            {
                await s.SetPermissionsAsync(item.FullPath, fileMode, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Create a directory tree (mkdir -p) by walking up until something exists.</summary>
    public static async Task EnsureDirectoryAsync(IRemoteSession s, string path, CancellationToken ct)
    {
        // Normalize first so "/a//b/" and "/a/b" stop at the same root, and "/" ends the
        // recursion.
        path = RemotePath.Normalize(path);
        if (path == "/")
            return;
        if (await s.StatAsync(path, ct).ConfigureAwait(false) != null)
            return;
        // Parents are created before children. For "/a/b/c" with only "/a" present, this creates
        // "/a/b" and then "/a/b/c".
        await EnsureDirectoryAsync(s, RemotePath.Parent(path), ct).ConfigureAwait(false);
        await s.CreateDirectoryAsync(path, ct).ConfigureAwait(false);
    }
}
