/*
 * Runs a write self-test with an unused public port and a target IPv4, returning a result object.
 */
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

internal interface IManagedPortsRouterWriteSelfTest
{
    Task<ManagedPortsRouterSelfTestResult> RunWriteSelfTestAsync(
        ManagedPortsConfiguration configuration,
        string password,
        int unusedPublicPort,
        string targetIpv4,
        CancellationToken cancellationToken);
}
