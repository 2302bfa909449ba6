/*
 * An immutable snapshot of one sample, with derived percentages.
 */
namespace TelveTor.Windows.Diagnostics;

public sealed record SystemStats(
    double CpuPercent,
    double RamUsedGb,
    double RamTotalGb,
    string? GpuName,
    double? GpuPercent,
    double? GpuTempC,
    double? VramUsedGb,
    double? VramTotalGb,
    double AppCpuPercent,
    double AppRamMb)
{
    public double RamPercent => RamTotalGb > 0 ? RamUsedGb / RamTotalGb * 100.0 : 0;

    /// <summary>
    /// Lifted nullable arithmetic yields null when either VRAM value is null.
    /// </summary>
    public double? VramPercent => VramUsedGb / VramTotalGb * 100.0;
}
