using System.Diagnostics;

namespace TelveTor.Windows.Diagnostics;

/// <summary>
/// The GPU engine's 3D busy time from the Windows performance counters —
/// WDDM's "GPU Engine" category, used on boxes without NVML.
/// </summary>
internal sealed class WindowsGpuCounters : IDisposable
{
    private readonly PerformanceCounterCategory _category = new("GPU Engine");
    private List<PerformanceCounter> _counters = [];
    /// <summary>
    /// MinValue forces an enumeration on the first call, so the first read always returns null.
    /// </summary>
    private DateTime _refreshed = DateTime.MinValue;

    public static WindowsGpuCounters? TryCreate()
    {
        try
        {
            // Any failure while checking the category means no counter source, so the caller gets
            // null.
            return PerformanceCounterCategory.Exists("GPU Engine") ? new WindowsGpuCounters() : null;
        }
        catch
        {
            return null;
        }
    }

    public double? Read3DUtilization()
    {
        try
        {
            // Instances (one per process/engine) come and go — re-enumerate
            // every few seconds rather than every sample.
            if (DateTime.UtcNow - _refreshed > TimeSpan.FromSeconds(10))
            {
                foreach (var counter in _counters) counter.Dispose();
                // Only 3D engine instances are kept; there is one per process, and their values
                // are summed below.
                _counters = _category.GetInstanceNames()
                    .Where(n => n.EndsWith("engtype_3D", StringComparison.OrdinalIgnoreCase))
                    .Select(n => new PerformanceCounter("GPU Engine", "Utilization Percentage", n,
                        readOnly: true))
                    .ToList();
                foreach (var counter in _counters) counter.NextValue(); // prime delta counters
                _refreshed = DateTime.UtcNow;
                return null; // first reading after a refresh has no delta yet
            }

            var total = 0.0;
            foreach (var counter in _counters)
            {
                try { total += counter.NextValue(); } catch { /* instance gone between enumerations */ }
            }
            // Per-process values can add up past 100, for example 70 + 45, so the total is capped
            // at 100.
            return double.Clamp(total, 0, 100);
        }
        catch
        {
            // Because _refreshed is not updated on failure, the next call enumerates again.
            return null;
        }
    }

    public void Dispose()
    {
        foreach (var counter in _counters) counter.Dispose();
    }
}
