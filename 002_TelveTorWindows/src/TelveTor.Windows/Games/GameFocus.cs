using System.Runtime.InteropServices;

namespace TelveTor.Windows.Games;

/// <summary>
/// Getting the game back in front. Windows refuses SetForegroundWindow to a program that is not
/// in front itself, so this borrows the front window's input queue and, failing that, taps Alt,
/// which Windows counts as the user's own input.
/// </summary>
public static class GameFocus
{
    /// <summary>Parts of Windows that take the focus without the player meaning to leave the game
    /// (a stray click on the taskbar, the Start menu, a notification, the emoji panel).</summary>
    public static IReadOnlySet<string> ShellSurfaces { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "explorer", "ShellExperienceHost", "StartMenuExperienceHost", "SearchHost", "SearchApp", "TextInputHost",
    };

    /// <summary>The window still exists and answers its messages.</summary>
    public static bool IsGameWindowAlive(nint window) => window != 0 && IsWindow(window) && !IsHungAppWindow(window);

    /// <summary>Restores the window if minimised and puts it in front; true when it is in front.</summary>
    public static bool BringToFront(nint window)
    {
        if (IsIconic(window)) ShowWindow(window, SW_RESTORE);
        if (GameDetector.ForegroundWindow() == window) return true;

        var front = GetWindowThreadProcessId(GameDetector.ForegroundWindow(), out _);
        var self = GetCurrentThreadId();
        var attached = front != 0 && front != self && AttachThreadInput(self, front, true);
        try
        {
            BringWindowToTop(window);
            SetForegroundWindow(window);
        }
        finally
        {
            if (attached) AttachThreadInput(self, front, false);
        }
        if (GameDetector.ForegroundWindow() != window)
        {
            keybd_event(VK_MENU, 0, 0, 0);
            keybd_event(VK_MENU, 0, KEYEVENTF_KEYUP, 0);
            SetForegroundWindow(window);
        }
        return GameDetector.ForegroundWindow() == window;
    }

    private const int SW_RESTORE = 9;
    private const byte VK_MENU = 0x12;
    private const uint KEYEVENTF_KEYUP = 0x2;

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsHungAppWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(nint hwnd);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint attach, uint attachTo, bool on);

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte vk, byte scan, uint flags, nuint extraInfo);
}
