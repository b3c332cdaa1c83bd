using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Runtime;
using Peldedex.Service.Backups;

namespace Peldedex.Service.HostPower;

/// <summary>
/// Fixed, service-owned boundary for the Windows PowerCfg binary. Complete output
/// includes stderr. Failure or unavailability is typed as incomplete and redacted.
/// </summary>
internal interface IPowerCfgRunner
{
    /// <summary>
    /// Arguments are a list, not one command line. If the token is omitted, the run can't be
    /// cancelled.
    /// </summary>
    Task<PowerCfgResult> RunAsync(
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken = default);
}
