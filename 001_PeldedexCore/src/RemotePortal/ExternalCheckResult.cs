/*
 * Holds one external reachability check as exchanged in JSON: its settings (port, protocol,
 * interval, timeout, failure threshold), its latest outcome (status, flag, message, latency,
 * consecutive failures) and when it ran and runs next. Each time comes both as text and as a long,
 * and the two computed UTC properties read only the text and are never serialized. Several
 * optional members are left out of output while they hold their default or null.
 */
using System;
using System.Text.Json.Serialization;

namespace Peldedex.Core.RemotePortal;

public sealed record ExternalCheckResult
{
    [JsonPropertyName("CheckId")]
    public string CheckId { get; init; } = string.Empty;

    [JsonPropertyName("ServerId")]
    public string ServerId { get; init; } = string.Empty;

    [JsonPropertyName("ServerName")]
    public string ServerName { get; init; } = string.Empty;

    [JsonPropertyName("DisplayName")]
    public string DisplayName { get; init; } = string.Empty;

    [JsonPropertyName("Protocol")]
    public string Protocol { get; init; } = string.Empty;

    [JsonPropertyName("Port")]
    public int Port { get; init; }

    [JsonPropertyName("Online")]
    public bool Online { get; init; }

    /// <summary>
    /// Defaults to true, so a payload that omits this field reads as true.
    /// </summary>
    [JsonPropertyName("RequiredWhenOnline")]
    public bool RequiredWhenOnline { get; init; } = true;

    [JsonPropertyName("Description")]
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// These defaults of 300, 30, 2 and 1500 remain whenever incoming JSON omits the matching
    /// field, while an explicit 0 replaces them.
    /// </summary>
    [JsonPropertyName("CheckIntervalSeconds")]
    public int CheckIntervalSeconds { get; init; } = 300;

    [JsonPropertyName("FailureConfirmationSeconds")]
    public int FailureConfirmationSeconds { get; init; } = 30;

    [JsonPropertyName("FailureThreshold")]
    public int FailureThreshold { get; init; } = 2;

    [JsonPropertyName("TimeoutMilliseconds")]
    public int TimeoutMilliseconds { get; init; } = 1500;

    [JsonPropertyName("Status")]
    public ExternalCheckStatus Status { get; init; }

    [JsonPropertyName("Flagged")]
    public bool Flagged { get; init; }

    [JsonPropertyName("Message")]
    public string Message { get; init; } = string.Empty;

    [JsonPropertyName("PublicAddress")]
    public string PublicAddress { get; init; } = string.Empty;

    [JsonPropertyName("CheckedAt")]
    public string CheckedAt { get; init; } = string.Empty;

    /// <summary>
    /// Text without an offset is taken as UTC, and text with one is converted, so 14:00 at +02:00
    /// becomes 12:00 at offset zero; empty or unreadable text yields null instead of throwing.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? CheckedAtUtc =>
        DateTimeOffset.TryParse(
            CheckedAt,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out DateTimeOffset parsed)
            ? parsed
            : null;

    [JsonPropertyName("CheckedUnix")]
    public long CheckedUnix { get; init; }

    [JsonPropertyName("NextCheckAt")]
    public string NextCheckAt { get; init; } = string.Empty;

    /// <summary>
    /// Parsed like CheckedAtUtc from NextCheckAt alone; NextCheckUnix is never consulted, so the
    /// two can disagree.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? NextCheckAtUtc =>
        DateTimeOffset.TryParse(
            NextCheckAt,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out DateTimeOffset parsed)
            ? parsed
            : null;

    [JsonPropertyName("NextCheckUnix")]
    public long NextCheckUnix { get; init; }

    [JsonPropertyName("LatencyMs")]
    public int? LatencyMs { get; init; }

    [JsonPropertyName("ConsecutiveFailures")]
    public int ConsecutiveFailures { get; init; }

    /// <summary>
    /// The getter always returns false and init discards its input, so an incoming value is
    /// accepted and dropped, and the property is never written out.
    /// </summary>
    [JsonPropertyName("TemporaryEndpointReady")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool TemporaryEndpointReady { get => false; init { } }

    /// <summary>
    /// Without a JsonPropertyName it is named by the serializer's policy, and it is written only
    /// when true.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsStale { get; init; }

    /// <summary>
    /// "peldedex.ca" when the result came by that route, which keeps it fresh for longer; null otherwise.
    /// </summary>
    [JsonPropertyName("EvidenceRoute")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EvidenceRoute { get; init; }

    /// <summary>
    /// The real status, flag and message of a row shown as stale, so a later read can bring them back.
    /// </summary>
    [JsonPropertyName("SavedEvidence")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalCheckSavedEvidence? SavedEvidence { get; init; }
}
