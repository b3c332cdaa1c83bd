/*
 * Carries one external endpoint check as a JSON object whose property names are pinned to the C#
 * names. When the payload omits an optional property, it keeps its initializer default. So a check
 * missing RequiredWhenOnline reads as required, and one missing CheckIntervalSeconds runs every
 * 300 seconds. Missing required strings make deserialization fail.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.RemotePortal;

/// <summary>
/// External endpoint check configuration delivered to the manager.
/// </summary>
public sealed record ExternalCheckDefinition
{
    [JsonPropertyName("CheckId")]
    public required string CheckId { get; init; }

    [JsonPropertyName("ServerId")]
    public required string ServerId { get; init; }

    [JsonPropertyName("ServerName")]
    public required string ServerName { get; init; }

    [JsonPropertyName("DisplayName")]
    public required string DisplayName { get; init; }

    [JsonPropertyName("Protocol")]
    public required string Protocol { get; init; }

    /// <summary>
    /// Has no initializer, so an omitted port reads as 0.
    /// </summary>
    [JsonPropertyName("Port")]
    public int Port { get; init; }

    [JsonPropertyName("Online")]
    public bool Online { get; init; }

    /// <summary>
    /// Defaults to true, unlike Online, which falls back to false when omitted.
    /// </summary>
    [JsonPropertyName("RequiredWhenOnline")]
    public bool RequiredWhenOnline { get; init; } = true;

    [JsonPropertyName("Description")]
    public string Description { get; init; } = string.Empty;

    [JsonPropertyName("CheckIntervalSeconds")]
    public int CheckIntervalSeconds { get; init; } = 300;

    [JsonPropertyName("FailureConfirmationSeconds")]
    public int FailureConfirmationSeconds { get; init; } = 30;

    [JsonPropertyName("FailureThreshold")]
    public int FailureThreshold { get; init; } = 2;

    /// <summary>
    /// Omitted values give 1500 ms, which is 1.5 seconds.
    /// </summary>
    [JsonPropertyName("TimeoutMilliseconds")]
    public int TimeoutMilliseconds { get; init; } = 1500;

    [JsonPropertyName("ChallengeNonce")]
    public string? ChallengeNonce { get; init; }

    /// <summary>
    /// The reply a temporary endpoint echoes when it answers with a value other than the challenge.
    /// </summary>
    [JsonPropertyName("ExpectedReplyNonce")]
    public string? ExpectedReplyNonce { get; init; }

    [JsonPropertyName("TemporaryEndpointReady")]
    public bool TemporaryEndpointReady { get; init; }

    /// <summary>
    /// Nullable, so an absent lease stays null and can be told apart from an explicit 0.
    /// </summary>
    [JsonPropertyName("LeaseSeconds")]
    public int? LeaseSeconds { get; init; }
}
