namespace TelveTor.Windows.Speech;

/// <summary>Whisper's part of the settings file; the recogniser reads it live, so a change applies at once.</summary>
public sealed class WhisperSettings
{
    /// <summary>The ggml model file; the app sets it from the chosen model before starting Whisper.</summary>
    public string? ModelPath { get; set; }

    /// <summary>A language code such as "en"; "auto" (or empty) lets Whisper tell.</summary>
    public string Language { get; set; } = "auto";

    /// <summary>The silence that ends a phrase: shorter acts sooner, longer lets the player pause mid-command.</summary>
    public int EndSilenceMs { get; set; } = 500;

    /// <summary>Whisper's audio context; 0 leaves it to <see cref="TelveTor.Core.Speech.WhisperPolicy.AudioContext"/>.</summary>
    public int AudioContext { get; set; }
}
