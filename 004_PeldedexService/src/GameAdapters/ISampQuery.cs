/*
 * Queries a SA-MP status from a local port, with cancellation.
 */
using System.Buffers.Binary;
using System.Net.Sockets;

namespace Peldedex.Service.GameAdapters;

internal interface ISampQuery
{
    Task<SampQueryStatus> QueryLocalAsync(int port, CancellationToken cancellationToken);
}
