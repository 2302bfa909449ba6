using TelveTor.Core.Engine;
using static TelveTor.Core.Engine.CalibrationStep;

namespace TelveTor.Tests.Core;

public sealed class HeadTrackingTests
{
    private static void Hold(HeadCalibration c, CalibrationStep step, params (double, double)[] poses)
    {
        foreach (var (yaw, pitch) in poses) { c.Add(step, yaw, pitch); }
    }

    private static (double, double)[] Five(double yaw, double pitch) => Enumerable.Repeat((yaw, pitch), 5).ToArray();

    // Centre (10, -5), then turns of about 20 left, 12 right, 8 up, 6 down; s = -1 reads them reversed.
    private static HeadCalibration.Result Sweep(double s)
    {
        var c = new HeadCalibration();
        Hold(c, Centre, (10, -5), (10.2, -5), (9.8, -5.2), (10, -4.8), (10, -5));
        Hold(c, Left, new[] { 18, 20, 22, 20, 20 }.Select(d => (10 - s * d, -5.0)).ToArray());
        Hold(c, Right, new[] { 10, 12, 12, 12, 14 }.Select(d => (10 + s * d, -5.0)).ToArray());
        Hold(c, Up, Five(10, -5 - s * 8));
        Hold(c, Down, Five(10, -5 + s * 6));
        return c.Compute();
    }

    private static (double, double, double, double) Ranges(HeadCalibration.Result r)
        => (r.YawNegativeRange, r.YawPositiveRange, r.PitchNegativeRange, r.PitchPositiveRange);

    [Fact]
    public void Calibration_from_a_sweep_gives_full_speed_at_each_measured_turn()
    {
        var r = Sweep(1);
        Assert.Equal((10, -5), (r.CentreYaw, r.CentrePitch));   // medians
        Assert.Equal(0.1414, r.Tremor, 4);                      // sample sd of 0, .2, -.2, 0, 0
        Assert.Equal(1.2, r.DeadZone);                          // 2.5 * 0.1414 + 0.8
        // 90th percentile of each turn (left 20 + 0.6 * 2 = 21.2, right 13.2, up 8, down 6) * 0.85.
        Assert.Equal((18.0, 11.2, 6.8, 5.1), Ranges(r));
        Assert.Equal((false, false), (r.InvertX, r.InvertY));
        Assert.Empty(r.Notes);

        foreach (double s in new[] { 1, -1 })   // -1: inverted, so each side's range swaps too
        {
            var settings = Linear();
            HeadCalibration.Apply(Sweep(s), settings);
            Assert.NotNull(settings.CalibratedAt);
            var camera = new HeadCamera(settings, () => 0);

            camera.Update(true, 10 - s * 18, -5);   // not the centre: the calibrated one is
            Moves(camera, -1000, 0);                // left, at full speed
            camera.Update(true, 10 + s * 11.2, -5);
            Moves(camera, 1000, 0);
            camera.Update(true, 10, -5 - s * 6.8);
            Moves(camera, 0, -500);                 // up is negative y
            camera.Update(true, 10 + s * 1.2, -5);
            Moves(camera, 0, 0);                    // inside the measured still zone
        }
    }

    [Theory]   // still zone 2.5 * tremor + 0.8 within [1, 10], then at most 0.45 * the smallest turn
    [InlineData(0, 20, 1.0, 17.0, null)]
    [InlineData(4, 30, 10.0, 25.5, "Some")]   // 10.8; "Some head tremor detected ..."
    [InlineData(2, 6, 2.7, 5.1, "Some")]      // 5.8
    [InlineData(0, 1, 0.6, 2.1, "Small")]     // 0.45 under the 0.6 minimum; range kept 1.5 past it
    public void Still_zone_follows_the_tremor_but_never_swallows_a_turn(double a, double turn, double dead, double range, string? note)
    {
        var c = new HeadCalibration();
        Hold(c, Centre, (0, 0), (a, a), (-a, -a), (a, a), (-a, -a));   // sample sd a
        Hold(c, Left, Five(-turn, 0));
        Hold(c, Right, Five(turn, 0));
        Hold(c, Up, Five(0, -turn));
        Hold(c, Down, Five(0, turn));
        var r = c.Compute();
        Assert.Equal(dead, r.DeadZone);
        Assert.Equal((range, range, range, range), Ranges(r));
        Assert.Equal(note, r.Notes.SingleOrDefault()?.Split(' ')[0]);
    }

