namespace TelveTor.Core.Speech;

/// <summary>Speech recognition over a fixed set of candidate phrases.</summary>
public interface ISpeechRecognizer : IDisposable
{
    string Name { get; }
    event Action<SpeechResult>? Recognized;
    event Action<SpeechResult>? Rejected;
    /// <summary>0..100 input level, for the hearing meter.</summary>
    event Action<int>? AudioLevel;
    /// <summary>
    /// When the caller omits maxChained it is 3.
    /// </summary>
    void SetPhrases(IReadOnlyList<string> phrases, int maxChained = 3);
    void Start();
    void Stop();
}
