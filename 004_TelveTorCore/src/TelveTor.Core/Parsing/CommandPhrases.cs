using TelveTor.Core.Model;

namespace TelveTor.Core.Parsing;

public static class CommandPhrases
{
    /// <summary>
    /// Every phrase a command answers to, with the part of the command each one completes.
    /// This is the phrase itself, the hold forms when the command can be held, and the stop
    /// and release forms when it can be let go.
    /// </summary>
    public static IEnumerable<(MatchKind Kind, string Phrase)> For(VoiceCommand cmd, IReadOnlySet<string>? languages = null)
    {
        var holdable = CanHold(cmd);
        var releasable = holdable
            || cmd.Action.Type is ActionType.Hold or ActionType.Toggle or ActionType.Repeat or ActionType.Stick;

        foreach (var phrase in cmd.PhrasesFor(languages))
        {
            yield return (MatchKind.Execute, phrase);

            if (holdable && !phrase.StartsWith("hold ", StringComparison.OrdinalIgnoreCase))
            {
                yield return (MatchKind.HoldCommand, "hold " + phrase);
                yield return (MatchKind.HoldCommand, phrase + " and hold");
                yield return (MatchKind.HoldCommand, phrase + " hold");
            }

            if (releasable)
            {
                yield return (MatchKind.ReleaseCommand, "stop " + phrase);
                yield return (MatchKind.ReleaseCommand, "release " + phrase);
            }
        }

        foreach (var stopPhrase in cmd.StopPhrases)
            yield return (MatchKind.ReleaseCommand, stopPhrase);
    }

    /// <summary>
    /// Whether the command has a control that can be kept pressed. Holdable decides this when
    /// it is set. Otherwise the action type decides.
    /// </summary>
    public static bool CanHold(VoiceCommand cmd) =>
        cmd.Action.Control is not null
        && (cmd.Holdable ?? cmd.Action.Type is ActionType.Hold or ActionType.Repeat or ActionType.Stick)
        && cmd.Action.Type is ActionType.Tap or ActionType.Hold or ActionType.Repeat or ActionType.Stick;
}
