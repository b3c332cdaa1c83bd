/*
 * How reliable a performance metric is, from Unavailable (0) to Firmware (3).
 */
namespace Peldedex.Core.Ipc;

public enum PerformanceMetricReliability
{
    Unavailable = 0,
    Estimated = 1,
    OperatingSystem = 2,
    Firmware = 3
}
