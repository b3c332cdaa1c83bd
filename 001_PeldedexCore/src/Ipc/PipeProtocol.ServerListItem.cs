/*
 * Describes one server profile by its identifier, display name, current state and desired state,
 * with an optional crash-recovery time and retired-setting details.
 */
using System.Text.Json.Serialization;
using Peldedex.Core.Runtime;

namespace Peldedex.Core.Ipc;

public sealed record ServerListItem(
    Guid ProfileId,
    string DisplayName,
    ServerState State,
    DesiredServerState DesiredState,
    DateTimeOffset? CrashRecoveryDetectedAtUtc = null)
{
    /// <summary>
    /// Re-declaring the positional property lets the attribute apply to it; the property is still
    /// initialized from the constructor argument, and null values are left out when serializing to
    /// JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? CrashRecoveryDetectedAtUtc { get; init; } = CrashRecoveryDetectedAtUtc;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RetiredMessage { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<RetiredServerSetting>? RetiredSettings { get; init; }
}
