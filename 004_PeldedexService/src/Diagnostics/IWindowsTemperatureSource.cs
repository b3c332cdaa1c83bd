using System.Security.Principal;

namespace Peldedex.Service.Diagnostics;

/// <summary>Read-only Windows thermal boundary used by workload and idle evidence.</summary>
internal interface IWindowsTemperatureSource
{
    /// <summary>
    /// Synchronous and takes no token, so a slow read can't be cancelled through this call.
    /// </summary>
    TemperatureCapture Read(DateTimeOffset sampledAtUtc);
}
