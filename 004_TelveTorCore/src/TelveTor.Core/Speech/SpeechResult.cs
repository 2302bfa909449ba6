/*
 * One recognized phrase with its timings and engine; Audio optionally carries its samples.
 */
namespace TelveTor.Core.Speech;

public sealed record SpeechResult(
    string Text,
    double Confidence,
    double EngineLatencyMs,
    double SpeechDurationMs,
    DateTime At,
    string Engine = "")
{
    public float[]? Audio { get; init; }
}
