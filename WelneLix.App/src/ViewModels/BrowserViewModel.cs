/*
 * Abstract base for a file-browsing pane: subclasses supply directory listing, parent resolution
 * and file opening, and this class keeps the history, filter and status. Every load goes through
 * TryLoadAsync, which sorts the result into _all, filters it into Entries and writes a summary to
 * Status. Callers change CurrentPath and the back/forward stacks only after a load succeeds, so a
 * failed load keeps the last good location.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelneLix.App.Converters;
using WelneLix.Core.Logging;

namespace WelneLix.App.ViewModels;

/// <summary>Shared navigation / filtering / selection state for a file pane.</summary>
public abstract partial class BrowserViewModel : ObservableObject
{
    /// <summary>
    /// The filtered view of _all, cleared and refilled in place by ApplyFilter so bound views get
    /// change notifications.
    /// </summary>
    public ObservableCollection<FileEntry> Entries { get; } = new();

    [ObservableProperty] private string _currentPath = "";
    [ObservableProperty] private string _pathInput = "";
    [ObservableProperty] private string _filter = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private FileEntry? _selected;

    public abstract string Title { get; }
    public abstract bool    IsRemote { get; }

    /// <summary>Return the entries for <paramref name="path"/>. Throw to report failure.</summary>
    protected abstract Task<List<FileEntry>> LoadAsync(string path);

    /// <summary>Called when the user activates a non-directory entry.</summary>
    protected abstract Task OpenFileAsync(FileEntry e);

    /// <summary>
    /// Visited paths for Back and Forward; any new navigation to a different path empties _forward.
    /// </summary>
    private readonly Stack<string> _back    = new();
    private readonly Stack<string> _forward = new();
    private List<FileEntry> _all = new();

    [RelayCommand]
    public async Task NavigateAsync(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        if (await TryLoadAsync(path))
        {
            // The old path is pushed only when it is non-empty and differs from the target, so the
            // first load and reloads of the same path leave history unchanged.
            if (!string.IsNullOrEmpty(CurrentPath) && CurrentPath != path)
            {
                _back.Push(CurrentPath);
                _forward.Clear();
            }
            CurrentPath = path;
        }
        // Snap back to the last good location if we couldn't reach `path`.
        PathInput = CurrentPath;
    }

    [RelayCommand] private Task GoAsync()      => NavigateAsync(PathInput.Trim());
    /// <summary>
    /// Reloads the current path without touching history or PathInput.
    /// </summary>
    [RelayCommand] public  Task RefreshAsync() => TryLoadAsync(CurrentPath);
    [RelayCommand] private Task UpAsync()      => NavigateAsync(ParentOf(CurrentPath));
    [RelayCommand]
    private async Task BackAsync()
    {
        if (_back.Count == 0) return;
        var p = _back.Pop();
        // On success the path being left moves onto the forward stack, and both CurrentPath and
        // PathInput take the restored path.
        if (await TryLoadAsync(p)) { _forward.Push(CurrentPath); CurrentPath = PathInput = p; }
    }
    [RelayCommand]
    private async Task ForwardAsync()
    {
        if (_forward.Count == 0) return;
        var p = _forward.Pop();
        if (await TryLoadAsync(p)) { _back.Push(CurrentPath); CurrentPath = PathInput = p; }
    }

    [RelayCommand]
    public async Task OpenAsync(FileEntry? e)
    {
        if (e is null) return;
        // Parent and drive entries are navigated into like directories.
        if (e.IsDirectory || e.IsParent || e.IsDrive) await NavigateAsync(e.FullPath);
        else await OpenFileAsync(e);
    }

    /// <summary>Return the parent location of <paramref name="path"/>.</summary>
    public abstract string ParentOf(string path);

    /// <summary>Re-apply the filter when the filter text changes.</summary>
    partial void OnFilterChanged(string value) => ApplyFilter();

    private async Task<bool> TryLoadAsync(string path)
    {
        IsBusy = true;
        Status = "Loading...";
        try
        {
            var list = await LoadAsync(path);
            // Ordinal comparison keeps the sort order independent of culture.
            _all = list.OrderBy(i => i.SortKey, StringComparer.Ordinal).ToList();
            ApplyFilter();
            // The parent entry is excluded from both counts. For example, "..", two folders and
            // three files gives "2 folders, 3 files".
            var files = _all.Count(i => !i.IsDirectory && !i.IsParent && !i.IsDrive);
            var dirs  = _all.Count(i => i.IsDirectory && !i.IsParent);
            Status = $"{dirs} folders, {files} files, {Format.Bytes(_all.Where(i => !i.IsDirectory).Sum(i => i.Size))}";
            return true;
        }
        catch (Exception ex)
        {
            // When LoadAsync throws, _all and Entries keep the previous listing, and the false
            // result stops callers from moving CurrentPath.
            Status = "Error: " + ex.Message;
            Log.Error(Title, $"Listing {path} failed: {ex.Message}");
            return false;
        }
        finally { IsBusy = false; }
    }

    private void ApplyFilter()
    {
        // An empty filter shows everything. Otherwise, entries match on a case-insensitive
        // substring of Name, and the parent entry is always kept.
        Entries.Clear();
        foreach (var item in _all)
            if (string.IsNullOrEmpty(Filter) || item.IsParent
                || item.Name.Contains(Filter, StringComparison.OrdinalIgnoreCase))
                Entries.Add(item);
    }
}
