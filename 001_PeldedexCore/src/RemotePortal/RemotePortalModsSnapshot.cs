/*
 * Immutable positional records that System.Text.Json turns into the remote portal's view of mod
 * state: one top-level snapshot holds loader and game version, a generation number, counts, text
 * lists of pending changes and problems, plus nested records for each mod, an optional waiting
 * state and each restore point. Every property has an explicit JsonPropertyName equal to its C#
 * name, so the JSON keys stay fixed even if a naming policy is set.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Peldedex.Core.RemotePortal;

/// <summary>
/// The property: target puts each attribute on the generated property, where the serializer reads
/// it. Record equality compares list members by reference, so two snapshots with equal list
/// contents in different list instances are not equal.
/// </summary>
public sealed record RemotePortalModsSnapshot(
    [property: JsonPropertyName("LoaderDisplayName")] string LoaderDisplayName,
    [property: JsonPropertyName("GameVersion")] string? GameVersion,
    [property: JsonPropertyName("Generation")] long Generation,
    [property: JsonPropertyName("Mods")] IReadOnlyList<RemotePortalModSnapshot> Mods,
    [property: JsonPropertyName("PendingChanges")] IReadOnlyList<string> PendingChanges,
    [property: JsonPropertyName("Problems")] IReadOnlyList<string> Problems,
    [property: JsonPropertyName("UnknownFileCount")] int UnknownFileCount,
    [property: JsonPropertyName("ChangedFileCount")] int ChangedFileCount,
    [property: JsonPropertyName("Waiting")] RemotePortalModWaitingSnapshot? Waiting,
    [property: JsonPropertyName("ProgressMessage")] string? ProgressMessage,
    [property: JsonPropertyName("RecoveryRestorePointId")] string? RecoveryRestorePointId,
    [property: JsonPropertyName("RestorePoints")] IReadOnlyList<RemotePortalModRestorePointSnapshot> RestorePoints,
    [property: JsonPropertyName("History")] IReadOnlyList<RemotePortalModHistorySnapshot> History);

/// <summary>
/// UpdateVersionNumber and ProjectUrl are declared non-nullable, so callers pass a string even when
/// there is no update or link.
/// </summary>
public sealed record RemotePortalModSnapshot(
    [property: JsonPropertyName("Title")] string Title,
    [property: JsonPropertyName("VersionNumber")] string VersionNumber,
    [property: JsonPropertyName("Enabled")] bool Enabled,
    [property: JsonPropertyName("PlayersNeed")] bool PlayersNeed,
    [property: JsonPropertyName("UpdateVersionNumber")] string UpdateVersionNumber,
    [property: JsonPropertyName("ProjectUrl")] string ProjectUrl);

/// <summary>
/// Timing and WaitingFor are plain strings, so their values pass through to JSON as text.
/// </summary>
public sealed record RemotePortalModWaitingSnapshot(
    [property: JsonPropertyName("Timing")] string Timing,
    [property: JsonPropertyName("IsRollback")] bool IsRollback,
    [property: JsonPropertyName("WaitingFor")] string WaitingFor);

/// <summary>
/// CreatedAt keeps its offset when written to JSON.
/// </summary>
public sealed record RemotePortalModRestorePointSnapshot(
    [property: JsonPropertyName("Id")] string Id,
    [property: JsonPropertyName("CreatedAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("Label")] string Label,
    [property: JsonPropertyName("ModTitles")] IReadOnlyList<string> ModTitles,
    [property: JsonPropertyName("HasWorldBackup")] bool HasWorldBackup);
