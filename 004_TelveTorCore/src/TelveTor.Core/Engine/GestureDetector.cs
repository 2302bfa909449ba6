using TelveTor.Core.Model;

namespace TelveTor.Core.Engine;

/// <summary>Binds a blendshape gesture to a command, with trigger/release hysteresis.</summary>
public sealed class GestureBinding
{
    public string Gesture { get; set; } = "mouthOpen";
    public string Command { get; set; } = "";
    public double On { get; set; } = 0.55;
    /// <summary>
    /// Between Off and On the current state holds, so Off must sit below On for the hysteresis to
    /// work.
    /// </summary>
    public double Off { get; set; } = 0.35;     // release threshold (hysteresis)
    public int HoldMs { get; set; } = 200;      // how long it must stay on to fire
    /// <summary>Double-blink: the gap between the two blinks.</summary>
    public int WindowMs { get; set; } = 700;
    /// <summary>Double-blink: the longest a single blink may take to count as quick.</summary>
    public int MaxBlinkMs { get; set; } = 450;
}

/// <summary>
/// Turns ARKit-style blendshape activations into press/release events for bound
/// gestures. Rising-edge needs <see cref="GestureBinding.HoldMs"/> dwell; falling-edge
/// needs the blendshape to drop below Off for one tick.
/// </summary>
public sealed class GestureDetector
{
    /// <summary>
    /// GestureBinding doesn't override Equals, so state is tracked per instance; two identical
    /// bindings are tracked separately.
    /// </summary>
    private readonly Dictionary<GestureBinding, long> _risingSince = new();   // bind -> ms when it crossed On
    private readonly HashSet<GestureBinding> _active = new();
    // double-blink tracking: when the current blink's blendshape crossed On, and when the previous quick blink ended
    private readonly Dictionary<GestureBinding, long> _blinkClosedSince = new();
    private readonly Dictionary<GestureBinding, long> _lastQuickBlinkEnd = new();

    public IReadOnlyList<GestureBinding> Bindings { get; set; } = Array.Empty<GestureBinding>();
    public event Action<GestureBinding>? Started;
    public event Action<GestureBinding>? Ended;
    public IReadOnlyCollection<GestureBinding> Active => _active;

    // The camera input is mirrored, so the wearer's left eye shows up as eyeBlinkRight.
    // Turn this off if Left/Right come out swapped.
    public static bool MirroredEyes { get; set; } = true;

    public static double LeftEye(IReadOnlyDictionary<string, double> b) => Get(b, MirroredEyes ? "eyeBlinkRight" : "eyeBlinkLeft");
    public static double RightEye(IReadOnlyDictionary<string, double> b) => Get(b, MirroredEyes ? "eyeBlinkLeft" : "eyeBlinkRight");

    private static double Get(IReadOnlyDictionary<string, double> b, string k) =>
        b.TryGetValue(k, out var v) ? v : 0;

    /// <summary>Current activation of a gesture by name, for readouts and calibration.</summary>
    public static double Strength(string gesture, IReadOnlyDictionary<string, double> b)
    {
        double G(string k) => b.GetValueOrDefault(k);
        return gesture.ToLowerInvariant() switch
        {
            "mouthopen"                                        => G("jawOpen"),
            "browraise"                                        => Math.Max(G("browInnerUp"), (G("browOuterUpLeft") + G("browOuterUpRight")) / 2),
            "smile"                                            => (G("mouthSmileLeft") + G("mouthSmileRight")) / 2,
            "cheekpuff"                                        => G("cheekPuff"),
            "pucker"                                           => Math.Max(G("mouthPucker"), G("mouthFunnel")),
            "mouthleft"                                        => G("mouthLeft"),
            "mouthright"                                       => G("mouthRight"),
            "squint"                                           => (G("eyeSquintLeft") + G("eyeSquintRight")) / 2,
            "browdown"                                         => (G("browDownLeft") + G("browDownRight")) / 2,
            // Eyes count as shut only when BOTH are (min) — a wink or one-eye-closed
            // doesn't hold the command down; "winkLeft"/"winkRight" are the wink gestures.
            "longblink" or "eyesclosed" or "doubleblink"       => Math.Min(LeftEye(b), RightEye(b)),
            // A wink is how much more one eye is closed than the other.
            "winkleft"                                         => Math.Max(0, LeftEye(b) - RightEye(b)),
            "winkright"                                        => Math.Max(0, RightEye(b) - LeftEye(b)),
            _                                                  => 0,
        };
    }

    /// <param name="face">True when a face is being tracked; false releases every active
    /// gesture so a dropout can't leave a command stuck pressed.</param>
    public void Update(bool face, IReadOnlyDictionary<string, double> blendshapes, long timeMs)
    {
        if (!face) { EndAll(); return; }
        foreach (var bind in Bindings)
        {
            var v = Strength(bind.Gesture, blendshapes);

            if (bind.Gesture.Equals("doubleBlink", StringComparison.OrdinalIgnoreCase))
            {
                // Double-blink fires as a momentary pair and never enters _active, so it bypasses
                // the dwell and hysteresis path below.
                UpdateDoubleBlink(bind, v, timeMs);
                continue;
            }

            if (_active.Contains(bind))
            {
                if (v < bind.Off) { _active.Remove(bind); Ended?.Invoke(bind); }
            }
            else if (v >= bind.On)
            {
                // The first tick at or above On only records the time. Example: HoldMs 200, first
                // seen at 1000, fires on the first tick at 1200 or later. Even HoldMs 0 needs a
                // second tick.
                if (!_risingSince.TryGetValue(bind, out var since)) { _risingSince[bind] = timeMs; }
                else if (timeMs - since >= bind.HoldMs)
                {
                    _risingSince.Remove(bind);
                    _active.Add(bind);
                    Started?.Invoke(bind);
                }
            }
            else _risingSince.Remove(bind);
        }
    }

    /// <summary>Two quick blinks: each blink must start on and end off within
    /// <see cref="GestureBinding.MaxBlinkMs"/>, and the second must end within
    /// <see cref="GestureBinding.WindowMs"/> of the first. Fires a Started+Ended pair.</summary>
    private void UpdateDoubleBlink(GestureBinding bind, double closed, long timeMs)
    {
        if (closed >= bind.On)
        {
            // TryAdd keeps the earliest crossing across successive closed ticks.
            _blinkClosedSince.TryAdd(bind, timeMs);
            return;
        }
        if (closed >= bind.Off) return;                                           // hysteresis band: keep the blink in progress
        if (!_blinkClosedSince.Remove(bind, out var start)) return;

        // A long closure also clears the earlier quick blink, so it can't pair across a hold.
        if (timeMs - start > bind.MaxBlinkMs) { _lastQuickBlinkEnd.Remove(bind); return; }   // held, not a blink

        // The window runs end to end: a first blink ending at 1000 and a second ending at 1600
        // with WindowMs 700 fires. Removing the first blink means a third blink starts a new pair
        // instead of firing again.
        if (_lastQuickBlinkEnd.Remove(bind, out var prevEnd) && timeMs - prevEnd <= bind.WindowMs)
        {
            Started?.Invoke(bind);
            Ended?.Invoke(bind);
        }
        else _lastQuickBlinkEnd[bind] = timeMs;
    }

    /// <summary>Releases every active gesture and forgets pending ones.</summary>
    public void EndAll()
    {
        _risingSince.Clear();
        _blinkClosedSince.Clear();
        _lastQuickBlinkEnd.Clear();
        // Iterate a snapshot because the set is changed inside the loop.
        foreach (var b in _active.ToList()) { _active.Remove(b); Ended?.Invoke(b); }
    }
}
