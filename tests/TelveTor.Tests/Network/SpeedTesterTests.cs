using System.Collections.Concurrent;
using System.Net;
using TelveTor.Windows.Network;

namespace TelveTor.Tests.Network;

public sealed class SpeedTesterTests
{
    /// <summary>The speed-test protocol SpeedTester speaks: /__down?bytes=N streams N bytes, /__up swallows the body.</summary>
    private static async Task Answer(HttpListenerContext context)
    {
        var request = context.Request;
        if (request.Url!.AbsolutePath == "/__up")
        {
            await request.InputStream.CopyToAsync(Stream.Null);
            return;
        }
        var left = long.Parse(request.QueryString["bytes"] ?? "0");
        context.Response.ContentLength64 = left;
        var chunk = new byte[64 * 1024];
        while (left > 0)
        {
            var n = (int)Math.Min(left, chunk.Length);
            await context.Response.OutputStream.WriteAsync(chunk.AsMemory(0, n));
            left -= n;
        }
    }

    private sealed class Phases : IProgress<SpeedProgress>
    {
        public ConcurrentQueue<SpeedPhase> Seen { get; } = new();
        public void Report(SpeedProgress value) => Seen.Enqueue(value.Phase);
    }

    [Fact]
    public async Task A_test_against_a_local_server_reports_ping_download_and_upload_in_the_page_phases()
    {
        using var server = new LoopbackServer(Answer);
        var local = new SpeedServer("Loopback", "Test", server.Url + "__down?bytes=0",
            server.Url + "__down?bytes=25000000", server.Url + "__up");
        var phases = new Phases();

        var result = await new SpeedTester().RunAsync(local, phases).WaitAsync(TimeSpan.FromMinutes(2));

        Assert.Null(result.Error);
        Assert.NotNull(result.PingMs);
        Assert.True(result.DownMbps > 0, "download measured");
        Assert.True(result.UpMbps > 0, "upload measured");
        Assert.Equal([SpeedPhase.Ping, SpeedPhase.Download, SpeedPhase.Upload, SpeedPhase.Done], phases.Seen.Distinct());
    }
}
