using System.Drawing;
using System.Runtime.InteropServices;
using static System.Math;

namespace TelveTor.Windows.Remote;

/// <summary>Captures one area of the desktop and turns it into a JPEG frame.</summary>
public sealed class ScreenStream : IDisposable
{
  /// <summary>Desktop duplication is used when the OS offers it; GDI otherwise.</summary>
  public bool UseDuplication { get; set; } = true;
  /// <summary>Halftone scaling for the GDI path instead of the faster colour-on-colour.</summary>
  public bool Smooth { get; set; }
  /// <summary>The capture path actually used for the last picture: "GDI" or
  /// "desktop duplication".</summary>
  public string Method { get; private set; } = "";
  /// <summary>True while a requested frame is not ready yet.</summary>
  public bool Pending { get; private set; }

  DuplicationCapture? _dup;
  bool? _duplication;
  const uint SRCCOPY = 0x00CC0020;
  const int HALFTONE = 4, COLORONCOLOR = 3;
  readonly System.Drawing.Imaging.ImageCodecInfo _jpeg = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
      .First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);

  nint _mem, _bmp, _bits, _old;
  int _w, _h;

  [DllImport("kernel32.dll")] static extern nint GetCurrentThread();
  [DllImport("kernel32.dll")] static extern bool GetThreadTimes(nint thread, out long created,
      out long exited, out long kernel, out long user);

  /// <summary>User + kernel time of this thread in 100 ns ticks.</summary>
  static long ThreadCpuTicks()
  {
    return GetThreadTimes(GetCurrentThread(), out _, out _, out var kernel, out var user) ? kernel + user : 0;
  }

  static double CpuMs(long since) => (ThreadCpuTicks() - since) / 10000.0;

  [DllImport("user32.dll")] static extern nint GetDC(nint hwnd);
  [DllImport("user32.dll")] static extern int ReleaseDC(nint hwnd, nint dc);
  [DllImport("user32.dll")] static extern bool GetCursorInfo(ref CURSORINFO info);
  [DllImport("user32.dll")] static extern bool DrawIconEx(nint dc, int x, int y, nint icon, int w, int h, uint step, nint brush, uint flags);
  [StructLayout(LayoutKind.Sequential)]
  struct CURSORINFO { public int cbSize; public int flags; public nint hCursor; public Native.POINT ptScreenPos; }
  const int CURSOR_SHOWING = 1;
  const uint DI_NORMAL = 3;
  [DllImport("gdi32.dll")] static extern nint CreateCompatibleDC(nint dc);
  [DllImport("gdi32.dll")] static extern bool DeleteDC(nint dc);
  [DllImport("gdi32.dll")] static extern nint CreateDIBSection(nint dc, ref BITMAPINFO bmi, uint usage, out nint bits, nint section, uint offset);
  [DllImport("gdi32.dll")] static extern nint SelectObject(nint dc, nint obj);
  [DllImport("gdi32.dll")] static extern bool DeleteObject(nint obj);
  [DllImport("gdi32.dll")] static extern bool BitBlt(nint dest, int x, int y, int w, int h, nint src, int sx, int sy, uint rop);
  [DllImport("gdi32.dll")] static extern bool StretchBlt(nint dest, int x, int y, int w, int h, nint src, int sx, int sy, int sw, int sh, uint rop);
  [DllImport("gdi32.dll")] static extern int SetStretchBltMode(nint dc, int mode);
  [DllImport("gdi32.dll")] static extern bool SetBrushOrgEx(nint dc, int x, int y, nint prev);
  [DllImport("gdi32.dll")] static extern bool GdiFlush();

  [StructLayout(LayoutKind.Sequential)]
  struct BITMAPINFO
  {
    public uint biSize;
    public int biWidth, biHeight;
    public ushort biPlanes, biBitCount;
    public uint biCompression, biSizeImage;
    public int biXPelsPerMeter, biYPelsPerMeter;
    public uint biClrUsed, biClrImportant;
    public uint bmiColors;
  }

  /// <summary>Captures the area scaled down to at most maxWidth. When the
  /// fingerprint equals previous, the picture comes back without JPEG data.</summary>
  public Picture? Capture(ScreenRect area, int maxWidth, int quality, ulong previous = 0)
  {
    Pending = false;
    if (area.IsEmpty) return null;
    var watch = System.Diagnostics.Stopwatch.StartNew();
    var cpu = ThreadCpuTicks();
    int w = 0, h = 0;

    var screen = GetDC(0);
    try
    {
      var direct = false;
      if (UseDuplication && _duplication != false)
      {
        try
        {
          _dup ??= new DuplicationCapture();
          var outcome = _dup.TryCapture(area, maxWidth, (dw, dh) =>
          {
            if (!Ensure(screen, dw, dh)) throw new OutOfMemoryException("no picture buffer");
            return (_bits, dw * 4);
          }, out w, out h);
          if (outcome == DuplicationCapture.Result.NotReady) { Pending = true; return null; }
          direct = outcome == DuplicationCapture.Result.Picture;
          if (direct) _duplication = true;
        }
        catch (NotSupportedException ex) { _duplication = false; FallbackReason = ex.Message; _dup?.Dispose(); _dup = null; }
        catch (SharpGen.Runtime.SharpGenException ex) { FallbackReason = ex.Message; _dup?.Dispose(); _dup = null; }
      }
      if (!direct)
      {
        w = Min(maxWidth, area.Width) & ~1;
        h = Max(2, (int)Round(area.Height * (double)w / area.Width)) & ~1;
        if (!Ensure(screen, w, h)) return null;
        SetStretchBltMode(_mem, Smooth ? HALFTONE : COLORONCOLOR);
        if (Smooth) SetBrushOrgEx(_mem, 0, 0, 0);
        if (!(w == area.Width && h == area.Height
              ? BitBlt(_mem, 0, 0, w, h, screen, area.X, area.Y, SRCCOPY)
              : StretchBlt(_mem, 0, 0, w, h, screen, area.X, area.Y, area.Width, area.Height, SRCCOPY)))
          return null;
      }
      Method = direct ? "desktop duplication" : "GDI";
      DrawPointer(area, w, h);
    }
    finally { ReleaseDC(0, screen); }

    GdiFlush();
    var fingerprint = Fingerprint(w, h);
    var captureMs = watch.Elapsed.TotalMilliseconds;
    if (fingerprint == previous) return new Picture(Array.Empty<byte>(), w, h, fingerprint, captureMs, 0, CpuMs(cpu));

    watch.Restart();
    using var bitmap = new Bitmap(w, h, w * 4, System.Drawing.Imaging.PixelFormat.Format32bppRgb, _bits);
    using var mem = new MemoryStream(64 * 1024);
    using var parameters = new System.Drawing.Imaging.EncoderParameters(1);
    parameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, Clamp(quality, 5, 95));
    bitmap.Save(mem, _jpeg, parameters);
    return new Picture(mem.ToArray(), w, h, fingerprint, captureMs, watch.Elapsed.TotalMilliseconds, CpuMs(cpu));
  }

  /// <summary>GPU wait time reported by desktop duplication; 0 without it.</summary>
  public double GpuWaitMs => _dup?.GpuWaitMs ?? 0;
  /// <summary>(captures, skipped, returns, timeouts) and resets them.</summary>
  public (int captures, int skipped, int returns, int timeouts) TakeDuplicationCounts() => _dup?.TakeCounts() ?? default;
  /// <summary>Why desktop duplication is not being used, if it fell back to GDI.</summary>
  public string? FallbackReason { get; private set; }

  bool Ensure(nint screen, int w, int h)
  {
    if (_bmp != 0 && w == _w && h == _h) return true;
    Release();
    _mem = CreateCompatibleDC(screen);
    var info = new BITMAPINFO { biSize = 40, biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
    _bmp = CreateDIBSection(screen, ref info, 0, out _bits, 0, 0);
    if (_bmp == 0) { Release(); return false; }
    _old = SelectObject(_mem, _bmp);
    (_w, _h) = (w, h);
    return true;
  }

  void DrawPointer(ScreenRect area, int w, int h)
  {
    var info = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
    if (!GetCursorInfo(ref info) || (info.flags & CURSOR_SHOWING) == 0 || info.hCursor == 0) return;
    var p = info.ptScreenPos;
    if (p.X < area.X || p.Y < area.Y || p.X >= area.X + area.Width || p.Y >= area.Y + area.Height) return;
    var x = (int)((long)(p.X - area.X) * w / area.Width);
    var y = (int)((long)(p.Y - area.Y) * h / area.Height);
    var size = Max(16, 32 * w / area.Width);
    DrawIconEx(_mem, x, y, info.hCursor, size, size, 0, 0, DI_NORMAL);
  }

  unsafe ulong Fingerprint(int w, int h)
  {
    var px = (uint*)_bits;
    var hash = 14695981039346656037UL;
    for (var y = 1; y < h; y += 7)
      for (var x = 3; x < w; x += 11)
      {
        hash = (hash ^ (px[y * w + x] & 0xFFFFFF)) * 0x100000001B3UL;
      }
    return hash;
  }

  void Release()
  {
    if (_old != 0) SelectObject(_mem, _old);
    if (_bmp != 0) DeleteObject(_bmp);
    if (_mem != 0) DeleteDC(_mem);
    _mem = _bmp = _bits = _old = 0;
    _w = _h = 0;
  }

  public void Dispose() { _dup?.Dispose(); Release(); }
  public record Picture(byte[] Jpeg, int Width, int Height, ulong Fingerprint, double CaptureMs, double EncodeMs, double CpuMs = 0);
}
