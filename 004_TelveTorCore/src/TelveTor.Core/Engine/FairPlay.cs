using TelveTor.Core.Model;

namespace TelveTor.Core.Engine;

/// <summary>
/// Fair-play guardrails for multiplayer servers: repeated presses (turbo) off, no
/// multi-step macros, and no inventory helpers unless the profile opts in to them.
/// </summary>
public static class FairPlay
{
    /// <summary>Minimum interval between generated (non-player) helper actions.</summary>
    public const int MinHelperIntervalMs = 120;

    /// <summary>Why this action is blocked on a fair-play server — null when it's allowed.</summary>
    public static string? Blocked(ActionSpec a, bool inventoryHelpers = false) => a.Type switch
    {
        ActionType.Repeat => "repeated presses (turbo) are off in fair-play mode",
        ActionType.Sequence => "multi-step macros are off in fair-play mode",
        ActionType.ClickGrid or ActionType.Drag or ActionType.ClickSlot or ActionType.WheelPick or ActionType.TeachItem
            when !inventoryHelpers => "inventory helpers are off for this profile (turn them on in profile settings)",
        _ => null,
    };
}
