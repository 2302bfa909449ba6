using System.Net.WebSockets;
using System.Text;
using TelveTor.Remote;
using TelveTor.Stubs.Relay;
using TelveTor.Windows.Input;
using TelveTor.Windows.Remote;

namespace TelveTor.Tests.Remote;

/// <summary>Live help over loopback through the relay stand-in. The screen picture is Windows-only and fails here, which
/// must not disturb the messages.</summary>
public sealed class LiveShareTests : IAsyncLifetime
{
    private static readonly TesterIdentity Player = new("0123456789abcdef0123456789abcdef", "Sam", "PC-1", "1.2.3");
    private readonly ViewerKey _helper = ViewerKey.Create();
    private LiveRelay _relay = null!;

    public async Task InitializeAsync()
        => _relay = await LiveRelay.StartAsync("http://127.0.0.1:0", Path.Combine(Path.GetTempPath(), "relay-" + Guid.NewGuid()));

    public async Task DisposeAsync() => await _relay.DisposeAsync();

    private async Task<LiveSocket> ConnectAsync()
    {
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://{_relay.Address.Authority}/live"), new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
        return new LiveSocket(ws);
    }

    private static async Task<(WebSocketMessageType Type, byte[] Data)> FrameAsync(LiveSocket s)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        return await s.ReceiveAsync(1 << 20, cts.Token) ?? throw new InvalidOperationException("the socket closed");
    }

    /// <summary>The next message; pictures, which only come where the screen can be read, are passed over.</summary>
    private static async Task<LiveMessage> NextAsync(LiveSocket s)
    {
        while (true)
        {
            var frame = await FrameAsync(s);
            if (frame.Type == WebSocketMessageType.Text)
                return LiveProtocol.Parse(frame.Data) ?? throw new InvalidOperationException("not a message");
        }
    }

    /// <summary>A helper signed in at the relay with the given key; returns its socket and the nonce it signs with.</summary>
    private async Task<(LiveSocket Socket, string Nonce)> ViewerAsync(ViewerKey key)
    {
        var s = await ConnectAsync();
        await s.SendAsync(new LiveMessage(Msg.Hello) { Role = "viewer" });
        var nonce = (await NextAsync(s)).Nonce!;
        await s.SendAsync(new LiveMessage(Msg.Auth) { Key = key.PublicKey, Sig = key.Sign(Encoding.UTF8.GetBytes(nonce)) });
        Assert.Equal(Msg.Authed, (await NextAsync(s)).Type);
        return (s, nonce);
    }

    private static Task WatchAsync(LiveSocket s, string nonce, ViewerKey key, string code) => s.SendAsync(new LiveMessage(Msg.Watch)
    {
        Id = Player.InstallId, Code = code, Sig = key.Sign(Encoding.UTF8.GetBytes(nonce + code)),
    });

    private LiveShareSession Session() => new(new LiveShareOptions
    {
        Relay = _relay.Address,
        Identity = Player,
        TrustedViewerKeys = [_helper.PublicKey],
        Area = () => new ScreenRect(0, 0, 1920, 1080),
        Output = new KeyboardMouseOutput(),
    });

    private static async Task UntilAsync(Func<bool> done)
    {
        for (var wait = 0; !done(); wait += 20)
        {
            Assert.True(wait < 20_000, "timed out");
            await Task.Delay(20);
        }
    }

    private static async Task<LiveShareSession> StartedAsync(LiveShareSession session)
    {
        session.Start();
        await UntilAsync(() => session.State == LiveShareState.Pending);
        return session;
    }

    [Fact]
    public async Task LiveSocket_carries_messages_and_pictures_through_the_relay()
    {
        using var tester = await ConnectAsync();
        await tester.SendAsync(new LiveMessage(Msg.Hello) { Role = "tester", Tester = Player });
        Assert.Equal(Msg.Welcome, (await NextAsync(tester)).Type);
        var (viewer, nonce) = await ViewerAsync(_helper);
        using var _ = viewer;

        await viewer.SendAsync(new LiveMessage(Msg.List));
        Assert.Equal([Player], (await NextAsync(viewer)).Testers!);
        await WatchAsync(viewer, nonce, _helper, "123456");
        var join = await NextAsync(tester);
        Assert.Equal((Msg.Join, "123456", _helper.PublicKey), (join.Type, join.Code, join.Key));
        Assert.True(ViewerKey.Verify([_helper.PublicKey], Encoding.UTF8.GetBytes(join.Nonce + join.Code), join.Sig));

        await tester.SendAsync(new LiveMessage(Msg.Watching));
        byte[] picture = [0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9];
        await tester.SendBinaryAsync(picture);
        Assert.Equal(Msg.Watching, (await NextAsync(viewer)).Type);
        var frame = await FrameAsync(viewer);
        Assert.Equal(WebSocketMessageType.Binary, frame.Type);
        Assert.Equal(picture, frame.Data);

        await viewer.SendAsync(new LiveMessage(Msg.Mouse) { X = 0.25, Y = 0.5, Action = "down", Button = "MouseLeft" });
        var mouse = await NextAsync(tester);
        Assert.Equal((Msg.Mouse, 0.25, 0.5, "down"), (mouse.Type, mouse.X!.Value, mouse.Y!.Value, mouse.Action));
    }

    [Fact]
    public async Task A_trusted_helper_with_the_code_watches_and_controls_only_when_allowed()
    {
        await using var session = await StartedAsync(Session());
        session.RunCommand = text => Task.FromResult($"Ran \"{text}\"");
        var (viewer, nonce) = await ViewerAsync(_helper);
        using var _ = viewer;

        await WatchAsync(viewer, nonce, _helper, session.Code);
        Assert.Equal(Msg.Watching, (await NextAsync(viewer)).Type);
        var state = await NextAsync(viewer);
        Assert.Equal((Msg.State, false, 1920), (state.Type, state.Control, state.Width));
        Assert.Equal(LiveShareState.Connected, session.State);
        session.PostLog("Heard \"jump\"");
        Assert.Equal("Heard \"jump\"", (await NextAsync(viewer)).Text);

        await viewer.SendAsync(new LiveMessage(Msg.Cmd) { Text = "jump" });
        Assert.Equal(Msg.Rejected, (await NextAsync(viewer)).Type);
        session.ControlAllowed = true;
        Assert.Equal(true, (await NextAsync(viewer)).Control);
        await viewer.SendAsync(new LiveMessage(Msg.Cmd) { Text = "jump" });
        var result = await NextAsync(viewer);
        Assert.Equal((Msg.CmdResult, "Ran \"jump\""), (result.Type, result.Text));
    }

    [Fact]
    public async Task A_helper_whose_key_is_not_trusted_is_refused_even_with_the_code()
    {
        await using var session = await StartedAsync(Session());
        using var stranger = ViewerKey.Create();
        var (viewer, nonce) = await ViewerAsync(stranger);
        using var _ = viewer;

        await WatchAsync(viewer, nonce, stranger, session.Code);
        Assert.Equal(Msg.Rejected, (await NextAsync(viewer)).Type);
        Assert.Equal(LiveShareState.Pending, session.State);
    }

    [Fact]
    public async Task Too_many_wrong_codes_lock_the_session()
    {
        await using var session = await StartedAsync(Session());
        var wrong = ((int.Parse(session.Code) + 1) % 1_000_000).ToString("D6");
        var (viewer, nonce) = await ViewerAsync(_helper);
        using var _ = viewer;

        for (var i = 1; i < 5; i++)
        {
            await WatchAsync(viewer, nonce, _helper, wrong);
            Assert.Equal(Msg.Rejected, (await NextAsync(viewer)).Type);
        }
        await WatchAsync(viewer, nonce, _helper, wrong);
        Assert.Equal(Msg.Locked, (await NextAsync(viewer)).Type);
        await UntilAsync(() => session.State == LiveShareState.Locked);
    }
}
