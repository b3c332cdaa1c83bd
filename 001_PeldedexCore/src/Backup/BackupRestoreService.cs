/*
 * Records for copying a save directory from portable storage: an internal journal serialized with
 * System.Text.Json that tracks one transaction's package, root, destination, restore kind and
 * phase, plus public preview and result records reporting file counts, byte totals and the safety
 * backup.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.Backup;

internal sealed record PortableDirectorySaveTransactionJournal
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// A journal built without setting this records version 1, the current schema.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public Guid TransactionId { get; init; }
    public Guid ProfileId { get; init; }
    public required string PackageId { get; init; }
    public required string RootId { get; init; }
    public required string DestinationPortableRelativePath { get; init; }
    public Peldedex.Core.Packages.GameAdapterSaveRestoreKind RestoreKind { get; init; }
    public PortableDirectorySaveTransactionPhase Phase { get; init; }
    public bool HadOriginal { get; init; }

    /// <summary>
    /// When Selection is null, serialization leaves the key out of the JSON entirely.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PortableImportSelectionState? Selection { get; init; }
}

public sealed record PortableDirectorySavePreview(
    string SourcePath,
    string DestinationPath,
    int FileCount,
    long TotalBytes,
    bool WillCreateSafetyBackup,
    int ExistingDestinationFileCount,
    string? SelectedWorldName = null);

public sealed record PortableDirectorySaveImportResult(
    string SourcePath,
    string DestinationPath,
    int FilesCopied,
    long BytesCopied,
    string SafetyBackupId,
    string? SelectedWorldName = null);
