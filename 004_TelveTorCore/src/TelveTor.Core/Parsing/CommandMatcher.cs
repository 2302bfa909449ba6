using System.Text;
using TelveTor.Core.Model;

namespace TelveTor.Core.Parsing;

/// <summary>
/// Matches what was heard word for word against the commands' phrases: the phrase itself,
/// its hold and release forms, and "stop everything". Several commands may be chained with
/// <see cref="Connectors"/>; then every part has to match.
/// </summary>
public sealed class CommandMatcher
{
    /// <summary>Phrases that stop and let go of everything.</summary>
    public static readonly IReadOnlyList<string> StopAllPhrases =
        ["stop", "stop everything", "stop all", "release everything", "release all"];

    /// <summary>Words that join chained commands: "jump and crouch".</summary>
    public static readonly IReadOnlySet<string> Connectors = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "and", "then", "plus" };

    private readonly List<Template> _templates = [];

    public CommandMatcher(IEnumerable<VoiceCommand> commands)
    {
        foreach (var phrase in StopAllPhrases)
            _templates.Add(new(MatchKind.StopAll, null, Tokenize(phrase)));
        var forms = commands.SelectMany(c => CommandPhrases.For(c).Select(f => new Template(f.Kind, c, Tokenize(f.Phrase))));
        // A command's own phrase comes before another command's hold or release form of the same words.
        _templates.AddRange(forms.OrderBy(t => t.Kind == MatchKind.Execute ? 0 : 1));
    }

    /// <summary>The commands in what was heard, in spoken order; empty unless every word is placed.</summary>
    public IReadOnlyList<CommandMatch> Match(string heard)
    {
        var tokens = Tokenize(heard);
        if (tokens.Count == 0) return [];
        var matches = new List<CommandMatch>();
        return Chain(tokens, 0, matches) ? matches : [];
    }

    /// <summary>One command from <paramref name="start"/> to the end or to a connector, then the rest.
    /// The longest part is tried first, so a phrase with "and" in it beats two commands.</summary>
    private bool Chain(IReadOnlyList<string> tokens, int start, List<CommandMatch> matches)
    {
        for (int end = tokens.Count; end > start; end--)
        {
            if (end < tokens.Count && !Connectors.Contains(tokens[end])) continue;
            var part = tokens.Skip(start).Take(end - start).ToList();
            foreach (var t in _templates)
            {
                var slots = new Dictionary<string, string>();
                if (!Fits(t, part, 0, 0, slots)) continue;
                matches.Add(new CommandMatch(t.Kind, t.Command, slots));
                if (end == tokens.Count || Chain(tokens, end + 1, matches)) return true;
                matches.RemoveAt(matches.Count - 1);
                break;
            }
        }
        return false;
    }

    /// <summary>Whether the words from <paramref name="i"/> fit the template from <paramref name="j"/>:
    /// a word the same word, an option slot one of its values, any other slot a number.</summary>
    private static bool Fits(Template t, List<string> words, int i, int j, Dictionary<string, string> slots)
    {
        if (j == t.Tokens.Count) return i == words.Count;
        var token = t.Tokens[j];
        if (!IsSlot(token))
            return i < words.Count && SameWord(words[i], token) && Fits(t, words, i + 1, j + 1, slots);

        var name = token[1..^1];
        if (t.Command is not null && t.Command.Options.TryGetValue(name, out var options) && options.Count > 0)
        {
            foreach (var option in options)
            {
                var optionWords = Tokenize(option);
                if (optionWords.Count == 0 || i + optionWords.Count > words.Count) continue;
                if (!optionWords.Select((w, k) => SameWord(words[i + k], w)).All(same => same)) continue;
                slots[name] = option;
                if (Fits(t, words, i + optionWords.Count, j + 1, slots)) return true;
            }
            slots.Remove(name);
            return false;
        }

        int read = NumberWords.TryParse(words, i, out int n);
        if (read == 0) return false;
        slots[name] = n.ToString();
        if (Fits(t, words, i + read, j + 1, slots)) return true;
        slots.Remove(name);
        return false;
    }

    private static bool IsSlot(string token) => token.Length > 2 && token[0] == '{' && token[^1] == '}';

    private static bool SameWord(string heard, string word) => NumberWords.Fold(heard) == NumberWords.Fold(word);

    /// <summary>
    /// The words of a phrase, lower-cased, without the punctuation a recognizer writes;
    /// a {slot} stays one token as it is written.
    /// </summary>
    public static IReadOnlyList<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        var word = new StringBuilder();
        void Flush()
        {
            var w = word.ToString().Trim('\'');
            if (w.Length > 0) tokens.Add(w.ToLowerInvariant());
            word.Clear();
        }
        for (int i = 0; i < text.Length; i++)
        {
            var c = text[i];
            int close = c == '{' ? text.IndexOf('}', i) : -1;
            if (close > i)
            {
                Flush();
                tokens.Add(text[i..(close + 1)]);
                i = close;
            }
            else if (char.IsLetterOrDigit(c) || c == '\'' || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.NonSpacingMark) word.Append(c);
            else Flush();
        }
        Flush();
        return tokens;
    }

    private sealed record Template(MatchKind Kind, VoiceCommand? Command, IReadOnlyList<string> Tokens);
}
