using TelveTor.Core.Model;
using TelveTor.Core.Output;
using TelveTor.Core.Parsing;

namespace TelveTor.Core.Engine;

/// <summary>
/// What the voice vocabulary is allowed to say right now — the same commands,
/// filtered to what the connected machines can actually do.
/// </summary>
public static class CommandReach
{
    /// <summary>
    /// The commands that can run on these machines right now. A command is dropped
    /// outright if nothing reachable could run it. Each numeric {slot} is narrowed to
    /// the values some reachable machine can actually hit.
    /// </summary>
    public static IReadOnlyList<VoiceCommand> ForVocabulary(
        IEnumerable<VoiceCommand> commands,
        Profile profile,
        IReadOnlyList<IControlOutput> outputs)
    {
        var reach = new List<VoiceCommand>();
        foreach (var cmd in commands)
        {
            if (!CanRun(cmd.Action, profile, outputs)) continue;
            // Work on a copy so the shared command's Options are never changed; slots that already
            // have explicit options are left as given.
            var narrowed = new Dictionary<string, List<string>>(cmd.Options);
            var unreachable = false;
            foreach (var slot in NumberSlots(cmd).Where(s => !cmd.Options.ContainsKey(s)))
            {
                var values = Numbers(cmd.Action, slot, profile, outputs);
                if (values is null) continue;                     // fixed-output action: no per-slot limit
                // An empty set means no reachable machine can take any value of this slot, so the
                // whole command is dropped rather than offered with no words for the slot.
                if (values.Count == 0) { unreachable = true; break; }
                // Each number contributes its cardinal word and, where one exists, its ordinal;
                // Distinct drops words shared between numbers.
                narrowed[slot] = values.SelectMany(Words).Distinct().ToList();
            }
            if (!unreachable)
                reach.Add(narrowed.Count == cmd.Options.Count ? cmd : Clone(cmd, narrowed));
        }
        return reach;
    }

    /// <summary>Some connected machine's binding would carry this action out ({n} included —
    /// it can end up as any slot value).</summary>
    public static bool CanRun(ActionSpec a, Profile profile, IReadOnlyList<IControlOutput> outputs)
    {
        switch (a.Type)
        {
            case ActionType.Tap:
            case ActionType.Hold:
            case ActionType.Toggle:
            case ActionType.Repeat:
                var control = a.Control;
                // A control containing any '{' counts as runnable here; whether each value is
                // reachable is decided later in Numbers.
                return control is not null
                    && (HasSlot(control) || ActionEngine.Pick(outputs, profile.Output, o => o.CanHandle(control)) is not null);
            case ActionType.Stick:
                return ActionEngine.Pick(outputs, profile.Output, o => o.CanUseSticks) is not null;
            case ActionType.Mode:
            case ActionType.Raw:
                return ActionEngine.Pick(outputs, profile.Output, o => o.CanSendRaw) is not null;
            case ActionType.Chat:
                return outputs.Any(o => o.IsReady && o.CanTypeText);
            case ActionType.ClickGrid:
            case ActionType.Drag:
            case ActionType.ClickSlot:
                return outputs.Any(o => o.IsReady && o.CanClickAt);
            case ActionType.WheelPick:
                return outputs.Any(o => o.IsReady && o.CanClickAt) && Wheel(a, profile) is not null;
            case ActionType.Sequence:
                // Null or empty steps give All() == true, so an empty sequence counts as runnable.
                return (a.Steps ?? new()).All(s => CanRun(s, profile, outputs));
            default:
                return true;
        }
    }

    /// <summary>The slot values this action's binding makes reachable (the range 0–60
    /// for bound controls, the wheel's segments for a wheel pick), or null when the
    /// action doesn't take its number from {slot} at all (the command stays unnarrowed).
    /// An empty list means no connected machine's binding carries that value — the
    /// command can't be said at all.</summary>
    public static IReadOnlyList<int>? Numbers(ActionSpec a, string slot, Profile profile,
        IReadOnlyList<IControlOutput> outputs)
    {
        var token = "{" + slot + "}";
        switch (a.Type)
        {
            case ActionType.Tap:
            case ActionType.Hold:
            case ActionType.Toggle:
            case ActionType.Repeat:
                var control = a.Control;
                if (control is null || !Uses(control, token)) return null;
                // Range(0, 61) is 0 to 60 inclusive, so this probes the outputs 61 times per slot.
                return Enumerable.Range(0, 61).Where(n => ActionEngine.Pick(outputs, profile.Output,
                    o => o.CanHandle(Fill(control, token, n))) is not null).ToList();
            case ActionType.WheelPick:
                if (!Uses(a.From, token)) return null;
                var wheel = Wheel(a, profile);
                // Segments are numbered from 1, e.g. an 8-segment wheel gives 1 to 8. A missing
                // wheel gives an empty list, which drops the command.
                return wheel is null ? new List<int>() : Enumerable.Range(1, wheel.Count).ToList();
            case ActionType.Sequence:
                // Steps that don't use the slot return null and add no limit. Example: {0..60} ∩
                // {1..8} = {1..8}. If no step uses the slot the result stays null.
                IReadOnlyList<int>? acc = null;                   // the steps' reachable sets, intersected
                foreach (var step in a.Steps ?? new List<ActionSpec>())
                {
                    var stepReach = Numbers(step, slot, profile, outputs);
                    if (stepReach is not null) acc = acc is null ? stepReach : acc.Intersect(stepReach).ToList();
                }
                return acc;
            default:
                return null;
        }
    }

    private static SlotRegion? Wheel(ActionSpec a, Profile profile)
    {
        // Without a name the region called "wheel" is used. The match ignores case and takes the
        // first one found.
        var name = a.Text ?? "wheel";
        return profile.Slots.FirstOrDefault(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Numeric slots the command's phrases use ({page}, {n}, {hotbar}, …).</summary>
    private static IEnumerable<string> NumberSlots(VoiceCommand cmd) =>
        cmd.AllPhrases().SelectMany(CommandMatcher.Tokenize)
            .Where(t => t.Length > 2 && t[0] == '{' && t[^1] == '}')
            .Select(t => t[1..^1]).Distinct();

    private static IEnumerable<string> Words(int n)
    {
        yield return NumberWords.ToWords(n);
        // Ordinals only cover 1 up to the table's length minus one; 0 gets only its cardinal word.
        if (n > 0 && n < NumberWords.Ordinals.Length) yield return NumberWords.Ordinals[n];
    }

    private static bool HasSlot(Control c) =>
        (c.Key?.Contains('{') ?? false) || (c.Pad?.Contains('{') ?? false);

    private static bool Uses(Control c, string token) => Uses(c.Key, token) || Uses(c.Pad, token);
    private static bool Uses(string? text, string token) => text?.Contains(token, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>A copy of the control with one numeric slot filled in.</summary>
    private static Control Fill(Control c, string token, int n) =>
        new(c.Pad?.Replace(token, n.ToString(), StringComparison.OrdinalIgnoreCase),
            c.Key?.Replace(token, n.ToString(), StringComparison.OrdinalIgnoreCase));

    private static VoiceCommand Clone(VoiceCommand c, Dictionary<string, List<string>> options) => new()
    {
        Phrase = c.Phrase, Alternatives = c.Alternatives, Languages = c.Languages, Numbers = c.Numbers,
        StopPhrases = c.StopPhrases, Options = options, MinConfidence = c.MinConfidence,
        Holdable = c.Holdable, Exclusive = c.Exclusive, Group = c.Group, Action = c.Action,
    };
}
