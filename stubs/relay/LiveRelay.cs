// Stand-in for the maker's live-help relay (the real one is the maker's server and can't be had here). It does the
// relay's work on this machine: a player's session (tester) and a helper (viewer) connect to /live over WebSocket and
// speak the protocol of TelveTor.Remote.LiveProtocol; the relay lists the testers, pairs a viewer with the tester it
// names and passes the code it typed on as a join, then forwards text frames both ways and pictures from the tester to
// the viewer. POST /diag/upload stores problem reports in a folder. No TLS and no upload token: loopback only.
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TelveTor.Remote;

namespace TelveTor.Stubs.Relay;

public sealed class LiveRelay : IAsyncDisposable
{
    private const int MaxPicture = 8 * 1024 * 1024;

    /// <summary>One connection: a tester once it said hello with its identity, a viewer once it signed the nonce.</summary>
    private sealed class Peer(LiveSocket socket)
    {
        public LiveSocket Socket { get; } = socket;
        public TesterIdentity? Tester { get; set; }
        public string Nonce { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        public string? Key { get; set; }
        public Peer? Other { get; set; }
        /// <summary>The tester let its viewer in; from then on a rejected answers one input and keeps the pair.</summary>
        public bool Watching { get; set; }
    }

    private readonly WebApplication _app;
    private readonly string _reports;
    private readonly Dictionary<string, Peer> _testers = new();
    private readonly Lock _gate = new();

    private LiveRelay(WebApplication app, string reports)
    {
        _app = app;
        _reports = reports;
    }

    /// <summary>The base address to put in Settings.LiveRelayUrl; port 0 in the address picks a free one.</summary>
    public Uri Address => new(_app.Urls.First());

    public static async Task<LiveRelay> StartAsync(string url, string reportFolder)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Urls.Add(url);
        var relay = new LiveRelay(app, reportFolder);
        app.UseWebSockets();
        app.Map("/live", async (HttpContext http) =>
        {
            if (!http.WebSockets.IsWebSocketRequest)
            {
                http.Response.StatusCode = 400;
                return;
            }
            using var socket = new LiveSocket(await http.WebSockets.AcceptWebSocketAsync());
            await relay.ServeAsync(socket);
        });
        app.MapPost("/diag/upload", relay.StoreReportAsync);
        await app.StartAsync();
        return relay;
    }

