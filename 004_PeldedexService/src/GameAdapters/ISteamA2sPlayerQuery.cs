using System.Buffers.Binary;
using System.Net.Sockets;

namespace Peldedex.Service.GameAdapters;

/// <summary>Loopback-only random/challenge player query. Its CT is total for every UDP wait.</summary>
internal interface ISteamA2sPlayerQuery
{
    /// <summary>
    /// A player query needs a challenge exchange before the player reply, so the one token bounds
    /// both waits.
    /// </summary>
    Task<SteamA2sPlayers> QueryLocalAsync(int port, CancellationToken cancellationToken);
}
