using System.Runtime.InteropServices;
using TelveTor.Core.Model;
using TelveTor.Core.Output;

namespace TelveTor.Windows.Input;

/// <summary>A key as Windows injects it: the virtual key, and the scan code games read.</summary>
public readonly record struct KeyCode(ushort VirtualKey, ushort ScanCode, bool Extended)
{
    public bool IsMouse => VirtualKey is VK_LBUTTON or VK_RBUTTON or VK_MBUTTON;

    internal const ushort VK_LBUTTON = 0x01, VK_RBUTTON = 0x02, VK_MBUTTON = 0x04;
}

/// <summary>
/// Presses keys and mouse buttons and moves the pointer with SendInput. Keys go in as scan codes
/// because games read raw input or DirectInput, which ignore virtual-key-only events. Points are
/// fractions of the foreground (game) window's client area, so a profile's slot grid fits any
/// window size.
/// </summary>
public sealed class KeyboardMouseOutput : IControlOutput, ISweepable
{
    /// <summary>Long enough that a game polling once a frame still sees the press.</summary>
    private const int TapMs = 50;
    private const int LookStepMs = 10;

    private readonly HashSet<string> _held = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Each input sent, in words, for the debug log.</summary>
    public static event Action<string>? InputSent;

    /// <summary>The keys <see cref="Sweep"/> lets go of: every key the profiles use.</summary>
    public IReadOnlySet<string> SweepKeys { get; set; } = new HashSet<string>();

    public bool IsReady => true;
    public OutputKind Kind => OutputKind.Keyboard;
    public bool CanClickAt => true;
    public bool CanLook => true;
    public bool CanSendRaw => false;
    public bool CanTypeText => true;
    public bool CanUseSticks => false;

    public bool CanHandle(Control control) => Codes(control.NameFor(Kind)) is not null;

    /// <summary>
    /// The keys a name presses, in order: one name ("Space", "F13", "MouseLeft", "Numpad5"), or a
    /// chord of names joined by "+" as the command editor records them ("LeftCtrl+C"). Case does
    /// not matter. Null when any part is not a key this output knows.
    /// </summary>
    public static IReadOnlyList<KeyCode>? Codes(string name)
    {
        var codes = new List<KeyCode>();
        foreach (var part in name.Split('+'))
        {
            if (!Keys.TryGetValue(part.Trim(), out var code)) return null;
            codes.Add(code);
        }
        return codes;
    }

    public async Task TapAsync(Control control, int durationMs, CancellationToken ct)
    {
        var name = control.NameFor(Kind);
        var codes = Known(name);
        Press(codes);
        try
        {
            await Task.Delay(durationMs > 0 ? durationMs : TapMs, ct);
        }
        finally
        {
            LetGo(codes);
            InputSent?.Invoke($"tap {name}" + (durationMs > 0 ? $" for {durationMs} ms" : ""));
        }
    }

    public Task PressAsync(Control control, CancellationToken ct)
    {
        var name = control.NameFor(Kind);
        Press(Known(name));
        lock (_held) _held.Add(name);
        InputSent?.Invoke("press " + name);
        return Task.CompletedTask;
    }

    public Task ReleaseAsync(Control control)
    {
        var name = control.NameFor(Kind);
        LetGo(Known(name));
        lock (_held) _held.Remove(name);
        InputSent?.Invoke("release " + name);
        return Task.CompletedTask;
    }

    public async Task ReleaseAllAsync()
    {
        string[] held;
        lock (_held) held = [.. _held];
        foreach (var name in held) await ReleaseAsync(new Control(null, name));
    }

    /// <summary>Key-up for every sweep key, held here or not: a key left down by a crash or an
    /// earlier run is not known to be held, and a key-up for a key that is up does nothing.</summary>
    public void Sweep()
    {
        foreach (var name in SweepKeys)
            if (Codes(name) is { } codes) LetGo(codes);
        InputSent?.Invoke($"swept {SweepKeys.Count} keys");
    }

    public Task StickAsync(string stick, string direction, int percent, int durationMs, CancellationToken ct = default) =>
        throw new NotSupportedException("Sticks need the QuadStick");

