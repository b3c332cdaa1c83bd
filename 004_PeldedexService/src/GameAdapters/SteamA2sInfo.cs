/*
 * Carries one A2S_INFO probe's player count, optional capacity and map flag.
 */
namespace Peldedex.Service.GameAdapters;

internal sealed record SteamA2sInfo(
    int ReportedCount,
    int? MaximumPlayers = null,
    bool HasMap = true);
