/*
 * Bundles what the bridge reports to the manager: versions, public IPv4 address, command results,
 * an optional snapshot and optional check definitions, for System.Text.Json serialization.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.RemotePortal;

/// <summary>
/// Request sent from the bridge to the manager.
/// </summary>
public sealed record RemotePortalBridgeRequest
{
    public required string Type { get; init; }

    public required string ManagerVersion { get; init; }

    public required string BridgeVersion { get; init; }

    [JsonPropertyName("PublicIPv4")]
    public string? PublicIpv4 { get; init; }

    [JsonPropertyName("ForceExternalCheck")]
    public bool ForceExternalCheck { get; init; }

    /// <summary>
    /// When null, the whole ExternalChecks key is left out of the written JSON rather than written
    /// as null.
    /// </summary>
    [JsonPropertyName("ExternalChecks")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ExternalCheckDefinition>? ExternalChecks { get; init; }

    /// <summary>
    /// Starts as an empty array, so a request built without results serializes Results as [] rather
    /// than null.
    /// </summary>
    public IReadOnlyList<RemotePortalCommandResult> Results { get; init; }
        = Array.Empty<RemotePortalCommandResult>();

    public RemotePortalSnapshot? Snapshot { get; init; }
}
