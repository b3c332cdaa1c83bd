using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Ipc;

/// <summary>
/// Transport-neutral host performance view exchanged between Hardware Monitor and
/// Peldedex-Core. Consumers remain agnostic about the actual operating system
/// counters and sensor APIs supplying each nullable value.
/// </summary>
/// <param name="ComputerName">DNS host name reported by the local machine.</param>
/// <param name="OperatingSystem">Operating system description reported by the local machine.</param>
/// <param name="LogicalProcessorCount">Number of logical processors visible to the .NET runtime.</param>
/// <param name="Sources">Provenance flags describing the features active for this snapshot.</param>
/// <param name="Current">Most recent sampled performance state.</param>
/// <param name="History">Bounded buffer of recent samples in chronological order, newest last.</param>
[StructLayout(LayoutKind.Auto)]
public sealed record HostPerformanceSnapshot(
    string ComputerName,
    string OperatingSystem,
    int LogicalProcessorCount,
    HostPerformanceSources Sources,
    HostPerformanceSample Current,
    IReadOnlyList<HostPerformanceSample> History);

/// <summary>
/// Point-in-time host performance reading. Counter-derived percentages and
/// throughput values are null until the relevant collector has a valid
/// measurement interval. Hardware temperatures remain null without a sensor
/// source.
/// </summary>
/// <param name="SampledAtUtc">UTC timestamp associated with this observation.</param>
/// <param name="CpuPercent">Aggregate processor utilization across all logical processors.</param>
/// <param name="HottestLogicalProcessorPercent">Busiest logical processor utilization observed in this sample.</param>
/// <param name="CurrentProcessorFrequencyMegahertz">Current processor clock speed in megahertz.</param>
/// <param name="MaximumProcessorFrequencyMegahertz">Maximum processor clock speed reported by the firmware in megahertz.</param>
/// <param name="LogicalProcessors">Per-logical-processor utilization for the host.</param>
/// <param name="TotalPhysicalMemoryBytes">Total installed physical RAM in bytes.</param>
/// <param name="AvailablePhysicalMemoryBytes">Physical RAM observed as available at the sampling instant.</param>
/// <param name="DiskBusyPercent">Busy time of the logical disk monitored by the collector.</param>
/// <param name="DiskReadBytesPerSecond">Disk read transfer rate in bytes per second.</param>
/// <param name="DiskWriteBytesPerSecond">Disk write transfer rate in bytes per second.</param>
/// <param name="DiskAverageLatencyMilliseconds">Average disk transfer latency in milliseconds.</param>
/// <param name="DiskQueueLength">Average disk queue length for the monitored logical disk.</param>
/// <param name="NetworkReceiveBytesPerSecond">Inbound network payload rate in bytes per second.</param>
/// <param name="NetworkSendBytesPerSecond">Outbound network payload rate in bytes per second.</param>
/// <param name="Uptime">Elapsed local monotonic runtime since system boot.</param>
/// <param name="TemperatureCelsius">Hottest reported processor temperature, when sensors are available.</param>
[StructLayout(LayoutKind.Auto)]
public sealed record HostPerformanceSample(
    DateTimeOffset SampledAtUtc,
    double? CpuPercent,
    double? HottestLogicalProcessorPercent,
    int? CurrentProcessorFrequencyMegahertz,
    int? MaximumProcessorFrequencyMegahertz,
    IReadOnlyList<LogicalProcessorPerformanceSample> LogicalProcessors,
    long? TotalPhysicalMemoryBytes,
    long? AvailablePhysicalMemoryBytes,
    double? DiskBusyPercent,
    double? DiskReadBytesPerSecond,
    double? DiskWriteBytesPerSecond,
    double? DiskAverageLatencyMilliseconds,
    double? DiskQueueLength,
    double? NetworkReceiveBytesPerSecond,
    double? NetworkSendBytesPerSecond,
    TimeSpan Uptime,
    double? TemperatureCelsius);
