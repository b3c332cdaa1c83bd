/*
 * Declares three local query contracts, each taking a port and a token and returning its own
 * status type or player type.
 */
using System.Security.Cryptography;

namespace Peldedex.Service;

internal interface IGameSpy4Query
{
    Task<GameSpy4Status> QueryLocalAsync(int port, CancellationToken cancellationToken);
}

internal interface ISteamA2sInfoQuery
{
    Task<SteamA2sInfo> QueryLocalAsync(int port, CancellationToken cancellationToken);
}

internal interface ISteamA2sPlayerQuery
{
    Task<SteamA2sPlayers> QueryLocalAsync(int port, CancellationToken cancellationToken);
}
