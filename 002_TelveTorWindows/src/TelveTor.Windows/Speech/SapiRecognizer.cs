using System.Globalization;
using System.Speech.AudioFormat;
using System.Speech.Recognition;
using TelveTor.Core.Speech;
using TelveTor.Windows.Audio;

namespace TelveTor.Windows.Speech;

// Windows built-in recogniser. Zero install, runs offline.
//
// Constrained to the command phrases, not free dictation: a fixed grammar
// only ever returns one of those phrases instead of a transcript the parser
// then has to fuzzy-match.
public sealed class SapiRecognizer : ISpeechRecognizer, IDisposable
{
    private readonly SpeechRecognitionEngine _engine;
    private bool _running;
    private MicrophoneStream? _stream;

    /// <summary>The installed recognisers as their culture names, for diagnostics.</summary>
    public static string InstalledRecognizers()
    {
        try
        {
            var names = SpeechRecognitionEngine.InstalledRecognizers().Select(r => r.Culture.Name).ToList();
            return names.Count == 0 ? "none" : string.Join(", ", names);
        }
        catch (Exception ex) { return "unavailable (" + ex.Message + ")"; }
    }

    public SapiRecognizer(CultureInfo? culture = null)
    {
        var installed = SpeechRecognitionEngine.InstalledRecognizers();
        if (installed.Count == 0)
            throw new InvalidOperationException(
                "No Windows speech recogniser is installed. Add one in Settings > Time & language > Speech.");

        // Exact culture, then same language, then English, then the first one we have.
        culture ??= CultureInfo.CurrentUICulture;
        // If nothing matches, the fallback is the first installed recogniser, so info is never
        // null here.
        var info =
            installed.FirstOrDefault(r => r.Culture.Equals(culture)) ??
            installed.FirstOrDefault(r => r.Culture.TwoLetterISOLanguageName == culture.TwoLetterISOLanguageName) ??
            installed.FirstOrDefault(r => r.Culture.TwoLetterISOLanguageName == "en") ??
            installed[0];

        // The engine is created without a synchronization context, so its events are not
        // marshalled back onto the constructing thread.
        var sync = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        // The context is restored in finally, so the caller gets its own context back even if
        // creating the engine throws.
        try { _engine = new SpeechRecognitionEngine(info); }
        finally { SynchronizationContext.SetSynchronizationContext(sync); }

        Name = "Windows Speech (" + info.Culture.Name + ")";

        // 150 ms of trailing silence ends an unambiguous phrase. 400 ms is allowed when the phrase
        // could still go on, for example a chain that may continue after a connector.
        _engine.EndSilenceTimeout = TimeSpan.FromMilliseconds(150);
        _engine.EndSilenceTimeoutAmbiguous = TimeSpan.FromMilliseconds(400);
        _engine.BabbleTimeout = TimeSpan.Zero;

        _engine.SpeechRecognized += (_, e) =>
        {
            var audio = SpeakerCheck.FromRecognizedAudio(e.Result.Audio);
            // Accept is only consulted when audio could be extracted. Without audio, the result is
            // passed on unchecked.
            if (Accept != null && audio != null && !Accept(audio, e.Result.Text)) return;

            Recognized?.Invoke(ToResult(e.Result) with { Audio = audio });
        };

        _engine.SpeechRecognitionRejected += (_, e) =>
        {
            // A rejection that comes with no result is dropped.
            if (e.Result != null) Rejected?.Invoke(ToResult(e.Result));
        };
        _engine.AudioLevelUpdated += (_, e) => AudioLevel?.Invoke(e.AudioLevel);
    }

    public string Name { get; }

    public event Action<SpeechResult>? Recognized;
    public event Action<SpeechResult>? Rejected;
    public event Action<int>? AudioLevel;

    /// <summary>How much trailing silence ends a phrase.</summary>
    public TimeSpan EndSilenceTimeout
    {
        get => _engine.EndSilenceTimeout;
        set => _engine.EndSilenceTimeout = value;
    }

    public void SetPhrases(IReadOnlyList<string> phrases, int maxChained = 3) =>
        SetPhrases(phrases, maxChained, null, null);

    /// <summary>Grammar built by <see cref="SapiGrammar.Build"/>.</summary>
    public void SetPhrases(IReadOnlyList<string> phrases, int maxChained, string? commandWord, IEnumerable<string>? bare)
    {
        var grammar = SapiGrammar.Build(phrases, _engine.RecognizerInfo.Culture, maxChained, commandWord, bare);

        if (_running)
        {
            // While recognising, the grammar is swapped at the engine's next update point.
            EventHandler<RecognizerUpdateReachedEventArgs>? handler = null;
            // handler is declared before the lambda is assigned, so the lambda can unsubscribe
            // itself and run only once.
            handler = (_, _) =>
            {
                _engine.RecognizerUpdateReached -= handler;
                _engine.UnloadAllGrammars();
                _engine.LoadGrammar(grammar);
            };
            _engine.RecognizerUpdateReached += handler;
            _engine.RequestRecognizerUpdate();
            return;
        }

        _engine.UnloadAllGrammars();
        _engine.LoadGrammar(grammar);
    }

    /// <summary>Optional check on a recognition's audio and text; returning false drops it.</summary>
    public Func<float[], string, bool>? Accept { get; set; }

    /// <summary>The shared capture; when null the recogniser uses the default audio device.</summary>
    public MicrophoneHub? Microphone { get; set; }

    public void Start()
    {
        if (_running) return;

        if (Microphone != null)
        {
            // The stream is created once and reused across Stop and Start. It is disposed only in
            // Dispose.
            _stream ??= new MicrophoneStream(Microphone);
            // This format is how the engine interprets the stream's bytes.
            _engine.SetInputToAudioStream(_stream,
                new SpeechAudioFormatInfo(16000, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
        }
        else
        {
            _engine.SetInputToDefaultAudioDevice();
        }

        // RecognizeAsync itself returns immediately, so clearing the context changes where
        // the call delivers, not when.
        var sync = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try { _engine.RecognizeAsync(RecognizeMode.Multiple); }
        finally { SynchronizationContext.SetSynchronizationContext(sync); }

        // _running is set only after RecognizeAsync returns. If it throws, _running stays false
        // and Start can be called again.
        _running = true;
    }

    public void Stop()
    {
        if (!_running) return;
        _engine.RecognizeAsyncCancel();
        _running = false;
    }

    private SpeechResult ToResult(RecognitionResult r)
    {
        // Both values are in milliseconds and stay 0 when the result has no audio.
        var lag = 0d;
        var duration = 0d;
        var audio = r.Audio;

        if (audio != null)
        {
            duration = audio.Duration.TotalMilliseconds;

            try
            {
                // Both positions are on the engine's own clock: how far the recogniser has
                // read past the end of the phrase.
                var end = audio.AudioPosition + audio.Duration;
                // Example: a phrase starting at 2.0 s and lasting 0.5 s ends at 2.5 s. If the
                // engine has read to 2.65 s, the lag is 150 ms. A negative value is clamped to 0
                // below.
                lag = (_engine.RecognizerAudioPosition - end).TotalMilliseconds;
            }
            catch (InvalidOperationException)
            {
                // The position is not always available; the lag then stays zero.
            }
        }

        return new SpeechResult(r.Text, r.Confidence, Math.Max(0, lag), duration, DateTime.Now, "Windows");
    }

    public void Dispose()
    {
        // Recognition is stopped before the stream is disposed, so the engine is no longer reading
        // from it.
        Stop();
        _stream?.Dispose();
        _engine.Dispose();
    }
}
