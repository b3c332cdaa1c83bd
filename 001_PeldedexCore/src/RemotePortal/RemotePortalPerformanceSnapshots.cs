/*
 * Defines the JSON shape of a one-shot performance snapshot: a top-level record holds the
 * generation time, a static section, a system section and a list of per-server entries.
 * JsonPropertyName fixes each wire name, so a serializer naming policy does not rename these keys.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Peldedex.Core.RemotePortal;

/// <summary>
/// One-shot snapshot of management-surface performance data: host-level
/// data plus per-server CPU, RAM, uptime, and online player count.
/// </summary>
public sealed record RemotePortalPerformanceSnapshot
{
    /// <summary>
    /// Not marked required, so an unset value serializes as the default DateTimeOffset.
    /// </summary>
    [JsonPropertyName("GeneratedAt")]
    public DateTimeOffset GeneratedAt { get; init; }

    [JsonPropertyName("Static")]
    public required RemotePortalPerformanceStaticSnapshot Static { get; init; }

    [JsonPropertyName("System")]
    public required RemotePortalPerformanceSystemSnapshot System { get; init; }

    /// <summary>
    /// Defaults to an empty array when not set. The global:: prefix is needed because the property
    /// named System hides the System namespace inside this record.
    /// </summary>
    [JsonPropertyName("Servers")]
    public IReadOnlyList<RemotePortalServerPerformanceSnapshot> Servers { get; init; }
        = global::System.Array.Empty<RemotePortalServerPerformanceSnapshot>();
}

/// <summary>
/// CpuPercent, MemoryMB and OnlinePlayers are nullable, so a server can be listed without those
/// readings. PlayersReliable is a separate flag carried alongside the player count.
/// </summary>
public sealed record RemotePortalServerPerformanceSnapshot(
    [property: JsonPropertyName("ProfileId")] string ProfileId,
    [property: JsonPropertyName("DisplayName")] string DisplayName,
    [property: JsonPropertyName("PackageId")] string PackageId,
    [property: JsonPropertyName("AccentColor")] string? AccentColor,
    [property: JsonPropertyName("State")] string State,
    [property: JsonPropertyName("CpuPercent")] double? CpuPercent,
    [property: JsonPropertyName("MemoryMB")] double? MemoryMB,
    [property: JsonPropertyName("Uptime")] string Uptime,
    [property: JsonPropertyName("OnlinePlayers")] int? OnlinePlayers,
    [property: JsonPropertyName("PlayersReliable")] bool PlayersReliable);
