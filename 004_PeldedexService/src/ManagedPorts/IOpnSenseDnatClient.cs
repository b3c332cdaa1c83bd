/*
 * Contract for OPNsense destination-NAT rules. Connect is synchronous and turns configuration plus
 * an API secret into a session that every other call takes. Rules are listed, added (AddAsync
 * returns a string) or deleted by uuid, and ApplyAsync is a separate call after changes.
 */
namespace Peldedex.Service.ManagedPorts;

using Peldedex.Core.ManagedPorts;
using System.Diagnostics.CodeAnalysis;

/// <summary>Reads and mutates the curated OPNsense DNAT model through the web/API layer.</summary>
internal interface IOpnSenseDnatClient
{
    OpnSenseSession Connect(ManagedPortsConfiguration configuration, string apiSecret);
    Task<IReadOnlyList<OpnSenseDnatRule>> ListAsync(OpnSenseSession session, CancellationToken cancellationToken);
    Task<string> AddAsync(OpnSenseSession session, OpnSenseDnatRule rule, CancellationToken cancellationToken);
    Task DeleteAsync(OpnSenseSession session, string uuid, CancellationToken cancellationToken);
    Task ApplyAsync(OpnSenseSession session, CancellationToken cancellationToken);
}
