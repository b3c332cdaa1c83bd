// Stand-in for Windows performance sampling on this machine (Linux). Windows reads the host's
// processor use through PDH counters and its memory through GlobalMemoryStatusEx (kernel32), which
// this machine lacks. Here processor use, whole and per logical processor, comes from /proc/stat
// between two samples (the first sample has none), total and available memory from /proc/meminfo;
// frequencies, disk, network and temperature stay null. The start used here registers it in place
// of WindowsHostPerformanceSampler.
using System.Globalization;
using Peldedex.Core.Ipc;
using Peldedex.Service;
using Peldedex.Service.Diagnostics;

namespace Peldedex.Stubs;

internal sealed class ProcHostPerformanceSampler : IHostPerformanceSampler
{
    /// <summary>Busy and total jiffies per /proc/stat line ("cpu", "cpu0", …) at the last sample.</summary>
    private Dictionary<string, (long Busy, long Total)> _previous = [];

    public HostPerformanceCapture Sample(DateTimeOffset sampledAtUtc)
    {
        var times = new Dictionary<string, (long Busy, long Total)>(StringComparer.Ordinal);
        foreach (var line in File.ReadLines("/proc/stat").Where(static line => line.StartsWith("cpu", StringComparison.Ordinal)))
        {
            // user nice system idle iowait irq softirq steal; idle and iowait are the idle time.
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var values = fields.Skip(1).Take(8).Select(static value => long.Parse(value, CultureInfo.InvariantCulture)).ToArray();
            var total = values.Sum();
            times[fields[0]] = (total - values[3] - values[4], total);
        }

        double? Percent(string name) =>
            _previous.TryGetValue(name, out var before) && times.TryGetValue(name, out var now) && now.Total > before.Total
                ? Math.Clamp(100d * (now.Busy - before.Busy) / (now.Total - before.Total), 0d, 100d)
                : null;
        var processors = Enumerable.Range(0, Environment.ProcessorCount)
            .Select(index => new LogicalProcessorPerformanceSample(index, Percent("cpu" + index.ToString(CultureInfo.InvariantCulture)), null, null))
            .ToArray();
        var utilizations = processors.Where(static item => item.CpuPercent is not null).Select(static item => item.CpuPercent!.Value).ToArray();
        var cpuPercent = Percent("cpu");
        _previous = times;

        var memory = File.ReadLines("/proc/meminfo")
            .Select(static line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(static fields => fields is ["MemTotal:" or "MemAvailable:", _, "kB"])
            .ToDictionary(static fields => fields[0], static fields => long.Parse(fields[1], CultureInfo.InvariantCulture) * 1024);
        long? totalMemory = memory.TryGetValue("MemTotal:", out var totalBytes) ? totalBytes : null;
        long? availableMemory = memory.TryGetValue("MemAvailable:", out var availableBytes) ? availableBytes : null;

        var sample = new HostPerformanceSample(
            sampledAtUtc,
            cpuPercent,
            utilizations.Length == 0 ? null : utilizations.Max(),
            null,
            null,
            processors,
            totalMemory,
            availableMemory,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            TimeSpan.FromMilliseconds(Math.Max(0, Environment.TickCount64)),
            null);
        var memoryRead = totalMemory is not null && availableMemory is not null;
        var unavailable = new PerformanceMetricAvailability(false, "Peldedex.Service", PerformanceMetricReliability.Unavailable, "Not read on this machine.");
        var sources = new HostPerformanceSources(
            new(true, "/proc/stat cpu", PerformanceMetricReliability.OperatingSystem, "Aggregate logical processor utilization between two samples."),
            new(true, "/proc/stat cpuN", PerformanceMetricReliability.OperatingSystem, "Per-logical-processor utilization between two samples."),
            new(memoryRead, "/proc/meminfo", memoryRead ? PerformanceMetricReliability.OperatingSystem : PerformanceMetricReliability.Unavailable, "MemTotal and MemAvailable."),
            unavailable,
            unavailable,
            unavailable,
            unavailable,
            unavailable,
            unavailable);
        return new HostPerformanceCapture(sample, sources);
    }
}
