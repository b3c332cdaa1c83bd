/*
 * Declares the contract for a loopback query and its result: a reported count plus player names.
 */
using System.Buffers.Binary;
using System.Net.Sockets;

namespace Peldedex.Service.GameAdapters;

internal interface ISampQueryClient
{
    Task<SampQueryStatus?> QueryLocalAsync(int port, CancellationToken cancellationToken);
}

internal sealed record SampQueryStatus(int ReportedCount, IReadOnlyList<string> Names);