    [Fact]
    public void Too_few_samples_refuse_the_centre_and_default_a_turn()
    {
        var c = new HeadCalibration();
        Hold(c, Centre, (1, 2), (3, 4));
        Assert.Null(c.CentreSoFar());
        Hold(c, Centre, (2, 9), (8, 3));
        Assert.Equal((2.5, 3.5), c.CentreSoFar());    // medians
        Assert.Throws<InvalidOperationException>(() => c.Compute());

        c = new HeadCalibration();
        Hold(c, Centre, Five(0, 0));
        Hold(c, Right, Five(-12, 0));                 // right reads negative: yaw is inverted
        Hold(c, Left, Five(5, 0)[..4]);
        var r = c.Compute();

        Assert.Equal((true, false), (r.InvertX, r.InvertY));
        // Negative: the right turn, 12 * .85; the rest default to 15 and 10.
        Assert.Equal((10.2, 12.8, 8.5, 8.5), Ranges(r));
        Assert.Equal(["left", "up", "down"], r.Notes.Select(n => n.Split(' ')[1]));   // "No {step} turn ..."
    }

    private static HeadCameraSettings Linear() => new()
        { Enabled = true, Smoothing = 1, DeadZoneDegrees = 4, Curve = 1, MaxSpeedX = 1000, MaxSpeedY = 500 };

    private static void Moves(HeadCamera camera, double x, double y)
    {
        var (vx, vy) = camera.Velocity();
        Assert.Equal((x, y), (Math.Round(vx, 6), Math.Round(vy, 6)));
    }

    [Theory]
    [InlineData(4, 4, 20, 1, 0)]          // the still zone edge moves nothing
    [InlineData(40, 4, 20, 1, 1)]         // capped at full speed
    [InlineData(12, 4, 20, 2, 0.25)]
    [InlineData(12, 4, 20, 0.1, 0.7071)]  // curve floored at 0.5: sqrt(0.5)
    [InlineData(12, 4, 4, 1, 0)]          // a range inside the still zone never moves
    public void Axis_has_a_still_zone_a_curve_and_a_cap(double degrees, double dead, double range, double curve, double expected)
        => Assert.Equal(expected, HeadCamera.Axis(degrees, dead, range, curve), 4);

    [Fact]
    public void Camera_moves_with_the_turn_and_stops_when_it_should()
    {
        var settings = Linear();
        long now = 0;
        var camera = new HeadCamera(settings, () => now);
        camera.Update(true, 30, 7);
        Moves(camera, 0, 0);                      // the first pose is the centre
        camera.Update(true, 42, -1);
        Moves(camera, 500, -250);                 // (12-4)/(20-4) and (8-4)/(12-4) on the default ranges

        now = HeadCamera.StaleAfterMs;
        Moves(camera, 500, -250);
        now++;
        Moves(camera, 0, 0);                      // no sample for over 500 ms
        camera.Update(true, 42, -1);
        camera.Frozen = true;
        Moves(camera, 0, 0);
        (camera.Frozen, settings.Enabled) = (false, false);
        Moves(camera, 0, 0);
        (settings.Enabled, settings.InvertX, settings.SpeedScale) = (true, true, 0.5);
        Moves(camera, -250, -125);

        camera.Centre();
        Moves(camera, 0, 0);                      // the current pose is now straight ahead
        settings.Smoothing = 0.5;
        camera.Update(true, 52, 9);
        Assert.Equal((5, 5, true), camera.Offset);    // halfway from (42, -1)

        camera.Update(false, 52, 9);
        Moves(camera, 0, 0);
        camera.Centre();                          // without a face: the next pose becomes the centre
        camera.Update(true, 80, 0);
        Moves(camera, 0, 0);
    }

