/*
 * Holds one snapshot of CPU and disk readings, each nullable value paired with a flag for whether
 * its counter was read, plus a factory for a snapshot where nothing was read.
 */
namespace Peldedex.Service.Diagnostics;

internal sealed record PdhCapture(
    double? CpuPercent,
    IReadOnlyList<double?> LogicalCpuPercent,
    double? DiskBusyPercent,
    double? DiskReadBytesPerSecond,
    double? DiskWriteBytesPerSecond,
    double? DiskAverageLatencyMilliseconds,
    double? DiskQueueLength,
    bool CpuCounterAvailable,
    bool LogicalCpuCounterAvailable,
    bool DiskBusyCounterAvailable,
    bool DiskThroughputCounterAvailable,
    bool DiskLatencyCounterAvailable,
    bool DiskQueueCounterAvailable)
{
    public static PdhCapture Unavailable(int processorCount)
    {
        return new PdhCapture(
            null,
            new double?[Math.Max(0, processorCount)],
            null,
            null,
            null,
            null,
            null,
            false,
            false,
            false,
            false,
            false,
            false);
    }
}
