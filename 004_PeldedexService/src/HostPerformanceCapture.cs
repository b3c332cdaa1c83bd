using Peldedex.Core.Ipc;

namespace Peldedex.Service;

/// <summary>
/// Pairs a performance sample with the sources each metric came from.
/// </summary>
internal sealed record HostPerformanceCapture(
    HostPerformanceSample Sample,
    HostPerformanceSources Sources);

// Performance alarms need only peak temperature; responsiveness probes are
// deliberately excluded from diagnostic capture.
internal sealed record TemperatureCapture(
    double? Celsius,
    PerformanceMetricAvailability Availability);