    public Task SendRawAsync(string line, CancellationToken ct) => throw new NotSupportedException("Raw commands need the QuadStick");

    /// <summary>Unicode events type the characters themselves, whatever the keyboard layout.</summary>
    public async Task TypeTextAsync(string text, int keyDelayMs, CancellationToken ct)
    {
        foreach (var ch in text)
        {
            ct.ThrowIfCancellationRequested();
            Send(Key(0, ch, KEYEVENTF_UNICODE), Key(0, ch, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP));
            if (keyDelayMs > 0) await Task.Delay(keyDelayMs, ct);
        }
        InputSent?.Invoke($"typed \"{text}\"");
    }

    public async Task ClickPointsAsync(IEnumerable<(double X, double Y)> points, Control button, int intervalMs, CancellationToken ct)
    {
        var name = button.NameFor(Kind);
        var codes = Known(name);
        var first = true;
        foreach (var point in points)
        {
            if (!first && intervalMs > 0) await Task.Delay(intervalMs, ct);
            first = false;
            ct.ThrowIfCancellationRequested();
            var (x, y) = Place(point);
            await Task.Delay(15, ct);            // let the game see the pointer arrive before the press
            Press(codes);
            try { await Task.Delay(TapMs, ct); }
            finally { LetGo(codes); }
            InputSent?.Invoke($"{name} at {point.X:0.000},{point.Y:0.000} ({x},{y})");
        }
    }

    public async Task DragAsync((double X, double Y) from, (double X, double Y) to, Control button, CancellationToken ct)
    {
        var name = button.NameFor(Kind);
        var codes = Known(name);
        Place(from);
        await Task.Delay(30, ct);
        Press(codes);
        try
        {
            // Moved in steps: a game reads a jump straight to the end as a click, not a drag.
            for (var i = 1; i <= 10; i++)
            {
                await Task.Delay(15, ct);
                Place((from.X + (to.X - from.X) * i / 10, from.Y + (to.Y - from.Y) * i / 10));
            }
            await Task.Delay(30, ct);
        }
        finally
        {
            LetGo(codes);
        }
        InputSent?.Invoke($"drag {name} {from.X:0.000},{from.Y:0.000} to {to.X:0.000},{to.Y:0.000}");
    }

    public Task MoveToAsync((double X, double Y) point, CancellationToken ct)
    {
        var (x, y) = Place(point);
        InputSent?.Invoke($"pointer to {point.X:0.000},{point.Y:0.000} ({x},{y})");
        return Task.CompletedTask;
    }

    /// <summary>Relative moves, which games turn the camera by, spread evenly over the duration;
    /// then the wheel, one notch at a time.</summary>
    public async Task LookAsync(int dx, int dy, int wheel, int durationMs, CancellationToken ct)
    {
        var steps = Math.Max(1, durationMs / LookStepMs);
        int sentX = 0, sentY = 0;
        for (var i = 1; i <= steps; i++)
        {
            if (i > 1) await Task.Delay(LookStepMs, ct);
            int x = (int)Math.Round((double)dx * i / steps), y = (int)Math.Round((double)dy * i / steps);
            if (x != sentX || y != sentY) MoveRelative(x - sentX, y - sentY);
            (sentX, sentY) = (x, y);
        }
        for (var i = 0; i < Math.Abs(wheel); i++)
        {
            if (i > 0) await Task.Delay(30, ct);
            Send(Mouse(0, 0, MOUSEEVENTF_WHEEL, Math.Sign(wheel) * WHEEL_DELTA));
        }
        InputSent?.Invoke($"look {dx},{dy}" + (wheel != 0 ? $" wheel {wheel}" : "") + $" over {durationMs} ms");
    }

    public (double X, double Y)? PointerInWindow()
    {
        var window = GetForegroundWindow();
        if (window == 0 || !GetCursorPos(out var cursor) || ClientArea(window) is not var (origin, w, h)) return null;
        double x = (cursor.X - origin.X) / (double)w, y = (cursor.Y - origin.Y) / (double)h;
        return x is >= 0 and <= 1 && y is >= 0 and <= 1 ? (x, y) : null;
    }

