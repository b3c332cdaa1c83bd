/*
 * Immutable records describe backups stored on an offsite target, a per-profile catalog of those
 * backups with a list of problems, and payloads requesting a restore or download of one backup by
 * profile, target and id.
 */
using System;
using System.Collections.Generic;
using Peldedex.Core.Ipc;

namespace Peldedex.Core.Backup.Offsite;

public sealed record OffsiteBackupItem(OffsiteTargetKind Target, string BackupId, ServerBackupKind Kind, DateTimeOffset CreatedAtUtc, long SizeBytes, long StoredBytes, bool LocalCopyPresent, bool HasSettings = false);

public sealed record OffsiteBackupCatalogResult(Guid ProfileId, IReadOnlyList<OffsiteBackupItem> Backups, IReadOnlyList<string> Problems);

/// <summary>
/// Omitting the optional arguments leaves SelectedWorldId null and RestoreSettings false.
/// </summary>
public sealed record RestoreOffsiteBackupPayload(Guid ProfileId, OffsiteTargetKind Target, string BackupId, string? SelectedWorldId = null, bool RestoreSettings = false);

public sealed record PrepareOffsiteBackupDownloadPayload(Guid ProfileId, OffsiteTargetKind Target, string BackupId);
