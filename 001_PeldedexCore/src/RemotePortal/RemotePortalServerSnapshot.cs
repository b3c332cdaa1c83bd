/*
 * Defines an immutable snapshot of one server's state for the remote portal, serialized with
 * System.Text.Json. Each property's JSON name is fixed by attribute, so a serializer naming policy
 * does not rename it. Only the first twenty parameters are required; the rest have defaults, so
 * callers can leave them out when building a snapshot.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Peldedex.Core.RemotePortal;

/// <summary>
/// Five properties are left out of the written JSON when null: JoinIdentifier, WindowsFirewallOpen,
/// Mods, PlayerPage and WorldRollback. Other nullable properties, such as Settings or ProcessId,
/// are still written as JSON null. Record equality compares PlayerNames and Settings by reference,
/// not item by item, so two snapshots holding equal but separate lists are not equal.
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
    [property: JsonPropertyName("JoinIdentifier"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] RemotePortalJoinIdentifier? JoinIdentifier = null,
    [property: JsonPropertyName("Settings")] IReadOnlyList<RemotePortalServerSettingSnapshot>? Settings = null,
    [property: JsonPropertyName("CanEditSettings")] bool CanEditSettings = false,
    [property: JsonPropertyName("SettingsDisabledReason")] string? SettingsDisabledReason = null,
    [property: JsonPropertyName("AccentColor")] string AccentColor = "#8292ad",
    [property: JsonPropertyName("Readiness")] string Readiness = "NotRunning",
    [property: JsonPropertyName("ReadinessDetail")] string? ReadinessDetail = null,
    [property: JsonPropertyName("InstalledSizeBytes")] long? InstalledSizeBytes = null,
    [property: JsonPropertyName("WorldDisplayLabel")] string? WorldDisplayLabel = null,
    [property: JsonPropertyName("WindowsFirewallOpen"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? WindowsFirewallOpen = null,
    [property: JsonPropertyName("Mods"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] RemotePortalModsSnapshot? Mods = null,
    [property: JsonPropertyName("PlayerPage"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] RemotePortalPlayerPageSnapshot? PlayerPage = null,
    [property: JsonPropertyName("WorldRollback"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] RemotePortalWorldRollbackSnapshot? WorldRollback = null);