    /// <summary>Moves the pointer by pixels, for the head mouse. Not reported through
    /// <see cref="InputSent"/>: it runs many times a second.</summary>
    public static void MoveRelative(int dx, int dy) => Send(Mouse(dx, dy, MOUSEEVENTF_MOVE, 0));

    /// <summary>Puts the pointer on a screen pixel, for the live-help helper, who points at the
    /// shared monitor rather than at the game window.</summary>
    public static void MoveToScreen(int x, int y)
    {
        SetCursorPos(x, y);
        InputSent?.Invoke($"pointer to screen {x},{y}");
    }

    private static IReadOnlyList<KeyCode> Known(string name) =>
        Codes(name) ?? throw new InvalidOperationException($"'{name}' isn't a key or mouse button");

    private static void Press(IReadOnlyList<KeyCode> codes)
    {
        foreach (var code in codes) Send(Event(code, up: false));
    }

    /// <summary>Lets go in the reverse order, so a chord's modifier is still down when its key goes up.</summary>
    private static void LetGo(IReadOnlyList<KeyCode> codes)
    {
        for (var i = codes.Count - 1; i >= 0; i--) Send(Event(codes[i], up: true));
    }

    private static INPUT Event(KeyCode code, bool up)
    {
        if (code.IsMouse)
        {
            var flags = code.VirtualKey switch
            {
                KeyCode.VK_LBUTTON => up ? MOUSEEVENTF_LEFTUP : MOUSEEVENTF_LEFTDOWN,
                KeyCode.VK_RBUTTON => up ? MOUSEEVENTF_RIGHTUP : MOUSEEVENTF_RIGHTDOWN,
                _ => up ? MOUSEEVENTF_MIDDLEUP : MOUSEEVENTF_MIDDLEDOWN,
            };
            return Mouse(0, 0, flags, 0);
        }
        return Key(code.VirtualKey, code.ScanCode,
            KEYEVENTF_SCANCODE | (code.Extended ? KEYEVENTF_EXTENDEDKEY : 0) | (up ? KEYEVENTF_KEYUP : 0));
    }

    /// <summary>Puts the pointer on a point of the game window; returns the screen pixel.</summary>
    private static (int X, int Y) Place((double X, double Y) point)
    {
        var window = GetForegroundWindow();
        if (ClientArea(window) is not var (origin, w, h))
            throw new InvalidOperationException("No game window in front to click in");
        int x = origin.X + (int)Math.Round(point.X * (w - 1)), y = origin.Y + (int)Math.Round(point.Y * (h - 1));
        SetCursorPos(x, y);
        return (x, y);
    }

    private static (Native.POINT Origin, int Width, int Height)? ClientArea(nint window)
    {
        if (window == 0 || !GetClientRect(window, out var rect) || rect.Right <= 0 || rect.Bottom <= 0) return null;
        var origin = new Native.POINT();
        return ClientToScreen(window, ref origin) ? (origin, rect.Right, rect.Bottom) : null;
    }

