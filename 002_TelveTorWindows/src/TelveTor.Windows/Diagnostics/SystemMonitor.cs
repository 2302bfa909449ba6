/*
 * Samples system CPU, RAM, GPU and this process's own CPU and memory on a timer, publishing each
 * snapshot through Latest and the Updated event. CPU figures are deltas against the previous
 * sample's baselines, so the constructor records those baselines before the timer starts. The GPU
 * source is NVML when available, otherwise the Windows GPU Engine counters, otherwise none.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TelveTor.Windows.Diagnostics;

/// <summary>
/// Samples the machine's vitals on a background timer.
/// </summary>
public sealed class SystemMonitor : IDisposable
{
    private readonly Timer _timer;
    private readonly WindowsGpuCounters? _gpuCounters;
    /// <summary>
    /// Cumulative system times from the last sample; each reading subtracts these and then replaces
    /// them.
    /// </summary>
    private long _lastIdle;
    private long _lastKernel;
    private long _lastUser;
    private TimeSpan _lastAppCpu;
    /// <summary>
    /// 1 while a sample is running; swapped atomically so overlapping timer callbacks bail out.
    /// </summary>
    private int _busy;

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    private readonly Process _self = Process.GetCurrentProcess();
    private readonly Nvml? _nvml = Nvml.TryOpen();
    private DateTime _lastSample = DateTime.UtcNow;

    public SystemStats? Latest { get; private set; }

    public event Action<SystemStats>? Updated;

    public SystemMonitor(int intervalMs = 1000)
    {
        // The performance counters are only created when NVML could not be opened.
        if (_nvml is null)
            _gpuCounters = WindowsGpuCounters.TryCreate();

        // Seeds the baselines so the first tick yields a real delta rather than usage since boot.
        GetSystemTimes(out _lastIdle, out _lastKernel, out _lastUser);
        _lastAppCpu = _self.TotalProcessorTime;
        _timer = new Timer(_ => Sample(), null, intervalMs, intervalMs);
    }

    private void Sample()
    {
        // If a reading ever runs long, skip rather than pile them up.
        if (Interlocked.Exchange(ref _busy, 1) is 1) return;
        try
        {
            GetSystemTimes(out var idle, out var kernel, out var user);
            // Example: kernel delta 600, user delta 400, idle delta 700 gives total 1000 and cpu
            // (1 − 0.7) × 100 = 30%.
            var total = (kernel - _lastKernel) + (user - _lastUser);
            // kernel time already includes the idle time.
            var cpu = total > 0 ? (1.0 - (idle - _lastIdle) / (double)total) * 100.0 : 0;
            (_lastIdle, _lastKernel, _lastUser) = (idle, kernel, user);

            // The API reads dwLength to know the struct size, so it is set before the call.
            var memory = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            GlobalMemoryStatusEx(ref memory);
            var totalGb = memory.ullTotalPhys / 1024.0 / 1024 / 1024;
            var usedGb = (memory.ullTotalPhys - memory.ullAvailPhys) / 1024.0 / 1024 / 1024;

            _self.Refresh();
            var nowUtc = DateTime.UtcNow;
            var cpuTime = _self.TotalProcessorTime;
            var cores = Environment.ProcessorCount;
            // Elapsed time is multiplied by the core count so the app figure is a share of the
            // whole machine: 1000 ms on 8 cores gives 8000 ms, and 2000 ms of process CPU yields
            // 25%.
            var wallMs = (nowUtc - _lastSample).TotalMilliseconds * cores;
            var appCpu = wallMs > 0
                ? (cpuTime - _lastAppCpu).TotalMilliseconds / wallMs * 100.0
                : 0;
            (_lastAppCpu, _lastSample) = (cpuTime, nowUtc);

            string? gpuName = null;
            double? gpu = null, gpuTemp = null, vramUsed = null, vramTotal = null;
            // The counter fallback supplies only a generic name and utilization, leaving
            // temperature and VRAM null.
            if (_nvml?.Read() is { } n)
            {
                (gpuName, gpu, gpuTemp, vramUsed, vramTotal) = n;
            }
            else if (_gpuCounters is not null)
            {
                gpuName = "GPU";
                gpu = _gpuCounters.Read3DUtilization();
            }

            var stats = new SystemStats(
                double.Clamp(cpu, 0, 100), usedGb, totalGb,
                gpuName, gpu, gpuTemp, vramUsed, vramTotal,
                double.Clamp(appCpu, 0, 100), _self.WorkingSet64 / 1024.0 / 1024);
            // Latest is set before the event fires, so handlers see a matching snapshot; Updated
            // runs on the timer's thread pool thread.
            Latest = stats;
            Updated?.Invoke(stats);
        }
        catch
        {
            // A stats blip is not worth surfacing.
        }
        finally
        {
            // Cleared in finally so a thrown sample does not block every later one.
            Volatile.Write(ref _busy, 0);
        }
    }

    public void Dispose()
    {
        // The timer is disposed first so no new samples are scheduled against the sources released
        // below.
        _timer.Dispose();
        _nvml?.Dispose();
        _gpuCounters?.Dispose();
        _self.Dispose();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
        public ulong ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }
}
