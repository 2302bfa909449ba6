using System.Runtime.InteropServices;

namespace TelveTor.Windows.Input;

/// <summary>
/// The push-to-talk key. It is watched even while a game has the focus, and a short history of presses
/// is kept, because a phrase is judged after it was spoken: what counts is whether the key was down
/// while it was being said.
/// </summary>
public sealed class TalkKey : IDisposable
{
    /// <summary>Keys no game uses; a QuadStick can send F13 from a sip or puff.</summary>
    public static IReadOnlyList<(string Label, string Key)> Choices { get; } =
    [
        ("F13 (QuadStick sip or puff)", "F13"),
        ("F14", "F14"),
        ("F15", "F15"),
        ("Caps Lock", "CapsLock"),
        ("Scroll Lock", "ScrollLock"),
        ("Right Ctrl", "RightCtrl"),
        ("Mouse back button", "XButton1"),
        ("Mouse forward button", "XButton2"),
    ];

    private static readonly Dictionary<string, int> VirtualKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["F13"] = 0x7C, ["F14"] = 0x7D, ["F15"] = 0x7E, ["CapsLock"] = 0x14, ["ScrollLock"] = 0x91,
        ["RightCtrl"] = 0xA3, ["XButton1"] = 0x05, ["XButton2"] = 0x06,
    };

    private const int KeptPresses = 32;
    private readonly int _vk;
    private readonly Timer? _poll;
    private int _busy;
    private readonly List<(long Down, long Up)> _presses = [];   // Up = long.MaxValue while held

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    public TalkKey(string key)
    {
        if (!VirtualKeys.TryGetValue(key.Trim(), out _vk))
            throw new ArgumentException($"Push-to-talk key \"{key}\" isn't one the assistant can watch. Pick one of: "
                + string.Join(", ", Choices.Select(c => c.Label)) + ".", nameof(key));
        Key = key.Trim();
        // Polled rather than hooked: a hook on a busy game's input thread can be dropped by Windows, and
        // polling sees the mouse buttons too. Only Windows has the key state to poll.
        if (OperatingSystem.IsWindows())
            _poll = new Timer(_ => Poll(), null, 0, 10);
    }

    /// <summary>One read of the key. A read still running (a slow Changed handler) is not overtaken, so a
    /// press and its release are reported in order.</summary>
    private void Poll()
    {
        if (Interlocked.Exchange(ref _busy, 1) is 1) return;
        try
        {
            Set((GetAsyncKeyState(_vk) & 0x8000) != 0, Environment.TickCount64);
        }
        catch
        {
            // On a timer thread an escaping error would end the app; the next read tries again.
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
        }
    }

    public string Key { get; }

    public bool IsDown { get; private set; }

    /// <summary>Raised with the new state on each press and release.</summary>
    public event Action<bool>? Changed;

    /// <summary>Whether the key was down at any moment from startTick to endTick (Environment.TickCount64).</summary>
    public bool HeldDuring(long startTick, long endTick)
    {
        lock (_presses)
            return _presses.Any(p => p.Down <= endTick && p.Up >= startTick);
    }

    /// <summary>The key's state as read at <paramref name="tick"/>; only a change is recorded.</summary>
    internal void Set(bool down, long tick)
    {
        lock (_presses)
        {
            if (down == IsDown) return;
            IsDown = down;
            if (down)
            {
                _presses.Add((tick, long.MaxValue));
                if (_presses.Count > KeptPresses) _presses.RemoveAt(0);
            }
            else if (_presses.Count > 0)
                _presses[^1] = (_presses[^1].Down, tick);
        }
        Changed?.Invoke(down);
    }

    public void Dispose() => _poll?.Dispose();
}
