/*
 * Contract for pfSense port-forward rules. LoginAsync yields the PfSenseSession that list, add,
 * delete and apply take, and IPfSenseDhcpClient takes the same session type without a login of its
 * own. Rules are deleted by integer id.
 */
namespace Peldedex.Service.ManagedPorts;

using Peldedex.Core.ManagedPorts;
using System.Diagnostics.CodeAnalysis;

/// <summary>Reads and mutates only the curated pfSense legacy redirect model.</summary>
internal interface IPfSensePortForwardClient
{
    Task<PfSenseSession> LoginAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken);
    Task<IReadOnlyList<PfSensePortForward>> ListAsync(PfSenseSession session, CancellationToken cancellationToken);
    Task AddAsync(PfSenseSession session, PfSensePortForward rule, CancellationToken cancellationToken);
    Task DeleteAsync(PfSenseSession session, int id, CancellationToken cancellationToken);
    Task ApplyAsync(PfSenseSession session, CancellationToken cancellationToken);
}
