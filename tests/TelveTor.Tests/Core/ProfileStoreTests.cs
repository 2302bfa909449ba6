using System.Text.Json;
using TelveTor.Core.Model;
using TelveTor.Core.Parsing;
using TelveTor.Core.Profiles;

namespace TelveTor.Tests.Core;

public sealed class ProfileStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("profiles").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private void Write(string name, string json) => File.WriteAllText(Path.Combine(_dir, name), json);

    [Fact]
    public void A_profile_folder_gives_the_effective_profile_for_a_games_process()
    {
        Write("default.json", """
            { "name": "Default", "commands": [
                { "phrase": "jump", "action": { "type": "Tap", "control": { "key": "Space" } } },
                { "phrase": "pause", "action": { "type": "Tap", "control": { "key": "Escape" } } } ] }
            """);
        Write("rust.json", """
            { // comments and trailing commas are allowed
              "name": "Rust", "processes": ["RustClient"], "fairPlay": true, "output": "Keyboard",
              "commands": [ { "phrase": "Jump", "action": { "type": "Hold", "control": { "pad": "cross" } } }, ],
            }
            """);
        Directory.CreateDirectory(Path.Combine(_dir, "languages"));
        File.WriteAllText(Path.Combine(_dir, "languages", "es.json"), """{ "pause": ["pausa"] }""");

        var store = new ProfileStore(_dir);
        store.Load();
        var rust = store.ForProcess("rustclient.exe");
        Assert.NotNull(rust);
        Assert.Null(store.ForProcess("notepad"));

        var effective = store.Effective(rust);
        Assert.NotSame(rust, effective);
        Assert.True(effective.FairPlay);
        Assert.Equal(OutputPreference.Keyboard, effective.Output);
        Assert.Equal(["Jump", "pause"], effective.Commands.Select(c => c.Phrase));   // the game's own jump wins
        Assert.Equal(ActionType.Hold, new CommandMatcher(effective.Commands).Match("jump")[0].Command!.Action.Type);
        Assert.Equal("pause", new CommandMatcher(effective.Commands).Match("pausa")[0].Command!.Phrase);
        Assert.Single(rust.Commands);                                               // the stored profile is untouched

        Assert.Equal(["jump", "pause"], store.Effective(null).Commands.Select(c => c.Phrase));
        Assert.Empty(store.Warnings);
    }

    [Fact]
    public void A_broken_file_is_skipped_with_a_warning_and_Default_is_always_there()
    {
        Write("broken.json", "{ \"name\": ");
        Write("odd.json", """
            { "name": "Odd", "commands": [
                { "phrase": "go", "action": { "type": "Tap" } },
                { "phrase": "Go", "action": { "type": "Tap", "control": { "pad": "banana" } } } ] }
            """);
        var store = new ProfileStore(_dir);
        store.Load();

        Assert.Equal(["Default", "Odd"], store.Profiles.Select(p => p.Name));
        Assert.Contains(store.Warnings, w => w.StartsWith("broken.json was skipped"));
        Assert.Contains(store.Warnings, w => w.Contains("\"Go\" is used by more than one command"));
        Assert.Contains(store.Warnings, w => w.Contains("Tap has no key or button"));
        Assert.Contains(store.Warnings, w => w.Contains("no button \"banana\""));
    }

    [Fact]
    public void A_saved_profile_gets_its_own_file_and_reads_back_the_same()
    {
        var store = new ProfileStore(_dir);
        store.Load();
        var first = new Profile { Name = "My Game", Processes = ["game"] };
        first.Commands.Add(new() { Phrase = "jump", Action = new() { Control = new("cross", "Space") } });
        var second = new Profile { Name = "My Game" };
        store.Save(first);
        store.Save(second);
        Assert.Equal("My-Game.json", Path.GetFileName(first.SourcePath));
        Assert.Equal("My-Game-2.json", Path.GetFileName(second.SourcePath));

        var saved = File.ReadAllText(first.SourcePath!);
        Assert.Contains("\"type\": \"Tap\"", saved);
        Assert.DoesNotContain("sourcePath", saved);
        store.Load();
        var back = store.ForProcess("game")!;
        Assert.Equal(first.SourcePath, back.SourcePath);
        Assert.Equal(JsonSerializer.Serialize(first, ProfileStore.JsonOptions), JsonSerializer.Serialize(back, ProfileStore.JsonOptions));
    }
}
