using System.Text;
using TelveTor.Core.Model;

namespace TelveTor.Core.Parsing;

/// <summary>
/// Matches what was heard against every command phrase by how it sounds.
/// </summary>
public sealed class FuzzyMatcher
{
    private readonly List<Template> _templates = new();

    public double Threshold { get; set; } = 0.78;
    public double Margin { get; set; } = 0.06;

    /// <summary>Folds each word to its sound and joins the words with spaces.</summary>
    public static string Key(IEnumerable<string> words) => string.Join(" ", words.Select(Sound));

    public sealed record Result(IReadOnlyList<CommandMatch> Matches, double Score, string Explanation);

    public FuzzyMatcher(IEnumerable<VoiceCommand> commands, IReadOnlyDictionary<string, List<string>>? aliases = null)
    {
        foreach (var p in CommandMatcher.StopAllPhrases)
            _templates.Add(new(MatchKind.StopAll, null, Parts(p, null), false));

        foreach (var c in commands)
        {
            // One template for each choice of options, as each option is said in its own words.
            var choices = c.Options.Values.Aggregate(1, (n, options) => n * Math.Max(1, options.Count));
            foreach (var (kind, phrase) in CommandPhrases.For(c, null))
            {
                var parts = Parts(phrase, c);
                for (int choice = 0; choice < choices; choice++)
                    _templates.Add(new(kind, c, parts, false, choice));
            }

            if (aliases is null || !aliases.TryGetValue(c.Phrase, out var taught)) continue;
            foreach (var t in taught) _templates.Add(new(MatchKind.Execute, c, Parts(t, c), true));
        }
    }

    private static bool SameCommand(Template a, Template b) => a.Kind == b.Kind && ReferenceEquals(a.Command, b.Command);

    /// <summary>
    /// Finds the best-matching command for a spoken phrase. Failing that, it finds one command
    /// for each part between connectors. Otherwise it returns nothing.
    /// </summary>
    public Result Match(string heard)
    {
        var tokens = CommandMatcher.Tokenize(heard).Where(t => !Fillers.Contains(t)).ToList();
        if (tokens.Count == 0) return new(Array.Empty<CommandMatch>(), 0.0, "nothing heard");

        var best = Best(tokens);
        if (best is not null && best.Value.Item2 >= Threshold) return new Result(new[] { best.Value.Item1 }, best.Value.Item2, $"\"{heard}\" ≈ {best.Value.Item1}");

        var parts = new List<List<string>> { new() };
        foreach (var t in tokens)
        {
            if (CommandMatcher.Connectors.Contains(t)) { if (parts[^1].Count > 0) parts.Add(new()); }
            else parts[^1].Add(t);
        }
        parts.RemoveAll(p => p.Count == 0);

        if (parts.Count > 1)
        {
            var matches = new List<CommandMatch>();
            var score = 1.0;
            foreach (var p in parts)
            {
                var b = Best(p);
                if (b is null || b.Value.Item2 < Threshold) return new Result(Array.Empty<CommandMatch>(), b?.Item2 ?? 0, $"couldn't place \"{string.Join(" ", p)}\"");
                matches.Add(b.Value.Item1);
                score = Math.Min(score, b.Value.Item2);
            }
            return new Result(matches, score, "\"" + heard + "\" ≈ " + string.Join(" + ", matches));
        }

        return new Result(Array.Empty<CommandMatch>(), best?.Item2 ?? 0, best is null ? "no similar command" : $"closest was {best.Value.Item1} ({best.Value.Item2:P0})");
    }

    /// <summary>The words with each number in them read as "#", and those numbers in order.</summary>
    private static (List<string> Words, List<int> Numbers) SetNumbersAside(IReadOnlyList<string> tokens)
    {
        var words = new List<string>();
        var numbers = new List<int>();
        for (int i = 0; i < tokens.Count;)
        {
            int consumed = NumberWords.TryParse(tokens, i, out int n);
            if (consumed > 0)
            {
                words.Add("#"); numbers.Add(n);
                i += consumed;
            }
            else { words.Add(tokens[i]); i++; }
        }
        return (words, numbers);
    }

    private (CommandMatch, double)? Best(List<string> tokens)
    {
        var (words, numbers) = SetNumbersAside(tokens);

        var key = Key(words);
        (Template pattern, double score)? bestT = null;
        double second = 0;

        foreach (var t in _templates)
        {
            // A phrase that says its own numbers ("weapon two") fits when just those are heard.
            var said = t.NumberSlots.Count == 0 && t.Said.Count > 0 && t.Said.SequenceEqual(numbers);
            if (!said && t.NumberSlots.Count != numbers.Count) continue;
            var sim = Similarity(key, said ? t.SaidKey : t.Key);
            if (t.Taught && sim >= .999) sim = 1.01;

            if (bestT is null || sim > bestT.Value.score)
            {
                if (bestT is not null && !SameCommand(t, bestT.Value.pattern)) second = Math.Max(second, bestT.Value.score);
                bestT = (t, sim);
            }
            else
            {
                if (!SameCommand(t, bestT.Value.pattern)) second = Math.Max(second, sim);
            }
        }

        if (bestT is null) return null;
        var (template, score) = bestT.Value;

        if (score < .92 && score - second < Margin) score = Math.Min(score, Threshold - .01);

        var slots = new Dictionary<string, string>();
        for (int i = 0; i < template.NumberSlots.Count; i++) slots[template.NumberSlots[i]] = numbers[i].ToString();
        foreach (var (name, value) in template.FixedSlots) { slots[name] = value; }

        return (new CommandMatch(template.Kind, template.Command, slots), Math.Min(1, score));
    }

    private static List<string> Parts(string phrase, VoiceCommand? cmd) =>
        CommandMatcher.Tokenize(phrase).Where(t => !Fillers.Contains(t)).ToList();

