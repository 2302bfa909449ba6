using System.Diagnostics;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using static System.Math;

namespace TelveTor.Windows.Remote;

/// <summary>
/// Desktop Duplication for <see cref="ScreenStream"/>: the GPU hands over the monitor's picture, cheaper than GDI and
/// showing full-screen games that GDI may see black. The whole monitor is kept in a CPU-readable copy, so a screen that
/// has not changed is answered from it; the area is cut out and scaled (nearest pixel) straight into ScreenStream's DIB,
/// which then draws the pointer itself. Transient DXGI errors escape as <see cref="SharpGenException"/> (ScreenStream
/// makes a new one); <see cref="NotSupportedException"/> means it can never work here (ScreenStream keeps to GDI).
/// </summary>
internal sealed class DuplicationCapture : IDisposable
{
    /// <summary>Unavailable: use GDI for this picture (the area is not inside one monitor).</summary>
    public enum Result { Picture, NotReady, Unavailable }

    private const uint WaitMs = 30;

    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDXGIOutputDuplication? _dup;
    private ID3D11Texture2D? _copy;
    private Vortice.RawRect _bounds;
    private int _captures, _skipped, _returns, _timeouts;

    /// <summary>Time the last picture waited in AcquireNextFrame, the copy and Map.</summary>
    public double GpuWaitMs { get; private set; }

    /// <summary>Frames copied, frames with no new content, pictures answered from the kept copy, timeouts; then zero.</summary>
    public (int captures, int skipped, int returns, int timeouts) TakeCounts()
    {
        var counts = (_captures, _skipped, _returns, _timeouts);
        _captures = _skipped = _returns = _timeouts = 0;
        return counts;
    }

    public unsafe Result TryCapture(ScreenRect area, int maxWidth, Func<int, int, (nint Bits, int Stride)> buffer, out int width, out int height)
    {
        width = height = 0;
        if (_dup is null || !Inside(area, _bounds))
        {
            Close();
            if (!Open(area))
            {
                return Result.Unavailable;
            }
        }
        var watch = Stopwatch.StartNew();
        var r = _dup!.AcquireNextFrame(WaitMs, out var info, out var resource);
        if (r == Vortice.DXGI.ResultCode.WaitTimeout)
        {
            _timeouts++;
            if (_copy is null)
            {
                return Result.NotReady;
            }
            _returns++;
        }
        else
        {
            r.CheckError();
            try
            {
                if (info.LastPresentTime != 0 || _copy is null)
                {
                    using var frame = resource.QueryInterface<ID3D11Texture2D>();
                    var d = frame.Description;
                    _copy ??= _device!.CreateTexture2D(new Texture2DDescription(d.Format, d.Width, d.Height, 1, 1,
                        BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
                    _context!.CopyResource(_copy, frame);
                    _captures++;
                }
                else
                {
                    _skipped++;
                    _returns++;
                }
            }
            finally
            {
                resource.Dispose();
                _dup.ReleaseFrame();
            }
        }

        var map = _context!.Map(_copy, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        GpuWaitMs = watch.Elapsed.TotalMilliseconds;
        try
        {
            // Same size rule as the GDI path: at most maxWidth, both sides even.
            width = Min(maxWidth, area.Width) & ~1;
            height = Max(2, (int)Round(area.Height * (double)width / area.Width)) & ~1;
            var (bits, stride) = buffer(width, height);
            var columns = new int[width];
            for (var x = 0; x < width; x++)
            {
                columns[x] = area.X - _bounds.Left + (int)((long)x * area.Width / width);
            }
            for (var y = 0; y < height; y++)
            {
                var row = area.Y - _bounds.Top + (int)((long)y * area.Height / height);
                var src = (uint*)((byte*)map.DataPointer + (long)row * map.RowPitch);
                var dst = (uint*)((byte*)bits + (long)y * stride);
                for (var x = 0; x < width; x++)
                {
                    dst[x] = src[columns[x]];
                }
            }
        }
        finally
        {
            _context.Unmap(_copy, 0);
        }
        return Result.Picture;
    }

    /// <summary>Duplicates the monitor that holds the whole area; false when none does.</summary>
    private bool Open(ScreenRect area)
    {
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
        {
            using (adapter)
            {
                for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
                {
                    using (output)
                    {
                        var d = output.Description;
                        if (!d.AttachedToDesktop || !Inside(area, d.DesktopCoordinates))
                        {
                            continue;
                        }
                        if (d.Rotation is not (ModeRotation.Identity or ModeRotation.Unspecified))
                        {
                            throw new NotSupportedException("desktop duplication can't read a rotated monitor");
                        }
                        if (D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport, null!,
                                out _device, out _context).Failure)
                        {
                            throw new NotSupportedException("no Direct3D 11 device for this monitor");
                        }
                        using var output1 = output.QueryInterface<IDXGIOutput1>();
                        try
                        {
                            _dup = output1.DuplicateOutput(_device);
                        }
                        catch (SharpGenException e) when (e.ResultCode == Vortice.DXGI.ResultCode.Unsupported)
                        {
                            throw new NotSupportedException("desktop duplication isn't supported here (" + e.Message + ")", e);
                        }
                        _bounds = d.DesktopCoordinates;
                        return true;
                    }
                }
            }
        }
        return false;
    }

    private static bool Inside(ScreenRect a, Vortice.RawRect r)
        => a.X >= r.Left && a.Y >= r.Top && a.X + a.Width <= r.Right && a.Y + a.Height <= r.Bottom;

    private void Close()
    {
        _copy?.Dispose();
        _dup?.Dispose();
        _context?.Dispose();
        _device?.Dispose();
        (_copy, _dup, _context, _device) = (null, null, null, null);
    }

    public void Dispose() => Close();
}
