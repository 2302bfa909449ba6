namespace TelveTor.Core.Diagnostics;

/// <summary>
/// Pure math behind the speed test: megabits per second, and the rolling average the gauge
/// and chart display so one early burst does not pin the needle. Kept here, away from the
/// HTTP code, so it can be unit tested.
/// </summary>
public static class SpeedMath
{
    /// <summary>Megabits per second for <paramref name="bytes"/> transferred in <paramref name="seconds"/>.</summary>
    public static double Mbps(long bytes, double seconds) =>
        seconds <= 0 ? 0 : bytes * 8.0 / 1_000_000.0 / seconds;

    /// <summary>
    /// Median and mean jitter of a ping list (ms). Median resists the one bad outlier real
    /// links always produce; jitter is the average gap between consecutive pings.
    /// </summary>
    public static (double? Median, double? Jitter) PingStats(IReadOnlyList<double> pings)
    {
        if (pings.Count == 0) { return (null, null); }
        // Only the median uses the sorted copy; jitter below uses the original order, since it
        // measures change between consecutive pings.
        var sorted = pings.Order().ToList();
        // An even count averages the middle two; e.g. 10, 20, 30, 40 gives 25.
        double median = sorted.Count % 2 == 1
            ? sorted[sorted.Count / 2]
            : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2.0;
        // A single ping has no gap to measure, so jitter is null.
        double? jitter = pings.Count < 2
            ? null
            : pings.Zip(pings.Skip(1), (a, b) => Math.Abs(b - a)).Average();
        return (median, jitter);
    }

    /// <summary>
    /// Map mbps to 0..1 for the gauge. Log scale so 1 Mbps and 1 Gbps both look distinct.
    /// <paramref name="max"/> is the top of the dial.
    /// </summary>
    public static double GaugeFraction(double mbps, double max = 1000)
    {
        // Rates of zero or less show an empty dial.
        if (mbps <= 0) { return 0; }
        // The +1 keeps 0 Mbps at 0; e.g. with max 1000, 10 Mbps gives log10(11)/log10(1001) ≈
        // 0.35, and anything above max clamps to 1.
        return Math.Clamp(Math.Log10(1 + mbps) / Math.Log10(1 + max), 0, 1);
    }

    /// <summary>Plain-English verdict for a test result, aimed at a non-technical user.</summary>
    public static string Verdict(double? pingMs, double? downMbps, double? upMbps)
    {
        // Upload alone does not count as reaching the servers.
        if (downMbps is null && pingMs is null)
        {
            return "Couldn't reach the test servers.";
        }
        var lines = new List<string>();
        if (pingMs is { } ping)
        {
            lines.Add(ping switch
            {
                < 30 => "great ping for competitive games",
                < 60 => "good ping for online games",
                < 100 => "playable ping, a little laggy",
                _ => "high ping: expect lag"
            });
        }
        if (downMbps is { } down)
        {
            lines.Add(down switch
            {
                >= 100 => "plenty of download for games, updates and 4K streams",
                >= 25 => "enough download for games and HD streams",
                >= 10 => "OK for games; big updates will be slow",
                _ => "slow download"
            });
        }
        if (upMbps is { } up)
        {
            lines.Add(up switch
            {
                >= 10 => "upload is fine for voice chat and streaming",
                >= 3 => "upload is fine for voice chat",
                _ => "low upload: voice chat may break up"
            });
        }
        // Parts are joined with "; " and end with a period; e.g. a 45 ms ping alone gives "good
        // ping for online games."
        return string.Join("; ", lines) + ".";
    }
}

/// <summary>
/// Rolling bits-per-second over a short window. Fed byte counts as a download streams;
/// the gauge reads the average of the last second, which stops the needle flickering on
/// every network burst.
/// </summary>
public sealed class RollingRate
{
    private readonly object _lock = new();
    private readonly Queue<(double Time, long Bytes)> _samples = new();
    private double _window;

    public RollingRate(double windowSeconds = 1)
    {
        // A window of zero or less makes Mbps always read 0.
        _window = windowSeconds;
    }

    public void Add(double timeSeconds, long bytes)
    {
        lock (_lock)
        {
            _samples.Enqueue((timeSeconds, bytes));
            // Samples are trimmed against the newest sample's time, so the queue holds at most one
            // window.
            while (_samples.Count > 0 && _samples.Peek().Time < timeSeconds - _window)
            {
                _samples.Dequeue();
            }
        }
    }

    public double Mbps(double nowSeconds)
    {
        lock (_lock)
        {
            // Trims again against the read time, so the rate falls to 0 once Add stops being
            // called.
            while (_samples.Count > 0 && _samples.Peek().Time < nowSeconds - _window)
            {
                _samples.Dequeue();
            }
            long bytes = _samples.Sum(s => s.Bytes);
            // Divides by the full window, not the time actually covered; e.g. 125,000 bytes within
            // a 1 s window gives 1 Mbps.
            return SpeedMath.Mbps(bytes, _window);
        }
    }
}
