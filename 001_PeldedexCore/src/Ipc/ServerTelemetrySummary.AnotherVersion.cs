using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;

namespace Peldedex.Core.Ipc;

/// <summary>
/// Server telemetry snapshot.
/// </summary>
public sealed record ServerTelemetrySummary(
    long? WorkingSetBytes,
    TimeSpan? Uptime,
    ServerPlayerActivitySummary PlayerActivity,
    string? CoreKeeperGameId = null,
    string? ValheimJoinCode = null,
    string? WindRoseInviteCode = null,
    int? MaximumPlayers = null,
    ServerReadinessState Readiness = ServerReadinessState.NotRunning,
    string? ReadinessDetail = null,
    string? WorldDisplay = null,
    GameAdapterConnectionIdentifierKind? ConnectionIdentifierKind = null,
    string? WorldDisplayLabel = null);
