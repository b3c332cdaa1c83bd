namespace Peldedex.Core.Ipc
{
    // Each metric reports its own availability.
    public sealed record HostPerformanceSources(
        PerformanceMetricAvailability Cpu,
        PerformanceMetricAvailability LogicalCpu,
        PerformanceMetricAvailability Memory,
        PerformanceMetricAvailability DiskActivity,
        PerformanceMetricAvailability DiskThroughput,
        PerformanceMetricAvailability DiskLatency,
        PerformanceMetricAvailability DiskQueue,
        PerformanceMetricAvailability Network,
        PerformanceMetricAvailability Temperature);
}
