using System.Windows;
using System.Windows.Controls;
using TelveTor.Core.Model;
using TelveTor.Core.Parsing;
using TelveTor.Core.Speech;

namespace TelveTor.App;

/// <summary>
/// The friendly way to train your voice: three big steps, one at a time.
///
///   1. Check the microphone ............ we listen for a moment so you know it works
///   2. Read six sentences .............. this teaches your voice (needs the Hybrid speech engine)
///   3. Say each command .................. this teaches the app your way of saying it
/// </summary>
public partial class VoiceTrainingWindow : Window
{
    private readonly AssistantController _controller;
    private CancellationTokenSource? _run;
    private TaskCompletionSource<(float[] clip, int ms)>? _waiting;
    private TaskCompletionSource? _skip;
    private bool _paused;
    private int _done;
    private int _total;
    private int _learned;
    private int _understood;

    // Command clips waiting for their transcript, keyed by the clip itself.
    private readonly Dictionary<float[], VoiceCommand> _pending = new(ReferenceEqualityComparer.Instance);

    public VoiceTrainingWindow(AssistantController controller)
    {
        InitializeComponent();
        Theme.WindowTheme.Apply(this);
        _controller = controller;
        _controller.UtteranceCaptured += OnUtterance;
        _controller.WhisperHeard += OnTranscribed;
        _controller.AudioLevel += OnLevel;
        Closed += (_, _) =>
        {
            _run?.Cancel();
            _controller.UtteranceCaptured -= OnUtterance;
            _controller.WhisperHeard -= OnTranscribed;
            _controller.AudioLevel -= OnLevel;
            _controller.Training = false;
        };
        MicName.Text = _controller.MicrophoneName;       // shown up front: the first thing to check
        SetStep(0);
    }

    private void OnUtterance(float[] clip, int ms) => _waiting?.TrySetResult((clip, ms));

    private void OnLevel(int level) => Dispatcher.BeginInvoke(() =>
        LevelFill.Width = LevelTrack.ActualWidth * Math.Clamp(level, 0, 100) / 100.0);

    // ---- What did I just hear? ----------------------------------------------------------

    /// <summary>
    /// Learns from what the recognizer heard for a command clip captured during training and
    /// lists the outcome. Transcripts of any other audio are ignored.
    /// </summary>
    private void OnTranscribed(SpeechResult r)
    {
        if (r.Audio is null) return;                // training only; ignore everything else
        VoiceCommand? cmd;
        lock (_pending) if (!_pending.Remove(r.Audio, out cmd)) return;

        Dispatcher.BeginInvoke(() =>
        {
            var (outcome, note) = Learn(cmd, r.Text.Trim());
            if (outcome == Outcome.Learned) _learned++;
            if (outcome == Outcome.Understood) _understood++;
            Results.Items.Insert(0, $"{cmd.Phrase}: \"{r.Text.Trim()}\" → {note}");
        });
    }

    // ---- The run ------------------------------------------------------------------------

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        if (!_controller.HasWhisper)
        {
            PromptText.Text = "Turn on Hybrid speech";
            StatusText.Text = "Voice training listens with Whisper. On the Voice page set Engine to \"Hybrid (best)\", then press START again.";
            return;
        }

        // If the active profile holds few of the quick-set commands, train on the profile
        // that holds the most; training only ADDS phrases, so nothing is lost.
        var profile = _controller.ActiveProfile;
        if (Trainable(profile) < 5)
            profile = _controller.Store.Profiles.Select(p => _controller.Store.Effective(p))
                                   .OrderByDescending(Trainable).FirstOrDefault() ?? profile;
        var commands = AllCommandsCheck.IsChecked == true
            ? profile.Commands.Where(c => c.Action.Type != ActionType.Mute
                                       && c.Action.Type is not (ActionType.Bcast or ActionType.Com))
                              .Take(120).ToList()            // every command, at most 120
            : QuickSet.Select(q => profile.Commands.FirstOrDefault(c =>
                  c.Phrase.Equals(q, StringComparison.OrdinalIgnoreCase))).OfType<VoiceCommand>().ToList();
        _trainProfile = profile;

        // One switch for the whole run: testing sound must not act on the game.
        StartButton.IsEnabled = AllCommandsCheck.IsEnabled = false;
        PauseButton.IsEnabled = SkipButton.IsEnabled = true;
        _run = new CancellationTokenSource();
        var ct = _run.Token;
        _controller.Training = true;

