using System;

namespace TelveTor.Core.Engine;

/// <summary>
/// Settings for the head mouse.
///
/// The <see cref="HeadCalibration"/> results get baked into these: the centre
/// orientation becomes the new "straight ahead", and the per-direction ranges
/// reflect the actual head movement, so a modest head turn reaches full speed.
/// </summary>
public sealed class HeadCameraSettings
{
    /// <summary>
    /// When false, Velocity always returns zero.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Head movement smaller than this (degrees) never moves the camera, so
    /// tremor and natural fidgeting no longer add up to a drifting crosshair.
    /// </summary>
    public double DeadZoneDegrees { get; set; } = 4.0;

    /// <summary>
    /// How far the head must turn, from the calibrated centre, before the
    /// camera reaches full speed on that side. Per side because most people
    /// turn one way further than the other.
    /// </summary>
    public double YawRangeDegrees { get; set; } = 20.0;
    /// <summary>
    /// PitchRangeDegrees is used only when the matching per-side range is null.
    /// </summary>
    public double PitchRangeDegrees { get; set; } = 12.0;
    /// <summary>
    /// These are null until calibrated. Negative means offset below the centre, positive means
    /// above it.
    /// </summary>
    public double? YawNegativeRange { get; set; }
    public double? YawPositiveRange { get; set; }
    public double? PitchNegativeRange { get; set; }
    public double? PitchPositiveRange { get; set; }

    /// <summary>Calibrated "straight ahead" orientation, if any.</summary>
    public double? CentreYaw { get; set; }
    /// <summary>
    /// A null centre lets the first face sample become the centre.
    /// </summary>
    public double? CentrePitch { get; set; }

    /// <summary>Maximum camera speed on each axis.</summary>
    public double MaxSpeedX { get; set; } = 1400;
    /// <summary>
    /// Axis output (-1..1) is multiplied by this and by SpeedScale.
    /// </summary>
    public double MaxSpeedY { get; set; } = 800;

    /// <summary>Speed response curve. 1 is linear; higher gives finer control near centre.</summary>
    public double Curve { get; set; } = 1.7;

    /// <summary>
    /// Extra smoothing (0 to 1) on top of the tracker's own filtering, as a
    /// final line of defence against jitter.
    /// </summary>
    public double Smoothing { get; set; } = 0.35;

    public bool InvertX { get; set; }
    /// <summary>
    /// Inversion flips only the velocity sign, not Offset or Raw.
    /// </summary>
    public bool InvertY { get; set; }

    /// <summary>Speed multiplier applied to both axes.</summary>
    public double SpeedScale { get; set; } = 1.0;

    /// <summary>When calibration last ran, so the UI can prompt to redo it.</summary>
    public DateTime? CalibratedAt { get; set; }
}
