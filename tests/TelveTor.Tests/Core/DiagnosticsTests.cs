using TelveTor.Core.Diagnostics;

namespace TelveTor.Tests.Core;

public sealed class DiagnosticsTests
{
    private static readonly DateTime T0 = new(2025, 1, 1, 12, 0, 0);

    private static DateTime At(double seconds) => T0.AddSeconds(seconds);

    [Fact]
    public void PingStats_takes_the_median_and_the_gaps_in_arrival_order()
    {
        Assert.Equal((null, null), SpeedMath.PingStats([]));
        Assert.Equal((20, null), SpeedMath.PingStats([20]));
        // Odd: sorted 10,20,30 -> 20. Jitter in arrival order: |10-30| and |20-10| -> 15.
        Assert.Equal((20, 15), SpeedMath.PingStats([30, 10, 20]));
        // Even: sorted 10,20,30,40 -> (20+30)/2. Jitter: 30, 20, 10 -> 20.
        Assert.Equal((25, 20), SpeedMath.PingStats([10, 40, 20, 30]));
    }

    [Theory]
    [InlineData(0, 1000, 0)]
    [InlineData(9, 99, 0.5)]      // log10(10) / log10(100)
    [InlineData(5000, 1000, 1)]   // past the top of the dial stays pinned
    public void GaugeFraction_is_log_scaled_and_clamped(double mbps, double max, double expected)
        => Assert.Equal(expected, SpeedMath.GaugeFraction(mbps, max), 9);

    [Theory]
    [InlineData(null, null, 50.0, "Couldn't reach the test servers.")]
    [InlineData(29.9, 100.0, 10.0, "great ping for competitive games; plenty of download for games, updates and 4K streams; "
        + "upload is fine for voice chat and streaming.")]
    [InlineData(30.0, 25.0, 3.0, "good ping for online games; enough download for games and HD streams; upload is fine for voice chat.")]
    [InlineData(60.0, 10.0, 2.9, "playable ping, a little laggy; OK for games; big updates will be slow; low upload: voice chat may break up.")]
    [InlineData(100.0, 9.9, null, "high ping: expect lag; slow download.")]
    public void Verdict_reads_each_measurement_by_its_bands(double? ping, double? down, double? up, string expected)
        => Assert.Equal(expected, SpeedMath.Verdict(ping, down, up));

    [Fact]
    public void RollingRate_averages_the_last_window_only()
    {
        var rate = new RollingRate(windowSeconds: 1);
        rate.Add(0.0, 125_000);
        rate.Add(0.5, 125_000);
        rate.Add(1.2, 125_000);                  // drops the sample at 0.0 (< 0.2)
        Assert.Equal(2.0, rate.Mbps(1.2), 9);    // 250 kB * 8 / 1 s
        Assert.Equal(2.0, rate.Mbps(1.5), 9);    // 0.5 sits exactly on the edge: kept
        Assert.Equal(1.0, rate.Mbps(1.6), 9);

        var slow = new RollingRate(windowSeconds: 2);
        slow.Add(0, 250_000);
        Assert.Equal(1.0, slow.Mbps(0), 9);      // divided by the window, not by elapsed time
        Assert.Equal(0, SpeedMath.Mbps(1_000_000, 0));
    }

    [Fact]
    public void History_keeps_the_newest_samples_and_windows_include_both_ends()
    {
        Assert.Equal(2, new MetricHistory(0).Capacity);
        var history = new MetricHistory(3);
        foreach (int s in new[] { 0, 10, 20, 30, 40 }) { history.Add(At(s), s); }
        double?[] Window(int span, int now) => history.Window(TimeSpan.FromSeconds(span), At(now)).Select(s => s.Value).ToArray();

        Assert.Equal(3, history.Count);
        Assert.Equal(40, history.Latest?.Value);
        Assert.Equal([20, 30, 40], Window(60, 60));   // 0 and 10 pushed out, the rest in order
        Assert.Equal([20, 30], Window(10, 30));       // both ends in, 40 is after now
    }

    [Fact]
    public void Summary_ignores_missed_samples_but_counts_them()
    {
        var history = new MetricHistory();
        foreach (double? v in new double?[] { 10, null, 30, 20 }) { history.Add(T0, v); }

        var summary = history.Summary(TimeSpan.Zero, T0);
        Assert.Equal(new MetricSummary(10, 20, 30, 20, 4, 1), summary);
        Assert.Equal(25, summary.MissingPercent);
        var missed = MetricHistory.Summarise([new(T0, null), new(T0, null)]);
        Assert.Equal(new MetricSummary(null, null, null, null, 2, 2), missed);
        Assert.Equal(100, missed.MissingPercent);
        Assert.Equal(0, MetricHistory.Summarise([]).MissingPercent);
    }

    [Fact]
    public void Jitter_averages_changes_between_successful_samples()
    {
        // The gap does not break the chain: |14-10| and |11-14| -> 3.5.
        Assert.Equal(3.5, MetricHistory.Jitter([new(At(0), 10), new(At(1), null), new(At(2), 14), new(At(3), 11)]));
        Assert.Null(MetricHistory.Jitter([new(At(0), 10), new(At(1), null)]));
        Assert.Null(MetricHistory.Jitter([]));
    }

    [Fact]
    public void Downsample_averages_equal_slices_of_the_range()
    {
        Sample[] samples = [new(At(-1), 99), new(At(1), 1), new(At(2), 3), new(At(3), null), new(At(9), 10), new(At(12), 20), new(At(13), 99)];
        // Three 4 s buckets over [0, 12]: the middle one is empty; the end joins the last.
        var points = MetricHistory.Downsample(samples, At(0), At(12), 3);
        Assert.Equal([(At(2), 2.0, 1.0, 3.0), (At(10), 15.0, 10.0, 20.0)], points);

        Assert.Empty(MetricHistory.Downsample(samples, At(0), At(12), 0));
        Assert.Empty(MetricHistory.Downsample(samples, At(12), At(12), 3));
    }

    [Theory]
    [InlineData(null, null, 0, "--")]
    [InlineData(null, null, 100, "OFFLINE")]
    [InlineData(40.0, 8.0, 0, "EXCELLENT")]
    [InlineData(20.0, null, 0.9, "EXCELLENT")]
    [InlineData(41.0, 0.0, 0, "GOOD")]
    [InlineData(20.0, 9.0, 0, "GOOD")]
    [InlineData(81.0, 0.0, 0, "FAIR")]
    [InlineData(20.0, 16.0, 0, "FAIR")]
    [InlineData(20.0, 0.0, 1, "FAIR")]
    [InlineData(151.0, 0.0, 0, "POOR")]
    [InlineData(20.0, 31.0, 0, "POOR")]
    [InlineData(20.0, 0.0, 5, "POOR")]
    public void Grade_takes_the_worst_of_latency_jitter_and_loss(double? avg, double? jitter, double loss, string expected)
        => Assert.Equal(expected, ConnectionQuality.Grade(avg, jitter, loss));
}
