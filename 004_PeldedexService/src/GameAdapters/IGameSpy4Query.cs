/*
 * Queries a GameSpy4 status from a local port, with cancellation.
 */
using System.Buffers;
using System.Net.Sockets;

namespace Peldedex.Service.GameAdapters;

internal interface IGameSpy4Query
{
    Task<GameSpy4Status> QueryLocalAsync(int port, CancellationToken cancellationToken);
}
