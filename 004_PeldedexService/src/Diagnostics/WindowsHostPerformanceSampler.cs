/*
 * Gathers one snapshot of Windows host performance and reports, for each metric, whether it was
 * available and where it came from. Sample pulls processor and disk counters from the PDH query,
 * physical memory and per-processor clock speeds from native calls, network byte rates from
 * adapter statistics, and temperature from the injected source. It then folds the per-processor
 * values into host-wide figures. Network rates depend on the counters kept from the previous
 * Sample call, so the first call after an adapter appears reports no rate for it.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Peldedex.Core.Ipc;

namespace Peldedex.Service.Diagnostics;

[SupportedOSPlatform("windows")]
internal sealed class WindowsHostPerformanceSampler(IWindowsTemperatureSource temperatureSource) : IHostPerformanceSampler, IDisposable
{
    /// <summary>
    /// Owns the PDH query for the sampler's lifetime; it is released in Dispose.
    /// </summary>
    private readonly WindowsPdhQuery _pdh = new();
    /// <summary>
    /// Last raw byte counters per adapter Id, kept between Sample calls so the next call can turn
    /// them into per-second rates.
    /// </summary>
    private readonly Dictionary<string, NetworkCounterSample> _networkSamples = new(StringComparer.Ordinal);

    public HostPerformanceCapture Sample(DateTimeOffset sampledAtUtc)
    {
        PdhCapture pdh = _pdh.Sample();
        MemoryCapture memory = ReadMemory();
        IReadOnlyList<ProcessorFrequency> frequencies = ReadProcessorFrequencies();
        // One entry per logical processor. If the frequency list or the PDH list is shorter, the
        // extra processors get null for the missing values instead of failing.
        LogicalProcessorPerformanceSample[] processors = new LogicalProcessorPerformanceSample[Environment.ProcessorCount];
        for (int index = 0; index < processors.Length; index++)
        {
            ProcessorFrequency? frequency = index < frequencies.Count ? frequencies[index] : null;
            processors[index] = new LogicalProcessorPerformanceSample(
                index,
                index < pdh.LogicalCpuPercent.Count ? pdh.LogicalCpuPercent[index] : null,
                frequency?.CurrentMegahertz,
                frequency?.MaximumMegahertz);
        }

        // Host-wide figures drop null entries, so one unreadable processor does not null the
        // aggregate. For example, utilizations 20, 80 and null give a peak of 80.
        double[] utilizations = processors.Select(static item => item.CpuPercent).Where(static value => value is not null).Select(static value => value!.Value).ToArray();
        // Averaged and then rounded below: current speeds 2400 and 2401 average to 2400.5, which
        // Math.Round turns into 2400 (round half to even).
        int[] currentFrequencies = processors.Select(static item => item.CurrentFrequencyMegahertz).Where(static value => value is not null).Select(static value => value!.Value).ToArray();
        int[] maximumFrequencies = processors.Select(static item => item.MaximumFrequencyMegahertz).Where(static value => value is not null).Select(static value => value!.Value).ToArray();
        NetworkCapture network = ReadNetwork(sampledAtUtc);
        TemperatureCapture temperature = temperatureSource.Read(sampledAtUtc);

        var sample = new HostPerformanceSample(
            sampledAtUtc,
            pdh.CpuPercent,
            utilizations.Length == 0 ? null : utilizations.Max(),
            currentFrequencies.Length == 0 ? null : (int)Math.Round(currentFrequencies.Average()),
            maximumFrequencies.Length == 0 ? null : maximumFrequencies.Max(),
            processors,
            memory.TotalBytes,
            memory.AvailableBytes,
            pdh.DiskBusyPercent,
            pdh.DiskReadBytesPerSecond,
            pdh.DiskWriteBytesPerSecond,
            pdh.DiskAverageLatencyMilliseconds,
            pdh.DiskQueueLength,
            network.ReceiveBytesPerSecond,
            network.SendBytesPerSecond,
            TimeSpan.FromMilliseconds(Math.Max(0, Environment.TickCount64)),
            temperature.Celsius);
        var sources = new HostPerformanceSources(
            Availability(pdh.CpuCounterAvailable, @"Windows PDH \Processor(_Total)\% Processor Time", "Aggregate logical processor utilization reported by Windows."),
            Availability(pdh.LogicalCpuCounterAvailable, "Windows PDH per-logical-processor counters", pdh.LogicalCpuCounterAvailable ? "Per-logical-processor utilization; processor groups beyond the current Windows counter set may be unavailable." : "Windows did not expose usable per-logical-processor PDH counters."),
            Availability(memory.IsAvailable, "Windows GlobalMemoryStatusEx", memory.IsAvailable ? "Physical memory totals reported by Windows." : "Windows did not return physical memory status."),
            Availability(pdh.DiskBusyCounterAvailable, @"Windows PDH \PhysicalDisk(_Total)\% Disk Time", "Aggregate physical-disk activity; virtualized storage may report an estimate."),
            Availability(pdh.DiskThroughputCounterAvailable, "Windows PDH physical-disk byte counters", "Aggregate physical-disk read and write throughput."),
            Availability(pdh.DiskLatencyCounterAvailable, @"Windows PDH \PhysicalDisk(_Total)\Avg. Disk sec/Transfer", "Aggregate completed-transfer latency; virtual storage layers can affect interpretation."),
            Availability(pdh.DiskQueueCounterAvailable, @"Windows PDH \PhysicalDisk(_Total)\Current Disk Queue Length", "Instantaneous aggregate physical-disk queue length."),
            Availability(network.IsAvailable, "Windows network-interface IPv4 statistics", network.IsAvailable ? "Aggregate byte deltas across active routed physical Ethernet and Wi-Fi connections." : "No active routed physical Ethernet or Wi-Fi connection exposed readable byte counters."),
            temperature.Availability);

        return new HostPerformanceCapture(sample, sources);
    }

    public void Dispose() => _pdh.Dispose();


    /// <summary>
    /// Maps the flag to a reliability: OperatingSystem when the metric was read, Unavailable
    /// otherwise.
    /// </summary>
    private static PerformanceMetricAvailability Availability(bool available, string source, string detail) =>
        new(available, source, available ? PerformanceMetricReliability.OperatingSystem : PerformanceMetricReliability.Unavailable, detail);

    private static MemoryCapture ReadMemory()
    {
        // GlobalMemoryStatusEx requires the structure size in Length before the call.
        var status = new NativeMethods.MemoryStatusEx { Length = (uint)Marshal.SizeOf<NativeMethods.MemoryStatusEx>() };
        if (!NativeMethods.GlobalMemoryStatusEx(ref status))
            return new MemoryCapture(null, null, false);

        return new MemoryCapture(
            (long)Math.Min(status.TotalPhysical, long.MaxValue),
            (long)Math.Min(status.AvailablePhysical, long.MaxValue),
            true);
    }

    private NetworkCapture ReadNetwork(DateTimeOffset sampledAtUtc)
    {
        long receiveBytes = 0;
        long sendBytes = 0;
        double receiveRate = 0;
        double sendRate = 0;
        bool available = false;
        bool rateAvailable = false;
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // Rates are summed across every eligible adapter. The byte counters hold only the current
        // adapter's totals and are compared against that adapter's stored sample.
        foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                if (!PerformanceNetworkInterfacePolicy.IsEligible(adapter)) continue;
                IPv4InterfaceStatistics statistics = adapter.GetIPv4Statistics();
                receiveBytes = statistics.BytesReceived;
                sendBytes = statistics.BytesSent;
                available = true;
                seen.Add(adapter.Id);
                // A rate needs a prior sample for the same adapter, a positive time gap and
                // counters that did not drop. A drop, such as after a counter reset, skips the
                // rate but still stores the new baseline. Example: 1,000,000 received bytes
                // earlier and 1,500,000 two seconds later give 250,000 bytes per second.
                if (_networkSamples.TryGetValue(adapter.Id, out NetworkCounterSample? previous))
                {
                    double elapsed = (sampledAtUtc - previous.SampledAtUtc).TotalSeconds;
                    if (elapsed > 0 && receiveBytes >= previous.ReceiveBytes && sendBytes >= previous.SendBytes)
                    {
                        receiveRate += (receiveBytes - previous.ReceiveBytes) / elapsed;
                        sendRate += (sendBytes - previous.SendBytes) / elapsed;
                        rateAvailable = true;
                    }
                }

                // Stored after the rate check, so the next call measures from this point.
                _networkSamples[adapter.Id] = new NetworkCounterSample(sampledAtUtc, receiveBytes, sendBytes);
            }
            catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
            {
                // A transient adapter fault must not hide core telemetry.
            }
        }

        // Removes baselines for adapters not read in this pass. An adapter that reappears, or that
        // threw before being marked as seen, starts over with no rate.
        foreach (string id in _networkSamples.Keys.Where(id => !seen.Contains(id)).ToArray())
            _networkSamples.Remove(id);

        // An adapter can be available while its rate is still null. This happens on its first
        // sighting, when only a baseline exists.
        return new NetworkCapture(rateAvailable ? Math.Max(0, receiveRate) : null, rateAvailable ? Math.Max(0, sendRate) : null, available);
    }

    private static IReadOnlyList<ProcessorFrequency> ReadProcessorFrequencies()
    {
        // At least one entry is requested, and the buffer holds one native record per processor.
        int processorCount = Math.Max(1, Environment.ProcessorCount);
        int entrySize = Marshal.SizeOf<ProcessorPowerInformation>();
        int bufferLength = checked(entrySize * processorCount);
        IntPtr buffer = Marshal.AllocHGlobal(bufferLength);
        try
        {
            uint status = NativeMethods.CallNtPowerInformation(11, IntPtr.Zero, 0, buffer, (uint)bufferLength);
            // Any non-zero status from the native call yields an empty list, so every processor
            // gets null frequencies.
            if (status != 0) return [];

            var result = new ProcessorFrequency[processorCount];
            for (int index = 0; index < processorCount; index++)
            {
                ProcessorPowerInformation information = Marshal.PtrToStructure<ProcessorPowerInformation>(IntPtr.Add(buffer, index * entrySize));
                // Checked casts throw when a speed exceeds int.MaxValue. That exception is caught
                // below and discards the whole list.
                result[index] = new ProcessorFrequency(checked((int)information.CurrentMhz), checked((int)information.MaxMhz));
            }

            return result;
        }
        catch (Exception ex) when (ex is OverflowException or ArgumentException)
        {
            return [];
        }
        finally
        {
            // Frees the unmanaged buffer on every path, including the early empty return and the
            // caught exceptions.
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Sequential layout mirrors the native record of six unsigned fields. Only MaxMhz and
    /// CurrentMhz are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessorPowerInformation
    {
        public uint Number;
        public uint MaxMhz;
        public uint CurrentMhz;
        public uint MhzLimit;
        public uint MaxIdleState;
        public uint CurrentIdleState;
    }

    /// <summary>
    /// Baseline for one adapter: the time and the cumulative counters it was read at.
    /// </summary>
    private sealed record NetworkCounterSample(DateTimeOffset SampledAtUtc, long ReceiveBytes, long SendBytes);
    private sealed record NetworkCapture(double? ReceiveBytesPerSecond, double? SendBytesPerSecond, bool IsAvailable);
    private sealed record MemoryCapture(long? TotalBytes, long? AvailableBytes, bool IsAvailable);
    private sealed record ProcessorFrequency(int CurrentMegahertz, int MaximumMegahertz);
}
