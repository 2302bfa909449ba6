using System;

namespace TelveTor.Core.Engine;

/// <summary>
/// Turns smoothed head orientation into camera movement.
///
/// The model: the user looks at the centre of the screen (the "neutral" pose)
/// and turning their head moves the camera. Small head movements inside the
/// dead zone do nothing, which is what kills jittery tracking. Beyond that the
/// camera reaches full speed at the calibrated turn range.
/// </summary>
public sealed class HeadCamera
{
    // A face not seen for this long reads as "lost": the camera stops instead
    // of holding its last position or drifting from a stale centre.
    public const int StaleAfterMs = 500;

    /// <summary>
    /// Every member that reads or writes the fields below takes this lock.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// The clock returns milliseconds and defaults to Environment.TickCount64.
    /// </summary>
    private readonly Func<long> _clock;
    private double _centreYaw;
    private double _centrePitch;
    private bool _centred;
    private bool _recentre;   // Centre() without a face: the next sample is the centre, even over a calibrated one
    private double _yaw;
    private double _pitch;
    private bool _face;
    private bool _frozen;
    /// <summary>
    /// Starting far in the past makes the first check stale, and the subtraction in Velocity cannot
    /// overflow.
    /// </summary>
    private long _lastUpdateMs = long.MinValue / 2;

    public HeadCamera(HeadCameraSettings settings, Func<long>? clockMs = null)
    {
        Settings = settings;
        _clock = clockMs ?? (() => Environment.TickCount64);
    }

    public HeadCameraSettings Settings { get; }

    /// <summary>Degrees of head movement from the calibrated centre.</summary>
    public (double yaw, double pitch, bool face) Offset
    {
        get
        {
            lock (_lock)
            {
                // Before the first face sample, the centre and pose are both zero.
                return (_yaw - _centreYaw, _pitch - _centrePitch, _face);
            }
        }
    }

    public bool Frozen
    {
        get
        {
            lock (_lock)
            {
                return _frozen;
            }
        }

        set
        {
            lock (_lock)
            {
                _frozen = value;
            }
        }
    }

    /// <summary>
    /// Feed a new orientation sample. The first sample after a face is acquired
    /// becomes the centre unless one was calibrated (or Centre() asked for it without
    /// a face), so the camera always starts at rest wherever the user happens to be looking.
    /// </summary>
    public void Update(bool face, double yaw, double pitch)
    {
        lock (_lock)
        {
            _face = face;
            // The timestamp advances even on face-lost samples, so staleness measures the gap
            // between any samples.
            _lastUpdateMs = _clock();
            if (!face)
            {
                return;
            }

            if (!_centred)
            {
                // ?? binds tighter than ?:. A pending Centre() takes this sample, otherwise the
                // calibrated centre is used, otherwise this sample.
                _centreYaw = _recentre ? yaw : Settings.CentreYaw ?? yaw;
                _centrePitch = _recentre ? pitch : Settings.CentrePitch ?? pitch;
                _recentre = false;
                // Seeding the smoothed pose with the raw sample keeps the filter from ramping up
                // from zero.
                _yaw = yaw;
                _pitch = pitch;
                _centred = true;
                return;
            }

            // Exponential smoothing with a factor of 1 means no smoothing. At 0.35, a 10 degree
            // jump moves the pose by 3.5.
            var smoothing = Math.Clamp(Settings.Smoothing, 0.05, 1.0);
            _yaw += smoothing * (yaw - _yaw);
            _pitch += smoothing * (pitch - _pitch);
        }
    }

    public (double yaw, double pitch, bool face) Raw
    {
        get
        {
            lock (_lock)
            {
                return (_yaw, _pitch, _face);
            }
        }
    }

    /// <summary>Adopt a calibrated centre orientation as "straight ahead".</summary>
    public void SetCentre(double yaw, double pitch)
    {
        lock (_lock)
        {
            _centreYaw = yaw;
            _centrePitch = pitch;
            // Marking the camera as centred stops the next Update from replacing this centre.
            _centred = true;
        }
    }

    /// <summary>
    /// Treat the current pose as straight ahead. Without a face, the next
    /// sample sets the centre instead.
    /// </summary>
    public void Centre()
    {
        lock (_lock)
        {
            if (_face)
            {
                _centreYaw = _yaw;
                _centrePitch = _pitch;
            }
            else
            {
                // Clearing _centred zeroes Velocity until a face sample arrives and sets the new
                // centre.
                _centred = false;
                _recentre = true;
            }
        }
    }

    /// <summary>Camera speed on each axis.</summary>
    public (double x, double y) Velocity()
    {
        lock (_lock)
        {
            var settings = Settings;
            if (!settings.Enabled || _frozen || !_face || !_centred)
            {
                return (0, 0);
            }

            // A stale head position is treated as no face, so a hiccup in the
            // tracking pipeline just stops the camera instead of leaving it
            // held wherever the user last happened to look.
            if (_clock() - _lastUpdateMs > StaleAfterMs)
            {
                return (0, 0);
            }

            var yawDeg = _yaw - _centreYaw;
            var pitchDeg = _pitch - _centrePitch;

            // The side is picked by the sign of the offset. A null per-side range falls back to
            // the symmetric range.
            var yawRange = (yawDeg < 0 ? settings.YawNegativeRange : settings.YawPositiveRange)
                           ?? settings.YawRangeDegrees;
            var pitchRange = (pitchDeg < 0 ? settings.PitchNegativeRange : settings.PitchPositiveRange)
                             ?? settings.PitchRangeDegrees;

            var x = Axis(yawDeg, settings.DeadZoneDegrees, yawRange, settings.Curve)
                    * settings.MaxSpeedX * settings.SpeedScale;
            var y = Axis(pitchDeg, settings.DeadZoneDegrees, pitchRange, settings.Curve)
                    * settings.MaxSpeedY * settings.SpeedScale;

            return (settings.InvertX ? -x : x, settings.InvertY ? -y : y);
        }
    }

    /// <summary>Maps a head angle onto -1..1 with a dead zone and response curve.</summary>
    public static double Axis(double degrees, double deadZone, double range, double curve)
    {
        var magnitude = Math.Abs(degrees);
        // A range at or inside the dead zone returns 0, which also keeps the division below from
        // hitting zero or a negative number.
        if (magnitude <= deadZone || range <= deadZone)
        {
            return 0;
        }

        // For example, with deadZone 4, range 20 and 12 degrees, t is 0.5. With curve 1.7 the
        // result is about 0.31. The curve is floored at 0.5.
        var t = Math.Clamp((magnitude - deadZone) / (range - deadZone), 0, 1);
        return Math.Sign(degrees) * Math.Pow(t, Math.Max(0.5, curve));
    }
}