        _done = 0;
        _learned = _understood = 0;
        _total = 1                                              // the mic check
               + Sentences.Length                               // 6 sentences, one try each
               + commands.Count * CommandTries;                 // every command, each try
        var voiceBefore = _controller.Voice.Print.Enrolled.Count;
        try
        {
            // ---- Step 1: is the microphone working? ----------------------------------
            SetStep(1);
            _controller.Say("Let's check your microphone. Say: testing one two three.");
            await Task.Delay(3200, ct);     // let the question finish before listening
            SetDots(1);

            if (!await Ask("SAY", "testing, one, two, three", 500, 6000, ct))
            {
                PromptText.Text = "I can't hear you";
                StatusText.Text = "Check that " + _controller.MicrophoneName + " is the right microphone (Voice page), that it isn't muted, and that Windows allows desktop apps to use it. Then press START again.";
                return;
            }
            // ---- Step 2: a few sentences to learn the voice ---------------------------
            SetStep(2);
            _controller.Say("Now read each sentence out loud.");
            await Task.Delay(2400, ct);     // let the question finish before listening
            for (var i = 0; i < Sentences.Length; i++)
            {
                SetDots(Sentences.Length, i);
                var sentence = Sentences[i];
                // The clip is kept the moment it's heard (whatever the recognizer thinks of
                // it) -- that is what teaches it this voice.
                _ = await Ask($"READ THIS OUT LOUD   ·   {i + 1} OF {Sentences.Length}", sentence, 700, 8000, ct,
                    clip => _controller.EnrollVoiceAsync(clip, sentence));
            }

            // ---- Step 3: every command, so both sides learn your way of saying it -----
            SetStep(3);
            _controller.Say("Last step. Say each command.");
            await Task.Delay(2200, ct);
            for (var i = 0; i < commands.Count; i++)
            {
                var cmd = commands[i];
                var say = SpokenForm(cmd.Phrase);
                for (var t = 1; t <= CommandTries; t++)
                {
                    SetDots(commands.Count * CommandTries, i * CommandTries + t - 1);
                    _ = await Ask($"SAY THE COMMAND   ·   {i + 1} OF {commands.Count}   ·   TRY {t} OF {CommandTries}", say, 200, 3500, ct,
                        clip =>
                        {
                            lock (_pending) _pending[clip] = cmd;   // tagged, so OnTranscribed can act
                            _controller.EnrollVoiceAsync(clip, say);         // ...and kept for the voice check
                        });
                }
            }

            SetStep(4);
            await Task.Delay(1500, ct);
            var voiceAfter = _controller.Voice.Print.Enrolled.Count;
            if (_controller.Voice.Print.Trained) _controller.SetVoiceLock(true);      // switch voice lock on
            PromptLabel.Text = "DONE";
            PromptText.Text = "All done!";
            StatusText.Text = (_controller.Voice.Print.Trained
                                  ? $"Voice lock is on, trained on {voiceAfter} samples ({voiceAfter - voiceBefore} new). "
                                  : "") +
                              $"Learned {_learned} new way(s) of saying commands; {_understood} already understood. " +
                              "It keeps learning while you play.";
            _controller.Say("All done. I know your voice now.");
        }
        catch (OperationCanceledException)
        {
            PromptText.Text = "Stopped";
            StatusText.Text = "What was learned so far is saved.";
        }
        finally
        {
            _controller.Training = false;
            StartButton.IsEnabled = AllCommandsCheck.IsEnabled = true;
            StartButton.Content = "START AGAIN";
            PauseButton.IsEnabled = SkipButton.IsEnabled = false;
            Overall.Value = 1;
        }
    }

    /// <summary>
    /// Shows one prompt as large as possible and waits for a clip of the right length.
    /// The window waits quietly while paused, and any step can be skipped.
    /// </summary>
    private async Task<bool> Ask(string label, string text, int minMs, int maxMs,
        CancellationToken ct, Action<float[]>? got = null)
    {
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            while (_paused) await Task.Delay(200, ct);
            PromptLabel.Text = label;
            PromptText.Text = text;
            StatusText.Text = attempt == 1 ? "● Listening…" : "● Listening… (again)";
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("PrBlueGlow");
            _skip = new TaskCompletionSource();
            _waiting = new TaskCompletionSource<(float[], int)>(TaskCreationOptions.RunContinuationsAsynchronously);
            var timeout = Task.Delay(12000, ct);
            var first = await Task.WhenAny(_waiting.Task, timeout, _skip.Task);
            ct.ThrowIfCancellationRequested();
            if (first == _skip.Task) { Mark("skipped"); return false; }
            if (first == timeout)
                Warn("I didn't hear anything. Check the microphone is on and not muted, then say it again.");
            else
            {
                var (clip, ms) = _waiting.Task.Result;
                _waiting = null;
                if (ms < minMs) Warn("That was very short. Say the whole thing.");
                else if (ms > maxMs) Warn("That was long. Just the words on the screen, please.");
                else
                {
                    got?.Invoke(clip);
                    Mark("✓");
                    StatusText.Text = "✔ Got it";
                    StatusText.Foreground = (System.Windows.Media.Brush)FindResource("StatusGood");
                    await Task.Delay(650, ct);
                    return true;
                }
            }
        }
        Mark("skipped");     // three goes at this step and nothing clear; carry on rather than block
        return false;
    }

    private void Warn(string message)
    {
        StatusText.Text = message;
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("StatusWarn");
    }

    private void Mark(string what)
    {
        _done++;
        Overall.Value = Math.Min(1.0, (double)_done / Math.Max(1, _total));
        // Light up the next dot.
        if (Dots.Items.Count > 0)
        {
            var current = Dots.Items.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault(t => t.Text == "○");
            if (current is not null)
            {
                current.Text = what == "✓" ? "●" : "×";
                current.Foreground = (System.Windows.Media.Brush)FindResource(what == "✓" ? "StatusGood" : "Text3");
            }
        }
    }

    /// <summary>A row of small dots above the prompt, so there is always a sense of progress.</summary>
    private void SetDots(int count, int doneCount = 0)
    {
        if (Dots.Items.Count != count)
        {
            Dots.Items.Clear();
            for (var i = 0; i < count; i++)
                Dots.Items.Add(new System.Windows.Controls.TextBlock
                {
                    Text = i < doneCount ? "●" : "○",
                    FontSize = 22, Margin = new Thickness(0, 0, 6, 0),
                    Foreground = (System.Windows.Media.Brush)FindResource(i < doneCount ? "StatusGood" : "Text3")
                });
        }
    }

    // Each step has its own panel: the current one is highlighted, earlier ones are marked done.
    private void SetStep(int step)
    {
        (Border block, TextBlock mark)[] all =
            [(Step1, Step1Mark), (Step2, Step2Mark), (Step3, Step3Mark)];
        for (var i = 0; i < all.Length; i++)
        {
            var (block, mark) = all[i];
            var n = i + 1;
            var now = n == step;
            var done = n < step;
            block.Background = (System.Windows.Media.Brush)FindResource(now ? "Bg2" : "Bg1");
            block.BorderBrush = (System.Windows.Media.Brush)FindResource(now ? "PrBlueGlow" : done ? "StatusGood" : "Stroke");
            block.Effect = now ? (System.Windows.Media.Effects.Effect)FindResource("BlueGlow") : null;
            mark.Text = done ? "✔ DONE" : now ? $"STEP {n} · NOW" : $"STEP {n}";
            mark.Foreground = (System.Windows.Media.Brush)FindResource(done ? "StatusGood" : now ? "PrBlueGlow" : "Text3");
        }
        Dots.Items.Clear();      // the count restarts with each step
    }

    public void RunSelfTest()
    {
        Start_Click(this, new RoutedEventArgs());
        Task.Run(async () =>
        {
            // Wait for each prompt and speak it back with the synthesizer, so the whole run
            // can be tested end to end without a microphone.
            string? last = null;
            for (var i = 0; i < 400; i++)
            {
                await Task.Delay(300);
                var (listening, text, finished) = await Dispatcher.InvokeAsync(() =>
                    (StatusText.Text.StartsWith("● Listening"), PromptText.Text, PromptLabel.Text == "DONE"));
                if (finished) { ActivityLog.Write("selftest", "training finished"); return; }
                if (listening && text != last)
                {
                    last = text;
                    await Task.Delay(400);
                    // Leading silence, then the phrase in 30 ms chunks, as a microphone
                    // would deliver it.
                    var pcm = SpeakPcm(text);
                    var silence = new short[480];
                    foreach (var _ in Enumerable.Range(0, 20))
                    {
                        _controller.InjectAudio(silence);
                        await Task.Delay(30);
                    }
                    for (var o = 0; o < pcm.Length; o += 480)
                    {
                        _controller.InjectAudio(pcm[o..Math.Min(pcm.Length, o + 480)]);
                        await Task.Delay(30);
                    }
                    // Trailing silence closes the utterance.
                    foreach (var _ in Enumerable.Range(0, 40))
                    {
                        _controller.InjectAudio(silence);
                        await Task.Delay(30);
                    }
                }
            }
        });
    }

    private static short[] SpeakPcm(string text)
    {
        using var synth = new System.Speech.Synthesis.SpeechSynthesizer();
        using var mem = new MemoryStream();
        synth.SetOutputToAudioStream(mem,
            new System.Speech.AudioFormat.SpeechAudioFormatInfo(16000,
                System.Speech.AudioFormat.AudioBitsPerSample.Sixteen,
                System.Speech.AudioFormat.AudioChannel.Mono));
        synth.Speak(text);
        var bytes = mem.ToArray();
        var pcm = new short[bytes.Length / 2];
        Buffer.BlockCopy(bytes, 0, pcm, 0, bytes.Length);
        return pcm;
    }

    private static readonly string[] Sentences =
    [
        "Let's play some Rust tonight",
        "Quad Game Assistant, this is my voice",
        "I want to jump, run and loot the box",
        "Open the inventory and check the map",
        "Reload, crouch and aim at the target",
        "This is how I sound when I play",
    ];

    private const int CommandTries = 2;     // each command is asked for this many times

    // The commands trained by default, unless all commands are chosen.
    private static readonly string[] QuickSet =
    [
        "walk", "run", "back", "go left", "go right",
        "stand up", "crouch", "jump",
        "aim", "shoot", "keep shooting", "attack", "reload", "use", "loot", "turn left", "turn right",
        "inventory", "close", "map",
    ];

    private enum Outcome { Understood, Learned, Conflict, Nothing, Talk }

    private Profile? _trainProfile;     // the profile being trained

    private static string SpokenForm(string phrase)
    {
        string[] examples = ["ten", "four", "three", "two"];   // sample words for placeholders, taken in turn
        var i = 0;
        return string.Join(' ',
            CommandMatcher.Tokenize(phrase).Select(t => t.StartsWith('{') ? examples[i++ % examples.Length] : t));
    }

    /// <summary>How many quick-set commands a profile has -- used to choose what to train on.</summary>
    private static int Trainable(Profile p) =>
        p.Commands.Count(c => QuickSet.Contains(c.Phrase, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Decides what one recognized phrase teaches, if anything: nothing when it is unclear,
    /// sounds like talk, is already understood or sounds like another command; otherwise it
    /// is taught as the user's way of saying the command.
    /// </summary>
    private (Outcome, string) Learn(VoiceCommand cmd, string heard)
    {
        if (string.IsNullOrWhiteSpace(heard) || heard.StartsWith('[') || heard.StartsWith('('))
            return (Outcome.Nothing, "nothing clear");

        // Fillers, and transcripts much longer than the command, are talk rather than a command.
        var expected = CommandMatcher.Tokenize(SpokenForm(cmd.Phrase)).Count;
        if (VoiceProfile.IsFiller(heard) || CommandMatcher.Tokenize(heard).Count > expected + 2)
            return (Outcome.Talk, "ignored (sounded like talk)");

        var heardMatches = new CommandMatcher((_trainProfile ?? _controller.ActiveProfile).Commands).Match(heard);
        if (heardMatches.Count == 1 && heardMatches[0].Command == cmd)
            return (Outcome.Understood, "✔ understood");
        if (heardMatches.Count > 0 && heardMatches.Any(m => m.Command != cmd))
            return (Outcome.Conflict, "⚠ sounds like \"" + (heardMatches.First(m => m.Command != cmd).Command?.Phrase ?? "stop") + "\", not learned");

        var learned = _controller.Teach(cmd.Phrase, heard);
        return (learned ? Outcome.Learned : Outcome.Understood, learned ? "✔ learned your way of saying it" : "✔ already known");
    }

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        _paused = !_paused;
        PauseButton.Content = _paused ? "RESUME" : "PAUSE";
        if (_paused)
        {
            StatusText.Text = "Paused";
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("Text3");
        }
    }

    private void Skip_Click(object sender, RoutedEventArgs e) => _skip?.TrySetResult();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
