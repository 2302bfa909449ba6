namespace TelveTor.Core.Speech;

/// <summary>
/// What to decode, and when to let a phrase go.
///
/// A phrase that waited too long for the decoder is dropped as stale, and one too
/// long to be a command is taken for conversation.
/// </summary>
public static class WhisperPolicy
{
    /// <summary>A phrase under this may still be decoded late while something is held.</summary>
    public const int LetGoPhraseMaxMs = 1500;

    /// <summary>Older than this, whatever the speech, and the decode is abandoned.</summary>
    public const int LetGoStaleMaxMs = 8000;

    /// <summary>
    /// Over this the graphics card is the game's, and decoding moves to the processor.
    /// </summary>
    public const double GpuBusyPercent = 90;

    /// <summary>Whether to decode a phrase, take it for conversation, or drop it as stale.</summary>
    public static Verdict Check(int speechMs, long waitedMs, int maxCommandMs,
        int staleAfterMs, bool somethingHeld)
    {
        // Length is checked first, so an overlong phrase counts as conversation even when fresh. A
        // limit of 0 or less turns this off.
        if (maxCommandMs > 0 && speechMs > maxCommandMs) return Verdict.Conversation;
        if (waitedMs <= staleAfterMs) return Verdict.Transcribe;
        // With stale at 3000, a 900 ms phrase that waited 5000 while something is held is still
        // decoded. A 2000 ms one is dropped.
        if (somethingHeld && speechMs <= LetGoPhraseMaxMs && waitedMs <= LetGoStaleMaxMs) return Verdict.Transcribe;
        return Verdict.Stale;
    }

    public enum Verdict { Transcribe, Conversation, Stale }

    /// <summary>
    /// The audio context given to tiny and base models.
    /// </summary>
    public const int SmallModelContext = 512;

    /// <summary>The context to give the model: the player's, else the small one, else none.</summary>
    public static int AudioContext(string modelPath, int configured)
    {
        // A configured value above 0 wins. Otherwise only the file name is matched, without regard
        // to case.
        if (configured > 0) return configured;
        var name = Path.GetFileName(modelPath).ToLowerInvariant();
        return name.Contains("tiny") || name.Contains("base") ? SmallModelContext : 0;
    }
}

/// <summary>
/// When to decode on the processor instead of the graphics card.
///
/// A decode that came back slow sends the next ones to the processor for a stint,
/// doubling each time up to a limit. A busy card does the same while its load is known.
/// </summary>
public sealed class GpuFallback
{
    /// <summary>
    /// Five minutes: the first stint on the processor.
    /// Three fast decodes in a row bring the stint back to this.
    /// </summary>
    public const long FirstStintMs = 300_000;

    /// <summary>
    /// Forty minutes: the longest stint.
    /// </summary>
    public const long LongestStintMs = 2_400_000;

    /// <summary>
    /// What the graphics card is at. Null while there is nothing to read: then only
    /// the stint counts.
    /// </summary>
    public double? GpuLoad { get; set; }

    private long _cpuUntil;
    private int _fastRuns;
    private long _stintMs = FirstStintMs;

    /// <summary>
    /// A running stint always wins. After it, only a known load of 90 or more keeps the processor.
    /// </summary>
    public bool UseCpu(long now) => now < _cpuUntil
        ? true
        : GpuLoad is { } gpu && gpu >= WhisperPolicy.GpuBusyPercent;

    /// Returns the stint started, in minutes, or 0 when the decode was fast enough.
    public int ReportGpu(double elapsedMs, double audioMs, long now)
    {
        // Fast means within 80% of the audio, but never under 1.6 s. 3 s of audio allows 2.4 s,
        // and 1 s allows 1.6 s.
        if (elapsedMs <= Math.Max(1600, audioMs * 0.8))
        {
            // Three fast decodes in a row shorten the next stint, but a stint already running is
            // not ended.
            if (++_fastRuns >= 3) _stintMs = FirstStintMs;
            return 0;
        }

        _fastRuns = 0;
        // Stints run 5, 10, 20, 40, 40 minutes. The minutes returned are for the stint now
        // started, before doubling.
        long stint = _stintMs;
        _cpuUntil = now + stint;
        _stintMs = Math.Min(stint * 2, LongestStintMs);
        return (int)(stint / 60000);
    }
}

/// <summary>
/// Whether Whisper has gone deaf: several phrases heard by Windows since Whisper
/// last heard one, and a long enough while without it.
/// </summary>
public sealed class WhisperHearing
{
    public const int DeafAfterPhrases = 3;
    public const long DeafAfterMs = 15_000;

    public void WhisperPhrase(long now) { _lastWhisper = now; _started = true; _windowsSince = 0; }
    /// <summary>
    /// If Windows hears first, its first phrase starts the clock. Deafness is then timed from
    /// there.
    /// </summary>
    public void WindowsPhrase(long now) { if (!_started) { _lastWhisper = now; _started = true; } _windowsSince++; }

    /// <summary>
    /// All three must hold: a Windows phrase has been heard, three since Whisper's last phrase, and
    /// 15 s gone.
    /// </summary>
    public bool Deaf(long now) => _started && _windowsSince >= DeafAfterPhrases && now - _lastWhisper >= DeafAfterMs;

    private long _lastWhisper;
    private int _windowsSince;
    private bool _started;
}
