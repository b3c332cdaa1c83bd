namespace Peldedex.Core.Backup;

/// <summary>
/// Summarizes a Wind Rose export to an explicit destination.
/// </summary>
/// <param name="SourcePath">The selected `WR_Data/Saved` folder.</param>
/// <param name="DestinationPath">The full archive path that would be created.</param>
/// <param name="ActiveWorldCount">The number of active worlds with save files.</param>
/// <param name="FileCount">The number of selected non-Trash files.</param>
/// <param name="TotalBytes">The combined byte size of selected files.</param>
/// <param name="WillCreateSafetyBackup">
/// Whether export will first protect an existing destination save tree.
/// </param>
/// <param name="ExistingDestinationFileCount">
/// The number of protected files that would be included in the pre-export safety archive.
/// </param>
/// <param name="SelectedWorldId">The selected active world id.</param>
/// <param name="SelectedWorldName">The selected world name from its chart manifest, when available.</param>
/// <param name="SelectedWorldNameAvailable">Whether the selected world name was available from its chart manifest.</param>
public sealed record WindRoseSavePreview(
    string SourcePath,
    string DestinationPath,
    int ActiveWorldCount,
    int FileCount,
    long TotalBytes,
    bool WillCreateSafetyBackup,
    int ExistingDestinationFileCount,
    string SelectedWorldId,
    string SelectedWorldName,
    bool SelectedWorldNameAvailable);

/// <summary>
/// Summarizes a Wind Rose save import from an explicit archive.
/// </summary>
/// <param name="SourcePath">The archive that was imported.</param>
/// <param name="DestinationPath">The `WR_Data/Saved` folder that was updated.</param>
/// <param name="ActiveWorldCount">The number of imported active worlds.</param>
/// <param name="FilesCopied">The number of imported files.</param>
/// <param name="BytesCopied">The combined byte size of imported files.</param>
/// <param name="SafetyBackupId">The restorable snapshot taken before existing files were replaced.</param>
/// <param name="SelectedWorldId">The selected active world id.</param>
/// <param name="SelectedWorldName">The selected world name from its chart manifest, when available.</param>
public sealed record WindRoseSaveImportResult(
    string SourcePath,
    string DestinationPath,
    int ActiveWorldCount,
    int FilesCopied,
    long BytesCopied,
    string SafetyBackupId,
    string SelectedWorldId,
    string SelectedWorldName);

/// <summary>
/// Summarizes a Wind Rose save restore from local snapshot storage.
/// </summary>
/// <param name="BackupId">The snapshot restored from.</param>
/// <param name="SafetyBackupId">The restorable snapshot taken before existing files were replaced.</param>
/// <param name="FilesRestored">The number of restored files.</param>
/// <param name="BytesRestored">The combined byte size of restored files.</param>
/// <param name="SelectedWorldId">The selected active world id.</param>
/// <param name="SelectedWorldName">The selected world name from its chart manifest, when available.</param>
public sealed record WindRoseSaveRestoreResult(
    string BackupId,
    string SafetyBackupId,
    int FilesRestored,
    long BytesRestored,
    string SelectedWorldId,
    string SelectedWorldName);
