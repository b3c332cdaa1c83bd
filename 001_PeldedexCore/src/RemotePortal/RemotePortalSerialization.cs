/*
 * Records describing the bridge's external reachability checks and a profile's remote start
 * password state. ExternalConnectivityState is read and written as JSON under fixed property
 * names; its defaults describe the case where no checks are configured, and two factory methods
 * build the not-configured and not-necessary states.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.RemotePortal;

/// <summary>
/// CheckedAt stays a raw string, so no timestamp parsing happens here.
/// </summary>
public sealed record ExternalCheckSavedEvidence(
    ExternalCheckStatus Status,
    bool Flagged,
    string Message,
    string CheckedAt);

/// <summary>
/// Diagnostic state for external reachability of the bridge.
/// </summary>
public sealed record ExternalConnectivityState
{
    /// <summary>
    /// JSON that omits this property still yields 2, because System.Text.Json keeps the initializer
    /// value for absent members.
    /// </summary>
    [JsonPropertyName("SchemaVersion")]
    public int SchemaVersion { get; init; } = 2;

    [JsonPropertyName("Status")]
    public ExternalConnectivityStatus Status { get; init; } = ExternalConnectivityStatus.NotConfigured;

    [JsonPropertyName("Message")]
    public string Message { get; init; } = "No external access checks are configured.";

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
    /// Parsed on each read using the invariant culture. A string without an offset is taken as UTC;
    /// one with an offset such as +02:00 is shifted to UTC. An empty or unparseable UpdatedAt gives
    /// null.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? UpdatedAtUtc =>
        DateTimeOffset.TryParse(
            UpdatedAt,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var value)
            ? value
            : null;

    [JsonPropertyName("Checks")]
    public IReadOnlyList<ExternalCheckResult> Checks { get; init; } = Array.Empty<ExternalCheckResult>();

    /// <summary>
    /// Only PublicAddress is set, and null becomes an empty string.
    /// </summary>
    public static ExternalConnectivityState NotConfigured(string? publicAddress = null) =>
        new() { PublicAddress = publicAddress ?? string.Empty };

    /// <summary>
    /// Sets only Status, Message and PublicAddress; every other member keeps its default.
    /// </summary>
    public static ExternalConnectivityState NotNecessary(string? publicAddress = null) =>
        new()
        {
            Status = ExternalConnectivityStatus.NotNecessary,
            Message = "Fixed-port external access testing is not necessary for the active server modes.",
            PublicAddress = publicAddress ?? string.Empty
        };
}

public sealed record RemoteStartPasswordStatus(
    Guid ProfileId,
    bool Supported,
    bool HasStoredPassword,
    bool HasPassword,
    string Detail);
