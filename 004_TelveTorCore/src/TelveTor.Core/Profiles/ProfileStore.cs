using System.Text.Json;
using System.Text.Json.Serialization;
using TelveTor.Core.Model;
using TelveTor.Core.QuadStick;

namespace TelveTor.Core.Profiles;

/// <summary>
/// The profiles: one JSON file each in a folder, with the language packs in its "languages"
/// folder. "Default" holds the commands for every game and is always there.
/// </summary>
public sealed class ProfileStore
{
    public const string DefaultName = "Default";

    /// <summary>Shared by profiles, the editor's JSON box and the settings file.</summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public ProfileStore(string directory)
    {
        Directory = directory;
    }

    public string Directory { get; }

    public List<Profile> Profiles { get; } = [];

    /// <summary>What could not be read, and what looks wrong in what was.</summary>
    public IReadOnlyList<string> Warnings => _warnings;

    private readonly List<string> _warnings = [];

    /// <summary>Reads every profile again. A file that can't be read is skipped with a warning.</summary>
    public void Load()
    {
        Profiles.Clear();
        _warnings.Clear();
        System.IO.Directory.CreateDirectory(Directory);
        foreach (var file in System.IO.Directory.EnumerateFiles(Directory, "*.json").Order(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var profile = JsonSerializer.Deserialize<Profile>(File.ReadAllText(file), JsonOptions)
                              ?? throw new JsonException("the file is empty");
                if (string.IsNullOrWhiteSpace(profile.Name)) profile.Name = Path.GetFileNameWithoutExtension(file);
                profile.SourcePath = file;
                Profiles.Add(profile);
                _warnings.AddRange(Validate(profile).Select(w => $"{profile.Name}: {w}"));
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                _warnings.Add($"{Path.GetFileName(file)} was skipped: {ex.Message}");
            }
        }
        if (!Profiles.Any(IsDefault)) Profiles.Insert(0, new Profile { Name = DefaultName });
        LoadLanguagePacks();
    }

    /// <summary>
    /// A pack, languages/&lt;code&gt;.json, maps a command's phrase to its phrases in that language.
    /// A command that has its own phrases for the language keeps them.
    /// </summary>
    private void LoadLanguagePacks()
    {
        var folder = Path.Combine(Directory, "languages");
        if (!System.IO.Directory.Exists(folder)) return;
        foreach (var file in System.IO.Directory.EnumerateFiles(folder, "*.json"))
        {
            var language = Path.GetFileNameWithoutExtension(file);
            Dictionary<string, List<string>> pack;
            try
            {
                pack = new(JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(file), JsonOptions) ?? [],
                    StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                _warnings.Add($"Language pack {Path.GetFileName(file)} was skipped: {ex.Message}");
                continue;
            }
            foreach (var command in Profiles.SelectMany(p => p.Commands))
                if (pack.TryGetValue(command.Phrase, out var phrases))
                    command.Languages.TryAdd(language, phrases);
        }
    }

    /// <summary>
    /// What runs for a game: its own commands, then the Default profile's that it doesn't
    /// answer to itself, with the game's settings. Null is no game: the Default profile.
    /// A copy, so the stored profiles stay as they are edited.
    /// </summary>
    public Profile Effective(Profile? game)
    {
        var defaults = Profiles.FirstOrDefault(IsDefault) ?? new Profile { Name = DefaultName };
        var basis = game ?? defaults;
        var commands = new List<VoiceCommand>(basis.Commands);
        if (basis != defaults)
        {
            var taken = new HashSet<string>(commands.SelectMany(c => c.AllPhrases()), StringComparer.OrdinalIgnoreCase);
            commands.AddRange(defaults.Commands.Where(c => !c.AllPhrases().Any(taken.Contains)));
        }
        return new Profile
        {
            Name = basis.Name, Processes = basis.Processes, ChatKey = basis.ChatKey, ChatOpenDelayMs = basis.ChatOpenDelayMs,
            KeyDelayMs = basis.KeyDelayMs, MinConfidence = basis.MinConfidence, FairPlay = basis.FairPlay,
            InventoryHelpers = basis.InventoryHelpers, Commands = commands, Gestures = basis.Gestures,
            HeadCamera = basis.HeadCamera, Output = basis.Output, LookScale = basis.LookScale, Slots = basis.Slots,
            SourcePath = basis.SourcePath,
        };
    }

    /// <summary>The profile for a process, ".exe" or not; null when none is for it.</summary>
    public Profile? ForProcess(string processName) => Profiles.FirstOrDefault(p => p.MatchesProcess(processName));

    /// <summary>Writes the profile to its file; a new profile gets a file of its own, named after it.</summary>
    public void Save(Profile profile)
    {
        System.IO.Directory.CreateDirectory(Directory);
        if (profile.SourcePath is null)
        {
            var stem = string.Concat(profile.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '-' : c)).Trim('-');
            if (stem.Length == 0) stem = "profile";
            var path = Path.Combine(Directory, stem + ".json");
            for (int n = 2; File.Exists(path); n++) path = Path.Combine(Directory, $"{stem}-{n}.json");
            profile.SourcePath = path;
        }
        File.WriteAllText(profile.SourcePath, JsonSerializer.Serialize(profile, JsonOptions));
    }

    /// <summary>What in a profile won't work as meant, in words.</summary>
    public static IEnumerable<string> Validate(Profile profile)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var command in profile.Commands)
        {
            if (string.IsNullOrWhiteSpace(command.Phrase))
            {
                yield return "a command has no phrase";
                continue;
            }
            foreach (var phrase in command.AllPhrases().Distinct(StringComparer.OrdinalIgnoreCase))
                if (!seen.Add(string.Join(' ', Parsing.CommandMatcher.Tokenize(phrase))))
                    yield return $"\"{phrase}\" is used by more than one command";
            foreach (var problem in Problems(command.Action))
                yield return $"\"{command.Phrase}\": {problem}";
        }
    }

    private static IEnumerable<string> Problems(ActionSpec action)
    {
        var needsControl = action.Type is ActionType.Tap or ActionType.Hold or ActionType.Release
            or ActionType.Toggle or ActionType.Repeat;
        if (needsControl && action.Control is null)
            yield return $"{action.Type} has no key or button";
        if (action.Control?.Pad is { } pad && !pad.Contains('{') && !QuadStickCommands.KnownButtons.Contains(QuadStickCommands.Normalize(pad)))
            yield return $"the QuadStick has no button \"{pad}\"";
        if (action.Type == ActionType.Chat && string.IsNullOrWhiteSpace(action.Text))
            yield return "there is no text to type";
        foreach (var step in action.Steps ?? [])
            foreach (var problem in Problems(step))
                yield return problem;
    }

    private static bool IsDefault(Profile p) => p.Name.Equals(DefaultName, StringComparison.OrdinalIgnoreCase);
}
