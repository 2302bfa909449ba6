namespace TelveTor.Core.Speech;

/// <summary>
/// Who this is.
///
/// It keeps samples of this voice and, in the cohort, samples of voices that are not
/// this one. When there is a cohort, what matters is not whether a sound is close to
/// the player, but whether it is closer to them than it is to everyone else.
/// </summary>
public sealed class VoicePrint
{
    // Samples needed before the print is trained.
    public const int MinSamples = 5;

    // Samples kept of each kind; the oldest goes first.
    public const int MaxSamples = 80;

    // The lowest threshold calibration gives.
    public const double FloorThreshold = 0.25;

    // The highest threshold calibration gives.
    public const double CeilingThreshold = 0.65;

    // How far below the cohort a voice may score and still be taken for this one.
    public const double DefaultLeniency = 0.12;

    /// <summary>Calibrated from the enrolled samples.</summary>
    public double Threshold { get; set; }

    /// <summary>The player's own setting, added to the threshold and taken off the leniency.</summary>
    public double Strictness { get; set; }

    public List<float[]> Enrolled { get; set; } = new();

    /// <summary>
    /// Voices this print was heard as, while listening.
    ///
    /// They keep the print up with how this voice sounds now.
    /// </summary>
    public List<float[]> Learned { get; set; } = new();

    /// <summary>Samples of other voices.</summary>
    public List<float[]> Cohort { get; set; } = new();

    /// <summary>Trained at all. Until it is, every voice is taken for the player.</summary>
    public bool Trained => Enrolled.Count >= MinSamples && Threshold > 0;

    /// <summary>
    /// The threshold, with the player's own setting on it.
    ///
    /// It is kept between 0.15 and 0.8, so a setting can neither shut the player out
    /// nor let everyone in.
    /// </summary>
    public double EffectiveThreshold => Math.Clamp(Threshold + Strictness, 0.15, 0.8);

    /// <summary>
    /// Against this voice's own samples only: half the likeness to their centroid,
    /// half the mean of the three nearest.
    /// </summary>
    public double Score(float[] embedding)
    {
        // Learned samples count as references alongside enrolled ones. With none at all the score
        // is 0.
        var references = Enrolled.Concat(Learned).ToList();
        if (references.Count == 0) return 0;
        var e = Normalize(embedding);

        double centroid = Cosine(Centroid(references), e);
        // With fewer than three references, the average is over those there are.
        double nearest = references.Select(s => Cosine(s, e)).OrderByDescending(x => x).Take(3).Average();
        return 0.5 * centroid + 0.5 * nearest;
    }

    public double? Margin(float[] embedding)
    {
        if (Cohort.Count == 0) return null;
        var e = Normalize(embedding);
        // DefaultIfEmpty lets the player's side be 0 with no samples. The cohort side cannot be
        // empty past the check above.
        double own = Enrolled.Concat(Learned).Select(s => Cosine(s, e)).OrderByDescending(x => x).Take(3).DefaultIfEmpty(0).Average();
        double other = Cohort.Select(s => Cosine(s, e)).OrderByDescending(x => x).Take(3).Average();
        return own - other;
    }

    /// <summary>
    /// Is this this voice at all.
    ///
    /// Decided by the margin over the cohort when there is one, else by the score.
    /// </summary>
    public bool IsPlayer(float[] embedding)
    {
        // Until five samples are enrolled and a threshold is calibrated, every voice passes.
        if (!Trained) return true;

        // With Strictness 0 a voice may sit up to 0.12 below the cohort and pass. Strictness over
        // 0.12 demands a positive margin.
        return Margin(embedding) is { } margin
            ? margin >= -(DefaultLeniency - Strictness)
            : Score(embedding) >= EffectiveThreshold;
    }

    public void Enroll(float[] embedding)
    {
        Enrolled.Add(Normalize(embedding));
        // Past 80 the oldest goes. From the fifth sample on, every enroll recalibrates over all
        // enrolled samples.
        if (Enrolled.Count > MaxSamples) Enrolled.RemoveAt(0);
        if (Enrolled.Count >= MinSamples) Threshold = Calibrate(Enrolled);
    }

    /// <summary>
    /// Keeps a sample that is surely this player.
    ///
    /// Two things have to hold. The score has to clear the threshold well, and the
    /// voice has to be clearly nearer this player than anybody in the cohort. A
    /// mistake recorded here is one the print would thereafter repeat.
    /// </summary>
    public bool Learn(float[] embedding, double score)
    {
        // The score is the caller's, not recomputed. With an effective threshold of 0.4, only 0.5
        // or more is kept.
        if (!Trained || score < EffectiveThreshold + 0.10) return false;
        // With no cohort this check is skipped, and the score alone decides.
        if (Margin(embedding) is { } margin && margin < 0.05) return false;

        Learned.Add(Normalize(embedding));
        if (Learned.Count > MaxSamples) Learned.RemoveAt(0);
        return true;
    }

    public void Reset()
    {
        Enrolled.Clear();
        Learned.Clear();
        Cohort.Clear();
        // A zero threshold makes Trained false, so every voice passes until enrolment is done
        // again.
        Threshold = 0;
    }

    /// <summary>
    /// The threshold: each sample scored against the centroid of the rest, and set
    /// below the lowest of them, between the floor and the ceiling.
    /// </summary>
    public static double Calibrate(IReadOnlyList<float[]> samples)
    {
        if (samples.Count < 2) return FloorThreshold;

        var loo = new List<double>();
        for (int i = 0; i < samples.Count; i++)
        {
            // Leave-one-out: each sample is scored against the centroid of the others.
            var rest = samples.Where((_, j) => j != i).ToList();
            loo.Add(Cosine(Centroid(rest), samples[i]));
        }

        double mean = loo.Average();
        double sd = Math.Sqrt(loo.Select(s => (s - mean) * (s - mean)).Average());

        // The lower of the mean less 2.5 spreads and just under the lowest sample.
        return Math.Clamp(Math.Min(mean - 2.5 * sd, loo.Min() - 0.05), FloorThreshold, CeilingThreshold);
    }

    public static float[] Centroid(IReadOnlyList<float[]> samples)
    {
        // The first sample sets the length, so an empty list throws. Longer samples are cut to it.
        var sum = new float[samples[0].Length];
        foreach (var s in samples)
            for (int i = 0; i < sum.Length && i < s.Length; i++) sum[i] += s[i];
        return Normalize(sum);
    }

    public static float[] Normalize(float[] v)
    {
        double n = Math.Sqrt(v.Sum(x => (double)x * x));
        // A zero vector comes back as a copy, not divided by zero. Either way the result is a new
        // array.
        return n < 1e-9 ? (float[])v.Clone() : v.Select(x => (float)(x / n)).ToArray();
    }

    public static double Cosine(float[] a, float[] b)
    {
        double dot = 0, na = 0, nb = 0;
        // Only the shared leading part is compared when lengths differ. A zero norm gives 0 rather
        // than NaN.
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            dot += a[i] * b[i];
            na += a[i] * a[i];
            nb += b[i] * b[i];
        }
        return na < 1e-12 || nb < 1e-12 ? 0 : dot / Math.Sqrt(na * nb);
    }
}
