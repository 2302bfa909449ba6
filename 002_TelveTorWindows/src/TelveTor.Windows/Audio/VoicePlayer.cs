using NAudio.Wave;
using TelveTor.Core.Speech;

namespace TelveTor.Windows.Audio;

/// <summary>
/// Plays the pre-recorded voice lines (named by <see cref="VoiceLines.FileName"/>) shipped with the app or
/// added by the player, so the prompts sound like a person; a line without a file is left to the synthesizer.
/// </summary>
public sealed class VoicePlayer
{
    private readonly string[] _folders;
    private readonly object _lock = new();
    private WaveOut? _output;
    private WaveFileReader? _reader;

    public VoicePlayer() : this(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TelveTor", "voice"),
        Path.Combine(AppContext.BaseDirectory, "voice"))
    {
    }

    internal VoicePlayer(params string[] folders) => _folders = folders;

    /// <summary>
    /// Starts the line and returns its length without waiting for it; a new line cuts off the one playing.
    /// Null when there is no file for it or no device to play it on.
    /// </summary>
    public TimeSpan? TryPlay(string text)
    {
        lock (_lock)
        {
            WaveFileReader? reader = null;
            WaveOut? output = null;
            try
            {
                if ((reader = Open(text)) is null) return null;
                StopPlaying();
                output = new WaveOut();
                output.Init(reader);
                // A line cut off by the next one is already disposed, and its stop must not wait on the lock.
                output.PlaybackStopped += (_, _) =>
                {
                    if (!ReferenceEquals(output, _output)) return;
                    lock (_lock)
                        if (ReferenceEquals(output, _output)) StopPlaying();
                };
                output.Play();
                (_output, _reader) = (output, reader);
                return reader.TotalTime;
            }
            catch (Exception)
            {
                output?.Dispose();   // a broken file or no audio device: the synthesizer gets its turn
                reader?.Dispose();
                return null;
            }
        }
    }

    /// <summary>The line's recording, from the first folder that has it.</summary>
    internal WaveFileReader? Open(string text)
    {
        var name = VoiceLines.FileName(text);
        foreach (var folder in _folders)
        {
            var path = Path.Combine(folder, name);
            if (File.Exists(path)) return new WaveFileReader(path);
        }
        return null;
    }

    private void StopPlaying()
    {
        var (output, reader) = (_output, _reader);
        (_output, _reader) = (null, null);
        output?.Dispose();
        reader?.Dispose();
    }
}
