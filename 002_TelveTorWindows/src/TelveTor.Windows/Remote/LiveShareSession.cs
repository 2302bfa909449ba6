using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using TelveTor.Core.Model;
using TelveTor.Remote;
using TelveTor.Windows.Input;

namespace TelveTor.Windows.Remote;

/// <summary>
/// The player's side of live help. It keeps a socket to the relay open (reconnecting with back-off), and lets a helper
/// in only with the code made here and a key from <see cref="LiveShareOptions.TrustedViewerKeys"/>; too many wrong codes
/// lock it for good. While the helper watches it streams the shared area as JPEG pictures and the assistant's log, and
/// applies the helper's input only while <see cref="ControlAllowed"/>. Message handling never waits on the screen: if
/// capture fails, the helper still gets the log and the commands.
/// </summary>
public sealed class LiveShareSession : IAsyncDisposable
{
    /// <summary>Wrong codes before the session locks; with a million codes a guesser gets nowhere.</summary>
    private const int MaxWrongCodes = 5;
    private const int FrameMs = 200, MaxWidth = 1280, Quality = 60;

    private readonly LiveShareOptions _options;
    private readonly CancellationTokenSource _stop = new();
    // Lines wait here for the socket; a stalled connection drops the oldest instead of holding up the caller.
    private readonly Channel<string> _logs = Channel.CreateBounded<string>(
        new BoundedChannelOptions(500) { FullMode = BoundedChannelFullMode.DropOldest });
    private LiveSocket? _socket;
    private CancellationTokenSource? _viewing;
    private Task _run = Task.CompletedTask;
    private int _wrongCodes;
    private bool _control;
    // What the helper pressed and hasn't let go of: released when the helper goes, or loses control.
    private readonly HashSet<string> _helperHeld = new(StringComparer.OrdinalIgnoreCase);

    public LiveShareSession(LiveShareOptions options)
    {
        _options = options;
        Code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    }

    /// <summary>The six digits the player tells the helper; made once, so the window can show it before Start.</summary>
    public string Code { get; }

    public LiveShareState State { get; private set; }

    public string? LastError { get; private set; }

    /// <summary>Runs a phrase the helper typed, as if spoken; returns the result text sent back.</summary>
    public Func<string, Task<string>>? RunCommand { get; set; }

    public event Action<string>? Log;

    /// <summary>Any change of state or control; raised on a background thread.</summary>
    public event Action? Changed;

    /// <summary>The helper may send input. The helper's side is told at once.</summary>
    public bool ControlAllowed
    {
        get => _control;
        set
        {
            _control = value;
            Changed?.Invoke();
            if (!value)
            {
                _ = LetGoOfHelperKeysAsync();
            }
            if (State == LiveShareState.Connected)
            {
                _ = SendAsync(_socket, StateMessage());
            }
        }
    }

    /// <summary>Shows a log line to the watching helper; never blocks, and drops the line when nobody watches.</summary>
    public void PostLog(string line)
    {
        if (State == LiveShareState.Connected)
        {
            _logs.Writer.TryWrite(line);
        }
    }

    /// <summary>Connects in the background.</summary>
    public void Start()
    {
        if (State != LiveShareState.Off)
        {
            return;
        }
        Set(LiveShareState.Connecting);
        _run = Task.Run(RunAsync);
        _ = Task.Run(() => PumpLogsAsync(_stop.Token));
    }

