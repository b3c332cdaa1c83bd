using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Linq;
using Peldedex.Core.Ipc;
using Peldedex.Service.Diagnostics;
using Microsoft.Win32;

namespace Peldedex.Service;

internal sealed class WindowsHostInventorySampler : IHostInventorySampler
{
    // Small, stable replacements for topn FullProcess (~1500/~500).
    // Username is deliberately omitted; PID/session/path identify processes
    // without broadening diagnostics to account names or command lines.
    internal const int MaximumTopProcesses = 15;

    /// <summary>
    /// Keyed by PID plus start time, so a recycled PID starts with no baseline instead of
    /// inheriting the previous owner's processor time.
    /// </summary>
    private readonly Dictionary<ProcessIdentity, ProcessCounterSample> _processSamples = [];
    private readonly Dictionary<string, NetworkCounterSample> _networkSamples = new(StringComparer.Ordinal);

    public HostInventoryCapture Sample(DateTimeOffset sampledAtUtc)
        => new(
            sampledAtUtc,
            ReadProcesses(sampledAtUtc),
            ReadStorage(),
            ReadNetworkInterfaces(sampledAtUtc));

    /// <summary>
    /// Returns at most MaximumTopProcesses rows, ranked by measured CPU, then working set, then
    /// name, so ties order deterministically.
    /// </summary>
    private IReadOnlyList<RawTopProcessSnapshot> ReadProcesses(DateTimeOffset sampledAtUtc)
    {
        var processes = new List<RawTopProcessSnapshot>();
        var seen = new HashSet<ProcessIdentity>();
        // One privileged service process instead of ~500 WMI calls per minute.
        // Process can vanish or refuse access between enumeration and probing.
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // StartTime can throw for an exited or protected process; the outer catch then
                    // drops the whole row.
                    var identity = new ProcessIdentity(
                        process.Id,
                        process.StartTime.ToUniversalTime().Ticks);
                    // Recorded before the counter reads so that a process failing later in this
                    // pass still keeps its baseline through the pruning below.
                    seen.Add(identity);

                    var totalProcessorTime = process.TotalProcessorTime;
                    double? cpu = null;
                    if (_processSamples.TryGetValue(identity, out var previous))
                    {
                        // CPU share is the processor-time delta over the wall-time delta, divided
                        // by core count. Example: 2,000 ms of CPU over a 10,000 ms interval on 4
                        // cores gives 2000/10000/4*100 = 5%.
                        var wallTime = sampledAtUtc - previous.SampledAtUtc;
                        var processorTime = totalProcessorTime - previous.TotalProcessorTime;
                        // A zero or negative interval, or a counter that went backwards, leaves
                        // CPU null rather than producing a spike or a negative share.
                        if (wallTime > TimeSpan.Zero && processorTime >= TimeSpan.Zero)
                        {
                            // Total CPU across all cores: one full core = 100%,
                            // matching DWM's per-process topn presentation.
                            cpu = Math.Clamp(
                                processorTime.TotalMilliseconds
                                / wallTime.TotalMilliseconds
                                / Math.Max(1, Environment.ProcessorCount)
                                * 100d,
                                0d,
                                100d);
                        }
                    }
                    // The baseline is refreshed on every sample, including the first, so the next
                    // sample measures only the latest interval.
                    _processSamples[identity] = new ProcessCounterSample(
                        sampledAtUtc,
                        totalProcessorTime);

                    int? threads = null;
                    try { threads = process.Threads.Count; }
                    catch (Exception exception) when (
                        exception is InvalidOperationException or
                                     System.ComponentModel.Win32Exception)
                    {
                        // A process can exit while its thread array is being
                        // read. Keep the accurate CPU/memory row with failed
                        // thread availability rather than discarding it.
                    }
                    processes.Add(new RawTopProcessSnapshot(
                        process.Id,
                        BoundText(process.ProcessName, 128),
                        cpu,
                        Math.Max(0, process.WorkingSet64),
                        threads));
                }
                catch (Exception exception) when (
                    exception is InvalidOperationException or
                                 System.ComponentModel.Win32Exception or
                                 NotSupportedException)
                {
                    // Skip this process while remaining available.
                    continue;
                }
            }
        }

        // Do not retain identities for exited processes.
        foreach (var identity in _processSamples.Keys.Where(key => !seen.Contains(key)).ToArray())
            _processSamples.Remove(identity);

        // Process CPU is comparable only across the same process instance.
        // A recycled PID cannot consume the predecessor's counter baseline.
        // First observations have no baseline, so rank them after measured
        // nonzero CPU. CPU throttling may round measured processes to 0%, and
        // those rows must still displace unmeasured working-set-only rows.
        return processes
            .OrderByDescending(process => process.CpuPercent ?? -1d)
            .ThenByDescending(process => process.WorkingSetBytes)
            .ThenBy(process => process.ProcessName, StringComparer.OrdinalIgnoreCase)
            .Take(MaximumTopProcesses)
            .ToArray();
    }

    private static IReadOnlyList<StorageVolumeSnapshot> ReadStorage()
    {
        var volumes = new List<StorageVolumeSnapshot>();
        // Every drive produces exactly one row, whether or not it is ready.
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // IsReady is read once so the format and size fields agree with the reported
                // readiness within this row.
                var ready = drive.IsReady;
                volumes.Add(new StorageVolumeSnapshot(
                    BoundText(drive.Name, 256),
                    drive.DriveType.ToString(),
                    ready,
                    ready ? BoundText(drive.DriveFormat, 64) : null,
                    ready ? drive.TotalSize : null,
                    ready ? drive.AvailableFreeSpace : null));
            }
            // DriveInfo queries IsReady by default; an empty or inaccessible
            // optical drive must not make GetDrives() discard all volumes.
            catch (Exception exception) when (
                exception is IOException or
                             UnauthorizedAccessException or
                             System.Security.SecurityException)
            {
                // Unreadable drives still appear, marked not ready with no format or sizes, so the
                // volume list stays complete.
                volumes.Add(new StorageVolumeSnapshot(
                    BoundText(drive.Name, 256),
                    drive.DriveType.ToString(),
                    false,
                    null,
                    null,
                    null));
            }
        }

        return volumes;
    }

    private IReadOnlyList<NetworkInterfaceSnapshot> ReadNetworkInterfaces(DateTimeOffset sampledAtUtc)
    {
        var interfaces = new List<NetworkInterfaceSnapshot>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                // Ineligible adapters never get a baseline, so the pruning below discards any
                // earlier one.
                if (!PerformanceNetworkInterfacePolicy.IsEligible(adapter)) continue;

                var counters = adapter.GetIPv4Statistics();
                // Marked seen only after statistics succeed; an adapter whose stats call throws
                // loses its baseline and restarts without a rate.
                seen.Add(adapter.Id);
                double? receive = null;
                double? send = null;
                if (_networkSamples.TryGetValue(adapter.Id, out var previous))
                {
                    var elapsed = sampledAtUtc - previous.SampledAtUtc;
                    var seconds = elapsed.TotalSeconds;
                    // A counter that decreased, for example after a reset, yields no rate for this
                    // sample instead of a negative one; the new values become the baseline.
                    if (seconds > 0
                        && counters.BytesReceived >= previous.ReceiveBytes
                        && counters.BytesSent >= previous.SendBytes)
                    {
                        // Bytes per second. Example: 1,500,000 bytes more over 60 s gives 25,000
                        // B/s.
                        receive = (counters.BytesReceived - previous.ReceiveBytes) / seconds;
                        send = (counters.BytesSent - previous.SendBytes) / seconds;
                    }
                }
                // Keyed by the untruncated adapter Id with ordinal comparison, even though the
                // snapshot carries the Id bounded to 256 characters.
                _networkSamples[adapter.Id] = new NetworkCounterSample(
                    sampledAtUtc,
                    counters.BytesReceived,
                    counters.BytesSent);

                interfaces.Add(new NetworkInterfaceSnapshot(
                    BoundText(adapter.Id, 256),
                    BoundText(adapter.Name, 256),
                    BoundText(adapter.Description, 512),
                    adapter.NetworkInterfaceType.ToString(),
                    adapter.OperationalStatus.ToString(),
                    Math.Max(0, adapter.Speed),
                    receive is null ? null : Math.Max(0, receive.Value),
                    send is null ? null : Math.Max(0, send.Value)));
            }
            // A current service host can enumerate an adapter and then lose it,
            // or report an unsupported stats call on a transient driver. Skip
            // only that adapter; every other memory, storage, and network row
            // in the capture remains coherent.
            catch (Exception exception) when (
                exception is NetworkInformationException or
                             PlatformNotSupportedException)
            {
                continue;
            }
        }

        // Adapters can be removed or rename identities while the service runs;
        // do not leak stale counter baselines for the service lifetime.
        foreach (var id in _networkSamples.Keys.Where(id => !seen.Contains(id)).ToArray())
            _networkSamples.Remove(id);

        return interfaces;
    }

    /// <summary>
    /// StartedAtUtcTicks are UTC ticks, so a local time-zone change does not alter the identity.
    /// </summary>
    private readonly record struct ProcessIdentity(
        int ProcessId,
        long StartedAtUtcTicks);

    // PID alone is not stable across process exit/reuse. Creation time makes
    // each observed process instance its own counter baseline.
    private sealed record ProcessCounterSample(
        DateTimeOffset SampledAtUtc,
        TimeSpan TotalProcessorTime);

    private sealed record NetworkCounterSample(
        DateTimeOffset SampledAtUtc,
        long ReceiveBytes,
        long SendBytes);

    /// <summary>
    /// Truncates by UTF-16 code unit, so a surrogate pair at the boundary can be split.
    /// </summary>
    private static string BoundText(string value, int maximumLength)
        => value.Length > maximumLength ? value[..maximumLength] : value;
}
