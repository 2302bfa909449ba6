using TelveTor.Core.Model;

namespace TelveTor.Core.Parsing;

/// <summary>
/// Turns commands into the phrases a recognizer listens for. A numeric {slot} becomes
/// <c>{#}</c>, any spoken number; an option slot becomes <c>{@a|b|c}</c>, one of its values.
/// </summary>
public static class PhraseExpander
{
    /// <summary>Every form of every command (see <see cref="CommandPhrases.For"/>) and the stop-all
    /// phrases, once each. <paramref name="languages"/> limits the translations, null takes all.</summary>
    public static IReadOnlyList<string> ExpandProfile(IEnumerable<VoiceCommand> commands, IReadOnlySet<string>? languages = null)
    {
        var phrases = new List<string>(CommandMatcher.StopAllPhrases);
        var forms = commands.SelectMany(c => CommandPhrases.For(c, languages).Select(f => (Command: c, f.Kind, f.Phrase)));
        // Every command's own phrase comes before any hold or release form: Whisper's prompt is cut short.
        foreach (var (cmd, _, phrase) in forms.OrderBy(f => f.Kind == MatchKind.Execute ? 0 : 1))
            phrases.Add(string.Join(' ', CommandMatcher.Tokenize(phrase).Select(t => Placeholder(cmd, t))));
        return phrases.Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string Placeholder(VoiceCommand cmd, string token)
    {
        if (token.Length <= 2 || token[0] != '{' || token[^1] != '}') return token;
        return cmd.Options.TryGetValue(token[1..^1], out var values) && values.Count > 0
            ? "{@" + string.Join('|', values) + "}"
            : "{#}";
    }

    /// <summary>The spoken numbers a {#} accepts: 0 to 99 in words, and the ordinals.</summary>
    public static IEnumerable<string> NumberWords() =>
        Enumerable.Range(0, 100).Select(Parsing.NumberWords.ToWords)
            .Concat(Parsing.NumberWords.Ordinals.Where(o => o.Length > 0));

    public static bool IsChoiceToken(string token) => token.StartsWith("{@") && token.EndsWith('}');

    /// <summary>The values of a <c>{@a|b|c}</c> token.</summary>
    public static IEnumerable<string> ChoiceValues(string token) =>
        token[2..^1].Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
