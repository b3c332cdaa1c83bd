using Peldedex.Core.Packages;

namespace Peldedex.Core.Ipc;

/// <summary>
/// Sizes of one backup: SizeBytes is the stored backup, ExpandedBytes its unpacked content.
/// WorldOptions stays null when the save has no selectable worlds.
/// </summary>
public sealed record ServerBackupItem(
    string BackupId,
    ServerBackupKind Kind,
    DateTimeOffset CreatedAtUtc,
    long SizeBytes,
    int FileCount,
    long ExpandedBytes,
    IReadOnlyList<ServerBackupWorldOption>? WorldOptions = null,
    string? SelectedWorldId = null);

public sealed record ServerBackupWorldOption(
    string WorldId,
    string WorldName);

public sealed record SaveProviderPresentation(
    GameAdapterSaveProviderKind Provider,
    bool WorldCountsKnown,
    bool SupportsDirectoryImport,
    string ArchiveKind = "Zip",
    GameAdapterSaveRestoreKind RestoreKind = GameAdapterSaveRestoreKind.MergeFiles,
    SaveProviderPresentationKind PresentationKind = SaveProviderPresentationKind.StandardWorlds);

/// <summary>
/// PortableDirectory and SavePresentation describe the profile's save provider, so each backup item
/// omits them.
/// </summary>
public sealed record ServerBackupCatalogResult(
    Guid ProfileId,
    string PortableDirectory,
    IReadOnlyList<ServerBackupItem> Backups,
    SaveProviderPresentation? SavePresentation = null);

public sealed record CreateServerBackupResult(
    ServerBackupItem Backup);

/// <summary>
/// SafetyBackupId names the backup taken of current files before restoring over them.
/// </summary>
public sealed record RestoreServerBackupResult(
    string BackupId,
    string SafetyBackupId,
    int FilesRestored,
    long BytesRestored,
    string? SelectedWorldName = null);
