using System;
using System.Collections.Generic;
using System.Linq;

namespace TelveTor.Core.Engine;

/// <summary>
/// Guided head camera calibration.
///
/// The user looks straight, then turns their head as far as is comfortable in
/// each direction. From those samples this works out, separately per side:
///
/// * the centre - so "straight" is the user's natural pose, not the camera's
///   pitch and yaw at the moment they clicked Calibrate;
/// * the range in each turn - how big a movement reaches full speed;
/// * the still zone - wide enough that tremor and natural fidgeting do not move
///   the camera; and
/// * whether an axis is inverted.
///
/// This is the fix for jittery head tracking: tremor smaller than the measured
/// tremor level is ignored, and full speed is reached at a turn the user can
/// physically make rather than at a fixed 20/12 degrees that some people can
/// never reach.
/// </summary>
public sealed class HeadCalibration
{
    /// <summary>
    /// Sample lists are created on the first Add for a step. Steps never added have no entry.
    /// </summary>
    private readonly Dictionary<CalibrationStep, List<(double Yaw, double Pitch)>> _samples = new();

    public static string Instruction(CalibrationStep step) => step switch
    {
        CalibrationStep.Centre => "Sit comfortably, look straight at the screen, and hold still.",
        CalibrationStep.Left => "Now turn your head to the left, as far as is comfortable, and hold it there.",
        CalibrationStep.Right => "Now turn your head to the right, as far as is comfortable, and hold.",
        CalibrationStep.Up => "Now look up, as far as is comfortable, and hold.",
        CalibrationStep.Down => "Now look down, as far as is comfortable, and hold.",
        _ => "All done. Your head camera is set up for you."
    };

    public void Add(CalibrationStep step, double yaw, double pitch)
    {
        if (!_samples.TryGetValue(step, out var list))
        {
            _samples[step] = list = new List<(double, double)>();
        }

        list.Add((yaw, pitch));
    }

    /// <summary>
    /// A step with no samples reports 0 rather than throwing.
    /// </summary>
    public int Count(CalibrationStep step) => _samples.TryGetValue(step, out var list) ? list.Count : 0;

    /// <summary>
    /// The centre measured so far, so the wizard can tell the user whether to
    /// hold still or turn. Null until a few samples exist.
    /// </summary>
    public (double Yaw, double Pitch)? CentreSoFar()
    {
        var centre = Get(CalibrationStep.Centre);
        // Fewer than three centre samples gives null, so callers must handle the no-centre-yet
        // case.
        if (centre.Count < 3)
        {
            return null;
        }

        return (Median(centre.Select(s => s.Yaw)), Median(centre.Select(s => s.Pitch)));
    }

