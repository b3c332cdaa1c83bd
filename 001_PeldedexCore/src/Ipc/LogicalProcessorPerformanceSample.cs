namespace Peldedex.Core.Ipc
{
    // Individual fields can be unavailable without invalidating the other fields from the same processor.
    public sealed record LogicalProcessorPerformanceSample(
        int ProcessorIndex,
        double? CpuPercent,
        int? CurrentFrequencyMegahertz,
        int? MaximumFrequencyMegahertz);
}
