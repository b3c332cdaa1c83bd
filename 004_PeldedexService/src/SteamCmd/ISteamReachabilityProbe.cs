/*
 * Asynchronous yes-or-no check of whether Steam can be reached.
 */
namespace Peldedex.Service.SteamCmd;

internal interface ISteamReachabilityProbe
{
    Task<bool> IsReachableAsync(CancellationToken cancellationToken);
}
