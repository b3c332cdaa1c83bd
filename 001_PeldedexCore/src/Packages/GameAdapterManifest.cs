using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

/// <summary>
/// Package provider family that selects how live players are observed.
/// </summary>
public sealed record GameAdapterPlayerDefinition
{
    /// <summary>Observation transport.</summary>
    public GameAdapterPlayerProviderKind Provider { get; init; }

    /// <summary>Probe whose lines provide join and departure deltas.</summary>
    public string? ActivityLogProbeId { get; init; }

    /// <summary>Probe whose output replaces the current player collection.</summary>
    public string? CurrentPlayersProbeId { get; init; }

    /// <summary>Probes that add players on startup and as activity-log deltas arrive.</summary>
    public required IReadOnlyList<string> JoinProbeIds { get; init; }

    /// <summary>Probes that remove players on shutdown and as activity-log deltas arrive.</summary>
    public required IReadOnlyList<string> LeaveProbeIds { get; init; }

    /// <summary>Package-declared setting that remains authoritative for slot count.</summary>
    public string? MaximumPlayersSettingId { get; init; }

    /// <summary>Probe that emits player name, zero-based identifier and connection address.</summary>
    public string? JoinMetadataProbeId { get; init; }

    /// <summary>How join metadata identifies the player connection.</summary>
    public GameAdapterConnectionIdentifierKind? ConnectionIdentifierKind { get; init; }

    /// <summary>Optional probe that supplies an active server’s world name.</summary>
    public string? WorldNameProbeId { get; init; }

    /// <summary>Package-scoped setting that supplies an active world name.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WorldNameSettingId { get; init; }

    /// <summary>How complete specified setting values are rendered into a running world name.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterWorldPresentationDefinition? WorldPresentation { get; init; }
}

/// <summary>
/// World-name rendering from package-owned label-state tokens.
/// </summary>
public sealed record GameAdapterWorldPresentationDefinition
{
    /// <summary>Bracketed world label; each {_state} is replaced by a time-sequenced lifecycle value.</summary>
    public required string Label { get; init; }

    /// <summary>Package-declared state tokens in deterministic presentation order.</summary>
    public required IReadOnlyList<GameAdapterSettingChoice> ValueLabels { get; init; }

    /// <summary>World-name value rendered while no values are specified or pending.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EmptyLabel { get; init; }
}