    private async Task RunAsync()
    {
        var ct = _stop.Token;
        var wait = TimeSpan.FromSeconds(1);
        while (!ct.IsCancellationRequested && State != LiveShareState.Locked)
        {
            var ws = new ClientWebSocket();
            var socket = _socket = new LiveSocket(ws);
            try
            {
                await ws.ConnectAsync(SocketUri(_options.Relay), ct);
                await socket.SendAsync(new LiveMessage(Msg.Hello) { Role = "tester", Tester = _options.Identity }, ct);
                wait = TimeSpan.FromSeconds(1);
                // The tester is sent no pictures, so binary frames are refused.
                while (await socket.ReceiveAsync(0, ct) is { } frame)
                {
                    if (frame.Type == WebSocketMessageType.Text && LiveProtocol.Parse(frame.Data) is { } m)
                    {
                        await HandleAsync(socket, m);
                    }
                }
                LastError = "the relay closed the connection";
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                LastError = e.Message;
                Log?.Invoke("Live view: relay connection failed: " + e.Message);
            }
            catch
            {
                break;
            }
            finally
            {
                _socket = null;
                StopViewing();
                socket.Dispose();
            }
            if (ct.IsCancellationRequested || State == LiveShareState.Locked)
            {
                break;
            }
            Set(LiveShareState.Reconnecting);
            try
            {
                await Task.Delay(wait, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            wait = TimeSpan.FromTicks(Math.Min(wait.Ticks * 2, TimeSpan.FromSeconds(30).Ticks));
        }
    }

    private async Task HandleAsync(LiveSocket socket, LiveMessage m)
    {
        switch (m.Type)
        {
            case Msg.Welcome:
                LastError = null;
                Set(LiveShareState.Pending);
                break;
            case Msg.Join:
                await JoinAsync(socket, m);
                break;
            case Msg.Leave or Msg.Unwatch:
                if (State == LiveShareState.Connected)
                {
                    StopViewing();
                    Set(LiveShareState.Pending);
                    Log?.Invoke("Live view: the helper stopped watching");
                }
                break;
            case Msg.Error:
                LastError = m.Text;
                Log?.Invoke("Live view: the relay says " + m.Text);
                Changed?.Invoke();
                break;
            case Msg.Mouse or Msg.Key or Msg.Text or Msg.Cmd or Msg.Release when State == LiveShareState.Connected:
                if (!ControlAllowed)
                {
                    await SendAsync(socket, new LiveMessage(Msg.Rejected) { Text = "the player hasn't allowed control" });
                }
                else if (m.Type == Msg.Cmd)
                {
                    _ = CommandAsync(socket, m.Text ?? ""); // a long command must not hold up a "release"
                }
                else
                {
                    await InputAsync(socket, m);
                }
                break;
        }
    }

    /// <summary>Lets the helper in only with a trusted key and the right code; every wrong code counts.</summary>
    private async Task JoinAsync(LiveSocket socket, LiveMessage m)
    {
        if (State != LiveShareState.Pending)
        {
            await SendAsync(socket, new LiveMessage(Msg.Rejected) { Text = "someone is already watching" });
            return;
        }
        if (!ViewerKey.Verify(_options.TrustedViewerKeys, Encoding.UTF8.GetBytes(m.Nonce + m.Code), m.Sig))
        {
            Log?.Invoke("Live view: refused a viewer whose key isn't trusted");
            await SendAsync(socket, new LiveMessage(Msg.Rejected) { Text = "this viewer isn't trusted" });
            return;
        }
        if (m.Code != Code)
        {
            if (++_wrongCodes >= MaxWrongCodes)
            {
                Log?.Invoke("Live view: locked after too many wrong codes");
                await SendAsync(socket, new LiveMessage(Msg.Locked) { Text = "too many wrong codes" });
                Set(LiveShareState.Locked);
                await socket.CloseAsync();
                return;
            }
            Log?.Invoke($"Live view: wrong code ({_wrongCodes} of {MaxWrongCodes})");
            await SendAsync(socket, new LiveMessage(Msg.Rejected) { Text = "wrong code" });
            return;
        }
        _viewing = new CancellationTokenSource();
        Set(LiveShareState.Connected);
        Log?.Invoke("Live view: the helper is watching");
        await SendAsync(socket, new LiveMessage(Msg.Watching));
        await SendAsync(socket, StateMessage());
        var viewing = _viewing.Token;
        _ = Task.Run(() => StreamAsync(socket, viewing));
    }

    private LiveMessage StateMessage()
    {
        var area = _options.Area();
        return new LiveMessage(Msg.State) { Control = ControlAllowed, Width = area.Width, Height = area.Height };
    }

    private async Task CommandAsync(LiveSocket socket, string text)
    {
        string result;
        try
        {
            result = RunCommand is { } run ? await run(text) : "Commands can't be run here";
        }
        catch (Exception e)
        {
            result = $"\"{text}\" failed: {e.Message}";
        }
        Log?.Invoke("Live view: the helper ran a command: " + result);
        await SendAsync(socket, new LiveMessage(Msg.CmdResult) { Text = result });
    }

    /// <summary>Applies one key, mouse, text or release message and acknowledges it; a failure is sent back instead.</summary>
    private async Task InputAsync(LiveSocket socket, LiveMessage m)
    {
        try
        {
            var output = _options.Output;
            switch (m.Type)
            {
                case Msg.Release:
                    await output.ReleaseAllAsync();
                    lock (_helperHeld) _helperHeld.Clear();
                    break;
                case Msg.Text:
                    await output.TypeTextAsync(m.Text ?? "", 0, _stop.Token);
                    break;
                case Msg.Key when m.Down == true:
                    await output.PressAsync(new Control(null, m.Key), _stop.Token);
                    HelperHolds(m.Key, true);
                    break;
                case Msg.Key:
                    await output.ReleaseAsync(new Control(null, m.Key));
                    HelperHolds(m.Key, false);
                    break;
                case Msg.Mouse:
                    if (m is { X: { } x, Y: { } y })
                    {
                        var area = _options.Area();
                        KeyboardMouseOutput.MoveToScreen(area.X + (int)Math.Round(x * (area.Width - 1)),
                            area.Y + (int)Math.Round(y * (area.Height - 1)));
                    }
                    var button = m.Button ?? "MouseLeft";
                    switch (m.Action)
                    {
                        case "down":
                            await output.PressAsync(new Control(null, button), _stop.Token);
                            HelperHolds(button, true);
                            break;
                        case "up":
                            await output.ReleaseAsync(new Control(null, button));
                            HelperHolds(button, false);
                            break;
                        case "wheel":
                            await output.LookAsync(0, 0, m.Delta ?? 0, 0, _stop.Token);
                            break;
                    }
                    break;
            }
            await SendAsync(socket, new LiveMessage(Msg.Ack));
        }
        catch (Exception e)
        {
            await SendAsync(socket, new LiveMessage(Msg.Rejected) { Text = e.Message });
        }
    }

    private void HelperHolds(string? name, bool down)
    {
        lock (_helperHeld)
        {
            if (name is null) return;
            if (down) _helperHeld.Add(name);
            else _helperHeld.Remove(name);
        }
    }

    /// <summary>Lets go of what the helper pressed and left down: a player who can't use their hands can't lift a
    /// stuck key or button themselves.</summary>
    private async Task LetGoOfHelperKeysAsync()
    {
        string[] held;
        lock (_helperHeld)
        {
            held = [.. _helperHeld];
            _helperHeld.Clear();
        }
        foreach (var name in held)
        {
            try
            {
                await _options.Output.ReleaseAsync(new Control(null, name)).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log?.Invoke($"Live view: couldn't let go of {name}: {e.Message}");
            }
        }
    }

    /// <summary>Sends a picture of the shared area every FrameMs while the helper watches, skipping unchanged ones.</summary>
    private async Task StreamAsync(LiveSocket socket, CancellationToken ct)
    {
        try
        {
            using var screen = new ScreenStream();
            ulong last = 0;
            while (!ct.IsCancellationRequested)
            {
                if (screen.Capture(_options.Area(), MaxWidth, Quality, last) is { Jpeg.Length: > 0 } picture)
                {
                    await socket.SendBinaryAsync(picture.Jpeg, ct);
                    last = picture.Fingerprint;
                }
                await Task.Delay(FrameMs, ct);
            }
        }
        catch (Exception e)
        {
            if (!ct.IsCancellationRequested)
            {
                Log?.Invoke("Live view: the screen picture stopped (" + e.Message + ")");
            }
        }
    }

    private async Task PumpLogsAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var line in _logs.Reader.ReadAllAsync(ct))
            {
                if (State == LiveShareState.Connected)
                {
                    await SendAsync(_socket, new LiveMessage(Msg.Log) { Text = line });
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>A send on a socket that has just gone is dropped: the receive loop sees the loss and reconnects.</summary>
    private static async Task SendAsync(LiveSocket? socket, LiveMessage m)
    {
        try
        {
            if (socket is not null)
            {
                await socket.SendAsync(m).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or IOException or OperationCanceledException)
        {
        }
    }

    private void StopViewing()
    {
        Interlocked.Exchange(ref _viewing, null)?.Cancel();
        _ = LetGoOfHelperKeysAsync();
    }

    private void Set(LiveShareState state)
    {
        if (State != state)
        {
            State = state;
            Changed?.Invoke();
        }
    }

    /// <summary>https://host → wss://host/live (http → ws), where the relay takes sockets.</summary>
    private static Uri SocketUri(Uri relay) => new UriBuilder(relay)
    {
        Scheme = relay.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
        Path = relay.AbsolutePath.TrimEnd('/') + "/live",
    }.Uri;

    /// <summary>Tells the helper the sharing ended and closes the socket, then stops for good. Nothing here waits
    /// for the caller's thread, which may be blocked waiting for this.</summary>
    public async ValueTask DisposeAsync()
    {
        StopViewing();
        if (_socket is { } socket)
        {
            await SendAsync(socket, new LiveMessage(Msg.Ended)).ConfigureAwait(false);
            await socket.CloseAsync().ConfigureAwait(false);
        }
        _stop.Cancel();
        await _run.ConfigureAwait(false);
        Set(LiveShareState.Off);
    }
}
