using TelveTor.Core.Parsing;
using TelveTor.Core.Speech;
using TelveTor.Remote;
using TelveTor.Windows.Remote;

namespace TelveTor.App;

/// <summary>
/// Live help: the player switches sharing on, a helper connects with the code and watches the screen, controlling the game
/// only if the player also allows it. Owns the session lifecycle, forwards the assistant's log and heard phrases into the
/// session, and keeps a frame and banner on screen while it is live.
/// </summary>
internal sealed class LiveHelp
{
    /// <summary>The viewer app's public key, trusted by the session.</summary>
    public const string ViewerPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEd4UGPm6Nj8qebtwX5h7HrjXkOy4KjT6O46j1DDCsjBqWA+3bR/UvmsaxlgiuRwnxiNQ/SstX5RZf+B0CFts89w==";

    public static readonly Uri DefaultRelay = new("https://relay.example");

    private readonly AssistantController _controller;
    private readonly System.Windows.Threading.Dispatcher _ui;
    private LiveIndicator? _indicator;

    public LiveHelp(AssistantController controller, System.Windows.Threading.Dispatcher ui)
    {
        _controller = controller;
        _ui = ui;
        // Saying "disconnect" ends the sharing right away, wherever the player is in the app.
        _controller.LiveEndRequested += () => _ui.BeginInvoke(async () =>
        {
            if (Session is null)
            {
                return;
            }
            await StopAsync("you said \"disconnect\"");
            _controller.Say("Screen sharing ended");
        });
        _controller.Log += line => Session?.PostLog(DiagnosticsUploader.Redact(line));
        _controller.Heard += (r, matches, accepted) =>
        {
            // Every heard phrase with its confidence and whether it fired, so the helper can see why nothing happened.
            var s = Session;
            if (s is not null)
            {
                s.PostLog(DiagnosticsUploader.Redact($"Heard \"{r.Text}\" ({r.Confidence:0.00}){(accepted ? "" : " — not acted on")}"));
            }
        };
    }

    public LiveShareSession? Session { get; private set; }

    /// <summary>Fires whenever sharing turns on/off or its state changes, so the window can refresh its wording.</summary>
    public event Action? Changed;

    /// <summary>Turns sharing on with a new session; send its code to the person helping.</summary>
    public void Start()
    {
        if (Session is not null)
        {
            return;
        }
        var relayText = _controller.Settings.LiveRelayUrl;
        var relay = Uri.TryCreate(relayText, UriKind.Absolute, out var u) ? u : DefaultRelay;
        var name = string.IsNullOrWhiteSpace(_controller.Settings.PlayerName) ? "" : _controller.Settings.PlayerName.Trim();
        var options = new LiveShareOptions
        {
            Relay = relay,
            Identity = new TesterIdentity(_controller.InstallId, name, Environment.MachineName, AssistantController.AppVersion.ToString(3)),
            TrustedViewerKeys = new[] { ViewerPublicKey },
            Area = SharedArea,
            Output = _controller.Keyboard,
        };
        var s = new LiveShareSession(options);
        s.Log += _controller.Notice;
        // A phrase sent by the helper runs the same way as a spoken one.
        s.RunCommand = async text =>
            await _controller.RunTextAsync(text) ? $"Ran \"{text}\"" : $"No command matched \"{text}\" (or the assistant is paused)";
        s.Changed += () => _ui.BeginInvoke(OnSessionChanged);
        Session = s;
        _controller.Notice($"Live view: sharing switched on by the player (code {s.Code}, relay {relay.Host})");
        s.Start();
        _indicator ??= new LiveIndicator(this);
        _indicator.Update();
        Changed?.Invoke();
    }

    /// <summary>Turns sharing off right now. Safe to call when it is already off.</summary>
    public async Task StopAsync(string why)
    {
        var s = Session;
        if (s is null)
        {
            return;
        }
        Session = null;
        _controller.Notice($"Live view: sharing switched off ({why})");
        _indicator?.Update();
        Changed?.Invoke();
        await s.DisposeAsync();
    }

    /// <summary>Lets the helper drive the controls (an independent setting from sharing the screen).</summary>
    public void SetControl(bool allowed)
    {
        var s = Session;
        if (s is not null)
        {
            s.ControlAllowed = allowed;
        }
    }

    public ScreenRect SharedArea() => ScreenRect.MonitorOf(_controller.GameWindow);

    private void OnSessionChanged()
    {
        var s = Session;
        if (s is not null)
        {
            if (s.State == LiveShareState.Locked)
            {
                // Too many wrong codes: close it so nobody can keep guessing.
                _ = StopAsync("locked after too many wrong codes");
                _controller.Notice("Live view: locked after wrong codes. Switch it on again for a new code.");
            }
        }
        _indicator?.Update();
        Changed?.Invoke();
    }

    /// <summary>Plain words for the window: the sharing state and the code, if any.</summary>
    public string Describe()
    {
        var s = Session;
        if (s is null)
        {
            return "Off";
        }
        var code = s.Code;
        var pretty = $"{code[..3]} {code[3..]}";
        return s.State switch
        {
            LiveShareState.Connected => s.ControlAllowed
                ? "Bluefin Support is WATCHING and may CONTROL your screen"
                : "Bluefin Support is WATCHING your screen",
            LiveShareState.Pending => $"Sharing is ON · code {pretty} · waiting for Bluefin Support",
            LiveShareState.Connecting => $"Sharing is ON · code {pretty} · connecting…",
            LiveShareState.Reconnecting => $"Sharing is ON · code {pretty} · reconnecting" + (s.LastError is null ? "" : " (" + s.LastError + ")"),
            _ => "Off",
        };
    }

    public void Shutdown()
    {
        var s = Session;
        if (s is not null)
        {
            Session = null;
            ActivityLog.Write("live", "Sharing switched off: the assistant closed");
            // Bounded wait: closing the assistant must not hang on a dead relay connection.
            try
            {
                s.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
            }
            catch
            {
            }
        }
        _indicator?.Close();
    }
}
