using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace TelveTor.Windows.Games;

/// <summary>The window in front and the program it belongs to. ProcessName is without ".exe",
/// as profiles list their games.</summary>
public sealed record ForegroundApp(nint Window, int ProcessId, string ProcessName, string WindowTitle);

/// <summary>
/// Watches which window is in front, so the profile can follow the game the player switches to.
/// Polled rather than hooked: a foreground hook needs a message loop on its thread, and a few
/// checks a second are cheap.
/// </summary>
public sealed class GameDetector : IDisposable
{
    private readonly int _intervalMs;
    private Timer? _timer;
    private int _busy;
    private nint _ownWindow;   // the assistant's own window last told, so it is told once and not at every poll

    public GameDetector(int intervalMs)
    {
        _intervalMs = intervalMs;
    }

    /// <summary>Raised on a timer thread when another window or program comes to the front, the
    /// assistant's own windows included (so held keys are let go there); those never become Current.</summary>
    public event Action<ForegroundApp>? Changed;

    public ForegroundApp? Current { get; private set; }

    public void Start() => _timer ??= new Timer(_ => Poll(), null, 0, _intervalMs);

    public static nint ForegroundWindow() => GetForegroundWindow();

    public static int ProcessIdOf(nint window)
    {
        GetWindowThreadProcessId(window, out var pid);
        return (int)pid;
    }

    private void Poll()
    {
        // A slow profile switch must not pile up checks behind it.
        if (Interlocked.Exchange(ref _busy, 1) is 1) return;
        try
        {
            var window = GetForegroundWindow();
            if (window == 0) return;                       // nothing in front for a moment (during a switch)
            var pid = ProcessIdOf(window);
            var own = pid == Environment.ProcessId;        // the assistant's own windows: the game stays Current
            if (own && window == _ownWindow) return;
            var back = _ownWindow != 0;                    // from an own window back to the game: told again
            _ownWindow = own ? window : 0;
            if (!back && Current is { } last && last.Window == window && last.ProcessId == pid) return;
            string name;
            try
            {
                using var process = Process.GetProcessById(pid);
                name = process.ProcessName;
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException)
            {
                return;                                    // gone already
            }
            var title = new StringBuilder(256);
            GetWindowText(window, title, title.Capacity);
            var app = new ForegroundApp(window, pid, name, title.ToString());
            if (!own) Current = app;
            Changed?.Invoke(app);
        }
        catch
        {
            // On a timer thread an escaping error would end the app; the next poll tries again.
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
        }
    }

    public void Dispose() => _timer?.Dispose();

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int max);
}
