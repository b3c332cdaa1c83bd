/*
 * Records forming a performance response, where a success flag and version wrap one dashboard that
 * nests host, server, process, storage, network and notice snapshots.
 */
using Peldedex.Core.Ipc;

namespace Peldedex.Web;

internal sealed record WebPerformanceResponse(bool Success, string Version, WebPerformanceDashboard Performance);

/// <summary>
/// The IReadOnlyList members expose no mutating methods to consumers.
/// </summary>
internal sealed record WebPerformanceDashboard(
    DateTimeOffset GeneratedAtUtc,
    int RefreshSeconds,
    int HistoryMinutes,
    WebHostPerformance Host,
    IReadOnlyList<WebServerPerformance> Servers,
    IReadOnlyList<TopProcessSnapshot> TopProcesses,
    IReadOnlyList<StorageVolumeSnapshot> StorageVolumes,
    IReadOnlyList<WebNetworkInterface> NetworkInterfaces,
    IReadOnlyList<WebPerformanceNotice> Notices);
