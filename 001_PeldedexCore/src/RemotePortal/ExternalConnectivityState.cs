/*
 * Holds the outcome of external connectivity checks as an immutable record whose properties
 * serialize to JSON under fixed names. Two factory methods build the states in which no checks
 * run. The update time is stored as a string and parsed into a UTC value only on demand.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace Peldedex.Core.RemotePortal;

public sealed record ExternalConnectivityState
{
    /// <summary>
    /// Keeps every default, so Status is NotConfigured with the default message; a null address
    /// becomes an empty string.
    /// </summary>
    public static ExternalConnectivityState NotConfigured(string? publicAddress = null)
        => new()
        {
            PublicAddress = publicAddress ?? string.Empty
        };

    public static ExternalConnectivityState NotNecessary(string? publicAddress = null)
        => new()
        {
            Status = ExternalConnectivityStatus.NotNecessary,
            Message = "Fixed-port external access testing is not necessary for the active server modes.",
            PublicAddress = publicAddress ?? string.Empty
        };

    [JsonPropertyName("SchemaVersion")]
    public int SchemaVersion { get; init; } = 2;

    [JsonPropertyName("Status")]
    public ExternalConnectivityStatus Status { get; init; }
        = ExternalConnectivityStatus.NotConfigured;

    [JsonPropertyName("Message")]
    public string Message { get; init; }
        = "No external access checks are configured.";

    [JsonPropertyName("PublicAddress")]
    public string PublicAddress { get; init; } = string.Empty;

    [JsonPropertyName("AddressFamily")]
    public string AddressFamily { get; init; } = "IPv4";

    [JsonPropertyName("ObservedBridgeAddress")]
    public string ObservedBridgeAddress { get; init; } = string.Empty;

    [JsonPropertyName("IPv6Status")]
    public string IPv6Status { get; init; } = "Ignored";

    [JsonPropertyName("PortalVersion")]
    public string PortalVersion { get; init; } = string.Empty;

    [JsonPropertyName("UpdatedAt")]
    public string UpdatedAt { get; init; } = string.Empty;

    /// <summary>
    /// Excluded from JSON. Parses UpdatedAt with the invariant culture and reads a time without an
    /// offset as UTC. Returns null when the string is empty or unparsable.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? UpdatedAtUtc
        => DateTimeOffset.TryParse(
            UpdatedAt,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var value)
            ? value
            : null;

    [JsonPropertyName("Checks")]
    public IReadOnlyList<ExternalCheckResult> Checks { get; init; }
        = Array.Empty<ExternalCheckResult>();
}
