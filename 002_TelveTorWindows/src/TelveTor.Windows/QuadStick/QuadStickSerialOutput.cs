using System.IO.Ports;
using TelveTor.Core.Model;
using TelveTor.Core.Output;
using TelveTor.Core.QuadStick;

namespace TelveTor.Windows.QuadStick;

/// <summary>
/// Sends commands to the QuadStick over its USB serial port: one spoken-style command line per
/// call ("hold cross", "move up 50"), which the device's firmware carries out itself. The port is
/// opened in the background and opened again whenever the device goes away, so a QuadStick
/// plugged in late, or knocked loose mid-game, comes back without a restart.
/// </summary>
public sealed class QuadStickSerialOutput : IControlOutput, IDisposable
{
    private readonly QuadStickLinkSettings _settings;
    private readonly Timer _reconnect;
    private readonly object _lock = new();
    private SerialPort? _port;
    private string? _portName;
    private int _connecting;
    private bool _disposed;

    /// <summary>True when the port opened, false when it was lost.</summary>
    public event Action<bool>? ConnectionChanged;

    /// <summary>Each line the device sends back.</summary>
    public event Action<string>? Received;

    public QuadStickSerialOutput(QuadStickLinkSettings settings)
    {
        _settings = settings;
        // The first attempt also waits an interval, so the creator has subscribed to ConnectionChanged.
        var interval = Math.Max(100, settings.ReconnectIntervalMs);
        _reconnect = new Timer(_ => TryConnect(), null, interval, interval);
    }

    public string Name => _portName is null ? "QuadStick" : $"QuadStick ({_portName})";

    public bool IsReady { get { lock (_lock) return _port is not null; } }
    public OutputKind Kind => OutputKind.QuadStick;
    public bool CanClickAt => false;
    public bool CanLook => false;
    public bool CanSendRaw => true;
    public bool CanTypeText => false;
    public bool CanUseSticks => true;

    /// <summary>Only buttons the firmware's command words know; a key-only control or an
    /// unfilled {slot} is left to the keyboard.</summary>
    public bool CanHandle(Control control) =>
        control.Pad is { } pad && QuadStickCommands.KnownButtons.Contains(QuadStickCommands.Normalize(pad));

    /// <summary>The device times the press itself; waiting here as well keeps repeats and
    /// sequences from queueing presses faster than they happen.</summary>
    public async Task TapAsync(Control control, int durationMs, CancellationToken ct)
    {
        await Send(QuadStickCommands.Tap(control.NameFor(Kind), durationMs));
        if (durationMs > 0) await Task.Delay(durationMs, ct);
    }

    public Task PressAsync(Control control, CancellationToken ct) => Send(QuadStickCommands.Hold(control.NameFor(Kind)));
    public Task ReleaseAsync(Control control) => Send(QuadStickCommands.Release(control.NameFor(Kind)));
    public Task ReleaseAllAsync() => Send(QuadStickCommands.Stop);

    public Task StickAsync(string stick, string direction, int percent, int durationMs, CancellationToken ct = default) =>
        Send(QuadStickCommands.Stick(stick, direction, percent, durationMs));

    public Task SendRawAsync(string line, CancellationToken ct) => Send(line);

    public Task TypeTextAsync(string text, int keyDelayMs, CancellationToken ct) => throw new NotSupportedException("The QuadStick can't type text");
    public Task ClickPointsAsync(IEnumerable<(double X, double Y)> points, Control button, int intervalMs, CancellationToken ct) => throw new NotSupportedException("The QuadStick can't click at points");
    public Task DragAsync((double X, double Y) from, (double X, double Y) to, Control button, CancellationToken ct) => throw new NotSupportedException("The QuadStick can't drag");
    public Task MoveToAsync((double X, double Y) point, CancellationToken ct) => throw new NotSupportedException("The QuadStick can't move the pointer");
    public Task LookAsync(int dx, int dy, int wheel, int durationMs, CancellationToken ct) => throw new NotSupportedException("The QuadStick can't move the pointer");
    public (double X, double Y)? PointerInWindow() => null;

    private Task Send(string line)
    {
        SerialPort port;
        lock (_lock) port = _port ?? throw new InvalidOperationException("The QuadStick isn't connected");
        try
        {
            port.WriteLine(line);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException)
        {
            Lost(port);
            throw new InvalidOperationException($"The QuadStick didn't take \"{line}\": {ex.Message}", ex);
        }
        return Task.CompletedTask;
    }

    /// <summary>Opens the port the settings name, or the first port that looks like a QuadStick
    /// when none is named. The name is read at every attempt, so a port picked in the settings
    /// is used on the next one.</summary>
    private void TryConnect()
    {
        if (Interlocked.Exchange(ref _connecting, 1) is 1) return;
        try
        {
            lock (_lock) if (_port is not null || _disposed) return;
            var name = string.IsNullOrWhiteSpace(_settings.PortName)
                ? QuadStickPorts.List().FirstOrDefault(p => p.LooksLikeQuadStick)?.Port
                : _settings.PortName;
            if (name is null) return;
            var port = new SerialPort(name, _settings.BaudRate)
            {
                NewLine = _settings.NewLine,
                ReadTimeout = 500,               // lets the reader notice a closed port
                WriteTimeout = 1000,             // a command that can't go out in a second is stale
            };
            try
            {
                port.Open();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
                port.Dispose();                  // not there yet: try again at the next tick
                return;
            }
            lock (_lock)
            {
                if (_disposed) { port.Dispose(); return; }
                _port = port;
                _portName = name;
            }
            new Thread(() => ReadLines(port)) { IsBackground = true, Name = "quadstick-read" }.Start();
            ConnectionChanged?.Invoke(true);
        }
        catch (Exception)
        {
            // Settings no port can be opened with, or a handler's error: on a timer thread either would end the
            // app. The next tick tries again.
        }
        finally
        {
            Volatile.Write(ref _connecting, 0);
        }
    }

    private void ReadLines(SerialPort port)
    {
        while (true)
        {
            string line;
            try
            {
                line = port.ReadLine();
            }
            catch (TimeoutException)
            {
                continue;
            }
            catch (Exception)
            {
                Lost(port);
                return;
            }
            try { Received?.Invoke(line); }
            catch (Exception) { /* a handler's error must not end the reader, nor the app */ }
        }
    }

    /// <summary>The device went away: report it once and let the timer look for it again.</summary>
    private void Lost(SerialPort port)
    {
        lock (_lock)
        {
            if (_port != port) return;
            _port = null;
        }
        // Closing a port whose device is gone can block for a long time (a yanked USB serial
        // port on Windows, a dead pseudo-terminal on Linux); it must not hold up reconnecting.
        Task.Run(() => { try { port.Dispose(); } catch { } });
        try { if (!_disposed) ConnectionChanged?.Invoke(false); }
        catch (Exception) { /* reached from the reader thread too, where an error would end the app */ }
    }

    public void Dispose()
    {
        SerialPort? port;
        lock (_lock)
        {
            _disposed = true;
            port = _port;
            _port = null;
        }
        _reconnect.Dispose();
        port?.Dispose();
    }
}
