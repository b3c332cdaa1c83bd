/*
 * Records for server management results: full details for one server profile, a status summary,
 * and player activity. Optional members marked with JsonIgnore WhenWritingNull are dropped from
 * serialized JSON when null, so those fields are absent rather than written as null.
 */
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Ipc;

public sealed partial record ServerManagementDetailsResult(
    Guid ProfileId,
    string DisplayName,
    ServerStatus Status,
    IReadOnlyList<EditableServerSetting> Settings,
    GamePackageManagementFacts Package,
    GamePackageCapabilities? Capabilities = null,
    SaveProviderPresentation? SavePresentation = null)
{
    /// <summary>
    /// Defaults to an empty list, so a result built without prerequisites serializes an empty
    /// array, not null.
    /// </summary>
    public IReadOnlyList<GameLibraryRequirement> Prerequisites { get; init; } = [];
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ArtworkPngBase64 { get; init; }
    public bool SupportsPermanentRemoval { get; init; }
    public string? PermanentRemovalUnavailableReason { get; init; }
}

public sealed partial record ServerManagementStatusSummary(
    Guid ProfileId,
    ServerState State,
    DesiredServerState DesiredState,
    DateTimeOffset UpdatedAtUtc,
    string? LastError,
    int? ProcessId,
    DateTimeOffset? CrashRecoveryDetectedAtUtc = null)
{
    /// <summary>
    /// Declaring the property explicitly, initialized from the positional parameter, replaces the
    /// generated one so it can carry the attribute.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? CrashRecoveryDetectedAtUtc { get; init; } = CrashRecoveryDetectedAtUtc;
}

public sealed record ServerPlayerActivitySummary(
    int? OnlineCount,
    IReadOnlyList<string> OnlinePlayerNames,
    bool IsReliable,
    string? Detail)
{
    /// <summary>
    /// Left unset, this flag is omitted from JSON entirely rather than written as false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? RosterIsReliable { get; init; }

    /// <summary>When each player on the roster came online, keyed by name.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, DateTimeOffset>? OnlineSinceUtc { get; init; }
}
