namespace TelveTor.App.Theme;

using System.Runtime.InteropServices;
using System.Windows.Interop;

/// <summary>
/// Opts the Windows-native window caption into dark mode and sets its
/// caption colour so the frame stays aligned with the app theme.
/// </summary>
public static class WindowTheme
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_CAPTION_COLOR = 35;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public static void Apply(System.Windows.Window window)
    {
        // The HWND stays zero until SourceInitialized fires, so attributes are applied then if the
        // window has no handle yet.
        if (new WindowInteropHelper(window).Handle != 0)
            Set(window);
        else
            window.SourceInitialized += (_, _) => Set(window);
    }

    private static void Set(System.Windows.Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        int dark = 1;
        // The size argument is sizeof(int); returned HRESULTs are ignored, so a failed call leaves
        // the default caption.
        DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);
        int caption = 0x00160E0A; // COLORREF: 0x00BBGGRR.
        DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref caption, 4);
    }
}
