using NAudio.Wave;
using TelveTor.Core.Speech;
using TelveTor.Windows.Audio;

namespace TelveTor.Tests.Audio;

public sealed class VoicePlayerTests
{
    [Fact]
    public void A_recorded_line_is_found_by_its_text_and_one_without_a_file_is_left_to_the_synthesizer()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            using (var file = new WaveFileWriter(Path.Combine(dir, VoiceLines.FileName("Paused")), new WaveFormat(16000, 16, 1)))
                file.Write(new byte[16000], 0, 16000);   // half a second
            var player = new VoicePlayer(Path.Combine(dir, "missing"), dir);
            using (var line = player.Open("Paused"))
                Assert.Equal(0.5, line!.TotalTime.TotalSeconds, 3);
            Assert.Null(player.TryPlay("Resumed"));
        }
        finally { Directory.Delete(dir, true); }
    }
}
