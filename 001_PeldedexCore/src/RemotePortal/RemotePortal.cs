/*
 * Plain data records that System.Text.Json reads and writes for a remote portal exchange. One is a
 * bridge response carrying status counts, capabilities, update endpoint details and pending
 * commands; the other is a package manifest listing files with their lengths and SHA-256 values.
 * The types hold no logic, and each JsonPropertyName repeats its property name, so those JSON keys
 * stay fixed even if a property is renamed.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.RemotePortal;

public sealed record RemotePortalBridgeResponse
{
    public bool Success { get; init; }
    public string Message { get; init; }
    public string? PortalVersion { get; init; }
    public int ActiveViewers { get; init; }
    public int ActiveUsers { get; init; }
    public int ViewerWindowSeconds { get; init; }
    public bool SyncRequested { get; init; }
    [JsonPropertyName("PortalCapabilities")]
    public IReadOnlyList<string>? PortalCapabilities { get; init; } = [];
    [JsonPropertyName("PortalUpdateEndpoint")]
    public string? PortalUpdateEndpoint { get; init; }
    [JsonPropertyName("PortalUpdateSigningKeyId")]
    public string? PortalUpdateSigningKeyId { get; init; }
    [JsonPropertyName("ExternalProbeProtocols")]
    public IReadOnlyList<string>? ExternalProbeProtocols { get; init; } = [];
    /// <summary>
    /// It has no JsonPropertyName, so its key follows whatever naming policy the serializer options
    /// apply.
    /// </summary>
    public IReadOnlyList<RemotePortalCommand> Commands { get; init; } = [];
    [JsonPropertyName("ExternalConnectivity")]
    public ExternalConnectivityState? ExternalConnectivity { get; init; }
    /// <summary>
    /// JsonIgnore keeps both byte counts out of the payload in either direction, so they stay 0
    /// unless set in code.
    /// </summary>
    [JsonIgnore]
    public int SerializedRequestBytes { get; init; }
    [JsonIgnore]
    public int SerializedResponseBytes { get; init; }
}

public sealed record RemotePortalPackageManifest
{
    [JsonPropertyName("PackageType")]
    public string PackageType { get; init; } = string.Empty;
    [JsonPropertyName("SchemaVersion")]
    public int SchemaVersion { get; init; }
    [JsonPropertyName("DisplayName")]
    public string DisplayName { get; init; } = string.Empty;
    [JsonPropertyName("Version")]
    public string Version { get; init; } = string.Empty;
    [JsonPropertyName("MinimumCurrentVersion")]
    public string MinimumCurrentVersion { get; init; } = string.Empty;
    [JsonPropertyName("MaximumCurrentVersion")]
    public string MaximumCurrentVersion { get; init; } = string.Empty;
    [JsonPropertyName("UpdaterProtocol")]
    public string UpdaterProtocol { get; init; } = string.Empty;
    [JsonPropertyName("SigningAlgorithm")]
    public string SigningAlgorithm { get; init; } = string.Empty;
    [JsonPropertyName("SigningKeyId")]
    public string SigningKeyId { get; init; } = string.Empty;
    [JsonPropertyName("Files")]
    public IReadOnlyList<RemotePortalPackageFile> Files { get; init; } = [];
}

public sealed record RemotePortalPackageFile
{
    [JsonPropertyName("Path")]
    public string Path { get; init; } = string.Empty;
    /// <summary>
    /// A long, so file sizes above the int range of about 2 GB still fit.
    /// </summary>
    [JsonPropertyName("Length")]
    public long Length { get; init; }
    [JsonPropertyName("Sha256")]
    public string Sha256 { get; init; } = string.Empty;
    [JsonPropertyName("Install")]
    public bool Install { get; init; }
}
