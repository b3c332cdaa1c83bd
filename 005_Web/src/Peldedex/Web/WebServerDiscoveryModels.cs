/*
 * Immutable records for a server's distribution source and named network ports.
 */
namespace Peldedex.Web;

internal sealed record WebServerDistribution(string Provider, uint? SteamAppId);

internal sealed record WebServerNetwork(IReadOnlyDictionary<string, int> Ports);
