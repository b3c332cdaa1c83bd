/*
 * Records for a timestamped host inventory: top processes, whose CPU percentage and thread count
 * may be absent, plus storage volume and network interface snapshots.
 */
using System.Collections.Generic;
using Peldedex.Core.Ipc;

namespace Peldedex.Service;

internal sealed record RawTopProcessSnapshot(
    int ProcessId,
    string ProcessName,
    double? CpuPercent,
    long WorkingSetBytes,
    int? ThreadCount);

internal sealed record HostInventoryCapture(
    DateTimeOffset SampledAtUtc,
    IReadOnlyList<RawTopProcessSnapshot> TopProcesses,
    IReadOnlyList<StorageVolumeSnapshot> StorageVolumes,
    IReadOnlyList<NetworkInterfaceSnapshot> NetworkInterfaces);
