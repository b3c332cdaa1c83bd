/*
 * Immutable record of a bridge session's start time, byte sizes and probe and sync counts; a
 * default instance has zero counters and DateTimeOffset.MinValue.
 */
namespace Peldedex.Core.RemotePortal;

public sealed record RemotePortalBridgeSessionTelemetry
{
    public DateTimeOffset StartedAtUtc { get; init; }

    public long RequestBytes { get; init; }

    public long ResponseBytes { get; init; }

    public long LastRequestBytes { get; init; }

    public long LastResponseBytes { get; init; }

    public long PresenceProbeCount { get; init; }

    public long FullSyncCount { get; init; }
}
