using System.Text.Json;
using TelveTor.App;
using TelveTor.Core.Engine;
using TelveTor.Core.Parsing;
using TelveTor.Core.Profiles;
using TelveTor.Windows.Input;

namespace TelveTor.Tests.App;

public sealed class AppTests
{
    [Fact]
    public void Settings_saved_with_the_profile_options_read_back_the_same()
    {
        var settings = new AppSettings { SpeechEngine = "windows", PingHost = "127.0.0.1", LiveRelayUrl = "http://127.0.0.1:5005/" };
        settings.QuadStick.PortName = "/dev/pts/7";
        settings.Whisper.Language = "auto";
        settings.Whisper.EndSilenceMs = 700;
        settings.FaceTracking.Camera = 2;
        settings.HeadCamera.YawNegativeRange = 14.5;
        settings.HeadCamera.CalibratedAt = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);

        var json = JsonSerializer.Serialize(settings, ProfileStore.JsonOptions);
        var back = JsonSerializer.Deserialize<AppSettings>(json, ProfileStore.JsonOptions)!;

        Assert.Equal(json, JsonSerializer.Serialize(back, ProfileStore.JsonOptions));
        Assert.Equal("/dev/pts/7", back.QuadStick.PortName);
        Assert.Equal(700, back.Whisper.EndSilenceMs);
        Assert.Equal(14.5, back.HeadCamera.YawNegativeRange);
        // A file written by an older version, with fields missing, keeps the defaults for them.
        var old = JsonSerializer.Deserialize<AppSettings>("""{ "speechEngine": "whisper", }""", ProfileStore.JsonOptions)!;
        Assert.Equal("whisper", old.SpeechEngine);
        Assert.Equal(new AppSettings().MaxSpeechDelayMs, old.MaxSpeechDelayMs);
    }

    [Fact]
    public void The_bundled_profile_loads_and_every_command_can_be_said_and_pressed_on_the_keyboard()
    {
        var dir = Directory.CreateTempSubdirectory("bundled").FullName;
        try
        {
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "profiles"), "*.json"))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            var store = new ProfileStore(dir);
            store.Load();
            Assert.Empty(store.Warnings);

            var profile = store.Effective(null);
            Assert.Equal("Default", profile.Name);
            var reachable = CommandReach.ForVocabulary(profile.Commands, profile, [new KeyboardMouseOutput()]);
            Assert.Equal(profile.Commands.Select(c => c.Phrase), reachable.Select(c => c.Phrase));

            var matcher = new CommandMatcher(profile.Commands);
            foreach (var command in profile.Commands)
                Assert.Same(command, matcher.Match(command.Phrase.Replace("{n}", "two")).Single().Command);
            Assert.Equal("2", matcher.Match("weapon two")[0].Slots["n"]);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
