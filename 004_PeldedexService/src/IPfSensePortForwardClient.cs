/*
 * Declares a port-forward client in which LoginAsync yields the session that each of the other
 * calls takes.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Runtime;
using Peldedex.Service.Infrastructure;

namespace Peldedex.Service;

internal interface IPfSensePortForwardClient
{
    Task<PfSenseSession> LoginAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken);
    Task<IReadOnlyList<PfSensePortForward>> ListAsync(PfSenseSession session, CancellationToken cancellationToken);
    /// <summary>
    /// AddAsync returns no identifier, and DeleteAsync takes an int id.
    /// </summary>
    Task AddAsync(PfSenseSession session, PfSensePortForward rule, CancellationToken cancellationToken);
    Task DeleteAsync(PfSenseSession session, int id, CancellationToken cancellationToken);
    Task ApplyAsync(PfSenseSession session, CancellationToken cancellationToken);
}
