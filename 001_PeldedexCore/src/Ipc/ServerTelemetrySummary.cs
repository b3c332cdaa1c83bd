using System.Text.Json.Serialization;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;

namespace Peldedex.Core.Ipc;

/// <summary>
/// Live server-telemetry summary: process working set, uptime, player activity, join target, maximum players,
/// readiness state with optional detail, world display text and an optional stall summary.
/// </summary>
public sealed record ServerTelemetrySummary(
    long? WorkingSetBytes,
    TimeSpan? Uptime,
    ServerPlayerActivitySummary PlayerActivity,
    ServerJoinIdentifier? JoinIdentifier = null,
    int? MaximumPlayers = null,
    ServerReadinessState Readiness = ServerReadinessState.NotRunning,
    string? ReadinessDetail = null,
    string? WorldDisplay = null,
    GameAdapterConnectionIdentifierKind? ConnectionIdentifierKind = null,
    string? WorldDisplayLabel = null,
    string? StallSummary = null);
