using System.Runtime.InteropServices;
using TelveTor.Core.Vision;

namespace TelveTor.Windows.Input;

// Screen capture for vision: GDI copies the desktop under the window's client area,
// so it reads what is actually on screen there, including anything covering the window.
public static class ScreenGrab
{
    private const uint SRCCOPY = 0x00CC0020;
    private const uint CAPTUREBLT = 0x40000000;

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint hwnd, ref POINT point);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hwnd, nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint dc, ref BITMAPINFO bmi, uint usage, out nint bits, nint section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint dc, nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(nint dest, int x, int y, int w, int h, nint src, int sx, int sy, uint rop);

    /// <summary>Grabs the client area of the game window as a luminance plane.
    /// Null when the window is gone, has no client area, or the copy fails.</summary>
    public static InventoryVision.Luma? CaptureClient(nint hwnd) => CaptureClientFrame(hwnd)?.Luma;

    /// <summary>The same grab as a BGRA frame together with its luminance plane, for
    /// detectors that need colour. The BGRA pixels are captured once and both views
    /// share them.</summary>
    public static (InventoryVision.Luma Luma, Bgra Frame)? CaptureClientFrame(nint hwnd)
    {
        // GetClientRect reports client coordinates, so Left and Top are 0 and Right and Bottom are
        // the width and height. A minimised or zero-size window gives 0 and the grab returns null.
        if (hwnd == 0 || !GetClientRect(hwnd, out var rect) || rect.Right <= 0 || rect.Bottom <= 0) return null;
        var origin = new POINT();
        // Mapping the client point (0,0) gives the screen position of the client area's top-left
        // corner. That point is the BitBlt source.
        ClientToScreen(hwnd, ref origin);

        var w = rect.Right; var h = rect.Bottom;
        // A null window handle gives the DC for the whole screen. It is released with the same
        // null handle in finally.
        var desktop = GetDC(nint.Zero);
        nint mem = 0, dib = 0, prev = 0;
        try
        {
            mem = CreateCompatibleDC(desktop);
            // 32 bits per pixel with biCompression left at 0 gives uncompressed BGRA. A negative
            // height puts row 0 at the top, which is what the w * 4 stride below assumes.
            var info = new BITMAPINFO
            {
                biSize = 40, biWidth = w, biHeight = -h,   // negative = top-down rows
                biPlanes = 1, biBitCount = 32,
            };
            dib = CreateDIBSection(desktop, ref info, 0, out var bits, 0, 0);
            if (dib == 0) return null;
            prev = SelectObject(mem, dib);

            // CAPTUREBLT also copies layered windows lying over the area, not only ordinary ones.
            if (!BitBlt(mem, 0, 0, w, h, desktop, origin.X, origin.Y, SRCCOPY | CAPTUREBLT)) return null;
            // 32-bit rows are always DWORD-aligned, so the buffer is exactly w * h * 4 bytes with
            // no row padding. For example, 1920x1080 gives 8,294,400 bytes. The pixels must be
            // copied out here, before finally deletes the DIB that owns them.
            var bgra = new byte[w * h * 4];
            Marshal.Copy(bits, bgra, 0, bgra.Length);
            return (InventoryVision.Luma.FromBgra(bgra, w, h, w * 4), new Bgra(bgra, w, h, w * 4));
        }
        finally
        {
            // The old bitmap is selected back in first, because a bitmap still selected into a DC
            // cannot be deleted.
            if (prev != 0) SelectObject(mem, prev);
            if (dib != 0) DeleteObject(dib);
            if (mem != 0) DeleteDC(mem);
            ReleaseDC(nint.Zero, desktop);
        }
    }

    /// <summary>
    /// A 40-byte header, matching biSize = 40, followed by one colour-table entry.
    /// </summary>
    private struct BITMAPINFO
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
        public uint bmiColors;
    }

    private struct POINT
    {
        public int X;
        public int Y;
    }

    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
