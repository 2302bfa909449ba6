using System.Globalization;
using System.Speech.Recognition;
using TelveTor.Core.Parsing;

namespace TelveTor.Windows.Speech;

// Builds the recognition grammar for one culture. Factored out of the engine so it can be
// checked without one.
public static class SapiGrammar
{
    /// <summary>
    /// Phrases are deduplicated case-insensitively. A maxChained below 1 is treated as 1.
    /// </summary>
    public static Grammar Build(IEnumerable<string> phrases, CultureInfo culture, int maxChained = 3,
        string? commandWord = null, IEnumerable<string>? bare = null)
    {
        var list = phrases.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // {#} is any spoken number, {@set} any entry of a named choice set; everything
        // between is fixed text SAPI must hear verbatim.
        var numberWords = PhraseExpander.NumberWords().ToArray();
        // Called once per chain position, so each position gets its own builder. With maxChained =
        // 3 that is 1 + 2 + 3 = 6 copies of the phrase set.
        GrammarBuilder Commands()
        {
            var each = new List<GrammarBuilder>(list.Count);
            foreach (var phrase in list)
            {
                var part = new GrammarBuilder { Culture = culture };
                // The capturing group in the split pattern keeps the placeholders in the
                // result, between the literal fragments.
                foreach (var piece in System.Text.RegularExpressions.Regex.Split(phrase, @"(\{#\}|\{@[^}]*\})"))
                {
                    var token = piece.Trim();
                    // Split yields empty strings when a phrase begins or ends with a placeholder,
                    // or has two placeholders side by side.
                    if (token.Length == 0) continue;
                    if (token == "{#}") part.Append(new Choices(numberWords));
                    else if (PhraseExpander.IsChoiceToken(token))
                        part.Append(new Choices(PhraseExpander.ChoiceValues(token).ToArray()));
                    else part.Append(token);
                }
                each.Add(part);
            }
            return new GrammarBuilder(new Choices(each.ToArray())) { Culture = culture };
        }

        // One command is every phrase; up to maxChained of them back to back, joined by a
        // connector. The connectors are English only.
        var chains = new List<GrammarBuilder>();
        for (var count = 1; count <= Math.Max(1, maxChained); count++)
        {
            var chain = new GrammarBuilder { Culture = culture };
            for (var i = 0; i < count; i++)
            {
                // A connector is required between chained commands, never before the first one.
                if (i > 0) chain.Append(new Choices(EnglishConnectors));
                chain.Append(Commands());
            }
            chains.Add(chain);
        }
        var any = new GrammarBuilder(new Choices(chains.ToArray())) { Culture = culture };

        // The wake word gates the whole thing: no command is recognised on audio that did
        // not lead with the trigger. Bare phrases are the exception: they are accepted on
        // their own, without the trigger.
        if (!string.IsNullOrWhiteSpace(commandWord))
        {
            // The command word must come first and be followed by at least one command.
            var gated = new GrammarBuilder(commandWord.Trim()) { Culture = culture };
            gated.Append(any);

            var alternatives = new List<GrammarBuilder> { gated };
            // Bare phrases with placeholders are left out; only plain text is added.
            foreach (var b in (bare ?? Array.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase)
                                                             .Where(b => !b.Contains('{')))
                alternatives.Add(new GrammarBuilder(b) { Culture = culture });

            // Either the gated command chain or exactly one plain bare phrase.
            any = new GrammarBuilder(new Choices(alternatives.ToArray())) { Culture = culture };
        }

        return new Grammar(any) { Name = "commands" };
    }

    private static readonly string[] EnglishConnectors = ["and", "then", "plus"];
}
