namespace TelveTor.Windows.Audio;

/// <summary>What the device picker needs: an id to store and a name to show.</summary>
public sealed record MicrophoneInfo(string Id, string Name, bool IsDefault);
