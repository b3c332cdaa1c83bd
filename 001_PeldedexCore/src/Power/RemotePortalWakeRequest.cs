using System.Text.Json.Serialization;

namespace Peldedex.Core.Power;

/// <summary>
/// A request to wake this PC, as it is read from and written to JSON.
/// </summary>
public sealed record RemotePortalWakeRequest
{
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    // Who asked for the wake and through what.
    [JsonPropertyName("source")]
    public string? Source { get; init; }

    /// <summary>
    /// Ignored for Discord requests.
    /// </summary>
    [JsonPropertyName("by")]
    public string? By { get; init; }

    [JsonPropertyName("createdAt")]
    public DateTimeOffset? CreatedAt { get; init; }

    // Which server the wake meant to start.
    [JsonPropertyName("serverName")]
    public string? ServerName { get; init; }

    // Whether the wake signal went out; absent until the Waker has answered.
    [JsonPropertyName("sent")]
    public bool? Sent { get; init; }

    /// <summary>
    /// This is not nullable, so a missing "packets" reads as 0, which the details show as plain
    /// "sent".
    /// </summary>
    [JsonPropertyName("packets")]
    public int Packets { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    // How the request ended.
    [JsonPropertyName("outcome")]
    public string? Outcome { get; init; }

    /// <summary>
    /// Describe knows "cancelled", "pickup" and "send"; any other value, or none, reads as not
    /// waking in time.
    /// </summary>
    [JsonPropertyName("failedStep")]
    public string? FailedStep { get; init; }

    [JsonPropertyName("finishedAt")]
    public DateTimeOffset? FinishedAt { get; init; }

    [JsonPropertyName("awakeAt")]
    public DateTimeOffset? AwakeAt { get; init; }

    [JsonPropertyName("wakerName")]
    public string? WakerName { get; init; }
}
