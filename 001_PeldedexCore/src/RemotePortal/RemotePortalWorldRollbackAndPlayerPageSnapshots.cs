/*
 * Immutable positional records carry world rollback state and a player-facing server page through
 * System.Text.Json. Each JSON key is pinned by an attribute, so a camelCase naming policy won't
 * rename it. The types only nest in a fixed tree.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Peldedex.Core.RemotePortal;

public sealed record RemotePortalWorldRollbackSnapshot(
    [property: JsonPropertyName("Enabled")]
    bool Enabled,
    [property: JsonPropertyName("Detail")]
    string Detail,
    [property: JsonPropertyName("Points")]
    IReadOnlyList<RemotePortalWorldRollbackPointSnapshot> Points);

/// <summary>
/// DateTimeOffset serializes with its UTC offset, so capture times stay comparable across zones.
/// </summary>
public sealed record RemotePortalWorldRollbackPointSnapshot(
    [property: JsonPropertyName("Id")]
    string Id,
    [property: JsonPropertyName("CapturedAt")]
    DateTimeOffset CapturedAt);

/// <summary>
/// Record equality compares the list properties by reference, not by their contents.
/// </summary>
public sealed record RemotePortalPlayerPageSnapshot(
    [property: JsonPropertyName("Token")]
    string Token,
    [property: JsonPropertyName("ServerName")]
    string ServerName,
    [property: JsonPropertyName("Summary")]
    string Summary,
    [property: JsonPropertyName("Required")]
    IReadOnlyList<RemotePortalPlayerModSnapshot> Required,
    [property: JsonPropertyName("Optional")]
    IReadOnlyList<RemotePortalPlayerModSnapshot> Optional,
    [property: JsonPropertyName("ServerOnly")]
    IReadOnlyList<string> ServerOnly,
    [property: JsonPropertyName("CollectionUrl")]
    string CollectionUrl,
    [property: JsonPropertyName("PackFileName")]
    string PackFileName,
    [property: JsonPropertyName("PackBase64")]
    string PackBase64);

/// <summary>
/// Required and Optional lists share this shape, while ServerOnly holds plain strings.
/// </summary>
public sealed record RemotePortalPlayerModSnapshot(
    [property: JsonPropertyName("Title")]
    string Title,
    [property: JsonPropertyName("VersionNumber")]
    string VersionNumber,
    [property: JsonPropertyName("Url")]
    string Url);
