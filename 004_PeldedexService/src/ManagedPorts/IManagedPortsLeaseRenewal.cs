/*
 * Renews leases for a configuration and returns an int, with cancellation.
 */
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

internal interface IManagedPortsLeaseRenewal
{
    Task<int> RenewAsync(ManagedPortsConfiguration configuration, CancellationToken cancellationToken);
}
