using System.Runtime.InteropServices;

namespace TelveTor.Windows.Remote;

/// <summary>An area of the desktop in physical pixels of the virtual screen, as BitBlt and SetWindowPos take it.</summary>
public readonly record struct ScreenRect(int X, int Y, int Width, int Height)
{
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>The whole monitor the window is on (not only its work area, so the helper sees the taskbar too); the
    /// primary monitor when there is no window.</summary>
    public static ScreenRect MonitorOf(nint hwnd)
    {
        var info = new Native.MONITORINFO { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
        var monitor = Native.MonitorFromWindow(hwnd, hwnd == 0 ? Native.MONITOR_DEFAULTTOPRIMARY : Native.MONITOR_DEFAULTTONEAREST);
        if (!Native.GetMonitorInfo(monitor, ref info))
        {
            return default;
        }
        var r = info.rcMonitor;
        return new ScreenRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    }
}
