using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using TelveTor.Core.Speech;
using TelveTor.Windows.Audio;
using Whisper.net;

namespace TelveTor.Windows.Speech;

/// <summary>
/// Whisper on the shared microphone. Phrases are cut from the hub's samples where the player falls silent,
/// then checked (push-to-talk, already acted on, voice lock, too late, too long) before any is decoded,
/// because decoding competes with the game for the graphics card.
/// </summary>
public sealed class WhisperRecognizer : ISpeechRecognizer
{
    private const int FrameSamples = 480;        // 30 ms at 16 kHz
    private const int FrameMs = 30;
    private const int PrerollFrames = 10;        // the start of a word is quieter than its middle
    private const int TailSamples = 16 * 150;    // silence kept after the last voiced frame
    private const int MinSpeechMs = 150;         // shorter is a click or a knock, not a word
    private const int MaxClipSamples = 16 * 30_000;   // Whisper's window
    private const int MinDecodeSamples = 16 * 1100;   // Whisper writes nothing for under a second of audio
    private const double MinSpeechRms = 200;     // about -44 dBFS: below this nothing counts as speech
    private const int MaxPromptChars = 700;      // Whisper keeps about 224 prompt tokens

    private readonly WhisperSettings _settings;
    private readonly WhisperFactory? _model;
    private WhisperFactory? _cpuModel;
    private WhisperProcessor? _processor;
    private (string Prompt, bool Cpu) _processorFor;
    private volatile string _prompt = "";
    private readonly Channel<Heard> _heard = Channel.CreateUnbounded<Heard>(new() { SingleReader = true });
    private readonly CancellationTokenSource _stop = new();
    private MicrophoneHub? _listening;

    // The cutter, fed one block at a time.
    private readonly object _cutLock = new();
    private readonly short[] _frame = new short[FrameSamples];
    private int _frameFill;
    private readonly Queue<short[]> _preroll = new();
    private List<float>? _clip;
    private int _speechStart, _lastVoiced, _silenceMs;
    private double _noise;

    private sealed record Heard(float[] Clip, int SpeechMs, long StartTick, long EndTick);

    /// <summary>Loads the model at <see cref="WhisperSettings.ModelPath"/>; throws when it is missing or broken.</summary>
    public WhisperRecognizer(WhisperSettings settings) : this(settings, Load(settings.ModelPath, gpu: true))
    {
    }

    internal WhisperRecognizer(WhisperSettings settings, WhisperFactory? model)
    {
        _settings = settings;
        _model = model;
        Name = "Whisper (" + Path.GetFileNameWithoutExtension(settings.ModelPath ?? "") + ")";
        _ = Task.Run(WorkAsync);
    }

    public string Name { get; }

    public event Action<SpeechResult>? Recognized;
    /// <summary>Decoded, but nothing was said: blank, or only a sound such as "[BLANK_AUDIO]" or "(music)".</summary>
    public event Action<SpeechResult>? Rejected;
    /// <summary>Every decode, said or not, for the Test page and training.</summary>
    public event Action<SpeechResult>? Transcribed;
    public event Action<int>? AudioLevel;
    /// <summary>Every phrase cut from the microphone (clip, speech ms), before anything decides about it.</summary>
    public event Action<float[], int>? Utterance;
    /// <summary>Milliseconds from the end of a phrase to its transcript.</summary>
    public event Action<double>? Lag;
    public event Action<string>? Notice;

    public MicrophoneHub? Microphone { get; set; }

    /// <summary>A phrase that waited longer than this for the decoder is dropped.</summary>
    public int StaleAfterMs { get; set; } = 1500;

    /// <summary>A phrase longer than this is conversation, not a command.</summary>
    public int MaxCommandMs { get; set; } = 4000;

    /// <summary>True while something is held, so that a late "stop" is still decoded.</summary>
    public Func<bool>? KeepStale { get; set; }

    /// <summary>The voice lock: false drops the clip.</summary>
    public Func<float[], bool>? Accept { get; set; }

    /// <summary>Whether a phrase spoken between these ticks (Environment.TickCount64) is wanted: push-to-talk.</summary>
    public Func<long, long, bool>? Wanted { get; set; }

    /// <summary>True when Windows Speech already acted on the phrase between these ticks: not decoded.</summary>
    public Func<long, long, bool>? Skip { get; set; }

