/*
 * Two immutable records describe a game-save import from a source to a destination path: the
 * preview holds counts, sizes and the safety-backup flag, and the result holds copied counts and
 * bytes.
 */
namespace Peldedex.Core.Backup;

/// <summary>
/// SelectedWorldName is optional and is null when the caller leaves it out.
/// </summary>
public sealed record ReviewedGameSavePreview(
    string SourcePath,
    string DestinationPath,
    int ActiveWorldCount,
    int FileCount,
    long TotalBytes,
    bool WillCreateSafetyBackup,
    int ExistingDestinationFileCount,
    string? SelectedWorldName = null);

/// <summary>
/// SafetyBackupId is nullable, and SelectedWorldName is null unless the caller passes one.
/// </summary>
public sealed record ReviewedGameSaveImportResult(
    string SourcePath,
    string DestinationPath,
    int ActiveWorldCount,
    int FilesCopied,
    long BytesCopied,
    string? SafetyBackupId,
    string? SelectedWorldName = null);
