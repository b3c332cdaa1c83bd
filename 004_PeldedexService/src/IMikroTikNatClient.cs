/*
 * Declares a NAT rule client in which connecting with a configuration and password yields a
 * session that each of the other calls takes.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Runtime;

namespace Peldedex.Service;

internal interface IMikroTikNatClient
{
    Task<MikroTikSession> ConnectAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken);
    Task<IReadOnlyList<MikroTikNatRule>> ListAsync(MikroTikSession session, CancellationToken cancellationToken);
    Task<bool> HasWanInterfaceListAsync(MikroTikSession session, CancellationToken cancellationToken);
    /// <summary>
    /// Returns a string, which is the type DeleteAsync takes as its id.
    /// </summary>
    Task<string> AddAsync(MikroTikSession session, MikroTikNatRule rule, CancellationToken cancellationToken);
    Task DeleteAsync(MikroTikSession session, string id, CancellationToken cancellationToken);
}
