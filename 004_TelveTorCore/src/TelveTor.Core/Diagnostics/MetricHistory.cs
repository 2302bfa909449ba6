/*
 * Keeps a fixed-size, lock-guarded ring of timestamped readings, where a null value marks a failed
 * sample, and turns slices of it into statistics. Add writes after the newest entry and overwrites
 * the oldest once the ring is full. Latest and Window read under the same lock, and Window returns
 * a copied list in oldest-to-newest order. Summarise, Jitter and Downsample then work on such a
 * list without touching the ring.
 */
namespace TelveTor.Core.Diagnostics;

/// <summary>
/// Bounded ring buffer of timestamped samples, plus the stats the diagnostics page prints.
/// Thread-safe: the collector appends while the page reads.
/// </summary>
public sealed class MetricHistory
{
    private readonly object _lock = new();
    private readonly Sample[] _ring;
    private int _start;
    private int _count;

    public MetricHistory(int capacity = 7200)
    {
        // A capacity below 2, including zero or negative, becomes 2.
        _ring = new Sample[Math.Max(2, capacity)];
    }

    public int Capacity => _ring.Length;

    public int Count
    {
        get { lock (_lock) { return _count; } }
    }

    public void Add(DateTime time, double? value)
    {
        lock (_lock)
        {
            // With capacity 4, _start 2 and _count 4, the index is 2, the oldest slot, and _start
            // then moves to 3.
            int index = (_start + _count) % _ring.Length;
            _ring[index] = new Sample(time, value);
            if (_count < _ring.Length) { _count++; }
            else { _start = (_start + 1) % _ring.Length; }
        }
    }

    public Sample? Latest
    {
        get
        {
            lock (_lock)
            {
                // The newest sample sits one slot before _start + _count, wrapped around the ring.
                return _count == 0 ? null : _ring[(_start + _count - 1) % _ring.Length];
            }
        }
    }

    /// <summary>Every sample whose time falls in [now - span, now].</summary>
    public List<Sample> Window(TimeSpan span, DateTime now)
    {
        DateTime from = now - span;
        var result = new List<Sample>();
        lock (_lock)
        {
            for (int i = 0; i < _count; i++)
            {
                Sample s = _ring[(_start + i) % _ring.Length];
                // Both ends of the window are inclusive, and the result keeps insertion order
                // rather than sorting by time.
                if (s.Time >= from && s.Time <= now) { result.Add(s); }
            }
        }
        return result;
    }

    public MetricSummary Summary(TimeSpan span, DateTime now) => Summarise(Window(span, now));

    public static MetricSummary Summarise(IReadOnlyList<Sample> samples)
    {
        double? min = null, max = null, last = null;
        double sum = 0;
        int present = 0, missing = 0;
        foreach (Sample s in samples)
        {
            // Null samples add to Missing and Count but not to the average, so Avg covers present
            // values only.
            if (s.Value is not { } v) { missing++; continue; }
            min = min is null ? v : Math.Min(min.Value, v);
            max = max is null ? v : Math.Max(max.Value, v);
            sum += v;
            present++;
            last = v;
        }
        return new MetricSummary(min, present > 0 ? sum / present : null, max, last,
                                 samples.Count, missing);
    }

    /// <summary>Average absolute change between consecutive successful samples.</summary>
    public static double? Jitter(IReadOnlyList<Sample> samples)
    {
        double? previous = null;
        double sum = 0;
        int n = 0;
        foreach (Sample s in samples)
        {
            if (s.Value is not { } v) { continue; }
            // Missing samples are skipped, so the change is taken across a gap. For 10, null, 16,
            // 13 the result is (6 + 3) / 2 = 4.5.
            if (previous is { } p) { sum += Math.Abs(v - p); n++; }
            previous = v;
        }
        return n <= 0 ? null : sum / n;
    }

    /// <summary>
    /// Buckets samples into <paramref name="buckets"/> equal slices of [from, to],
    /// returning (bucketTime, avg, min, max) per non-empty bucket. Used to feed charts
    /// without shipping 30 minutes of per-second points every refresh.
    /// </summary>
    public static List<(DateTime Time, double Avg, double Min, double Max)> Downsample(
        IReadOnlyList<Sample> samples, DateTime from, DateTime to, int buckets)
    {
        var result = new List<(DateTime, double, double, double)>();
        if (buckets <= 0 || to <= from) { return result; }
        double width = (to - from).Ticks / (double)buckets;
        int current = -1;
        double sum = 0, min = 0, max = 0;
        int n = 0;

        void Flush()
        {
            if (n == 0) { return; }
            // The reported time is the midpoint of the bucket's slice.
            var center = new DateTime(from.Ticks + (long)((current + 0.5) * width));
            result.Add((center, sum / n, min, max));
        }

        foreach (Sample s in samples)
        {
            if (s.Value is not { } v || s.Time < from || s.Time > to) { continue; }
            // A sample exactly at `to` would compute index `buckets`, so it is clamped into the
            // last bucket.
            int bucket = Math.Min(buckets - 1, (int)((s.Time - from).Ticks / width));
            // A new entry starts whenever the bucket changes, so samples in time order give one
            // entry per bucket, while a revisited bucket gets another.
            if (bucket != current)
            {
                Flush();
                current = bucket;
                sum = 0;
                n = 0;
                min = max = v;
            }
            sum += v;
            n++;
            min = Math.Min(min, v);
            max = Math.Max(max, v);
        }
        // Emits the bucket still open after the loop.
        Flush();
        return result;
    }
}