    public Result Compute()
    {
        var centre = Get(CalibrationStep.Centre);
        // Compute needs at least five centre samples and throws otherwise. Turns with fewer than
        // five fall back to defaults instead.
        if (centre.Count < 5)
        {
            throw new InvalidOperationException(
                "Not enough tracking while looking straight. Make sure your face is visible.");
        }

        var cy = Median(centre.Select(s => s.Yaw));
        var cp = Median(centre.Select(s => s.Pitch));
        // Tremor is the larger of the yaw and pitch sample standard deviations while holding
        // still, in degrees.
        var tremor = Math.Max(StdDev(centre.Select(s => s.Yaw)), StdDev(centre.Select(s => s.Pitch)));

        var notes = new List<string>();

        (double Extent, double Sign) Turn(CalibrationStep step, bool yaw)
        {
            // An unmeasured turn gets 15 degrees for yaw or 10 for pitch. Its sign is NaN, which
            // the inversion logic below reads as "not measured".
            if (Get(step) is not { Count: >= 5 } samples)
            {
                notes.Add($"No {step.ToString().ToLowerInvariant()} turn measured; using a default.");
                return (yaw ? 15 : 10, double.NaN);
            }

            var deviations = samples
                .Select(p => yaw ? p.Yaw - cy : p.Pitch - cp)
                .ToList();

            // The 90th percentile of absolute deviation keeps a few outlying frames from setting
            // the extent.
            var extent = Percentile(deviations.Select(Math.Abs), 0.9);
            var sign = Math.Sign(Median(deviations));
            return (extent, sign);
        }

        var left = Turn(CalibrationStep.Left, yaw: true);
        var right = Turn(CalibrationStep.Right, yaw: true);
        var up = Turn(CalibrationStep.Up, yaw: false);
        var down = Turn(CalibrationStep.Down, yaw: false);

        // For example, tremor 0.4 gives 2.5 * 0.4 + 0.8 = 1.8, and tremor 4 gives 10.8, which
        // clamps to 10.
        var dead = Math.Clamp(2.5 * tremor + 0.8, 1.0, 10.0);

        // Never let the still zone swallow a whole turn.
        var smallest = new[] { left.Extent, right.Extent, up.Extent, down.Extent }.Min();
        // For example, a smallest turn of 4 degrees caps the still zone at 1.8. The 0.6 floor
        // still applies when the smallest turn is under about 1.33.
        if (dead > smallest * 0.45)
        {
            dead = Math.Max(0.6, smallest * 0.45);
        }

        if (smallest < 6)
        {
            notes.Add("Small head movements detected: the camera is tuned so small turns reach full speed, with a smaller still zone.");
        }

        // Inversion: if a left or up turn gave a positive reading, that axis
        // is inverted.
        bool yawInverted = left.Sign > 0 || double.IsNaN(left.Sign) && right.Sign < 0;
        // && binds tighter than ||, so the opposite turn decides only when this turn was not
        // measured.
        bool pitchInverted = up.Sign > 0 || double.IsNaN(up.Sign) && down.Sign < 0;

        // An unmeasured turn takes the direction implied by the inversion flag, so each range
        // below is still assigned to a side.
        double leftTurnSign = double.IsNaN(left.Sign) ? (yawInverted ? 1 : -1) : left.Sign;
        double upTurnSign = double.IsNaN(up.Sign) ? (pitchInverted ? 1 : -1) : up.Sign;

        // Full speed is reached a little before the full turn, and the still
        // zone is kept clear of it.
        double SpeedRange(double extent) => Math.Max(extent * 0.85, dead + 1.5);

        // Each signed range takes the extent of whichever turn read that sign. For example, if a
        // left turn read negative, the negative yaw range comes from the left extent. SpeedRange
        // keeps every range at least 1.5 above the still zone, so Axis never sees range <=
        // deadZone.
        var negYaw = leftTurnSign < 0 ? SpeedRange(left.Extent) : SpeedRange(right.Extent);
        var posYaw = leftTurnSign < 0 ? SpeedRange(right.Extent) : SpeedRange(left.Extent);
        var negPitch = upTurnSign < 0 ? SpeedRange(up.Extent) : SpeedRange(down.Extent);
        var posPitch = upTurnSign < 0 ? SpeedRange(down.Extent) : SpeedRange(up.Extent);

        // A default extent of 15 is compared like a measured one here.
        if (Math.Max(left.Extent, right.Extent) > 2 * Math.Min(left.Extent, right.Extent))
        {
            notes.Add("Your left and right turns differ a lot; each side now has its own range, so both reach full speed.");
        }

        if (tremor > 1.5)
        {
            notes.Add("Some head tremor detected; the still zone was widened to stop it moving the camera.");
        }

        // The still zone and ranges are rounded to 0.1 degree. The centre and tremor are not
        // rounded.
        return new Result(
            CentreYaw: cy,
            CentrePitch: cp,
            Tremor: tremor,
            DeadZone: Math.Round(dead, 1),
            YawNegativeRange: Math.Round(negYaw, 1),
            YawPositiveRange: Math.Round(posYaw, 1),
            PitchNegativeRange: Math.Round(negPitch, 1),
            PitchPositiveRange: Math.Round(posPitch, 1),
            InvertX: yawInverted,
            InvertY: pitchInverted,
            Notes: notes);
    }

    /// <summary>
    /// Apply overwrites every calibrated setting. Tremor and Notes are not stored. CalibratedAt is
    /// local time.
    /// </summary>
    public static void Apply(Result r, HeadCameraSettings s)
    {
        s.CentreYaw = r.CentreYaw;
        s.CentrePitch = r.CentrePitch;
        s.DeadZoneDegrees = r.DeadZone;
        s.YawNegativeRange = r.YawNegativeRange;
        s.YawPositiveRange = r.YawPositiveRange;
        s.PitchNegativeRange = r.PitchNegativeRange;
        s.PitchPositiveRange = r.PitchPositiveRange;
        s.InvertX = r.InvertX;
        s.InvertY = r.InvertY;
        s.CalibratedAt = DateTime.Now;
    }

    /// <summary>
    /// An unknown step yields a fresh empty list that is not stored, so adding to it records
    /// nothing.
    /// </summary>
    private List<(double Yaw, double Pitch)> Get(CalibrationStep step)
        => _samples.TryGetValue(step, out var list) ? list : new List<(double, double)>();

    private static double Median(IEnumerable<double> values)
        => Percentile(values, 0.5);

    /// <summary>
    /// Percentile uses linear interpolation between neighbouring ranks and expects p in 0..1. For
    /// example, [1,2,3,4] at 0.9 gives position 2.7, so 3 + 0.7 * (4 - 3) = 3.7. Empty input gives
    /// 0.
    /// </summary>
    private static double Percentile(IEnumerable<double> values, double p)
    {
        var sorted = values.Order().ToList();
        if (sorted.Count == 0)
        {
            return 0;
        }

        var position = p * (sorted.Count - 1);
        var lo = (int)Math.Floor(position);
        var hi = (int)Math.Ceiling(position);
        return sorted[lo] + ((sorted[hi] - sorted[lo]) * (position - lo));
    }

    /// <summary>
    /// This is the sample standard deviation (divides by n - 1). Fewer than two values gives 0.
    /// </summary>
    private static double StdDev(IEnumerable<double> values)
    {
        var list = values.ToList();
        if (list.Count < 2)
        {
            return 0;
        }

        var mean = list.Average();
        return Math.Sqrt(list.Sum(x => (x - mean) * (x - mean)) / (list.Count - 1));
    }

    public sealed record Result(
        double CentreYaw,
        double CentrePitch,
        double Tremor,
        double DeadZone,
        double YawNegativeRange,
        double YawPositiveRange,
        double PitchNegativeRange,
        double PitchPositiveRange,
        bool InvertX,
        bool InvertY,
        IReadOnlyList<string> Notes);
}
