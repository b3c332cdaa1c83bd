/*
 * Samples Windows Performance Data Helper counters for total and per-logical-processor CPU load
 * and for aggregate physical-disk activity. The constructor opens one query, adds each counter by
 * its English path and primes the query with a first collection. Sample collects again, reads each
 * counter as a double, clamps percentages to 0–100 and raises negative values to zero. A counter
 * that fails to add keeps a zero handle, which reads as null and clears its availability flag.
 * Dispose closes the query.
 */
using System.Runtime.InteropServices;
using Peldedex.Core.Ipc;
using Peldedex.Service.Diagnostics;

namespace Peldedex.Service;

internal sealed class WindowsPdhQuery : IDisposable
{
    /// <summary>
    /// PDH_FMT_DOUBLE selects the double member of the formatted value. Status 0 means valid data
    /// and 1 means new data, and ReadCounter rejects any status above 1.
    /// </summary>
    private const uint PdhFormatDouble = 0x00000200;
    private const uint PdhValidData = 0x00000000;
    private const uint PdhNewData = 0x00000001;

    private readonly nint _query;
    private readonly nint _cpu;
    private readonly nint[] _logicalCpu;
    private readonly nint _diskBusy;
    private readonly nint _diskRead;
    private readonly nint _diskWrite;
    private readonly nint _diskLatency;
    private readonly nint _diskQueue;
    private bool _disposed;

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQuery(string? dataSource, nint userData, out nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounter(nint query, string counterPath, nint userData, out nint counter);

    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(nint query);

    [DllImport("pdh.dll")]
    private static extern uint PdhGetFormattedCounterValue(nint counter, uint format, out uint type, out PdhFormattedCounterValue value);

    [DllImport("pdh.dll")]
    private static extern uint PdhCloseQuery(nint query);

    /// <summary>
    /// Mirrors PDH_FMT_COUNTERVALUE: a 32-bit status followed by a union whose double member is
    /// 8-byte aligned, so the double starts at offset 8 rather than 4.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct PdhFormattedCounterValue
    {
        [FieldOffset(0)] public uint Status;
        [FieldOffset(8)] public double DoubleValue;
    }

    public WindowsPdhQuery()
    {
        // On non-Windows systems, or when the query cannot open, every handle stays zero and the
        // per-CPU array stays empty, so Sample returns the unavailable capture.
        if (!OperatingSystem.IsWindows() || PdhOpenQuery(null, 0, out _query) != PdhValidData)
        {
            _logicalCpu = [];
            return; // CPU telemetry remains explicitly unavailable; no fabricated zero.
        }

        // English counter paths keep the lookup independent of the system display language.
        _cpu = AddCounter(@"\Processor(_Total)\% Processor Time");
        // One counter is added per logical processor index; for example, 8 processors add
        // \Processor(0) through \Processor(7). An index that fails to add gets a zero handle and
        // reads as null.
        _logicalCpu = Enumerable.Range(0, Environment.ProcessorCount)
            .Select(index => AddCounter($@"\Processor({index})\% Processor Time"))
            .ToArray();
        _diskBusy = AddCounter(@"\PhysicalDisk(_Total)\% Disk Time");
        _diskRead = AddCounter(@"\PhysicalDisk(_Total)\Disk Read Bytes/sec");
        _diskWrite = AddCounter(@"\PhysicalDisk(_Total)\Disk Write Bytes/sec");
        _diskLatency = AddCounter(@"\PhysicalDisk(_Total)\Avg. Disk sec/Transfer");
        _diskQueue = AddCounter(@"\PhysicalDisk(_Total)\Current Disk Queue Length");
        // Rate counters such as % Processor Time need two collections to produce a value. This
        // first collection lets the first Sample return data.
        PdhCollectQueryData(_query);
    }

    public PdhCapture Sample()
    {
        // If the collection fails, no counter is read and the capture is sized to the processor
        // count.
        if (_query == 0 || PdhCollectQueryData(_query) != PdhValidData)
            return PdhCapture.Unavailable(Environment.ProcessorCount);

        var logical = _logicalCpu.Select(ReadCounter)
            .Select(value => value is null ? null : (double?)Math.Clamp(value.Value, 0, 100))
            .ToArray();

        return new PdhCapture(
            ClampPercent(ReadCounter(_cpu)),
            logical,
            ClampPercent(ReadCounter(_diskBusy)),
            NonNegative(ReadCounter(_diskRead)),
            NonNegative(ReadCounter(_diskWrite)),
            NonNegative(ReadCounter(_diskLatency)) is { } latency ? latency * 1000.0 : null,
            NonNegative(ReadCounter(_diskQueue)),
            CpuCounterAvailable: _cpu != 0,
            LogicalCpuCounterAvailable: _logicalCpu.Any(counter => counter != 0),
            DiskBusyCounterAvailable: _diskBusy != 0,
            DiskThroughputCounterAvailable: _diskRead != 0 && _diskWrite != 0,
            DiskLatencyCounterAvailable: _diskLatency != 0,
            DiskQueueCounterAvailable: _diskQueue != 0);
    }

    public void Dispose()
    {
        // Repeated calls do nothing. Closing the query also closes the counters added to it.
        if (_disposed)
            return;
        _disposed = true;
        if (_query != 0)
            PdhCloseQuery(_query);
    }

    private nint AddCounter(string path)
        => PdhAddEnglishCounter(_query, path, 0, out var counter) == PdhValidData ? counter : 0;

    private static double? ReadCounter(nint counter)
    {
        // Returns null for a zero handle, a failing call, a status above new data, or a NaN or
        // infinite value.
        if (counter == 0 || PdhGetFormattedCounterValue(counter, PdhFormatDouble, out _, out var value) != PdhValidData
            || value.Status > PdhNewData || double.IsNaN(value.DoubleValue) || double.IsInfinity(value.DoubleValue))
            return null;
        return value.DoubleValue;
    }

    private static double? ClampPercent(double? value) => value is null ? null : Math.Clamp(value.Value, 0, 100);
    /// <summary>
    /// Negative readings are raised to zero; for example, −3 becomes 0.
    /// </summary>
    private static double? NonNegative(double? value) => value is null ? null : Math.Max(0, value.Value);
}
