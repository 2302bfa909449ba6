namespace TelveTor.Core.Diagnostics;

/// <summary>Friendly connection grade for game play.</summary>
public static class ConnectionQuality
{
    /// <summary>
    /// EXCELLENT / GOOD / FAIR / POOR / OFFLINE, from average latency, jitter and packet
    /// loss. Thresholds follow what game novices actually notice: under ~40 ms feels
    /// instant, loss of a few percent is where games visibly stutter.
    /// </summary>
    public static string Grade(double? avgMs, double? jitterMs, double lossPercent)
    {
        // With no average there was no successful sample, so any loss reads as OFFLINE, while no
        // loss at all means nothing has been measured yet.
        if (avgMs is not { } avg)
        {
            return lossPercent > 0 ? "OFFLINE" : "--";
        }
        double jitter = jitterMs ?? 0;
        // Checks run worst first, so one bad metric decides the grade; e.g. a 20 ms average with
        // 6% loss is POOR.
        if (lossPercent >= 5 || avg > 150 || jitter > 30)
        {
            return "POOR";
        }
        if (lossPercent >= 1 || avg > 80 || jitter > 15)
        {
            return "FAIR";
        }
        if (avg > 40 || jitter > 8)
        {
            return "GOOD";
        }
        return "EXCELLENT";
    }
}
