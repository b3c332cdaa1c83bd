/*
 * Declares inventory and performance samplers, each of which takes the sample time from the
 * caller.
 */
using System.Management;

namespace Peldedex.Service;

internal interface IHostInventorySampler
{
    HostInventoryCapture Sample(DateTimeOffset sampledAtUtc);
}

internal interface IHostPerformanceSampler
{
    HostPerformanceCapture Sample(DateTimeOffset sampledAtUtc);
}
