using System.Diagnostics;

namespace WelneLix.Core.Transfers;

/// <summary>
/// One speed limit shared by every transfer that uses it, so their sum stays near the limit.
/// Each caller reserves the time its bytes take at the limit and waits until that time is reached.
/// </summary>
public sealed class BandwidthLimiter
{
    private readonly object _gate = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>Seconds on _clock at which the bytes granted so far have been paid for.</summary>
    private double _paidUntil;

    public BandwidthLimiter(long bytesPerSecond) => BytesPerSecond = bytesPerSecond;

    /// <summary>0 means no limit. Changes take effect on the next call.</summary>
    public long BytesPerSecond { get; set; }

    public Task WaitAsync(int bytes, CancellationToken ct)
    {
        var rate = BytesPerSecond;
        if (rate <= 0) return Task.CompletedTask;
        double wait;
        lock (_gate)
        {
            var now = _clock.Elapsed.TotalSeconds;
            // An idle limiter banks no credit, so a pause is not followed by a burst.
            _paidUntil = Math.Max(_paidUntil, now) + (double)bytes / rate;
            wait = _paidUntil - now;
        }
        return Task.Delay(TimeSpan.FromSeconds(wait), ct);
    }
}
