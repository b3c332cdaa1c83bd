/*
 * Carries the count reported in a Steam A2S info response.
 */
namespace Peldedex.Service;

internal sealed record SteamA2sInfo(int ReportedCount);