    private static void Send(params INPUT[] inputs) => SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());

    private static INPUT Key(ushort vk, ushort scan, uint flags) =>
        new() { type = INPUT_KEYBOARD, u = new() { ki = new() { wVk = vk, wScan = scan, dwFlags = flags } } };

    private static INPUT Mouse(int dx, int dy, uint flags, int data) =>
        new() { type = INPUT_MOUSE, u = new() { mi = new() { dx = dx, dy = dy, mouseData = data, dwFlags = flags } } };

    /// <summary>Key names as the command editor records them, with US-layout set-1 scan codes
    /// (a scan code names a place on the keyboard, which is what a game binds).</summary>
    private static readonly Dictionary<string, KeyCode> Keys = MakeKeys();

    private static Dictionary<string, KeyCode> MakeKeys()
    {
        var keys = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase);
        void Add(string name, int vk, int scan, bool extended = false) => keys[name] = new((ushort)vk, (ushort)scan, extended);

        const string letters = "QWERTYUIOP" + "ASDFGHJKL" + "ZXCVBNM";   // keyboard rows: scan codes run along them
        int[] rowStart = [0x10, 0x1E, 0x2C];
        for (int i = 0, row = 0, col = 0; i < letters.Length; i++, col++)
        {
            if (i == 10 || i == 19) { row++; col = 0; }
            Add(letters[i].ToString(), letters[i], rowStart[row] + col);
        }
        for (var d = 1; d <= 9; d++) Add(d.ToString(), '0' + d, 0x01 + d);
        Add("0", '0', 0x0B);
        for (var f = 1; f <= 24; f++)
            Add("F" + f, 0x6F + f, f switch { <= 10 => 0x3A + f, 11 => 0x57, 12 => 0x58, 24 => 0x76, _ => 0x57 + f });
        int[] pad = [0x52, 0x4F, 0x50, 0x51, 0x4B, 0x4C, 0x4D, 0x47, 0x48, 0x49];
        for (var n = 0; n <= 9; n++) Add("Numpad" + n, 0x60 + n, pad[n]);

        Add("LeftShift", 0xA0, 0x2A); Add("RightShift", 0xA1, 0x36);
        Add("LeftCtrl", 0xA2, 0x1D); Add("RightCtrl", 0xA3, 0x1D, true);
        Add("LeftAlt", 0xA4, 0x38); Add("RightAlt", 0xA5, 0x38, true);
        Add("Space", 0x20, 0x39); Add("Enter", 0x0D, 0x1C); Add("Escape", 0x1B, 0x01);
        Add("Tab", 0x09, 0x0F); Add("Backspace", 0x08, 0x0E); Add("CapsLock", 0x14, 0x3A);
        Add("Insert", 0x2D, 0x52, true); Add("Delete", 0x2E, 0x53, true);
        Add("Home", 0x24, 0x47, true); Add("End", 0x23, 0x4F, true);
        Add("PageUp", 0x21, 0x49, true); Add("PageDown", 0x22, 0x51, true);
        Add("Left", 0x25, 0x4B, true); Add("Up", 0x26, 0x48, true);
        Add("Right", 0x27, 0x4D, true); Add("Down", 0x28, 0x50, true);
        Add("Minus", 0xBD, 0x0C); Add("Equals", 0xBB, 0x0D); Add("Comma", 0xBC, 0x33);
        Add("Period", 0xBE, 0x34); Add("Slash", 0xBF, 0x35); Add("Semicolon", 0xBA, 0x27);
        Add("Quote", 0xDE, 0x28); Add("LeftBracket", 0xDB, 0x1A); Add("RightBracket", 0xDD, 0x1B);
        Add("Backslash", 0xDC, 0x2B); Add("Grave", 0xC0, 0x29);
        Add("MouseLeft", KeyCode.VK_LBUTTON, 0); Add("MouseRight", KeyCode.VK_RBUTTON, 0);
        Add("MouseMiddle", KeyCode.VK_MBUTTON, 0);
        return keys;
    }

    private const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2, KEYEVENTF_UNICODE = 0x4, KEYEVENTF_SCANCODE = 0x8;
    private const uint MOUSEEVENTF_MOVE = 0x1, MOUSEEVENTF_LEFTDOWN = 0x2, MOUSEEVENTF_LEFTUP = 0x4,
        MOUSEEVENTF_RIGHTDOWN = 0x8, MOUSEEVENTF_RIGHTUP = 0x10, MOUSEEVENTF_MIDDLEDOWN = 0x20,
        MOUSEEVENTF_MIDDLEUP = 0x40, MOUSEEVENTF_WHEEL = 0x800;
    private const int WHEEL_DELTA = 120;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Native.POINT point);

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hwnd, out Native.RECT rect);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint hwnd, ref Native.POINT point);

    private struct INPUT
    {
        public uint type;
        public InputUnion u;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

#pragma warning disable CS0649 // time and extra info are sent as zero
    private struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public int mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }
#pragma warning restore CS0649
}
