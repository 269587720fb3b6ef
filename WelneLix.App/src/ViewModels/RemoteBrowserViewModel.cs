/*
 * Browses a remote directory through the connection tab's session. It adds a ".." entry except at
 * the root and hides dot-prefixed names unless the hidden-files setting is on. Opening a file
 * passes it to the tab's edit flow.
 */
using WelneLix.Core.Protocols;
using WelneLix.App.Converters;

namespace WelneLix.App.ViewModels;

public sealed class RemoteBrowserViewModel(ConnectionTabViewModel tab) : BrowserViewModel
{
    public override string Title => tab.Site.Name;
    public override bool IsRemote => true;
    public override string ParentOf(string path) => RemotePath.Parent(path);

    protected override async Task<List<FileEntry>> LoadAsync(string path)
    {
        var items = await tab.UseSessionAsync(async (s, ct) => await s.ListAsync(path, ct));
        var list = new List<FileEntry>();
        // Only the exact path "/" counts as the root. For "/var/log", the ".." entry points to
        // whatever RemotePath.Parent returns.
        if (path != "/")
            list.Add(new FileEntry { Name = "..", FullPath = RemotePath.Parent(path), IsParent = true, IsDirectory = true });
        // The setting is read once per load, so a toggle only takes effect when the directory is
        // next loaded.
        bool hidden = AppServices.Settings.ShowHiddenFiles;
        list.AddRange(items
            .Where(i => hidden || !i.Name.StartsWith('.'))
            .Select(FileEntry.FromRemote));
        return list;
    }

    protected override Task OpenFileAsync(FileEntry e) => tab.EditAsync(e);
}
