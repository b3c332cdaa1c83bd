/*
 * Holds the accepted player names and the count the server reported.
 */
namespace Peldedex.Service.GameAdapters;

internal sealed record SteamA2sPlayers(IReadOnlyList<string> Names, int ReportedCount);
