using System.Collections.Concurrent;
using System.Reflection;
using TelveTor.Core.Parsing;
using TelveTor.Core.Profiles;
using TelveTor.Windows.Audio;
using TelveTor.Windows.Input;
using TelveTor.Windows.Speech;

namespace TelveTor.Tests.Speech;

public sealed class SpeechTests
{
    /// <summary>Feeds the hub 30 ms blocks, as the microphone and the training self-test do.</summary>
    private static void Feed(MicrophoneHub hub, int ms, double amplitude = 0)
    {
        for (var block = 0; block < ms / 30; block++)
            hub.Inject(Enumerable.Range(block * 480, 480)
                .Select(i => (short)(amplitude * Math.Sin(2 * Math.PI * 220 * i / 16000))).ToArray());
    }

    [Fact]
    public void Injected_speech_is_cut_at_the_configured_silence_then_gated_in_order_before_any_decode()
    {
        using var hub = new MicrophoneHub(null);
        using var whisper = new WhisperRecognizer(new WhisperSettings { EndSilenceMs = 600 }, model: null) { Microphone = hub };
        var cuts = new List<int>();
        var gates = new BlockingCollection<string>();
        var turn = 0;
        whisper.Utterance += (_, ms) => cuts.Add(ms);
        // Phrase 1: push-to-talk not held. Phrase 2: Windows Speech already acted. Phrase 3: not the player's voice.
        whisper.Wanted = (start, end) => { gates.Add($"wanted {end - start}"); return ++turn > 1; };
        whisper.Skip = (_, _) => { gates.Add("skip"); return turn == 2; };
        whisper.Accept = _ => { gates.Add("accept"); return false; };
        whisper.Notice += m => gates.Add("notice " + m);
        whisper.Start();

        Feed(hub, 300);
        Feed(hub, 600, amplitude: 8000);
        Feed(hub, 540);                  // a pause shorter than the setting: still one phrase
        Assert.Empty(cuts);
        Feed(hub, 60);
        Assert.Equal([600], cuts);
        Feed(hub, 600, amplitude: 8000);
        Feed(hub, 600);
        Feed(hub, 600, amplitude: 8000);
        Feed(hub, 600);
        Assert.Equal([600, 600, 600], cuts);

        var seen = new List<string>();
        while (seen.Count < 6 && gates.TryTake(out var gate, 20000))
            seen.Add(gate);
        Assert.Equal(["wanted 600", "wanted 600", "skip", "wanted 600", "skip", "accept"], seen);
    }

    [Fact]
    public void A_quiet_microphone_reads_at_least_one_and_only_digital_silence_reads_zero()
    {
        using var hub = new MicrophoneHub(null);
        var levels = new List<int>();
        hub.Level += levels.Add;
        Feed(hub, 30, amplitude: 200);   // about -44 dBFS: a live microphone in a quiet room
        Feed(hub, 30);
        Assert.Equal([1, 0], levels);
    }

    [Fact]
    public void Whispers_prompt_reaches_every_bundled_command()
    {
        var store = new ProfileStore(Path.Combine(AppContext.BaseDirectory, "profiles"));
        store.Load();
        var commands = store.Effective(null).Commands;
        using var whisper = new WhisperRecognizer(new WhisperSettings(), model: null);
        whisper.SetPhrases(PhraseExpander.ExpandProfile(commands));

        var prompt = (string)typeof(WhisperRecognizer).GetField("_prompt", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(whisper)!;
        var said = prompt.Split(", ");
        Assert.All(commands, c => Assert.Contains(c.Phrase.Replace(" {n}", ""), said));
    }

    [Fact]
    public void A_missing_or_broken_Whisper_model_stops_it_with_a_message_naming_the_file()
    {
        var path = Path.Combine(Path.GetTempPath(), "no-such-folder", "ggml-base-q5_1.bin");
        var e = Assert.ThrowsAny<Exception>(() => new WhisperRecognizer(new WhisperSettings { ModelPath = path }));
        Assert.Equal("no speech model at " + path, e.Message);

        var broken = Path.GetTempFileName();
        try
        {
            File.WriteAllText(broken, "not a model");
            e = Assert.ThrowsAny<Exception>(() => new WhisperRecognizer(new WhisperSettings { ModelPath = broken }));
            Assert.Equal($"the speech model {Path.GetFileName(broken)} couldn't be loaded: Failed to load the whisper model.", e.Message);
        }
        finally
        {
            File.Delete(broken);
        }
    }

    [Fact]
    public void Without_a_speaker_model_the_voice_lock_is_off_and_says_where_to_put_one()
    {
        Assert.Null(SpeakerCheck.TryLoad(out var why));
        Assert.Contains(SpeakerCheck.ModelFile, why);
        Assert.Contains(Path.Combine(AppContext.BaseDirectory, "models"), why);
    }

    [Fact]
    public void The_talk_key_counts_as_held_for_any_moment_it_was_down()
    {
        using var key = new TalkKey("F13");
        var changes = new List<bool>();
        key.Changed += changes.Add;
        key.Set(true, 1000);
        key.Set(true, 1100);             // no change: not a second press
        key.Set(false, 1500);
        key.Set(true, 3000);

        Assert.True(key.HeldDuring(1200, 1300));
        Assert.True(key.HeldDuring(1400, 2000));
        Assert.False(key.HeldDuring(1600, 2900));
        Assert.True(key.HeldDuring(2000, 3000));
        Assert.True(key.HeldDuring(9000, 9500));   // still down
        Assert.True(key.IsDown);
        Assert.Equal([true, false, true], changes);
    }
}
