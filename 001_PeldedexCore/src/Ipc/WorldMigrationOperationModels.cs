/*
 * Immutable positional records that carry the results of discovering, importing and previewing
 * world migration data. They hold values only and compare by value.
 */
using System.Collections.Generic;
using Peldedex.Core.Migration;

namespace Peldedex.Core.Ipc;

/// <summary>
/// The last two parameters default to null, so callers may omit the settings preview and the
/// selected world name.
/// </summary>
public sealed record WorldMigrationSourceSummary(
    string DataDirectory,
    CoreKeeperMigrationSourceLayout Layout,
    int ActiveWorldCount,
    int FileCount,
    long TotalBytes,
    bool WillCreateSafetyBackup,
    int ExistingDestinationFileCount,
    WorldImportSettingsPreview? SettingsPreview = null,
    string? SelectedWorldName = null);

/// <summary>
/// One destination directory is shared by every source summary in the list.
/// </summary>
public sealed record WorldMigrationDiscoveryResult(
    IReadOnlyList<WorldMigrationSourceSummary> Sources,
    string DestinationDataDirectory);

/// <summary>
/// The safety backup directory is required, while its id may be null.
/// </summary>
public sealed record WorldMigrationImportResult(
    string SourceDataDirectory,
    string DestinationDataDirectory,
    int ActiveWorldCount,
    int FilesCopied,
    long BytesCopied,
    string SafetyBackupDirectory,
    string? SafetyBackupId = null,
    string? SelectedWorldName = null,
    WorldImportSettingsApplyResult? SettingsUpdate = null);

/// <summary>
/// Mirrors the source summary's count and backup fields, keyed by an archive path, with an optional
/// save presentation.
/// </summary>
public sealed record WorldArchivePreviewResult(
    string ArchivePath,
    string DestinationDataDirectory,
    int ActiveWorldCount,
    int FileCount,
    long TotalBytes,
    bool WillCreateSafetyBackup,
    int ExistingDestinationFileCount,
    WorldImportSettingsPreview? SettingsPreview = null,
    string? SelectedWorldName = null,
    SaveProviderPresentation? SavePresentation = null);
