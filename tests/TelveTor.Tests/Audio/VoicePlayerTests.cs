using NAudio.Wave;
using TelveTor.Core.Speech;
using TelveTor.Windows.Audio;

namespace TelveTor.Tests.Audio;

public sealed class VoicePlayerTests
{
    [Fact]
    public void A_line_is_played_from_the_first_folder_that_has_it_and_one_without_a_file_is_left_to_the_synthesizer()
    {
        var mine = Directory.CreateTempSubdirectory().FullName;
        var shipped = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Record(mine, "Paused", 16000);          // the player's own recording, half a second
            Record(shipped, "Paused", 8000);
            Record(shipped, "Resumed", 8000);
            var player = new VoicePlayer(mine, shipped);
            using (var line = player.Open("  PAUSED "))
                Assert.Equal(0.5, line!.TotalTime.TotalSeconds, 3);
            using (var line = player.Open("Resumed"))
                Assert.Equal(0.25, line!.TotalTime.TotalSeconds, 3);
            Assert.Null(player.Open("All done. I know your voice now."));
            Assert.Null(player.TryPlay("All done. I know your voice now."));
        }
        finally
        {
            Directory.Delete(mine, true);
            Directory.Delete(shipped, true);
        }
    }

    private static void Record(string folder, string text, int bytes)
    {
        using var file = new WaveFileWriter(Path.Combine(folder, VoiceLines.FileName(text)), new WaveFormat(16000, 16, 1));
        file.Write(new byte[bytes], 0, bytes);
    }
}
