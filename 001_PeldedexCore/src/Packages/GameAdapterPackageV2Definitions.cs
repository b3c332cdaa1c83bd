/*
 * Declares immutable record shapes for manifest sections covering first-run behaviour, firewall
 * endpoints, transfer safety and save roots. The codec's validators enforce their ranges and
 * references.
 */
using Peldedex.Core.Networking;

namespace Peldedex.Core.Packages;

public sealed record GameAdapterFirstRunDefinition(
    GameAdapterFirstRunProviderKind Provider,
    int TimeoutMilliseconds,
    int MaximumWatchedFiles,
    int MaximumClockSkewMilliseconds,
    bool PublishesLocalAdministrationMaterial);

/// <summary>
/// StartOffset and EndOffset extend the referenced port's minimum and maximum when the rule's port
/// range is computed.
/// </summary>
public sealed record GameAdapterFirewallDefinition(
    string Id,
    string PortId,
    string DisplayName,
    string ExecutableRelativePath,
    GameAdapterFirewallDirection Direction,
    ushort StartOffset,
    ushort EndOffset,
    IReadOnlyList<GameAdapterFirewallProfile>? NetworkProfiles,
    GameAdapterCondition? When,
    GameAdapterExternalProbeKind ExternalProbe,
    GameAdapterNetworkProtocol Protocol);

public sealed record GameAdapterSatelliteTransferSafetyDefinition(
    GameAdapterSatelliteTransferSafetyProviderKind Provider,
    string? LobbyLogRelativePath,
    string? SaveDataRelativePath,
    int EmptyServerDelaySeconds);

public sealed record GameAdapterSaveRootDefinition(
    string Id,
    string DisplayName,
    string RelativePath,
    GameAdapterSaveProviderKind Provider)
{
    /// <summary>
    /// Compares the four declared fields, strings by ordinal comparison, and returns false for
    /// null.
    /// </summary>
    public bool SpecificationEquals(GameAdapterSaveRootDefinition? other) =>
        other is not null &&
        string.Equals(Id, other.Id, System.StringComparison.Ordinal) &&
        string.Equals(DisplayName, other.DisplayName, System.StringComparison.Ordinal) &&
        string.Equals(RelativePath, other.RelativePath, System.StringComparison.Ordinal) &&
        Provider == other.Provider;
}
