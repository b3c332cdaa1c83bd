/*
 * Reports whether Steam's public endpoints accept TCP connections. It tries each host in order,
 * and the first successful connect returns true. Each attempt gets its own five-second timeout,
 * linked to the caller's token.
 */
using System.Net.Sockets;

namespace Peldedex.Service.SteamCmd;

/// <summary>Bounded TCP probe of Steam's public endpoints.</summary>
internal sealed class SteamReachabilityProbe : ISteamReachabilityProbe
{
    internal static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(5);
    private static readonly (string Host, int Port)[] Endpoints =
    [
        ("api.steampowered.com", 443),
        ("store.steampowered.com", 443),
    ];

    public async Task<bool> IsReachableAsync(CancellationToken cancellationToken)
    {
        foreach (var endpoint in Endpoints)
        {
            // A fresh linked source for each endpoint means one host's timeout does not cut short
            // the next attempt.
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            attempt.CancelAfter(AttemptTimeout);
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(endpoint.Host, endpoint.Port, attempt.Token).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A slow or filtered endpoint is only one observation.
            }
            catch (SocketException)
            {
                // Try the next host before reporting Steam unavailable.
            }
        }

        // Reached only after every endpoint has timed out or refused the connection.
        return false;
    }
}
