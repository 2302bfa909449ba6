using System.Windows;
using System.Windows.Controls;
using TelveTor.Core.Engine;
using TelveTor.Windows.Vision;

namespace TelveTor.App;

/// <summary>Guided head calibration: the brain tells you what to do, one step at a time. A
/// crosshair dot mirrors your head until your intended centre reads dead on; then you're walked
/// through full left/right/up/down (the overshoot past a natural turn is how the brain knows
/// your range).</summary>
public partial class CalibrationWindow : Window
{
    private const double SettleSeconds = 2.0, MeasureSeconds = 2.5;

    private HeadCalibration _cal = new();
    private readonly AssistantController _controller;
    private readonly List<Point> _trail = new();   // recent dot positions, for the comet tail
    private CancellationTokenSource? _run;
    private CalibrationStep _step = CalibrationStep.Centre;
    private bool _recording, _skip;
    private HeadCalibration.Result? _result;

    public CalibrationWindow(AssistantController controller)
    {
        InitializeComponent();
        Theme.WindowTheme.Apply(this);
        _controller = controller;
        _controller.FaceUpdated += OnFace;
        _controller.BeginCalibration();

        Pad.SizeChanged += (_, _) => { DrawCross(); if (_trail.Count == 0) { Canvas.SetLeft(Dot, Pad.ActualWidth / 2 - 11); Canvas.SetTop(Dot, Pad.ActualHeight / 2 - 11); } };
        Dot.Opacity = 0.3;   // ghost until the brain sees you

        Closed += (_, _) =>
        {
            _run?.Cancel();
            _controller.FaceUpdated -= OnFace;
            _controller.EndCalibration(null); // restores default smoothing if never saved
        };
    }

