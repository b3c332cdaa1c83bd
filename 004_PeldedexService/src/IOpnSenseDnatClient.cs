/*
 * Declares a DNAT rule client in which Connect is synchronous and returns the session that the
 * list, add, delete and apply calls take.
 */
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Runtime;
using Peldedex.Service.Infrastructure;

namespace Peldedex.Service;

internal interface IOpnSenseDnatClient
{
    OpnSenseSession Connect(ManagedPortsConfiguration configuration, string apiSecret);
    Task<IReadOnlyList<OpnSenseDnatRule>> ListAsync(OpnSenseSession session, CancellationToken cancellationToken);
    /// <summary>
    /// Returns a string, which is the type DeleteAsync takes as its uuid.
    /// </summary>
    Task<string> AddAsync(OpnSenseSession session, OpnSenseDnatRule rule, CancellationToken cancellationToken);
    Task DeleteAsync(OpnSenseSession session, string uuid, CancellationToken cancellationToken);
    Task ApplyAsync(OpnSenseSession session, CancellationToken cancellationToken);
}
