namespace TelveTor.Core.Diagnostics;

/// <summary>Min/avg/max and missed-sample percentage over a window.</summary>
public readonly record struct MetricSummary(double? Min, double? Avg, double? Max, double? Last,
                                            int Count, int Missing)
{
    /// <summary>
    /// An empty window reports 0% missing instead of dividing by zero.
    /// </summary>
    public double MissingPercent => Count == 0 ? 0 : Missing * 100.0 / Count;
}
