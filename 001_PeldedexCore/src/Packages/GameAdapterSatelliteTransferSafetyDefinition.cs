/*
 * Immutable settings record whose Provider falls back to None when unset, while both relative
 * paths default to null and the delay to zero.
 */
namespace Peldedex.Core.Packages;

public sealed record GameAdapterSatelliteTransferSafetyDefinition
{
    public GameAdapterSatelliteTransferSafetyProviderKind Provider { get; init; } =
        GameAdapterSatelliteTransferSafetyProviderKind.None;

    public string LobbyLogRelativePath { get; init; }

    public string SaveDataRelativePath { get; init; }

    public int EmptyServerDelaySeconds { get; init; }
}
