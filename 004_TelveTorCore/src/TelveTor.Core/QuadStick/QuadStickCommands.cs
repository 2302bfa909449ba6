/*
 * Turns button, stick and mode names into the lowercase text commands the controller takes. Button
 * names pass through Normalize, and timed commands get a " for N seconds" suffix from For. The
 * name sets below ignore case, and the builders never check names against them.
 */
using System.Globalization;

namespace TelveTor.Core.QuadStick;

/// <summary>
/// Builds the command phrases sent to the QuadStick.
/// </summary>
public static class QuadStickCommands
{
    public const string Stop = "stop";

    /// <summary>
    /// Trims the ends, turns underscores into spaces and lowercases, so " Left_One" gives "left
    /// one"; runs of inner spaces are kept.
    /// </summary>
    public static string Normalize(string button) => button.Trim().Replace('_', ' ').ToLowerInvariant();

    public static string Hold(string button) => $"hold {Normalize(button)}";
    public static string Release(string button) => $"release {Normalize(button)}";
    public static string Toggle(string button) => $"toggle {Normalize(button)}";

    /// <summary>
    /// A tap is the bare name: Tap("cross") gives "cross", and Tap("cross", 250) gives "cross for
    /// 0.25 seconds".
    /// </summary>
    public static string Tap(string button, int durationMs = 0)
        => Normalize(button) + For(durationMs);

    public static string Repeat(string button, int times) => $"repeat {Normalize(button)} {times} times";

    /// <summary>e.g. Stick("move", "up", 50) gives "move up 50".</summary>
    public static string Stick(string stick, string direction, int percent = 100, int durationMs = 0)
    {
        string line = $"{stick.ToLowerInvariant()} {direction.ToLowerInvariant()}";
        // Only percents from 0 to 99 are written, so the default 100 gives plain "move up"; a
        // negative percent also adds nothing.
        if (percent >= 0 && percent < 100) line += $" {percent}";
        return line + For(durationMs);
    }

    public static string Mode(int mode) => $"mode {mode}";

    /// <summary>
    /// Zero or negative gives nothing; otherwise milliseconds become seconds with up to three
    /// decimals and a dot in any culture, so 1500 gives " for 1.5 seconds" and 2000 gives " for 2
    /// seconds".
    /// </summary>
    private static string For(int durationMs)
        => durationMs <= 0 ? string.Empty
        : string.Create(CultureInfo.InvariantCulture, $" for {durationMs / 1000.0:0.###} seconds");

    /// <summary>
    /// Button names the commands know.
    /// </summary>
    public static readonly IReadOnlySet<string> KnownButtons = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "cross", "circle", "square", "triangle",
        "left one", "left two", "left three", "right one", "right two", "right three",
        "alpha", "bravo", "xray", "yankee", "action",
        "left button", "right button", "left trigger", "right trigger",
        "left stick", "right stick",
        "north", "south", "east", "west",
        "north east", "north west", "south east", "south west",
        "home", "select", "start", "share", "pause",
    };

    public static readonly IReadOnlySet<string> Sticks = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "move", "player", "look", "camera", "view" };

    public static readonly IReadOnlySet<string> Directions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "up", "down", "left", "right" };
}
