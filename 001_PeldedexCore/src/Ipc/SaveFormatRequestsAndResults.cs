/*
 * Immutable result records for server backup operations: a profile's backup list, one created
 * backup, and the outcome of a restore.
 */
using Peldedex.Core.Packages;

namespace Peldedex.Core.Ipc;

public sealed record ServerBackupCatalogResult(
    Guid ProfileId,
    string PortableDirectory,
    IReadOnlyList<ServerBackupItem> Backups,
    SaveProviderPresentation? SavePresentation = null);

public sealed record CreateServerBackupResult(
    ServerBackupItem Backup);

/// <summary>
/// The last three parameters default to null, so callers may omit them.
/// </summary>
public sealed record RestoreServerBackupResult(
    string BackupId,
    string SafetyBackupId,
    int FilesRestored,
    long BytesRestored,
    string? SelectedWorldName = null, bool? SettingsRestored = null, string? SettingsProblem = null);
