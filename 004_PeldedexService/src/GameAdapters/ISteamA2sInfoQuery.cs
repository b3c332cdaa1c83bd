using System.Buffers.Binary;
using System.Net.Sockets;

namespace Peldedex.Service.GameAdapters;

/// <summary>Loopback-only service query boundary. Its CT is total for the UDP receive wait.</summary>
internal interface ISteamA2sInfoQuery
{
    /// <summary>
    /// port must be 1 to 65535 on this host.
    /// </summary>
    Task<SteamA2sInfo> QueryLocalAsync(int port, CancellationToken cancellationToken);
}