    /// <summary>Appends the body to reports/&lt;id&gt;/&lt;file&gt;, so the chunks of one log join up again.</summary>
    private async Task<IResult> StoreReportAsync(HttpRequest request)
    {
        static string Safe(string? s) => string.Concat((s ?? "").Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.')).TrimStart('.');
        var file = Safe(request.Query["file"]);
        if (file.Length == 0)
        {
            return Results.BadRequest("file missing");
        }
        var folder = Directory.CreateDirectory(Path.Combine(_reports, Safe(request.Query["id"]) is { Length: > 0 } id ? id : "unknown"));
        await using (var target = new FileStream(Path.Combine(folder.FullName, file), FileMode.Append))
        {
            await request.Body.CopyToAsync(target);
        }
        return Results.Ok();
    }

    private async Task ServeAsync(LiveSocket socket)
    {
        var me = new Peer(socket);
        try
        {
            while (await socket.ReceiveAsync(MaxPicture) is { } frame)
            {
                if (frame.Type == WebSocketMessageType.Binary)
                {
                    if (me.Tester is not null && me.Other is { } viewer)
                    {
                        await TrySendRawAsync(viewer, frame.Data, WebSocketMessageType.Binary);
                    }
                }
                else if (LiveProtocol.Parse(frame.Data) is { } m)
                {
                    await OnMessageAsync(me, m, frame.Data);
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or IOException)
        {
        }
        finally
        {
            Peer? other;
            lock (_gate)
            {
                if (me.Tester is not null && _testers.GetValueOrDefault(me.Tester.InstallId) == me)
                {
                    _testers.Remove(me.Tester.InstallId);
                }
                other = Unpair(me);
            }
            await TrySendAsync(other, new LiveMessage(me.Tester is null ? Msg.Leave : Msg.Ended));
        }
    }

    private async Task OnMessageAsync(Peer me, LiveMessage m, byte[] raw)
    {
        switch (m.Type)
        {
            case Msg.Hello when m.Role == "tester" && m.Tester is not null:
                me.Tester = m.Tester;
                lock (_gate)
                {
                    _testers[m.Tester.InstallId] = me;
                }
                await me.Socket.SendAsync(new LiveMessage(Msg.Welcome));
                break;
            case Msg.Hello:
                await me.Socket.SendAsync(new LiveMessage(Msg.Challenge) { Nonce = me.Nonce });
                break;
            case Msg.Auth when me.Tester is null:
                // The viewer proves it holds the key; whether the key is trusted is the tester's decision.
                var proved = m.Key is not null && ViewerKey.Verify([m.Key], Encoding.UTF8.GetBytes(me.Nonce), m.Sig);
                me.Key = proved ? m.Key : null;
                await me.Socket.SendAsync(proved ? new LiveMessage(Msg.Authed) : new LiveMessage(Msg.Error) { Text = "bad signature" });
                break;
            case Msg.List or Msg.Watch when me.Key is null:
                await me.Socket.SendAsync(new LiveMessage(Msg.Error) { Text = "sign in first" });
                break;
            case Msg.List:
                TesterIdentity[] list;
                lock (_gate)
                {
                    list = _testers.Values.Select(t => t.Tester!).ToArray();
                }
                await me.Socket.SendAsync(new LiveMessage(Msg.Testers) { Testers = list });
                break;
            case Msg.Watch:
                await WatchAsync(me, m);
                break;
            case Msg.Unwatch or Msg.Locked or Msg.Ended:
            case Msg.Rejected when !me.Watching:
                // These end the pairing; the viewer's unwatch reaches the tester as a leave.
                Peer? other;
                lock (_gate)
                {
                    other = Unpair(me);
                }
                await TrySendAsync(other, m.Type == Msg.Unwatch ? new LiveMessage(Msg.Leave) : m);
                break;
            default:
                me.Watching |= m.Type == Msg.Watching;
                if (me.Other is { } peer && (me.Tester is not null || me.Key is not null))
                {
                    await TrySendRawAsync(peer, raw, WebSocketMessageType.Text);
                }
                break;
        }
    }

    /// <summary>Pairs the viewer with the tester it names and hands the tester the code to check.</summary>
    private async Task WatchAsync(Peer viewer, LiveMessage m)
    {
        Peer? tester;
        lock (_gate)
        {
            tester = m.Id is null ? null : _testers.GetValueOrDefault(m.Id);
            if (tester is not null && (tester.Other ?? viewer) == viewer && (viewer.Other ?? tester) == tester)
            {
                (tester.Other, viewer.Other) = (viewer, tester);
            }
            else
            {
                tester = null;
            }
        }
        await (tester is null
            ? viewer.Socket.SendAsync(new LiveMessage(Msg.Error) { Text = "that tester is not sharing, or someone else is watching" })
            : tester.Socket.SendAsync(new LiveMessage(Msg.Join) { Key = viewer.Key, Nonce = viewer.Nonce, Sig = m.Sig, Code = m.Code }));
    }

    private static Peer? Unpair(Peer me)
    {
        var other = me.Other;
        if (other is not null && other.Other == me)
        {
            other.Other = null;
            other.Watching = false;
        }
        me.Other = null;
        me.Watching = false;
        return other;
    }

    private static Task TrySendAsync(Peer? to, LiveMessage m) =>
        TrySendRawAsync(to, System.Text.Encoding.UTF8.GetBytes(LiveProtocol.Serialize(m)), WebSocketMessageType.Text);

    /// <summary>A peer that has just gone takes nothing: the sender's own connection carries on.</summary>
    private static async Task TrySendRawAsync(Peer? to, byte[] data, WebSocketMessageType type)
    {
        try
        {
            if (to is not null)
            {
                await to.Socket.SendRawAsync(data, type);
            }
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or IOException)
        {
        }
    }

    /// <summary>Ends on Ctrl+C or SIGTERM.</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
