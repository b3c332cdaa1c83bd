namespace Peldedex.Web;

using Peldedex.Core.Ipc;
using Peldedex.Core.Runtime;

/// <summary>
/// Performance snapshot of one configured server with its sample history.
/// </summary>
internal sealed record WebServerPerformance(
    Guid ProfileId,
    string DisplayName,
    string PackageId,
    string AccentColor,
    WebServerPerformanceSample? Current,
    IReadOnlyList<WebServerPerformanceSample> History);

/// <summary>
/// One server's particular execution snapshot.
/// </summary>
internal sealed record WebServerPerformanceSample(
    DateTimeOffset SampledAtUtc,
    ServerState State,
    int? ProcessId,
    double? CpuPercent,
    long? WorkingSetBytes,
    int? ThreadCount,
    string? Uptime,
    int? OnlinePlayers,
    bool PlayersReliable);

/// <summary>
/// Provenance and reliability of each physical host metric.
/// </summary>
internal sealed record WebHostPerformanceSources(
    WebPerformanceMetricAvailability Cpu,
    WebPerformanceMetricAvailability LogicalCpu,
    WebPerformanceMetricAvailability Memory,
    WebPerformanceMetricAvailability DiskActivity,
    WebPerformanceMetricAvailability DiskThroughput,
    WebPerformanceMetricAvailability DiskLatency,
    WebPerformanceMetricAvailability DiskQueue,
    WebPerformanceMetricAvailability Network,
    WebPerformanceMetricAvailability Temperature);

/// <summary>
/// Availability and provenance of one host metric; each field of WebHostPerformanceSources holds
/// one of these. Source names where the value was read and Reliability grades how far it can be
/// trusted. Detail is nullable and may be absent even when the metric is unavailable, so consumers
/// should rely on IsAvailable rather than on Detail being set.
/// </summary>
internal sealed record WebPerformanceMetricAvailability(
    bool IsAvailable,
    string Source,
    PerformanceMetricReliability Reliability,
    string? Detail);
