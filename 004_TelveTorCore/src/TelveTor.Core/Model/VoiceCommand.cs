namespace TelveTor.Core.Model;

/// <summary>
/// One spoken command of a profile: the phrases that call it and the action it runs.
/// Compared by reference: the engine keys what a command holds and runs by the command itself.
/// </summary>
public sealed class VoiceCommand
{
    public string Phrase { get; set; } = "";

    /// <summary>Other phrasings that run the same command.</summary>
    public List<string> Alternatives { get; set; } = [];

    /// <summary>Phrases in other languages, by language code ("es", "de", …).</summary>
    public Dictionary<string, List<string>> Languages { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The slot-number overlay asked for after the command runs ("show", "show:wheel", "toggle", "hide").</summary>
    public string? Numbers { get; set; }

    /// <summary>Extra phrases that let go of what this command holds.</summary>
    public List<string> StopPhrases { get; set; } = [];

    /// <summary>The spoken values of each {slot}; a slot with no entry takes a number.</summary>
    public Dictionary<string, List<string>> Options { get; set; } = [];

    /// <summary>This command's own confidence floor; the higher of it and the profile's counts.</summary>
    public double? MinConfidence { get; set; }

    /// <summary>Whether the command can be held; null leaves it to the action type.</summary>
    public bool? Holdable { get; set; }

    /// <summary>While held, only its own release and "stop" are heard: the command is a mode.</summary>
    public bool Exclusive { get; set; }

    /// <summary>Commands of one group let go of each other.</summary>
    public string? Group { get; set; }

    public ActionSpec Action { get; set; } = new();

    /// <summary>Every phrase of the command, in every language it has.</summary>
    public IEnumerable<string> AllPhrases() => PhrasesFor(null);

    /// <summary>
    /// The phrase and its alternatives, then the phrases of the given languages (all of them
    /// when null), so a recognizer set to one language only hears that language's words.
    /// </summary>
    public IEnumerable<string> PhrasesFor(IReadOnlySet<string>? languages)
    {
        yield return Phrase;
        foreach (var alternative in Alternatives) yield return alternative;
        foreach (var (language, phrases) in Languages)
        {
            if (languages is not null && !languages.Contains(language)) continue;
            foreach (var phrase in phrases) yield return phrase;
        }
    }
}
