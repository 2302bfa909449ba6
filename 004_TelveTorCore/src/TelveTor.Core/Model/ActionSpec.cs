using TelveTor.Core.Engine;

namespace TelveTor.Core.Model;

/// <summary>
/// What a command does, as stored in a profile. Only the fields its <see cref="Type"/> reads
/// matter; points and steps are fractions of the game window.
/// </summary>
public sealed class ActionSpec
{
    public ActionType Type { get; set; } = ActionType.Tap;

    /// <summary>The button or key pressed; null for actions that press nothing (chat, waits).</summary>
    public Control? Control { get; set; }

    /// <summary>Presses of a repeat; 0 or less repeats until stopped.</summary>
    public int Count { get; set; }

    /// <summary>Time between repeated presses or clicks.</summary>
    public int IntervalMs { get; set; } = FairPlay.MinHelperIntervalMs;

    /// <summary>Press length (0 = the output's default); for a hold, let go after this (0 = when told).</summary>
    public int DurationMs { get; set; }

    /// <summary>Pause before this step of a sequence.</summary>
    public int DelayMs { get; set; }

    /// <summary>Chat text, region or wheel name, overlay mode, head-camera request or raw line, by type.</summary>
    public string? Text { get; set; }

    /// <summary>Press Enter after the chat text.</summary>
    public bool Send { get; set; }

    public List<ActionSpec>? Steps { get; set; }

    public string? Stick { get; set; }
    public string? Direction { get; set; }
    public int Percent { get; set; } = 100;

    /// <summary>The QuadStick mode a mode action switches to.</summary>
    public int? Mode { get; set; }

    public ClickGridSpec? Grid { get; set; }

    /// <summary>Click from the mouse pointer on: the filled slots to its right, then down.</summary>
    public bool FromPointer { get; set; }

    /// <summary>Columns to the right of the pointer that a click from the pointer covers.</summary>
    public int MaxAcross { get; set; }

    /// <summary>The item or kind of item the filled slots are narrowed to, or the label taught.</summary>
    public string? Item { get; set; }

    /// <summary>Slot numbers, as spoken into a {slot}.</summary>
    public string? From { get; set; }
    public string? To { get; set; }

    /// <summary>A screen region that has to be open before the action runs ("loot", "inventory").</summary>
    public string? Requires { get; set; }

    /// <summary>Pointer movement of a look, in pixels, before the profile's scale.</summary>
    public double Dx { get; set; }
    public double Dy { get; set; }

    /// <summary>Mouse-wheel clicks of a look.</summary>
    public int Wheel { get; set; }

    /// <summary>What the action does, in words, for the command list and the log.</summary>
    public string Describe()
    {
        var control = Control?.ToString() ?? "nothing";
        var text = Type switch
        {
            ActionType.Tap => $"press {control}",
            ActionType.Hold => DurationMs > 0 ? $"hold {control} for {DurationMs} ms" : $"hold {control}",
            ActionType.Release => $"release {control}",
            ActionType.Toggle => $"toggle {control}",
            ActionType.Repeat => Count > 0 ? $"press {control} {Count} times, {IntervalMs} ms apart" : $"keep pressing {control}, {IntervalMs} ms apart",
            ActionType.Chat => $"type \"{Text}\"" + (Send ? " and send" : ""),
            ActionType.Sequence => $"{Steps?.Count ?? 0} steps: " + string.Join(", then ", (Steps ?? []).Select(s => s.Describe())),
            ActionType.Stick => $"{Stick ?? "move"} stick {Direction ?? "up"} {Percent}%" + (DurationMs > 0 ? $" for {DurationMs} ms" : ""),
            ActionType.Wait => $"wait {Math.Max(DelayMs, DurationMs)} ms",
            ActionType.Stop => "stop everything",
            ActionType.Mode => $"QuadStick mode {Mode ?? 1}",
            ActionType.Raw => $"QuadStick: {Text}",
            ActionType.ClickGrid => $"click {(Grid is { } g ? $"a {g.Columns}×{g.Rows} grid" : "the grid")}" + (Item is null ? "" : $" ({Item})"),
            ActionType.Drag => $"drag slot {From} to slot {To}",
            ActionType.Numbers => $"slot numbers: {Text ?? "toggle"}",
            ActionType.ClickSlot => $"click slot {From}",
            ActionType.WheelPick => $"pick option {From} of the {Text ?? "wheel"}",
            ActionType.Camera => $"head camera: {Text ?? "centre"}",
            ActionType.TeachItem => $"learn slot {From} as {Item}",
            ActionType.WhatItem => $"say what is in slot {From}",
            ActionType.Look => $"move the mouse {Dx:0}, {Dy:0}" + (Wheel != 0 ? $", wheel {Wheel}" : "") + (DurationMs > 0 ? $" over {DurationMs} ms" : ""),
            _ => Type.ToString(),
        };
        return Requires is null ? text : $"{text} (when the {Requires} is open)";
    }
}
