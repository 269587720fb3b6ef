/*
 * Mirrors the shared transfer queue into an observable list and exposes three filtered views of
 * it: unfinished, failed or cancelled, and completed or skipped. It also keeps a status summary
 * line. Queue events may come from other threads, so they are marshalled onto the dispatcher
 * before the list changes. A 700 ms background timer rebuilds the summary and re-filters the views
 * only when the combined statuses have changed. Limit and parallelism properties write through to
 * settings and reapply them.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows.Data;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelneLix.App.Converters;
using WelneLix.Core.Transfers;
using WelneLix.App.Views;

namespace WelneLix.App.ViewModels;

public sealed partial class QueueViewModel : ObservableObject
{
    public ObservableCollection<TransferItem> Items { get; } = [];
    public ICollectionView Active { get; }
    public ICollectionView Failed { get; }
    public ICollectionView Done { get; }
    public event Action<TransferItem>? Finished;
    private readonly TransferQueue _q = AppServices.Queue;
    private readonly DispatcherTimer _timer;
    [ObservableProperty] private string _summary = "Queue empty";
    [ObservableProperty] private bool _isPaused;
    [ObservableProperty] private int _downloadLimitKiB;
    [ObservableProperty] private int _uploadLimitKiB;
    [ObservableProperty] private int _maxParallel;
    private int _lastStatusHash;

    public QueueViewModel()
    {
        // All three views share Items. A status change does not re-filter them by itself, which is
        // why the commands and timer call RefreshViews.
        Active = Filtered(i => !i.IsFinished);
        Failed = Filtered(i => i.Status is TransferStatus.Failed or TransferStatus.Cancelled);
        Done = Filtered(i => i.Status is TransferStatus.Completed or TransferStatus.Skipped);
        var d = Application.Current.Dispatcher;
        _q.ItemAdded += i => d.BeginInvoke(() => Items.Add(i));
        _q.ItemRemoved += i => d.BeginInvoke(() => Items.Remove(i));
        _q.ItemFinished += i => d.BeginInvoke(() =>
        {
            RefreshViews();
            Finished?.Invoke(i);
        });
        // This uses Invoke rather than BeginInvoke because the queue needs the dialog's answer
        // returned to its own thread. That thread waits until the user responds.
        _q.AskOverwrite = (item, existing) =>
            d.Invoke(() => OverwriteDialog.Ask(item, existing));
        // Backing fields are set directly so the generated change handlers do not fire during
        // construction. Firing them would write settings back and reapply them needlessly.
        _downloadLimitKiB = AppServices.Settings.DownloadLimitKiB;
        _uploadLimitKiB = AppServices.Settings.UploadLimitKiB;
        _maxParallel = AppServices.Settings.MaxParallelTransfers;
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(700), DispatcherPriority.Background, (_, _) => UpdateSummary(), d);
        _timer.Start();
    }

    private ICollectionView Filtered(Predicate<TransferItem> p)
    {
        var v = new CollectionViewSource { Source = Items }.View;
        v.Filter = o => o is TransferItem i && p(i);
        return v;
    }

    private void RefreshViews() { Active.Refresh(); Failed.Refresh(); Done.Refresh(); }

    private void UpdateSummary()
    {
        // Takes one snapshot so that every count and the status hash come from the same set of
        // items.
        var items = Items.ToList();
        int running = items.Count(i => i.Status == TransferStatus.Running);
        int queued = items.Count(i => i.Status == TransferStatus.Queued);
        int failed = items.Count(i => i.Status == TransferStatus.Failed);
        double bps = items.Where(i => i.Status == TransferStatus.Running).Sum(i => i.BytesPerSecond);
        // Math.Max stops an item whose Transferred exceeds Size from subtracting from the
        // remaining total.
        long left = items.Where(i => !i.IsFinished).Sum(i => Math.Max(0, i.Size - i.Transferred));
        // With nothing running or queued the text is "Idle", or "Idle - 2 failed" if two items
        // failed. Otherwise it reads, for example, "2 running, 1 queued, 3 MB left, 1.5 MB/s".
        Summary = running + queued == 0
            ? (failed > 0 ? $"Idle - {failed} failed" : "Idle")
            : $"{running} running, {queued} queued, {Format.Bytes(left)} left, {Format.Bytes((long)bps)}/s{(IsPaused ? " (paused)" : "")}";
        if (items.Any(i => i.Status == TransferStatus.Running || i.IsFinished)) RefreshViewsIfStatusChanged(items);
    }

    private void RefreshViewsIfStatusChanged(List<TransferItem> items)
    {
        // This is an order-sensitive fold of the statuses. Items with statuses s1 and s2 give
        // (17*31+s1)*31+s2, so adding, removing or changing any status normally alters the value.
        int h = items.Aggregate(17, (a, i) => a * 31 + (int)i.Status);
        if (h != _lastStatusHash) { _lastStatusHash = h; RefreshViews(); }
    }

    [RelayCommand]
    private void TogglePause()
    {
        // The flag is flipped before the queue call, so the next summary already shows "(paused)".
        IsPaused = !IsPaused;
        if (IsPaused) _q.Pause(); else _q.Resume();
    }

    private static IEnumerable<TransferItem> Sel(object? selection)
        => selection is System.Collections.IList l ? l.OfType<TransferItem>().ToList() : [];

    [RelayCommand] private void Retry(object? sel) { foreach (var i in Sel(sel)) _q.Retry(i); RefreshViews(); }
    [RelayCommand] private void Cancel(object? sel) { foreach (var i in Sel(sel)) _q.Cancel(i); RefreshViews(); }
    [RelayCommand] private void PauseItems(object? sel) { foreach (var i in Sel(sel)) _q.PauseItem(i); RefreshViews(); }
    /// <summary>
    /// No refresh is needed here, because the queue's ItemRemoved event removes the item from
    /// Items, and that updates the views.
    /// </summary>
    [RelayCommand] private void Remove(object? sel) { foreach (var i in Sel(sel)) _q.Remove(i); }
    [RelayCommand] private void ClearFinished() => _q.ClearFinished();
    [RelayCommand] private void RetryAllFailed() { foreach (var i in Items.Where(i => i.Status == TransferStatus.Failed).ToList()) _q.Retry(i); RefreshViews(); }
    [RelayCommand] private void CancelAll() { _q.CancelAll(); RefreshViews(); }

    partial void OnDownloadLimitKiBChanged(int value)
    {
        AppServices.Settings.DownloadLimitKiB = Math.Max(0, value);
        AppServices.ApplySettings();
    }
    partial void OnUploadLimitKiBChanged(int value)
    {
        AppServices.Settings.UploadLimitKiB = Math.Max(0, value);
        AppServices.ApplySettings();
    }
    partial void OnMaxParallelChanged(int value)
    {
        // The settings value is clamped to 1..16, so 0 is stored as 1 and 40 as 16. The bound
        // property keeps the value as entered.
        AppServices.Settings.MaxParallelTransfers = Math.Clamp(value, 1, 16);
        AppServices.ApplySettings();
    }
}
