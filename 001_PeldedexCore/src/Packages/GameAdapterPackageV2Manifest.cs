/*
 * Defines the shape of a version 2 game adapter package manifest and its presentation section as
 * immutable records serialized with System.Text.Json. Members marked required must be set when a
 * record is created. Optional members are either nullable or value types that fall back to their
 * defaults. Some optional members are left out of written JSON when null.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

public sealed record GameAdapterPackageV2Manifest
{
    public required string PackageId { get; init; }

    public required string PublisherId { get; init; }

    public required string PackageVersion { get; init; }

    /// <summary>
    /// Sequence and PublishedAtUtc are not required, so a manifest that omits them carries zero and
    /// the default DateTimeOffset.
    /// </summary>
    public long Sequence { get; init; }

    public DateTimeOffset PublishedAtUtc { get; init; }

    public required string MinimumPeldedexVersion { get; init; }

    /// <summary>
    /// Null leaves the upper Peldedex version bound open, while the minimum version is always
    /// required.
    /// </summary>
    public string? MaximumPeldedexVersion { get; init; }

    public required GameAdapterPresentationDefinition Presentation { get; init; }

    public required GameAdapterDistributionDefinition Distribution { get; init; }

    public required GameAdapterCapabilityDefinition Capabilities { get; init; }

    public required IReadOnlyList<GameAdapterSettingDefinition> Settings { get; init; }

    public required IReadOnlyList<GameAdapterPortDefinition> Ports { get; init; }

    public required GameAdapterLaunchDefinition Launch { get; init; }

    public required GameAdapterProcessDefinition Process { get; init; }

    public required IReadOnlyList<GameAdapterProbeDefinition> Probes { get; init; }

    public required GameAdapterReadinessDefinition Readiness { get; init; }

    public required GameAdapterPlayerDefinition Players { get; init; }

    public required IReadOnlyList<GameAdapterSettingsDocumentDefinition> SettingsDocuments { get; init; }

    public required GameAdapterSaveDefinition SaveData { get; init; }

    /// <summary>
    /// This member is optional but has no ignore condition, so a missing value is still written as
    /// an explicit null.
    /// </summary>
    public GameAdapterSatelliteTransferSafetyDefinition? SatelliteTransferSafety { get; init; }

    public required IReadOnlyList<GameAdapterFirewallDefinition> Firewall { get; init; }

    public required IReadOnlyList<GameAdapterPrerequisiteDefinition> Prerequisites { get; init; }

    public required IReadOnlyList<GameAdapterPackageFile> Files { get; init; }

    /// <summary>
    /// StallRules and Mods are omitted from written JSON when null, so a manifest without them
    /// serializes with no such keys at all.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<GameAdapterStallRuleDefinition>? StallRules { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterModsDefinition? Mods { get; init; }
}

public sealed record GameAdapterPresentationDefinition
{
    public required string DisplayName { get; init; }

    public required string Description { get; init; }

    public required string TileColor { get; init; }

    public required string ConnectionSummary { get; init; }

    /// <summary>
    /// Like MaximumInstances below, this count is not required and reads as zero when absent.
    /// </summary>
    public long EstimatedRequiredDiskBytes { get; init; }

    public int MaximumInstances { get; init; }

    public string? IconPath { get; init; }

    /// <summary>
    /// Unlike IconPath, which is written as null, PrimaryLogRelativePath and StoreUrl are dropped
    /// from the output when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PrimaryLogRelativePath { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StoreUrl { get; init; }
}
