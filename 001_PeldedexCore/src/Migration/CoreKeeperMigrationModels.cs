using System.Collections.ObjectModel;

namespace Peldedex.Core.Migration;

/// <summary>Safe, non-executable metadata for one file in Core Keeper-owned data.</summary>
public sealed record CoreKeeperMigrationManifestEntry(
    string RelativePath,
    long Length,
    DateTimeOffset LastWriteTimeUtc,
    CoreKeeperMigrationContentKind Kind,
    int Slot,
    bool IsGameBackup);

/// <summary>The complete, sorted listing of files in a data store.</summary>
public sealed class CoreKeeperMigrationManifest
{
    internal CoreKeeperMigrationManifest(IEnumerable<CoreKeeperMigrationManifestEntry> entries)
    {
        // Sorting case-insensitively gives a stable order for comparing manifests regardless of
        // how the directory enumerated its files.
        Entries = new ReadOnlyCollection<CoreKeeperMigrationManifestEntry>(entries.OrderBy(entry => entry.RelativePath, StringComparer.OrdinalIgnoreCase).ToArray());
        FileCount = Entries.Count;
        // A checked sum makes an overflowing total throw rather than wrap to a negative size.
        TotalBytes = Entries.Aggregate(0L, (total, entry) => checked(total + entry.Length));
        // Backups made by the game are excluded, so this counts only live worlds.
        ActiveWorldCount = Entries.Count(entry => entry.Kind == CoreKeeperMigrationContentKind.World && !entry.IsGameBackup);
    }

    public IReadOnlyList<CoreKeeperMigrationManifestEntry> Entries { get; }

    public int FileCount { get; }

    public long TotalBytes { get; }

    public int ActiveWorldCount { get; }
}

/// <summary>A validated read-only source.</summary>
public sealed record CoreKeeperMigrationSource(
    string DataDirectory,
    CoreKeeperMigrationSourceLayout Layout,
    CoreKeeperMigrationManifest Manifest);

/// <summary>Immutable data that a user must review before launching the copy workflow.</summary>
public sealed record CoreKeeperMigrationPreview(
    CoreKeeperMigrationSource Source,
    string DestinationDataDirectory,
    CoreKeeperMigrationManifest ExistingDestinationManifest)
{
    /// <summary>
    /// A backup is needed only when the destination already holds files that the copy could
    /// overwrite.
    /// </summary>
    public bool WillCreateSafetyBackup => ExistingDestinationManifest.FileCount > 0;
}

/// <summary>The receipt of a completed migration.</summary>
public sealed record CoreKeeperMigrationResult(
    CoreKeeperMigrationPreview Preview,
    string? SafetyBackupDirectory,
    int FilesCopied,
    long BytesCopied);

public sealed class CoreKeeperMigrationException : Exception
{
    public CoreKeeperMigrationException(string message) : base(message) { }

    public CoreKeeperMigrationException(string message, Exception innerException)
        : base(message, innerException) { }
}
