using System.Net.Sockets;
using System.Security.Cryptography;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// Raw, filtered NAT access.  Implementations expose no request path, command name or query
/// string; they enumerate one exact object type, match an exact comment prefix, and preserve
/// every native property of the untouched rows.
/// </summary>
internal interface IMikroTikNatClient
{
    /// <summary>
    /// The session returned here is the type that every other call takes.
    /// </summary>
    Task<MikroTikSession> ConnectAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<MikroTikNatRule>> ListAsync(
        MikroTikSession session,
        CancellationToken cancellationToken);

    /// <summary>
    /// A yes-or-no check only. It lists no interfaces.
    /// </summary>
    Task<bool> HasWanInterfaceListAsync(
        MikroTikSession session,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns an id string of the kind that DeleteAsync takes.
    /// </summary>
    Task<string> AddAsync(
        MikroTikSession session,
        MikroTikNatRule rule,
        CancellationToken cancellationToken);

    Task DeleteAsync(
        MikroTikSession session,
        string id,
        CancellationToken cancellationToken);
}
