/*
 * Immutable records carrying one performance dashboard reading: the result groups a host snapshot,
 * lists of server, process, storage, network and notice snapshots, and the refresh and history
 * settings in seconds and minutes.
 */
namespace Peldedex.Core.Ipc;

public sealed record PerformanceDashboardResult(
    DateTimeOffset GeneratedAtUtc,
    int RefreshSeconds,
    int HistoryMinutes,
    HostPerformanceSnapshot Host,
    IReadOnlyList<ServerPerformanceSnapshot> Servers,
    IReadOnlyList<TopProcessSnapshot> TopProcesses,
    IReadOnlyList<StorageVolumeSnapshot> StorageVolumes,
    IReadOnlyList<NetworkInterfaceSnapshot> NetworkInterfaces,
    IReadOnlyList<PerformanceNotice> Notices);

public sealed record NetworkInterfaceSnapshot(
    string Id,
    string Name,
    string Description,
    string InterfaceType,
    string OperationalStatus,
    long SpeedBitsPerSecond,
    double? ReceiveBytesPerSecond,
    double? SendBytesPerSecond);

public sealed record PerformanceNotice(
    string Metric,
    PerformanceNoticeSeverity Severity,
    string Message);
