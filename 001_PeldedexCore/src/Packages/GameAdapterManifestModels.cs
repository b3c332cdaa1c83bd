/*
 * Immutable records that describe, for a game adapter manifest, how players are tracked through
 * probe ids and how settings documents are written. A player definition may carry a world
 * presentation, and a settings document holds mappings, each of which may select an existing
 * object.
 */
namespace Peldedex.Core.Packages;

using System.Collections.Generic;
using System.Text.Json.Serialization;

public sealed record GameAdapterPlayerDefinition
{
    public GameAdapterPlayerProviderKind Provider { get; init; }

    public string? ActivityLogProbeId { get; init; }

    public string? CurrentPlayersProbeId { get; init; }

    /// <summary>
    /// Marked required, so object initializers and System.Text.Json deserialization must both
    /// supply these lists, though an empty list is accepted.
    /// </summary>
    public required IReadOnlyList<string> JoinProbeIds { get; init; }

    public required IReadOnlyList<string> LeaveProbeIds { get; init; }

    public string? MaximumPlayersSettingId { get; init; }

    public string? JoinMetadataProbeId { get; init; }

    public GameAdapterConnectionIdentifierKind? ConnectionIdentifierKind { get; init; }

    public string? WorldNameProbeId { get; init; }

    /// <summary>
    /// The attribute drops this property from written JSON when it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterWorldPresentationDefinition? WorldPresentation { get; init; }
}

public sealed record GameAdapterWorldPresentationDefinition
{
    public required string Label { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so two presentations holding equal choices
    /// in different list instances are not equal.
    /// </summary>
    public required IReadOnlyList<GameAdapterSettingChoice> ValueLabels { get; init; }
}

public sealed record GameAdapterSettingsDocumentDefinition
{
    public required string Id { get; init; }

    public GameAdapterSettingsDocumentKind Kind { get; init; }

    public required string RelativePath { get; init; }

    public GameAdapterSettingsWriteMode WriteMode { get; init; }

    public string? Container { get; init; }

    public required IReadOnlyList<GameAdapterSettingsMapping> Mappings { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterRoleCredentialsDefinition? RoleCredentials { get; init; }
}

public sealed record GameAdapterSettingsMapping
{
    public GameAdapterDocumentValueSourceKind SourceKind { get; init; }

    public required string SourceValue { get; init; }

    public required string Destination { get; init; }

    public GameAdapterDocumentValueKind ValueKind { get; init; }

    /// <summary>
    /// The three optional members from here down are likewise left out of written JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterExistingObjectSelection? ExistingObject { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TrueValue { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FalseValue { get; init; }
}

public sealed record GameAdapterExistingObjectSelection
{
    /// <summary>
    /// All three members are required, so a selection cannot be built or deserialized with any of
    /// them missing.
    /// </summary>
    public required string ArrayPointer { get; init; }

    public required string IdentityProperty { get; init; }

    public required string IdentityValue { get; init; }
}
