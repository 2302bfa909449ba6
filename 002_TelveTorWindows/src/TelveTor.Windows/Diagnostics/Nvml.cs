/*
 * Reads the name, utilization, temperature and memory of GPU index 0 through the NVIDIA management
 * library via P/Invoke. TryOpen initializes the library and resolves the device handle once, and
 * Read queries that handle on every call. Dispose shuts the library down, balancing the init done
 * in TryOpen.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace TelveTor.Windows.Diagnostics;

/// <summary>
/// NVML — the NVIDIA management library, read for the first GPU.
/// </summary>
internal sealed class Nvml : IDisposable
{
    [StructLayout(LayoutKind.Sequential)]
    private struct Utilization { public uint gpu, memory; }

    [StructLayout(LayoutKind.Sequential)]
    private struct Memory { public ulong total, free, used; }

    [DllImport("nvml.dll")] private static extern int nvmlInit_v2();
    [DllImport("nvml.dll")] private static extern int nvmlShutdown();
    [DllImport("nvml.dll")] private static extern int nvmlDeviceGetHandleByIndex_v2(uint index, out IntPtr device);
    [DllImport("nvml.dll")] private static extern int nvmlDeviceGetName(IntPtr device, byte[] name, uint length);
    [DllImport("nvml.dll")] private static extern int nvmlDeviceGetUtilizationRates(IntPtr device, out Utilization u);
    [DllImport("nvml.dll")] private static extern int nvmlDeviceGetTemperature(IntPtr device, int sensor, out uint temp);
    [DllImport("nvml.dll")] private static extern int nvmlDeviceGetMemoryInfo(IntPtr device, out Memory m);

    private readonly IntPtr _device;
    private readonly string _name;

    private Nvml(IntPtr device, string name)
    {
        _device = device;
        _name = name;
    }

    public static Nvml? TryOpen()
    {
        try
        {
            // Every NVML call returns a status code where 0 means success, so anything else aborts
            // the open.
            if (nvmlInit_v2() is not 0) return null;
            if (nvmlDeviceGetHandleByIndex_v2(0, out var device) is not 0)
            {
                // Init already succeeded here, so shutdown balances it before giving up.
                nvmlShutdown();
                return null;
            }

            var buf = new byte[96];
            nvmlDeviceGetName(device, buf, (uint)buf.Length);
            // The name comes back null-padded in a fixed buffer, so trailing nulls are trimmed;
            // the vendor prefixes are then dropped, e.g. "NVIDIA GeForce X" becomes "X".
            var name = Encoding.ASCII.GetString(buf).TrimEnd('\0').Replace("NVIDIA ", "").Replace("GeForce ", "");
            return new Nvml(device, name);
        }
        catch (DllNotFoundException)
        {
            // The empty catch above and the one below both turn a missing library or export into a
            // plain null.
            return null; // not an NVIDIA box — the caller falls back to counters.
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }

    public (string Name, double? GpuPercent, double? TempC, double? VramUsedGb, double? VramTotalGb)
        Read()
    {
        // Each query is checked on its own, so one failed reading nulls only its own field and
        // leaves the others intact.
        double? gpu = nvmlDeviceGetUtilizationRates(_device, out var u) is 0 ? u.gpu : null;
        double? temp = nvmlDeviceGetTemperature(_device, 0, out var t) is 0 ? t : null;
        double? usedGb = null, totalGb = null;
        if (nvmlDeviceGetMemoryInfo(_device, out var m) is 0)
        {
            // Bytes to GiB: 8589934592 bytes / 1024³ gives 8.0.
            usedGb = m.used / 1024.0 / 1024 / 1024;
            totalGb = m.total / 1024.0 / 1024 / 1024;
        }
        return (_name, gpu, temp, usedGb, totalGb);
    }

    /// <summary>
    /// Pairs with the nvmlInit_v2 in TryOpen; only instances that opened successfully exist to be
    /// disposed.
    /// </summary>
    public void Dispose() => nvmlShutdown();
}
