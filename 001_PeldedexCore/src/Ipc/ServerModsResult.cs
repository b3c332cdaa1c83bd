/*
 * Groups one profile's server mod state into a single immutable positional record: support status,
 * installed and staged mod lists, pending changes, file lists, apply progress, history and restore
 * points.
 */
using System;
using System.Collections.Generic;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;

namespace Peldedex.Core.Ipc;

/// <summary>
/// Only the trailing parameters have defaults, so callers may omit them. When omitted, Pack,
/// StagedPack, ConfigChanges, Siblings and Players are null, and readers must check for that.
/// Record equality compares each list by its runtime type's default equality, so two lists holding
/// the same items need not compare equal.
/// </summary>
public sealed record ServerModsResult(
    Guid ProfileId,
    bool IsSupported,
    string UnsupportedReason,
    string LoaderDisplayName,
    string GameVersion,
    string SourceName,
    long Generation,
    IReadOnlyList<ServerModItem> Mods,
    IReadOnlyList<ServerModItem> Staged,
    IReadOnlyList<string> PendingChanges,
    IReadOnlyList<string> Problems,
    IReadOnlyList<string> UnknownFiles,
    IReadOnlyList<string> ChangedFiles,
    IReadOnlyList<string> MissingFiles,
    ServerModPendingApplyItem PendingApply,
    string ProgressMessage,
    string RecoveryRestorePointId,
    IReadOnlyList<ServerModItem> PlayersNeed,
    IReadOnlyList<ServerModHistoryItem> History,
    IReadOnlyList<ServerModRestorePointItem> RestorePoints,
    DateTimeOffset? UpdatesCheckedAtUtc,
    string LastMessage,
    GameAdapterModSourceProviderKind Provider = GameAdapterModSourceProviderKind.Modrinth,
    GameAdapterModLoadOrder LoadOrder = GameAdapterModLoadOrder.None,
    bool SupportsPacks = false,
    bool CanPinVersions = true,
    ServerModPackItem Pack = null,
    ServerModPackItem StagedPack = null,
    IReadOnlyList<ServerModConfigItem> ConfigChanges = null,
    IReadOnlyList<ServerModSiblingItem> Siblings = null,
    ServerPlayerModsItem Players = null);
