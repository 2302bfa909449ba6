using System.Text.Json;
using TelveTor.Core.Parsing;

namespace TelveTor.Core.Speech;

/// <summary>
/// Learns how this player phrases commands that they themselves correct.
/// </summary>
public sealed class VoiceProfile
{
    /// <summary>Heard phrasings, by command phrase.</summary>
    public Dictionary<string, List<string>> Aliases { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Stored on disk with the rest: whose voice is this.</summary>
    public VoicePrint Print { get; set; } = new();

    /// <summary>Reject utterances that do not sound like the enrolled speaker.</summary>
    public bool VoiceLock { get; set; } = true;

    /// <summary>Phrasings kept per command; the oldest goes first.</summary>
    public const int MaxPerCommand = 10;

    /// <summary>Words that make no phrasing by themselves.</summary>
    private static readonly HashSet<string> Filler = new(StringComparer.OrdinalIgnoreCase)
    {
        "yeah", "yea", "yes", "yep", "yup", "ya", "ok", "okay", "o", "k",
        "no", "nope", "nah", "oh", "ah", "uh", "um", "umm", "hmm", "mm", "huh", "eh",
        "hey", "hi", "hello", "bye", "you", "the", "a", "an", "and", "so", "well",
        "like", "right", "alright", "all", "thank", "thanks", "what", "wait", "now",
        "i", "it", "that", "this", "is", "to", "me", "we", "bro", "dude", "man",
        "sure", "cool", "nice", "wow", "lol", "damn", "go", "come", "look", "see",
        "know", "think", "really",
    };

    /// <summary>
    /// Records a heard phrase as an alias for an intended command.
    /// Only phrases with real words in them are kept, or a cough that
    /// happens to be misrecognised during a correction would become an
    /// alias mapping the microphone onto the command.
    /// </summary>
    public bool Teach(string commandPhrase, string heard)
    {
        // Both sides are tokenized the same way, so heard text that matches the command phrase
        // once tokenized is not stored.
        string phrase = string.Join(' ', CommandMatcher.Tokenize(heard));
        if (IsFiller(phrase)) return false;
        if (phrase.Length == 0 || phrase.Equals(string.Join(' ', CommandMatcher.Tokenize(commandPhrase)),
            StringComparison.OrdinalIgnoreCase)) return false;

        // Keyed by the command phrase as given, not its tokenized form.
        if (!Aliases.TryGetValue(commandPhrase, out var list)) Aliases[commandPhrase] = list = [];
        // A repeat returns false and keeps its old place, so it is not refreshed as newest.
        if (list.Contains(phrase, StringComparer.OrdinalIgnoreCase)) return false;

        list.Add(phrase);
        if (list.Count > MaxPerCommand) list.RemoveAt(0);
        return true;
    }

    /// <summary>Removes a learned command, e.g. when the player un-teaches it.</summary>
    public void Forget(string commandPhrase) => Aliases.Remove(commandPhrase);

    public static bool IsFiller(string text)
    {
        var tokens = CommandMatcher.Tokenize(text);
        if (tokens.Count == 0) return true;
        // A lone token of one or two characters counts as filler even when it is not in the list.
        if (tokens.Count == 1 && tokens[0].Length <= 2) return true;
        return tokens.All(Filler.Contains);
    }

    public static VoiceProfile Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var profile = JsonSerializer.Deserialize<VoiceProfile>(File.ReadAllText(path)) ?? new VoiceProfile();
                // The deserializer builds the dictionary with the default comparer, so it is
                // wrapped again for case-insensitive lookup. Keys that differ only in case throw
                // here and end in a fresh profile.
                profile.Aliases = new(profile.Aliases, StringComparer.OrdinalIgnoreCase);
                foreach (var list in profile.Aliases.Values)
                    list.RemoveAll(IsFiller);
                return profile;
            }
        }
        catch { }

        // A missing file, or any read or parse failure, gives a new empty profile with an
        // untrained print.
        return new VoiceProfile();
    }

    public void Save(string path)
    {
        // The folder is created first; one that already exists is fine.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
