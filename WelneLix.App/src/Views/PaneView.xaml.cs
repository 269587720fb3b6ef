/*
 * Code-behind for a file-list pane: a DataGrid of FileEntry items and a path box, driven by the
 * BrowserViewModel found in DataContext. Navigation (open, up, refresh, go) is done here through
 * the view model, while transfers, file commands, drops and context-menu contents are raised as
 * events for an owner to carry out. Dragging takes three steps: a left press on a row arms a drag,
 * a move past the system threshold starts it, and a drop is accepted only from the opposite kind
 * of pane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using WelneLix.App.ViewModels;

namespace WelneLix.App.Views;

public partial class PaneView : UserControl
{
    /// <summary>
    /// Carries a List&lt;FileEntry&gt; from a remote pane; Grid_Drop reads it back only in a local
    /// pane.
    /// </summary>
    public const string RemoteDragFormat = "WelneLix.RemoteEntries";
    /// <summary>
    /// Set with the value true next to FileDrop on every local drag.
    /// </summary>
    public const string LocalDragFormat = "WelneLix.LocalEntries";

    /// <summary>
    /// Position is taken relative to the root element (GetPosition(null)) on both press and move,
    /// so the two readings can be subtracted.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Armed only by a press on a row, and cleared once a drag starts, so one press starts at most
    /// one DoDragDrop.
    /// </summary>
    private bool _maybeDrag;

    public PaneView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // The permission and owner columns only apply to remote panes.
            bool remote = ViewModel?.IsRemote ?? false;
            // With no view model the pane counts as local and the columns stay collapsed.
            PermColumn.Visibility = OwnerColumn.Visibility = remote ? Visibility.Visible : Visibility.Collapsed;
        };
    }

    public BrowserViewModel? ViewModel => DataContext as BrowserViewModel;

    /// <summary>Selected, non-parent entries (empty when nothing transferable is selected).</summary>
    public IReadOnlyList<FileEntry> SelectedEntries =>
        Grid.SelectedItems.OfType<FileEntry>().Where(e => !e.IsParent).ToList();

    public event Action<PaneView, IReadOnlyList<FileEntry>>? TransferRequested;
    public event Action<PaneView, string[], string?>? LocalFilesDropped;          // paths, target dir
    public event Action<PaneView, IReadOnlyList<FileEntry>, string?>? RemoteEntriesDropped; // entries, target dir
    public event Action<PaneView, ContextMenu, IReadOnlyList<FileEntry>>? ContextMenuRequested;
    public event Action<PaneView, string>? KeyCommand; // "delete","rename","mkdir","edit"

    public void FocusList() => Grid.Focus();

    public void FocusPath()
    {
        PathBox.Focus();
        PathBox.SelectAll();
    }

    /// <summary>
    /// Acts on SelectedItem alone: directories, the parent entry and drives are opened, and any
    /// other entry is sent as a one-item transfer.
    /// </summary>
    private async void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Ignore double clicks on column headers.
        if (e.OriginalSource is DependencyObject d && FindParent<DataGridColumnHeader>(d) is not null) return;
        if (Grid.SelectedItem is not FileEntry entry || ViewModel is null) return;
        if (entry.IsDirectory || entry.IsParent || entry.IsDrive)
            await ViewModel.OpenAsync(entry);
        else
            TransferRequested?.Invoke(this, new[] { entry });
    }

    /// <summary>
    /// Each case sets Handled before its first await, because the routed event continues as soon as
    /// this async void handler yields.
    /// </summary>
    private async void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (ViewModel is null) return;
        switch (e.Key)
        {
            case Key.Enter:
                // With no current FileEntry, Enter is left unhandled for the grid's own behaviour.
                // A file under the cursor transfers the whole selection, minus any parent entry.
                if (Grid.SelectedItem is FileEntry entry)
                {
                    e.Handled = true;
                    if (entry.IsDirectory || entry.IsParent || entry.IsDrive)
                        await ViewModel.OpenAsync(entry);
                    else
                        TransferRequested?.Invoke(this, SelectedEntries);
                }
                break;
            case Key.Back:
                e.Handled = true;
                await ViewModel.UpCommand.ExecuteAsync(null);
                break;
            case Key.F5:
                e.Handled = true;
                await ViewModel.RefreshAsync();
                break;
            case Key.Delete:
                e.Handled = true;
                KeyCommand?.Invoke(this, "delete");
                break;
            case Key.F2:
                e.Handled = true;
                KeyCommand?.Invoke(this, "rename");
                break;
            case Key.F4:
                e.Handled = true;
                KeyCommand?.Invoke(this, "edit");
                break;
            case Key.F7:
                e.Handled = true;
                KeyCommand?.Invoke(this, "mkdir");
                break;
        }
    }

    private void PathBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Go is executed without being awaited, and focus moves back to the list straight
            // away.
            ViewModel?.GoCommand.Execute(null);
            Grid.Focus();
        }
    }

    private void NewFolder_Click(object sender, RoutedEventArgs e) => KeyCommand?.Invoke(this, "mkdir");

    private void Grid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Assumes the grid has a ContextMenu. It is emptied on each opening so that handlers
        // rebuild it for the current selection.
        var menu = Grid.ContextMenu!;
        menu.Items.Clear();
        ContextMenuRequested?.Invoke(this, menu, SelectedEntries);
        if (menu.Items.Count == 0) e.Handled = true; // suppress empty menu
    }

    // ---- Drag and drop ----------------------------------------------------

    private void Grid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(null);
        // Presses on headers or empty grid space leave the drag disarmed.
        _maybeDrag = e.OriginalSource is DependencyObject d && FindParent<DataGridRow>(d) is not null;
    }

    private void Grid_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_maybeDrag || e.LeftButton != MouseButtonState.Pressed || ViewModel is null) return;
        var delta = e.GetPosition(null) - _dragStart;
        // Both axes must stay under their thresholds to wait; with thresholds of 4, a move of
        // (3,3) waits, while (5,0) starts the drag.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        _maybeDrag = false;

        var selected = SelectedEntries;
        // Selecting only the parent entry yields an empty list, so no drag starts.
        if (selected.Count == 0) return;

        var data = new DataObject();
        if (ViewModel.IsRemote)
        {
            // Remote entries keep their identity inside the app.
            data.SetData(RemoteDragFormat, selected.ToList());
        }
        else
        {
            // Local entries can be dropped into Explorer or a remote pane.
            data.SetData(DataFormats.FileDrop, selected.Where(s => !s.IsDrive).Select(s => s.FullPath).ToArray());
            data.SetData(LocalDragFormat, true);
        }
        // Blocks until the drop finishes and offers only a copy.
        DragDrop.DoDragDrop(Grid, data, DragDropEffects.Copy);
    }

    private void Grid_DragOver(object sender, DragEventArgs e)
    {
        // Accepts only the opposite pane kind: remote panes take FileDrop (local panes or the
        // shell), local panes take RemoteDragFormat. Local-to-local drops show no effect.
        bool ok = ViewModel is not null &&
                  (ViewModel.IsRemote ? e.Data.GetDataPresent(DataFormats.FileDrop) : e.Data.GetDataPresent(RemoteDragFormat));
        e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>The nearest ancestor of type T, or null. Text runs are not visuals, so they go up the logical tree.</summary>
    private static T? FindParent<T>(DependencyObject? d) where T : DependencyObject
    {
        // Stops at the first ancestor of type T, or at the root, which yields null.
        while (d is not null and not T)
            d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        return d as T;
    }

    private void Grid_Drop(object sender, DragEventArgs e)
    {
        if (ViewModel is null) return;
        string? targetDir = null;
        // Only a drop onto a directory row other than the parent entry picks a target; otherwise
        // null is passed on.
        if (e.OriginalSource is DependencyObject d &&
            FindParent<DataGridRow>(d)?.Item is FileEntry row && row.IsDirectory && !row.IsParent)
            targetDir = row.FullPath;

        if (ViewModel.IsRemote)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
                LocalFilesDropped?.Invoke(this, paths, targetDir);
        }
        else if (e.Data.GetData(RemoteDragFormat) is List<FileEntry> entries)
        {
            RemoteEntriesDropped?.Invoke(this, entries, targetDir);
        }
        // Marked handled even when neither expected format was present.
        e.Handled = true;
    }
}