    private sealed class Recorder
    {
        public readonly GestureDetector Detector = new();
        public readonly List<string> Events = new();

        public Recorder(params GestureBinding[] bindings)
        {
            Detector.Bindings = bindings;
            Detector.Started += b => Events.Add("+" + b.Command);
            Detector.Ended += b => Events.Add("-" + b.Command);
        }

        public void Feed(long t, params (string Key, double Value)[] shapes)
            => Detector.Update(shapes.Length > 0, shapes.ToDictionary(s => s.Key, s => s.Value), t);
    }

    [Fact]
    public void Gesture_starts_after_its_hold_and_ends_below_off()
    {
        var r = new Recorder(new GestureBinding { Gesture = "mouthOpen", Command = "fire" });
        void Jaw(long t, double v) => r.Feed(t, ("jawOpen", v));
        Jaw(0, 0.9);
        Jaw(100, 0.5);                            // dips under On before the hold ran out
        Jaw(150, 0.9);
        Jaw(349, 0.9);                            // 199 ms since the restart
        Assert.Empty(r.Events);
        Jaw(350, 0.9);
        Assert.Equal(["+fire"], r.Events);
        Jaw(400, 0.4);                            // between Off and On: still held
        Assert.Equal(["+fire"], r.Events);
        Jaw(450, 0.3);
        Assert.Equal(["+fire", "-fire"], r.Events);
    }

    [Fact]
    public void Losing_the_face_releases_and_forgets_everything()
    {
        var r = new Recorder(
            new GestureBinding { Gesture = "mouthOpen", Command = "fire" },
            new GestureBinding { Gesture = "smile", Command = "jump" });
        r.Feed(0, ("jawOpen", 1));
        r.Feed(200, ("jawOpen", 1), ("mouthSmileLeft", 1), ("mouthSmileRight", 1));
        r.Feed(250);                              // no face
        Assert.Equal(["+fire", "-fire"], r.Events);
        Assert.Empty(r.Detector.Active);

        r.Feed(400, ("mouthSmileLeft", 1), ("mouthSmileRight", 1));
        Assert.Equal(["+fire", "-fire"], r.Events);   // the smile's start at 200 was forgotten
    }

    [Theory]   // the camera is mirrored: the wearer's left eye is eyeBlinkRight
    [InlineData("winkLeft", 0.8)]
    [InlineData("winkRight", 0)]
    public void Wink_is_how_much_more_one_eye_is_shut(string gesture, double expected)
        => Assert.Equal(expected, GestureDetector.Strength(gesture, new Dictionary<string, double> { ["eyeBlinkRight"] = .9, ["eyeBlinkLeft"] = .1 }), 9);

    [Fact]
    public void Double_blink_fires_once_for_two_quick_blinks_close_together()
    {
        var r = new Recorder(new GestureBinding { Gesture = "doubleBlink", Command = "reload" });
        void Eyes(long t, double left, double? right = null) => r.Feed(t, ("eyeBlinkLeft", left), ("eyeBlinkRight", right ?? left));
        void Blink(long t, long ms = 100) { Eyes(t, 0.9); Eyes(t + ms, 0.1); }

        Blink(0); Blink(300);                              // the second ends 300 ms after the first
        Assert.Equal(["+reload", "-reload"], r.Events);
        r.Events.Clear();
        Blink(1000); Blink(1800);                          // 800 ms: too far, but starts a new pair
        Assert.Empty(r.Events);
        Blink(2000);
        Assert.Equal(["+reload", "-reload"], r.Events);

        r.Events.Clear();
        Blink(3000);
        Eyes(3150, 0.9); Eyes(3200, 0.4); Eyes(3650, 0.1); // 0.4 keeps the eyes shut: held 500 ms, not
        Blink(3700, 50);                                   // a blink, and it dropped the one before
        Eyes(3800, 0.9, 0.1); Eyes(3850, 0.1);             // a wink is not a blink
        Assert.Empty(r.Events);
    }
}