    public GpuFallback Gpu { get; } = new();

    /// <summary>
    /// The phrases go into Whisper's prompt, which leans it towards them; Whisper writes down whatever was
    /// said, so a chain needs no limit here.
    /// </summary>
    public void SetPhrases(IReadOnlyList<string> phrases, int maxChained = 3)
    {
        var prompt = new StringBuilder();
        foreach (var phrase in phrases)
        {
            // {#} is any number and {@a|b} a choice: the prompt gets the first choice and no number.
            var plain = Regex.Replace(Regex.Replace(phrase, @"\{@([^|}]*)[^}]*\}", "$1").Replace("{#}", ""), @"\s+", " ").Trim();
            if (plain.Length == 0) continue;
            if (prompt.Length + plain.Length + 2 > MaxPromptChars) break;
            prompt.Append(prompt.Length > 0 ? ", " : "").Append(plain);
        }
        _prompt = prompt.ToString();
    }

    public void Start()
    {
        if (_listening is not null) return;
        var hub = Microphone ?? throw new InvalidOperationException("Whisper has no microphone to listen to");
        _listening = hub;
        hub.Samples += OnSamples;
        hub.Level += OnLevel;
    }

    public void Stop()
    {
        if (_listening is not { } hub) return;
        hub.Samples -= OnSamples;
        hub.Level -= OnLevel;
        _listening = null;
        lock (_cutLock)
        {
            _clip = null;
            _frameFill = 0;
            _preroll.Clear();
        }
    }

    private void OnLevel(int level) => AudioLevel?.Invoke(level);

    private void OnSamples(short[] samples)
    {
        lock (_cutLock)
            foreach (var s in samples)
            {
                _frame[_frameFill++] = s;
                if (_frameFill < FrameSamples) continue;
                _frameFill = 0;
                OnFrame();
            }
    }

    private void OnFrame()
    {
        double sum = 0;
        foreach (var s in _frame) sum += s * (double)s;
        var rms = Math.Sqrt(sum / FrameSamples);
        var voiced = rms > Math.Max(MinSpeechRms, _noise * 3);
        // The noise floor follows quiet quickly and loud slowly, so steady noise stops counting as speech.
        _noise = rms < _noise ? 0.9 * _noise + 0.1 * rms : 0.999 * _noise + 0.001 * rms;

        if (_clip is null)
        {
            if (!voiced)
            {
                _preroll.Enqueue((short[])_frame.Clone());
                if (_preroll.Count > PrerollFrames) _preroll.Dequeue();
                return;
            }
            _clip = [];
            foreach (var f in _preroll) Append(f);
            _preroll.Clear();
            _speechStart = _clip.Count;
        }
        Append(_frame);
        if (voiced)
        {
            _lastVoiced = _clip.Count;
            _silenceMs = 0;
        }
        else
            _silenceMs += FrameMs;
        if (_silenceMs >= _settings.EndSilenceMs || _clip.Count >= MaxClipSamples)
            Cut();
    }

    private void Append(short[] frame)
    {
        foreach (var s in frame) _clip!.Add(s / 32768f);
    }

    private void Cut()
    {
        var clip = _clip!;
        _clip = null;
        var speechMs = (_lastVoiced - _speechStart) / 16;
        if (speechMs < MinSpeechMs) return;
        var audio = CollectionsMarshal.AsSpan(clip)[..Math.Min(clip.Count, _lastVoiced + TailSamples)].ToArray();
        // The samples after the last voiced one took their own time to arrive.
        var end = Environment.TickCount64 - (clip.Count - _lastVoiced) / 16;
        Utterance?.Invoke(audio, speechMs);
        _heard.Writer.TryWrite(new Heard(audio, speechMs, end - speechMs, end));
    }

