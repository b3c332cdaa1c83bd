namespace Peldedex.Service.Diagnostics;

/// <summary>Service-owned performance sampler. It has no update, repair, plan or launch authority.</summary>
internal interface IHostPerformanceSampler
{
    /// <summary>
    /// Takes the sample time from the caller, so captures can line up with other samples.
    /// </summary>
    HostPerformanceCapture Sample(DateTimeOffset sampledAtUtc);
}
