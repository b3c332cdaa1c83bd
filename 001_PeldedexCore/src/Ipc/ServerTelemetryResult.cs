using Peldedex.Core.Runtime;

namespace Peldedex.Core.Ipc;

/// <summary>Point-in-time telemetry; it contains no telemetry endpoint or correlation token.</summary>
public sealed record ServerTelemetryResult(
    Guid ProfileId,
    ServerState State,
    DateTimeOffset SampledAtUtc,
    double? CpuPercent,
    long? WorkingSetBytes,
    TimeSpan? Uptime,
    PlayerActivitySnapshot PlayerActivity,
    int? ProcessId = null,
    int? ThreadCount = null,
    string? WorldName = null,
    string? ConnectionIdentifier = null,
    string? ConnectionIdentifierLabel = null,
    int? MaximumPlayers = null,
    ServerReadinessState Readiness = ServerReadinessState.NotRunning,
    string? ReadinessDetail = null,
    string? WorldDisplayLabel = null,
    GameStallWarning? StallWarning = null);
