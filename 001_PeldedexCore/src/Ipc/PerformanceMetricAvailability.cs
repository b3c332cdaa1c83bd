/*
 * Reports whether a performance metric is readable, with its source, reliability and detail.
 */
namespace Peldedex.Core.Ipc;

public sealed record PerformanceMetricAvailability(
    bool IsAvailable,
    string Source,
    PerformanceMetricReliability Reliability,
    string Detail);