    private async Task WorkAsync()
    {
        try
        {
            await foreach (var heard in _heard.Reader.ReadAllAsync(_stop.Token))
            {
                try { await HandleAsync(heard); }
                catch (Exception e) when (!_stop.IsCancellationRequested)
                {
                    Notice?.Invoke("Whisper couldn't decode a phrase: " + e.Message);
                }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // The worker owns the native objects: nothing else may free them mid-decode.
            if (_processor is not null) await _processor.DisposeAsync();
            _model?.Dispose();
            _cpuModel?.Dispose();
        }
    }

    private async Task HandleAsync(Heard heard)
    {
        if (Wanted?.Invoke(heard.StartTick, heard.EndTick) == false) return;
        if (Skip?.Invoke(heard.StartTick, heard.EndTick) == true) return;
        if (Accept?.Invoke(heard.Clip) == false) return;

        var waited = Environment.TickCount64 - heard.EndTick;
        switch (WhisperPolicy.Check(heard.SpeechMs, waited, MaxCommandMs, StaleAfterMs, KeepStale?.Invoke() ?? false))
        {
            case WhisperPolicy.Verdict.Conversation:
                Notice?.Invoke($"Heard {heard.SpeechMs / 1000.0:0.0} s of talk: taken for conversation, not a command");
                return;
            case WhisperPolicy.Verdict.Stale:
                Notice?.Invoke($"Skipped speech that waited {waited / 1000.0:0.0} s for Whisper (the limit is {StaleAfterMs / 1000.0:0.0} s)");
                return;
        }

        var started = Environment.TickCount64;
        var cpu = Gpu.UseCpu(started);
        var processor = await ProcessorAsync(cpu);
        var audio = heard.Clip.Length >= MinDecodeSamples ? heard.Clip : [.. heard.Clip, .. new float[MinDecodeSamples - heard.Clip.Length]];
        var text = new StringBuilder();
        double probability = 0;
        var segments = 0;
        await foreach (var segment in processor.ProcessAsync(audio, _stop.Token))
        {
            text.Append(segment.Text);
            probability += segment.Probability;
            segments++;
        }

        var done = Environment.TickCount64;
        if (!cpu && Gpu.ReportGpu(done - started, heard.SpeechMs, done) is var minutes and > 0)
            Notice?.Invoke($"Whisper took {(done - started) / 1000.0:0.0} s on the graphics card: decoding on the processor for {minutes} min");
        var lag = done - heard.EndTick;
        Lag?.Invoke(lag);
        var result = new SpeechResult(text.ToString().Trim(), segments == 0 ? 0 : probability / segments, lag,
            heard.SpeechMs, DateTime.Now, "Whisper") { Audio = heard.Clip };
        Transcribed?.Invoke(result);
        if (Regex.Replace(result.Text, @"\[[^\]]*\]|\([^)]*\)|\*[^*]*\*", "").Any(char.IsLetterOrDigit))
            Recognized?.Invoke(result);
        else
            Rejected?.Invoke(result);
    }

    /// <summary>A processor for the current prompt, on the graphics card or the processor.</summary>
    private async Task<WhisperProcessor> ProcessorAsync(bool cpu)
    {
        var prompt = _prompt;
        if (_processor is not null && _processorFor == (prompt, cpu)) return _processor;
        if (_processor is not null) await _processor.DisposeAsync();
        _processor = null;

        var model = cpu ? _cpuModel ??= Load(_settings.ModelPath, gpu: false)
            : _model ?? throw new InvalidOperationException("no speech model is loaded");
        var builder = model.CreateBuilder()
            .WithProbabilities()
            .WithNoContext()   // each phrase stands alone: the last one must not colour the next
            .WithAudioContextSize(WhisperPolicy.AudioContext(_settings.ModelPath ?? "", _settings.AudioContext));
        builder = string.IsNullOrWhiteSpace(_settings.Language) || _settings.Language == "auto"
            ? builder.WithLanguageDetection()
            : builder.WithLanguage(_settings.Language);
        if (prompt.Length > 0) builder = builder.WithPrompt(prompt);
        _processorFor = (prompt, cpu);
        return _processor = builder.Build();
    }

    private static WhisperFactory Load(string? path, bool gpu)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new FileNotFoundException("no speech model at " + (path ?? "(no path set)"), path);
        try
        {
            var model = WhisperFactory.FromPath(path, new WhisperFactoryOptions { UseGpu = gpu });
            try
            {
                model.CreateBuilder();   // a file that is no model fails here, not in FromPath
            }
            catch
            {
                model.Dispose();
                throw;
            }
            return model;
        }
        catch (Exception e)
        {
            throw new InvalidOperationException($"the speech model {Path.GetFileName(path)} couldn't be loaded: {e.Message}", e);
        }
    }

    public void Dispose()
    {
        Stop();
        _heard.Writer.TryComplete();
        _stop.Cancel();
    }
}
