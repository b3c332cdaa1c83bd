/*
 * Records holding a server profile's status, telemetry and join details, with some tuned for JSON
 * output.
 */
using Peldedex.Core.Presentation;
using Peldedex.Core.Runtime;
using System.Text.Json.Serialization;

namespace Peldedex.Web;

internal sealed record WebServerStatus(
    Guid ProfileId,
    ServerState State,
    DesiredServerState DesiredState,
    DateTimeOffset UpdatedAtUtc,
    string? LastError,
    int? ProcessId,
    DateTimeOffset? CrashRecoveryDetectedAtUtc = null)
{
    /// <summary>
    /// Left out of JSON output when null, so the property appears only once a note is set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CrashRestartNote { get; init; }
}

internal sealed record WebServerTelemetry(
    long? WorkingSetBytes,
    TimeSpan? Uptime,
    int? MaximumPlayers,
    WebCurrentPlayerActivity PlayerActivity,
    WebJoinIdentifier JoinIdentifier,
    ServerReadinessState Readiness,
    string? ReadinessDetail,
    string? WorldDisplay,
    string? WorldDisplayLabel = null,
    string? StallSummary = null)
{
    /// <summary>
    /// If no initializer sets it, this defaults to the presentation built with both inputs null.
    /// </summary>
    public WorldPresentation World { get; init; } = ServerTilePresentation.World(null, null);
}

internal sealed record WebJoinIdentifier(string Kind, string Label, string? Value)
{
    /// <summary>
    /// Defaults to fixed placeholder text; nothing here derives it from Value.
    /// </summary>
    public string DisplayValue { get; init; } = "Not available";
}