    /// <summary>
    /// Reduces a word toward the shape of how it sounds. The result is the same for what the
    /// model wrote and what someone said wherever a recognizer could plausibly have been out.
    /// </summary>
    public static string Sound(string word)
    {
        if (word == "#") return "#";
        word = NumberWords.Fold(word);
        var r = new StringBuilder();
        for (int i = 0; i < word.Length; i++)
        {
            char c = word[i], next = i + 1 < word.Length ? word[i + 1] : '\0';
            var o = c switch
            {
                'p' when next == 'h' => "f",
                'c' when next == 'k' => "",
                'c' when next is 'e' or 'i' or 'y' => "s",
                'c' or 'q' => "k",
                'x' => "ks",
                'z' => "s",
                'v' => "b",
                'w' => "u",
                'y' when i > 0 => "i",
                'h' => "",
                'j' => "y",
                'g' when next is 'e' or 'i' => "y",
                _ => char.IsLetterOrDigit(c) ? c.ToString() : "",
            };
            if (o.Length > 0 && r.Length > 0 && r[^1] == o[0]) o = o[1..];
            r.Append(o);
        }
        if (r.Length > 3 && r[^1] == 'e' && !"aeiou".Contains(r[^2])) r.Length--;

        //  Vowels carry no sound of their own here, only a separator between
        //  the consonants that do, so a doubled one is doubled spelling alone.
        var compact = new StringBuilder();
        foreach (var c in r.ToString())
        {
            if ("aeiou".Contains(c) && compact.Length > 0 && "aeiou".Contains(compact[^1])) continue;
            compact.Append(c);
        }
        return compact.ToString();
    }

    /// <summary>Both orders of each pair of letters that sound alike.</summary>
    private static HashSet<(char, char)> BuildPairs(params string[] pairs)
    {
        var set = new HashSet<(char, char)>();
        foreach (var p in pairs) { set.Add((p[0], p[1])); set.Add((p[1], p[0])); }
        return set;
    }

    /// <summary>
    /// What a substitution costs. The same letter costs nothing. Two vowels or two letters
    /// that sound alike cost half. Anything else costs a whole one.
    /// </summary>
    private static double SubCost(char x, char y)
    {
        if (x == y) return 0;
        if ("aeiou".Contains(x) && "aeiou".Contains(y)) return .5;
        return SimilarSounds.Contains((x, y)) ? .5 : 1.0;
    }

    /// <summary>
    /// What leaving a letter out costs. A space costs a quarter. A consonant that ends a word
    /// costs half. Anything else costs a whole one.
    /// </summary>
    private static double GapCost(string s, int k)
    {
        if (s[k] == ' ') return .25;
        bool endsWord = k + 1 == s.Length || s[k + 1] == ' ';
        return !endsWord || "aeiou".Contains(s[k]) ? 1 : .5;
    }

    /// <summary>How alike two spellings sound: 1 the same, 0 nothing shared.</summary>
    public static double Similarity(string a, string b)
    {
        if (a == b) return 1;
        if (a.Length == 0 || b.Length == 0) return 0;

        var cost = new double[a.Length + 1, b.Length + 1];
        for (int i = 1; i <= a.Length; i++) cost[i, 0] = cost[i - 1, 0] + GapCost(a, i - 1);
        for (int j = 1; j <= b.Length; j++) cost[0, j] = cost[0, j - 1] + GapCost(b, j - 1);

        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
                cost[i, j] = Math.Min(Math.Min(cost[i - 1, j] + GapCost(a, i - 1),
                                               cost[i, j - 1] + GapCost(b, j - 1)),
                                      cost[i - 1, j - 1] + SubCost(a[i - 1], b[j - 1]));

        return Math.Max(0, 1 - cost[a.Length, b.Length] / Math.Max(a.Length, b.Length));
    }

    private static readonly HashSet<string> Fillers = new()
    {
        "um", "uh", "er", "erm", "ah", "eh", "hmm", "please", "okay", "ok", "now",
        "por", "favor", "sil", "vous", "plait", "bitte"
    };

    private static readonly HashSet<(char, char)> SimilarSounds = BuildPairs("bp", "dt", "gk", "mn", "sz", "fb", "ln", "rl");

    private sealed class Template
    {
        public List<string> NumberSlots { get; } = new();
        public Dictionary<string, string> FixedSlots { get; } = new();
        public MatchKind Kind { get; }
        public VoiceCommand? Command { get; }
        public bool Taught { get; }
        public string Key { get; }
        public List<int> Said { get; }
        public string SaidKey { get; }

        public Template(MatchKind kind, VoiceCommand? cmd, List<string> parts, bool taught, int choice = 0)
        {
            Kind = kind;
            Command = cmd;
            Taught = taught;

            //  An option slot reads as the option that the choice picks (a digit of it for each
            //  slot, counted in that slot's options), any other slot as a number.
            var words = new List<string>();
            foreach (var part in parts)
            {
                if (part.StartsWith('{') && part.EndsWith('}'))
                {
                    var name = part[1..^1];
                    if (cmd != null && cmd.Options.TryGetValue(name, out var options) && options.Count > 0)
                    {
                        var option = options[choice % options.Count];
                        choice /= options.Count;
                        FixedSlots[name] = option;
                        words.AddRange(CommandMatcher.Tokenize(option));
                    }
                    else
                    {
                        NumberSlots.Add(name);
                        words.Add("#");
                    }
                }
                else words.Add(part);
            }
            Key = FuzzyMatcher.Key(words);

            //  The numbers the phrase says itself, read as heard words are, and the key with them set aside.
            (var saidWords, Said) = SetNumbersAside(words);
            SaidKey = FuzzyMatcher.Key(saidWords);
        }
    }
}
