using Peldedex.Core.Ipc;

namespace Peldedex.Service.Diagnostics;

/// <summary>Service-owned, non-empty source for the optional diagnostic inventory capsule.</summary>
internal interface IHostInventorySampler
{
    /// <summary>
    /// The caller passes the sample time, so several samplers can share one timestamp.
    /// </summary>
    HostInventoryCapture Sample(DateTimeOffset sampledAtUtc);
}
