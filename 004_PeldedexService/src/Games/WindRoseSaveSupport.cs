/*
 * Declares plain records with no behavior: an import result, a preview of the same figures before
 * copying, and a versioned journal that records one world-selection transaction's phase, world ids
 * and generation hashes.
 */
namespace Peldedex.Service.Games;

internal sealed record WindRoseSaveImportResult(
    string SourcePath, string DestinationPath, int ActiveWorldCount, int FilesCopied,
    long BytesCopied, string SafetyBackupId, string SelectedWorldId, string SelectedWorldName);

/// <summary>Durable intent for the world selection transaction.</summary>
internal sealed record WindRoseSaveTransactionJournal
{
    public const int CurrentSchemaVersion = 3;
    /// <summary>
    /// Any journal created without setting SchemaVersion is stamped with CurrentSchemaVersion,
    /// which is 3.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public Guid TransactionId { get; init; }
    public WindRoseSaveTransactionPhase Phase { get; init; }
    public bool HadOriginal { get; init; }
    /// <summary>
    /// The ids and hashes are nullable, so each may be absent from a journal.
    /// </summary>
    public string? OriginalWorldIslandId { get; init; }
    public string? NewWorldIslandId { get; init; }
    public bool CoordinatesActiveWorldSelection { get; init; }
    public string? OriginalGenerationHash { get; init; }
    public string? NewGenerationHash { get; init; }
}

internal sealed record WindRoseSavePreview(string SourcePath, string DestinationPath, int ActiveWorldCount,
    int FileCount, long TotalBytes, bool WillCreateSafetyBackup, int ExistingDestinationFileCount,
    string SelectedWorldId, string SelectedWorldName, bool SelectedWorldNameAvailable);
