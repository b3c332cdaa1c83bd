/*
 * Immutable records that split a server summary into package identity with its distribution,
 * network ports, lifecycle status and telemetry; being records, they compare by value.
 */
using Peldedex.Core.Runtime;

namespace Peldedex.Web;

internal sealed record WebServerPackageIdentity(
    string PackageId,
    string DisplayName,
    string PackageVersion,
    string AccentColor,
    WebServerDistribution Distribution);

/// <summary>
/// SteamAppId is nullable, so a distribution may carry no app id.
/// </summary>
internal sealed record WebServerDistribution(string Provider, uint? SteamAppId);

internal sealed record WebServerNetwork(
    IReadOnlyDictionary<string, int> Ports);

internal sealed record WebServerStatus(
    Guid ProfileId,
    ServerState State,
    DesiredServerState DesiredState,
    DateTimeOffset UpdatedAtUtc,
    string? LastError,
    int? ProcessId,
    DateTimeOffset? CrashRecoveryDetectedAtUtc = null);

/// <summary>
/// WorldDisplay is the only required string here; the codes, readiness detail and label may be
/// null.
/// </summary>
internal sealed record WebServerTelemetry(
    long? WorkingSetBytes,
    TimeSpan? Uptime,
    int? MaximumPlayers,
    WebCurrentPlayerActivity? PlayerActivity,
    string? CoreKeeperGameId,
    string? ValheimJoinCode,
    string? WindRoseInviteCode,
    ServerReadinessState Readiness,
    string? ReadinessDetail,
    string WorldDisplay,
    string? WorldDisplayLabel = null);
