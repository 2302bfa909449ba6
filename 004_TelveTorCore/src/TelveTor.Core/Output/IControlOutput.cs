using TelveTor.Core.Model;

namespace TelveTor.Core.Output;

/// <summary>
/// A device that carries commands to the game: the QuadStick or the keyboard and mouse.
/// Points are fractions of the game window's client area.
/// </summary>
public interface IControlOutput
{
    /// <summary>Connected and usable now.</summary>
    bool IsReady { get; }

    OutputKind Kind { get; }

    /// <summary>Can click at points in the game window.</summary>
    bool CanClickAt { get; }

    /// <summary>Can move the pointer by a distance.</summary>
    bool CanLook { get; }

    /// <summary>Takes QuadStick command lines as they are.</summary>
    bool CanSendRaw { get; }

    bool CanTypeText { get; }

    bool CanUseSticks { get; }

    /// <summary>Has a binding for this control, with every slot already filled in.</summary>
    bool CanHandle(Control control);

    /// <summary>Presses and lets go; 0 is the output's own press length.</summary>
    Task TapAsync(Control control, int durationMs, CancellationToken ct);

    Task PressAsync(Control control, CancellationToken ct);

    Task ReleaseAsync(Control control);

    Task ReleaseAllAsync();

    /// <summary>Pushes a stick; a percent of 0 brings it back to the centre.</summary>
    Task StickAsync(string stick, string direction, int percent, int durationMs, CancellationToken ct = default);

    Task SendRawAsync(string line, CancellationToken ct);

    Task TypeTextAsync(string text, int keyDelayMs, CancellationToken ct);

    Task ClickPointsAsync(IEnumerable<(double X, double Y)> points, Control button, int intervalMs, CancellationToken ct);

    Task DragAsync((double X, double Y) from, (double X, double Y) to, Control button, CancellationToken ct);

    Task MoveToAsync((double X, double Y) point, CancellationToken ct);

    /// <summary>Moves the pointer by pixels and turns the wheel, spread over the duration.</summary>
    Task LookAsync(int dx, int dy, int wheel, int durationMs, CancellationToken ct);

    /// <summary>The pointer in the game window; null when unknown or outside it.</summary>
    (double X, double Y)? PointerInWindow();
}
