/*
 * Reads router evidence using the managed ports configuration and a password, with cancellation.
 */
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

internal interface IArcadyanNh20aEvidenceSource
{
    Task<ArcadyanNh20aEvidence> ReadAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken);
}
