/*
 * Manages zip backups of Core Keeper world data, one folder per server profile under the Peldedex
 * root. Create inspects the live data directory through the migration helper, enforces size limits
 * and streams each manifest file into an archive through BackupArchivePublisher. GetCatalog lists
 * the archives whose names match the backup ID pattern, and ResolveBackupPath turns a
 * caller-supplied ID back into a file path. That pattern both filters names and supplies each
 * backup's kind. Paths are checked against the Peldedex root by EnsureNoReparseTraversal before
 * they are read or listed.
 */
using System;
using Peldedex.Core.Backup;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using Peldedex.Core.Ipc;
using Peldedex.Core.Migration;
using Peldedex.Core.Paths;
using Peldedex.Service.Backups;

namespace Peldedex.Service.Games;

internal sealed partial class CoreKeeperWorldBackupStore
{
    private readonly PeldedexPaths _paths;
    private readonly CoreKeeperWorldMigration _migration;
    private readonly CoreKeeperWorldArchive _archive;
    /// <summary>
    /// Supplies the timestamp stamped into new backup IDs and is also passed to the catalog
    /// listing.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Paths and migration are required. The archive reader and the clock fall back to a new
    /// CoreKeeperWorldArchive and the system clock, so callers may substitute either.
    /// </summary>
    public CoreKeeperWorldBackupStore(
        PeldedexPaths paths,
        CoreKeeperWorldMigration migration,
        CoreKeeperWorldArchive? archive = null,
        TimeProvider? timeProvider = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _migration = migration ?? throw new ArgumentNullException(nameof(migration));
        _archive = archive ?? new CoreKeeperWorldArchive();
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public ServerBackupCatalogResult GetCatalog(Guid profileId)
    {
        ValidateProfileId(profileId);
        string directory = GetBackupDirectory(profileId);
        // A profile with no backups yet gets an empty catalog, and the folder is not created here.
        if (!Directory.Exists(directory))
        {
            return new ServerBackupCatalogResult(
                profileId,
                GetPortableDirectory(profileId),
                Array.Empty<ServerBackupItem>());
        }

        EnsureNoReparseTraversal(directory, allowMissingLeaf: false);

        return BackupArchiveCatalog.List(
            profileId,
            GetPortableDirectory(profileId),
            directory,
            _timeProvider,
            file =>
            {
                // Files that are reparse points, or whose names fail the backup ID pattern, return
                // null instead of an item. A successful match also yields the backup kind.
                if ((file.Attributes & FileAttributes.ReparsePoint) != 0
                    || !TryGetKind(file.Name, out ServerBackupKind kind))
                {
                    return null;
                }

                // The inspector opens the archive only to read its entry count and uncompressed
                // byte total. These two numbers are all the item needs.
                var inspection = BackupCatalogInspectionCache.GetOrInspect(
                    "CoreKeeper",
                    file,
                    () =>
                    {
                        var manifest = _archive.Inspect(file.FullName);
                        return (manifest.FileCount, manifest.TotalBytes);
                    });
                int fileCount = inspection.FileCount;
                long totalBytes = inspection.TotalBytes;
                return BackupArchiveCatalog.Item(file, kind, fileCount, totalBytes);
            },
            exception => exception is CoreKeeperMigrationException
                || exception is IOException
                || exception is UnauthorizedAccessException);
    }

    public CreateServerBackupResult Create(
        Guid profileId,
        string dataDirectory,
        ServerBackupKind kind,
        CancellationToken cancellationToken = default)
    {
        ValidateProfileId(profileId);
        // Enum.IsDefined rejects cast values such as (ServerBackupKind)99 that have no named
        // member.
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        cancellationToken.ThrowIfCancellationRequested();
        CoreKeeperMigrationSource source = _migration.InspectSource(dataDirectory);
        // The limits are at most 2048 files, 4 GiB in total and 1 GiB per file. For example, a
        // single 1.5 GiB world file fails here before any folder or archive is created.
        if (source.Manifest.FileCount > 2048
            || source.Manifest.TotalBytes > 4L * 1024 * 1024 * 1024
            || source.Manifest.Entries.Any(entry => entry.Length > 1024L * 1024 * 1024))
        {
            throw new CoreKeeperMigrationException(
                "The current Core Keeper world data exceeds Peldedex's safe backup limits.");
        }

        string directory = GetBackupDirectory(profileId);
        // The folder is created before the check because the check is made with allowMissingLeaf
        // false, and a missing leaf would throw FileNotFoundException.
        Directory.CreateDirectory(directory);
        EnsureNoReparseTraversal(directory, allowMissingLeaf: false);
        string backupId = CreateBackupId(kind);
        string destination = Path.Combine(directory, backupId);
        // Publish receives a temporary path in the same folder, a callback that fills the zip, and
        // a factory that reads the finished archive at destination. The factory relies on the
        // archive being at destination when it runs.
        return BackupArchivePublisher.Publish(
            BackupArchivePublisher.TemporaryPath(directory),
            destination,
            zip =>
            {
                foreach (CoreKeeperMigrationManifestEntry entry in source.Manifest.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Manifest paths use '/' separators. They are converted for reading from disk,
                    // while the zip entry keeps the '/' form.
                    string sourcePath = Path.Combine(
                        source.DataDirectory,
                        entry.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                    // Each source file is re-checked against the Peldedex root, so a file that has
                    // become a reparse point since inspection aborts the backup.
                    EnsureNoReparseTraversal(sourcePath, allowMissingLeaf: false);
                    ZipArchiveEntry archiveEntry = zip.CreateEntry(
                        entry.RelativePath,
                        CompressionLevel.Fastest);
                    // ZIP entry timestamps use the DOS date range of 1980 to 2107, and assigning a
                    // date outside it throws. Such dates are left at the entry's default.
                    if (entry.LastWriteTimeUtc.Year is >= 1980 and <= 2107)
                    {
                        archiveEntry.LastWriteTime = entry.LastWriteTimeUtc;
                    }

                    using var input = new FileStream(
                        sourcePath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read,
                        bufferSize: 1024 * 1024,
                        FileOptions.SequentialScan);
                    // A length that differs from the inspected manifest means the file changed
                    // after InspectSource, so the backup stops instead of archiving a mixed state.
                    if (input.Length != entry.Length)
                    {
                        throw new CoreKeeperMigrationException(
                            $"World data file '{entry.RelativePath}' changed while the backup was being created.");
                    }

                    using Stream output = archiveEntry.Open();
                    // Copies exactly entry.Length bytes, failing on growth or shrinkage during the
                    // copy.
                    CopyBounded(input, output, entry.Length, cancellationToken);
                }
            },
            () =>
            {
                // The reported sizes come from re-reading the published archive, not from the
                // source manifest.
                CoreKeeperWorldArchiveManifest archiveManifest = _archive.Inspect(destination);
                var archiveFile = new FileInfo(destination);
                return new CreateServerBackupResult(new ServerBackupItem(
                    backupId,
                    kind,
                    new DateTimeOffset(archiveFile.LastWriteTimeUtc, TimeSpan.Zero),
                    archiveFile.Length,
                    archiveManifest.FileCount,
                    archiveManifest.TotalBytes));
            },
            cancellationToken);
    }

    public string ResolveBackupPath(Guid profileId, string backupId)
    {
        ValidateProfileId(profileId);
        // The ID must match the backup pattern, be at most 128 characters and contain no directory
        // part. The pattern admits only letters, digits, hyphens and a trailing .zip, so
        // separators and '..' cannot pass.
        if (!TryGetKind(backupId, out _)
            || backupId.Length > 128
            || !string.Equals(Path.GetFileName(backupId), backupId, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The selected backup ID is not a Peldedex-created direct-child backup name.",
                nameof(backupId));
        }

        string directory = GetBackupDirectory(profileId);
        EnsureNoReparseTraversal(directory, allowMissingLeaf: false);
        string candidate = Path.Combine(directory, backupId);
        // Existence is tested first, so a missing backup raises FileNotFoundException with this
        // message before the leaf check runs.
        if (!File.Exists(candidate))
        {
            throw new FileNotFoundException("The selected Core Keeper backup was not found.");
        }

        EnsureNoReparseTraversal(candidate, allowMissingLeaf: false);
        return candidate;
    }

    /// <summary>
    /// Case-insensitive backup ID: 'corekeeper-', an optional 'manual-' or 'prerestore-' segment, 8
    /// digits, 'T', 9 digits, 'Z', a hyphen, 32 hex digits, then '.zip'.
    /// </summary>
    [GeneratedRegex(
        @"^corekeeper-(?:(?:manual|prerestore)-)?[0-9]{8}T[0-9]{9}Z-[0-9a-f]{32}\.zip$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex BackupIdRegex();

    /// <summary>
    /// Matches a decimal number without leading zeros followed by '.world.gzip'. '0.world.gzip' and
    /// '12.world.gzip' match; '01.world.gzip' does not.
    /// </summary>
    [GeneratedRegex(
        @"^(0|[1-9][0-9]*)\.world\.gzip$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ActiveWorldFileNameRegex();

    public bool HasActiveWorld(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        // A relative dataDirectory is resolved against the current directory before 'worlds' is
        // appended.
        string worldsPath = Path.Combine(Path.GetFullPath(dataDirectory), "worlds");
        if (!Directory.Exists(worldsPath))
        {
            return false;
        }

        EnsureNoReparseTraversal(worldsPath, allowMissingLeaf: false);
        // The glob narrows the candidates, and the regex then applies the stricter number rule to
        // each name in the top level only.
        return Directory.EnumerateFiles(worldsPath, "*.world.gzip", SearchOption.TopDirectoryOnly)
            .Any(path => ActiveWorldFileNameRegex().IsMatch(Path.GetFileName(path)));
    }

    private string CreateBackupId(ServerBackupKind kind)
    {
        return BackupArchiveCatalog.StampedName("corekeeper", kind, _timeProvider);
    }

    private string GetBackupDirectory(Guid profileId)
    {
        return _paths.ResolveRootRelative(GetPortableDirectory(profileId));
    }

    private static string GetPortableDirectory(Guid profileId)
    {
        // For example, it yields 'Data/Backups/Servers/<guid in hyphenated D form>/CoreKeeper'.
        // The same string is reported in catalogs and resolved under the root.
        return $"Data/Backups/Servers/{profileId:D}/CoreKeeper";
    }

    private static bool TryGetKind(string backupId, out ServerBackupKind kind)
    {
        kind = default!;
        if (string.IsNullOrWhiteSpace(backupId) || !BackupIdRegex().IsMatch(backupId))
        {
            return false;
        }

        // Only the "prerestore" prefix yields PreRestoreSafety. Names with "manual-" or with no kind
        // segment both read as Manual.
        kind = backupId.StartsWith(
            "corekeeper-prerestore-",
            StringComparison.OrdinalIgnoreCase)
                ? ServerBackupKind.PreRestoreSafety
                : ServerBackupKind.Manual;
        return true;
    }

    private static void CopyBounded(
        Stream source,
        Stream destination,
        long expectedBytes,
        CancellationToken cancellationToken)
    {
        // A 1 MiB buffer is reused for every read of this file.
        byte[] buffer = new byte[1024 * 1024];
        long copied = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int read = source.Read(buffer, 0, buffer.Length);
            if (read == 0)
            {
                break;
            }

            // checked turns an impossible long overflow into an exception rather than a
            // wrap-around.
            copied = checked(copied + read);
            // The bounds are tested before writing, so bytes beyond the inspected length or beyond
            // 1 GiB never reach the archive.
            if (copied > expectedBytes || copied > 1024L * 1024 * 1024)
            {
                throw new CoreKeeperMigrationException(
                    "A Core Keeper world file grew beyond its inspected safe size.");
            }

            destination.Write(buffer, 0, read);
        }

        // Reaching end of stream early, for example 900 bytes against an expected 1000, means the
        // file shrank.
        if (copied != expectedBytes)
        {
            throw new CoreKeeperMigrationException(
                "A Core Keeper world file changed while the backup was being created.");
        }
    }

    /// <summary>
    /// Asks PathSafety to classify targetPath relative to the Peldedex root and turns OutsideRoot,
    /// ReparsePoint and MissingLeaf into exceptions. Any other result returns normally. Every call
    /// in this class passes allowMissingLeaf false, which selects the walk that expects both root
    /// and leaf to exist.
    /// </summary>
    private void EnsureNoReparseTraversal(string targetPath, bool allowMissingLeaf)
    {
        switch (Peldedex.Core.IO.PathSafety.CheckUnderRoot(
            _paths.RootDirectory,
            targetPath,
            allowMissingLeaf
                ? Peldedex.Core.IO.ReparseWalk.ExistingRoot
                : Peldedex.Core.IO.ReparseWalk.ExistingRootAndLeaf))
        {
            case Peldedex.Core.IO.PathCheck.OutsideRoot:
                throw new CoreKeeperMigrationException(
                    "The Core Keeper backup path escaped the portable Peldedex root.");
            case Peldedex.Core.IO.PathCheck.ReparsePoint:
                throw new CoreKeeperMigrationException(
                    "Core Keeper backup paths cannot traverse reparse points.");
            case Peldedex.Core.IO.PathCheck.MissingLeaf:
                throw new FileNotFoundException("A required Core Keeper backup path was not found.");
        }
    }

    private static void ValidateProfileId(Guid profileId)
    {
        // Guid.Empty would name a shared, meaningless profile folder, so it is rejected before any
        // path is built.
        if (profileId == Guid.Empty)
        {
            throw new ArgumentException(
                "The backup profile ID must not be empty.",
                nameof(profileId));
        }
    }
}
