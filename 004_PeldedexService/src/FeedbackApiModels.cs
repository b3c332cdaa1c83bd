/*
 * Immutable records describing feedback pairing, poll, challenge and linked-installation replies,
 * with init-only properties. Members marked required must be set whenever an instance is created.
 * The poll reply leaves most of its members nullable, so they may be left unset.
 */
namespace Peldedex.Service;

internal sealed record FeedbackPairingResponse
{
    public required int ProtocolVersion { get; init; }

    public required string PairingId { get; init; }

    public required string UserCode { get; init; }

    public required string DeviceSecret { get; init; }

    public required string VerificationUri { get; init; }

    public required string KeyFingerprint { get; init; }

    public required long ExpiresAt { get; init; }

    public required int PollIntervalSeconds { get; init; }
}

/// <summary>
/// Only State is required here. Every other member is nullable and stays null when it is not set.
/// </summary>
internal sealed record FeedbackPollResponse
{
    public required string State { get; init; }

    public long? ExpiresAt { get; init; }

    public int? PollIntervalSeconds { get; init; }

    public long? AccountId { get; init; }

    public string? DisplayName { get; init; }

    public string? InstallationId { get; init; }

    public string? KeyFingerprint { get; init; }

    /// <summary>
    /// Uses the same challenge record that FeedbackChallengeResponse requires, but here it may be
    /// absent.
    /// </summary>
    public FeedbackChallenge? Challenge { get; init; }
}

internal sealed record FeedbackChallengeResponse
{
    public required int ProtocolVersion { get; init; }

    public required long AccountId { get; init; }

    public required string InstallationId { get; init; }

    public required string Purpose { get; init; }

    public required FeedbackChallenge Challenge { get; init; }

    public required long ServerTime { get; init; }
}

/// <summary>
/// Shared by the poll and challenge replies. All three members must be given when an instance is
/// created.
/// </summary>
internal sealed record FeedbackChallenge
{
    public required string Id { get; init; }

    public required string Nonce { get; init; }

    public required long ExpiresAt { get; init; }
}

internal sealed record FeedbackLinkedResponse
{
    public required string State { get; init; }

    public required string InstallationId { get; init; }

    public required long AccountId { get; init; }

    public required string DisplayName { get; init; }

    public required bool UsageOptIn { get; init; }

    /// <summary>
    /// Required yet nullable: a value must be supplied when the record is created, but that value
    /// may be null.
    /// </summary>
    public required long? LastHeartbeatAt { get; init; }

    public required long ObservedUsageSeconds { get; init; }

    public required int HeartbeatIntervalSeconds { get; init; }

    public required long ServerTime { get; init; }
}
