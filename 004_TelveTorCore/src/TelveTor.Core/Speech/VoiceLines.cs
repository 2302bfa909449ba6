/*
 * Holds the fixed lines the assistant speaks and names an audio file for each. All yields every
 * line in a set order, ending with the generic welcome and then one named welcome per KnownPlayers
 * entry. FileName derives the file name from a line's text alone.
 */
namespace TelveTor.Core.Speech;

public static class VoiceLines
{
    /// <summary>Players who get a welcome by name.</summary>
    public static readonly string[] KnownPlayers = { "Tobin Hale" };

    /// <summary>
    /// A null, empty or whitespace name gives the generic greeting; any other name is trimmed and
    /// placed after a comma and before an exclamation mark.
    /// </summary>
    public static string Welcome(string? name) => string.IsNullOrWhiteSpace(name)
        ? "Welcome to Quad Game Assistant! It's great to have you here. " +
          "I'm here to help you play your way. " +
          "Just say a command whenever you're ready. Let's go!"
        : "Welcome to Quad Game Assistant, " + name.Trim() + "! " +
          "It's great to have you on the platform. " +
          "I'm here to help you play your way. " +
          "Just say a command whenever you're ready. Let's go!";

    // Everything the assistant might need to say.
    public static IEnumerable<string> All()
    {
        yield return "Paused";
        yield return "Resumed";
        yield return "Sit comfortably, look straight at the screen, and hold still.";
        yield return "Now turn your head to the left, as far as is comfortable, and hold it there.";
        yield return "Now turn your head to the right, as far as is comfortable, and hold.";
        yield return "Now look up, as far as is comfortable, and hold.";
        yield return "Now look down, as far as is comfortable, and hold.";
        yield return "All done. Your head camera is set up for you.";
        yield return "Done. Press save to use these settings, or start to try again.";
        yield return "I couldn't see your face well enough. Please try again.";
        yield return "Saved. Your head camera is ready.";

        // The walk-through.
        yield return "Let's check your microphone. Say: testing one two three.";
        yield return "Now read each sentence out loud.";
        yield return "Last step. Say each command.";
        yield return "All done. I know your voice now.";

        yield return Welcome(null);
        foreach (string name in KnownPlayers) yield return Welcome(name);
    }

    // The same text gives the same name, whatever its case and spacing.
    public static string FileName(string text)
    {
        // Splitting on whitespace, dropping empty entries and joining with single spaces folds
        // case and spacing together, so " Paused " and "paused" share the key "paused".
        string key = string.Join(' ', text.Trim().ToLowerInvariant().Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
        byte[] hash = System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(key));
        // The first eight hash bytes give sixteen hex digits, lowercased because ToHexString
        // writes uppercase, so each name is "line-" plus sixteen digits plus ".wav".
        return "line-" + Convert.ToHexString(hash, 0, 8).ToLowerInvariant() + ".wav";
    }
}