    private void OnFace(FaceFrame f) => Dispatcher.BeginInvoke(() =>
    {
        FaceText.Text = f.Face ? "✔ I can see your face" : "I can't see your face. Face the camera.";
        FaceText.Foreground = (System.Windows.Media.Brush)FindResource(f.Face ? "StatusGood" : "StatusWarn");
        // The dot only "wakes" when the brain can see you — a ghost before that.
        Dot.Opacity = f.Face ? 1.0 : 0.3;
        if (!f.Face) return;

        if (_recording) _cal.Add(_step, f.Yaw, f.Pitch);
        MoveDot(f.Yaw, f.Pitch);
    });

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        StartButton.Visibility = Visibility.Collapsed; SaveButton.Visibility = Visibility.Collapsed;
        SkipButton.Visibility = Visibility.Visible; ResultText.Text = "";
        _trail.Clear();
        _cal = new HeadCalibration();   // a new attempt starts from no samples
        _run = new CancellationTokenSource();
        try
        {
            foreach (CalibrationStep step in new[] { CalibrationStep.Centre, CalibrationStep.Left,
                CalibrationStep.Right, CalibrationStep.Up, CalibrationStep.Down })
                await RunStep(step, _run.Token);
            Finish();
        }
        catch (OperationCanceledException) { }
    }

    private async Task RunStep(CalibrationStep step, CancellationToken ct)
    {
        _step = step; _skip = false;
        StepText.Text = $"STEP {(int)step + 1} OF 5";
        string text = HeadCalibration.Instruction(step);
        InstructionText.Text = text;
        _controller.Say(text);

        // Settle, AND keep the countdown running until the voice has finished talking — a person
        // can't follow an instruction they're still hearing.
        await Countdown(SettleSeconds + text.Length * 0.045, recording: false, ct);

        int before = _cal.Count(step);
        await Countdown(MeasureSeconds, recording: true, ct);
        // Top up if the face drifted out of view mid-step, so "hold" never silently records nothing.
        for (int extra = 0; _cal.Count(step) - before < 8 && extra < 6 && !_skip; extra++)
        {
            FaceText.Text = "Still measuring… keep facing the camera.";
            await Countdown(1.0, recording: true, ct);
        }
    }

    private async Task Countdown(double seconds, bool recording, CancellationToken ct)
    {
        _recording = recording;
        CountdownText.Foreground = (System.Windows.Media.Brush)FindResource(recording ? "PrRedGlow" : "PrBlueGlow");
        DateTime start = DateTime.UtcNow;
        while (!_skip)
        {
            double t = (DateTime.UtcNow - start).TotalSeconds;
            if (t >= seconds) break;
            CountdownText.Text = recording ? "HOLD" : Math.Ceiling(seconds - t).ToString();
            StepProgress.Value = t / seconds;
            await Task.Delay(50, ct);   // UI thread — keeps the dot and countdown from stuttering
        }
        _recording = false;
        StepProgress.Value = 1;
    }

    private void Finish()
    {
        SkipButton.Visibility = Visibility.Collapsed;
        CountdownText.Text = "";
        StepText.Text = "RESULTS";
        try
        {
            _result = _cal.Compute();
            // What the player's own movement now produces, per direction — the actual feel of
            // the setup, not just two numbers we derived it from.
            var r = _result;
            // Shown in TURN terms ("turn right 24°") since that's how the player acts, and
            // inversion flips which radius belongs to which spin.
            double turnLeft = r.InvertX ? r.YawPositiveRange : r.YawNegativeRange;
            double turnRight = r.InvertX ? r.YawNegativeRange : r.YawPositiveRange;
            double turnUp = r.InvertY ? r.PitchPositiveRange : r.PitchNegativeRange;
            double turnDown = r.InvertY ? r.PitchNegativeRange : r.PitchPositiveRange;
            InstructionText.Text = "Done! Here is how the camera is set up for you.";
            ResultText.Text =
                $"Full speed when you turn:\n  left {turnLeft:0}°   right {turnRight:0}°   up {turnUp:0}°   down {turnDown:0}°\n\n" +
                $"Still zone: {r.DeadZone:0.#}° (your natural movement measured {r.Tremor:0.#}°)\n" +
                (r.Notes.Count > 0 ? "\n" + string.Join("\n", r.Notes.Select(n => "• " + n)) : "") +
                "\n\nPress SAVE to use this, or START to try again.";
            _controller.Say("Done. Press save to use these settings, or start to try again.");
            SaveButton.Visibility = Visibility.Visible;
        }
        catch (InvalidOperationException ex)
        {
            InstructionText.Text = "I couldn't see your face well enough.";
            ResultText.Text = ex.Message + "\n\nCheck the webcam faces you and the room is lit, then press START.";
            _controller.Say("I couldn't see your face well enough. Please try again.");
        }
        StartButton.Content = "START AGAIN";
        StartButton.Visibility = Visibility.Visible;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_result is null) return;
        _controller.EndCalibration(_result);
        _controller.Say("Saved. Your head camera is ready.");
        _result = null;   // so Close() doesn't undo the save
        Close();
    }

    private void Skip_Click(object sender, RoutedEventArgs e) => _skip = true;
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void DrawCross()
    {
        double w = Pad.ActualWidth, h = Pad.ActualHeight;
        PadH.X1 = 0; PadH.X2 = w; PadH.Y1 = PadH.Y2 = h / 2;
        PadV.Y1 = 0; PadV.Y2 = h; PadV.X1 = PadV.X2 = w / 2;
    }
    private void MoveDot(double yaw, double pitch)
    {
        double w = Pad.ActualWidth, h = Pad.ActualHeight;
        if (w <= 0) return;
        // Centred on the centre measured so far; the comet shows the swoop between targets.
        (double cy, double cp) = _cal.CentreSoFar() ?? (yaw, pitch);   // falls back to "no swoop yet"
        double x = w / 2 + Math.Clamp((yaw - cy) / 30.0, -1, 1) * (w / 2 - 12);
        double y = h / 2 + Math.Clamp((pitch - cp) / 20.0, -1, 1) * (h / 2 - 12);
        Canvas.SetLeft(Dot, x - 11); Canvas.SetTop(Dot, y - 11);
        _trail.Add(new Point(x, y));
        if (_trail.Count > 40) _trail.RemoveAt(0);
        Trail.Points = new System.Windows.Media.PointCollection(_trail);
    }
}
