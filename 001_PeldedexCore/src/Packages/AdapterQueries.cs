using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

/// <summary>
/// Existing GET JSON content-state query with one roster pointer.
/// </summary>
public sealed record GameAdapterHttpQueryDefinition : IGameAdapterRosterQuery
{
    /// <summary>Package-scoped setting that supplies HTTP basic-auth password.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PasswordSettingId { get; init; }

    /// <summary>Optional HTTP basic-auth user name.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UserName { get; init; }

    /// <summary>GET path relative to the connection host root.</summary>
    public required string Path { get; init; }

    /// <summary>JSON Pointer to a roster collection or one roster object.</summary>
    public required string RosterPointer { get; init; }

    /// <summary>Optional pointer relative to each roster entry for a requested name.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NamePointer { get; init; }

    /// <summary>Optional pointer relative to each roster entry for a present boolean.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PresentPointer { get; init; }

    /// <summary>Minimum interval between successful queries.</summary>
    public int MinimumIntervalSeconds { get; init; }

    /// <summary>Whether a present roster object is one anytime-present roster member.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool RosterIsObject { get; init; }

    /// <summary>Whether a present integer roster pointer is an exact player count.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool RosterIsCount { get; init; }
}

/// <summary>
/// Optional package diagnostics that make unconfirmed state repairable.
/// </summary>
public sealed record GameAdapterReadinessDefinition
{
    /// <summary>Whether unconfirmed should stop traffic that is otherwise acceptable.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool UnconfirmedOnly { get; init; }

    /// <summary>Stable probes that prove the package can see current player state.</summary>
    public required IReadOnlyList<string> ReadyProbeIds { get; init; }

    /// <summary>Stable bounded probes that are known to cause unconfirmed.</summary>
    public required IReadOnlyList<string> FailureProbeIds { get; init; }

    /// <summary>Actionable owner message when traffic remains unconfirmed.</summary>
    public required string UnconfirmedMessage { get; init; }

    /// <summary>Current-state message shown when every stable ready probe succeeds.</summary>
    public required string ReadyMessage { get; init; }

    /// <summary>Readiness semantics for repeated ready rungs.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public GameAdapterReadyProbeMatch ReadyProbeMatch { get; init; }
}
