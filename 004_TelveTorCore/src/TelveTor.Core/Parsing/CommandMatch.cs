using TelveTor.Core.Model;

namespace TelveTor.Core.Parsing;

/// <summary>
/// A command understood from what was heard: which part of it to run, and the value spoken
/// into each {slot}. <see cref="Command"/> is null for "stop everything".
/// </summary>
public sealed record CommandMatch(MatchKind Kind, VoiceCommand? Command, IReadOnlyDictionary<string, string> Slots)
{
    /// <summary>The command as it was asked for, slots filled: "hold fire", "stop everything".</summary>
    public override string ToString()
    {
        if (Command is null) return "stop everything";
        var phrase = Command.Phrase;
        foreach (var (name, value) in Slots)
            phrase = phrase.Replace("{" + name + "}", value, StringComparison.OrdinalIgnoreCase);
        return Kind switch
        {
            MatchKind.HoldCommand => "hold " + phrase,
            MatchKind.ReleaseCommand => "release " + phrase,
            MatchKind.StopAll => "stop everything",
            _ => phrase,
        };
    }
}
