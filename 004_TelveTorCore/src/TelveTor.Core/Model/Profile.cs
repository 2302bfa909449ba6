using System.Text.Json.Serialization;
using TelveTor.Core.Engine;

namespace TelveTor.Core.Model;

/// <summary>
/// A game's commands and settings, one JSON file each. "Default" holds the commands for every
/// game; <see cref="Profiles.ProfileStore.Effective"/> joins it with the game's own.
/// </summary>
public sealed class Profile
{
    public string Name { get; set; } = "";

    /// <summary>Process names, without ".exe", that this profile is for.</summary>
    public List<string> Processes { get; set; } = [];

    /// <summary>The key that opens the game's chat.</summary>
    public string ChatKey { get; set; } = "T";

    /// <summary>Time for the chat box to open before typing.</summary>
    public int ChatOpenDelayMs { get; set; } = 150;

    /// <summary>Time between typed keys, and before Enter.</summary>
    public int KeyDelayMs { get; set; } = 20;

    /// <summary>How sure the recognizer has to be before a command runs.</summary>
    public double MinConfidence { get; set; } = 0.60;

    /// <summary>No turbo, no macros and no inventory helpers unless <see cref="InventoryHelpers"/>.</summary>
    public bool FairPlay { get; set; }

    public bool InventoryHelpers { get; set; }

    public List<VoiceCommand> Commands { get; set; } = [];

    public List<GestureBinding> Gestures { get; set; } = [];

    /// <summary>The head camera may move the mouse in this game.</summary>
    public bool HeadCamera { get; set; } = true;

    public OutputPreference Output { get; set; } = OutputPreference.Auto;

    /// <summary>Scale of a look's pointer movement, for the game's mouse sensitivity.</summary>
    public double LookScale { get; set; } = 1;

    public List<SlotRegion> Slots { get; set; } = [];

    /// <summary>The file the profile was read from or saved to.</summary>
    [JsonIgnore]
    public string? SourcePath { get; set; }

    public bool MatchesProcess(string processName)
    {
        var name = Strip(processName);
        return Processes.Any(p => Strip(p).Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    private static string Strip(string process) =>
        process.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? process[..^4] : process;
}
