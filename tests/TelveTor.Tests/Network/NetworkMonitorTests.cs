using System.Net;
using System.Net.NetworkInformation;
using TelveTor.Core.Diagnostics;
using TelveTor.Core.Updates;
using TelveTor.Windows.Network;

namespace TelveTor.Tests.Network;

public sealed class NetworkMonitorTests
{
    /// <summary>
    /// ICMP needs root (raw socket), unprivileged ICMP sockets or the ping utility; a CI box may have none.
    /// The monitor must then report the host as unreachable rather than fail.
    /// </summary>
    private static bool MachineCanPing()
    {
        try { using var ping = new Ping(); return ping.Send(IPAddress.Loopback, 2000).Status == IPStatus.Success; }
        catch (Exception e) when (e is PingException or PlatformNotSupportedException) { return false; }
    }

    [Fact]
    public async Task Probes_time_the_feed_server_and_ping_the_host_from_the_setting_and_count_a_lost_server()
    {
        using var feed = new LoopbackServer(_ => Task.CompletedTask);
        var loopbackAdapter = new NetworkInfo("Ethernet", "loopback", 1000, "127.0.0.1", "127.0.0.1");
        using var monitor = new NetworkMonitor(() => loopbackAdapter) { IntervalMs = 200 };
        const string pingHostSetting = "127.0.0.1";

        async Task<NetworkTarget> ServerAfterRound(string feedUrl, bool online)
        {
            var round = new TaskCompletionSource<NetworkTarget>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action seen = () =>
            {
                if (monitor.Find("server") is { } s && s.Address.StartsWith(feedUrl) && s.Online == online)
                    round.TrySetResult(s);
            };
            monitor.Updated += seen;
            monitor.Configure(UpdateFeed.FileUri(feedUrl, UpdateFeed.VelopackFile)!.ToString(), pingHostSetting);
            try { return await round.Task.WaitAsync(TimeSpan.FromSeconds(30)); }
            finally { monitor.Updated -= seen; }
        }

        var server = await ServerAfterRound(feed.Url, online: true);
        Assert.Equal(ProbeKind.Http, server.Kind);
        Assert.NotNull(server.LastMs);

        var canPing = MachineCanPing();
        Assert.Equal(canPing, monitor.Find("internet")!.Online);
        Assert.Equal(canPing, monitor.Find("router")!.Online);
        Assert.Equal(canPing, monitor.Find("internet")!.History.Latest?.Value is not null);

        var lost = await ServerAfterRound(LoopbackServer.ClosedUrl(), online: false);
        Assert.Null(lost.LastMs);
        Assert.True(MetricHistory.Summarise(lost.History.Window(TimeSpan.FromMinutes(1), DateTime.Now)).Missing > 0);
    }
}
