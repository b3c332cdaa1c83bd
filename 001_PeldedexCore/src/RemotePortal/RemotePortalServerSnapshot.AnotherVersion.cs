/*
 * Holds one server's state as a flat, immutable record that System.Text.Json can write out and
 * read back, covering process, players, updates, maintenance, settings and readiness. Each
 * property's JSON key is pinned by an attribute to its exact name, so renaming a parameter leaves
 * the wire format unchanged. The leading parameters have no defaults and the trailing ones do.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Peldedex.Core.RemotePortal;

/// <summary>
/// As a positional record, its equality compares every member, but the two list members compare by
/// reference, so two snapshots built with separate lists of equal content are not equal. Parameters
/// with defaults must stay at the end. When a JSON payload lacks one of them, the constructor-based
/// deserializer passes its declared default; for example, Readiness becomes NotRunning and
/// AccentColor becomes #8292ad.
/// </summary>
public sealed record RemotePortalServerSnapshot(
    [property: JsonPropertyName("Id")] string Id,
    [property: JsonPropertyName("DisplayName")] string DisplayName,
    [property: JsonPropertyName("PackageVersion")] string PackageVersion,
    [property: JsonPropertyName("Status")] string Status,
    [property: JsonPropertyName("Online")] bool Online,
    [property: JsonPropertyName("ProcessId")] int? ProcessId,
    [property: JsonPropertyName("Uptime")] string Uptime,
    [property: JsonPropertyName("MemoryMB")] double MemoryMB,
    [property: JsonPropertyName("Players")] int? Players,
    [property: JsonPropertyName("MaximumPlayers")] int? MaximumPlayers,
    [property: JsonPropertyName("PlayerNames")] IReadOnlyList<string> PlayerNames,
    [property: JsonPropertyName("WorldDisplay")] string WorldDisplay,
    [property: JsonPropertyName("DesiredState")] string DesiredState,
    [property: JsonPropertyName("UpdateProvider")] string UpdateProvider,
    [property: JsonPropertyName("UpdateBuild")] string UpdateBuild,
    [property: JsonPropertyName("GameVersion")] string GameVersion,
    [property: JsonPropertyName("LastUpdateCheck")] DateTimeOffset? LastUpdateCheck,
    [property: JsonPropertyName("MaintenanceActive")] bool MaintenanceActive,
    [property: JsonPropertyName("MaintenanceStatus")] string MaintenanceStatus,
    [property: JsonPropertyName("MaintenanceMessage")] string MaintenanceMessage,
    [property: JsonPropertyName("PackageId")] string PackageId = "",
    [property: JsonPropertyName("PackageDisplayName")] string PackageDisplayName = "",
    [property: JsonPropertyName("CoreKeeperGameId")] string? CoreKeeperGameId = null,
    [property: JsonPropertyName("ValheimJoinCode")] string? ValheimJoinCode = null,
    [property: JsonPropertyName("WindRoseInviteCode")] string? WindRoseInviteCode = null,
    [property: JsonPropertyName("Settings")] IReadOnlyList<RemotePortalServerSettingSnapshot>? Settings = null,
    [property: JsonPropertyName("CanEditSettings")] bool CanEditSettings = false,
    [property: JsonPropertyName("SettingsDisabledReason")] string? SettingsDisabledReason = null,
    [property: JsonPropertyName("AccentColor")] string AccentColor = "#8292ad",
    [property: JsonPropertyName("Readiness")] string Readiness = "NotRunning",
    [property: JsonPropertyName("ReadinessDetail")] string? ReadinessDetail = null,
    [property: JsonPropertyName("InstalledSizeBytes")] long? InstalledSizeBytes = null,
    [property: JsonPropertyName("WorldDisplayLabel")] string? WorldDisplayLabel = null);
