using TelveTor.Core.Model;
using TelveTor.Core.Output;

namespace TelveTor.Tests.Core;

/// <summary>An output that writes down what it is asked to do, for the engine's tests.</summary>
public sealed class RecordingOutput(OutputKind kind, params string[] names) : IControlOutput
{
    public List<string> Done { get; } = [];
    public bool IsReady { get; set; } = true;
    public OutputKind Kind { get; } = kind;
    public bool CanClickAt => Kind == OutputKind.Keyboard;
    public bool CanLook => Kind == OutputKind.Keyboard;
    public bool CanSendRaw => Kind == OutputKind.QuadStick;
    public bool CanTypeText => Kind == OutputKind.Keyboard;
    public bool CanUseSticks => Kind == OutputKind.QuadStick;
    public (double X, double Y)? Pointer { get; set; }

    public bool CanHandle(Control control) => names.Contains(control.NameFor(Kind), StringComparer.OrdinalIgnoreCase);
    private Task Note(string what) { lock (Done) Done.Add(what); return Task.CompletedTask; }
    public Task TapAsync(Control control, int durationMs, CancellationToken ct) => Note("tap " + control.NameFor(Kind));
    public Task PressAsync(Control control, CancellationToken ct) => Note("press " + control.NameFor(Kind));
    public Task ReleaseAsync(Control control) => Note("release " + control.NameFor(Kind));
    public Task ReleaseAllAsync() => Note("release all");
    public Task StickAsync(string stick, string direction, int percent, int durationMs, CancellationToken ct = default) =>
        Note($"stick {stick} {direction} {percent}");
    public Task SendRawAsync(string line, CancellationToken ct) => Note("raw " + line);
    public Task TypeTextAsync(string text, int keyDelayMs, CancellationToken ct) => Note("type " + text);
    public Task ClickPointsAsync(IEnumerable<(double X, double Y)> points, Control button, int intervalMs, CancellationToken ct) =>
        Note($"click {button.NameFor(Kind)} " + string.Join(" ", points.Select(p => $"{p.X:0.###},{p.Y:0.###}")));
    public Task DragAsync((double X, double Y) from, (double X, double Y) to, Control button, CancellationToken ct) =>
        Note($"drag {from.X:0.###},{from.Y:0.###} {to.X:0.###},{to.Y:0.###}");
    public Task MoveToAsync((double X, double Y) point, CancellationToken ct) => Note($"move {point.X:0.###},{point.Y:0.###}");
    public Task LookAsync(int dx, int dy, int wheel, int durationMs, CancellationToken ct) => Note($"look {dx} {dy} {wheel}");
    public (double X, double Y)? PointerInWindow() => Pointer;
}
