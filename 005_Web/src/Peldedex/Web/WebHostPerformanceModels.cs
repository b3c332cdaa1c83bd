/*
 * Immutable records for a host performance report: machine identity, logical processor count, a
 * sources descriptor, one current sample and a list of samples of the same shape.
 */
using Peldedex.Core.Ipc;

namespace Peldedex.Web;

internal sealed record WebHostPerformance(
	string ComputerName,
	string OperatingSystem,
	int LogicalProcessorCount,
	WebHostPerformanceSources Sources,
	WebHostPerformanceSample Current,
	IReadOnlyList<WebHostPerformanceSample> History);

/// <summary>
/// Every metric except the timestamp and the per-processor list is nullable, so a missing reading
/// can be null as distinct from zero; Uptime is carried as text.
/// </summary>
internal sealed record WebHostPerformanceSample(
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
	string? Uptime,
	double? TemperatureCelsius);
