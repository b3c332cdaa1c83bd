/*
 * Copies Core Keeper dedicated-server world saves from a source data directory into a destination
 * data directory as a journaled transaction. Discovery and inspection build manifests of the
 * recognised files in the worlds and servermaps directories. Migrate re-runs Preview, copies the
 * source manifest into a staged tree inside a transaction directory under the destination,
 * verifies it, and snapshots any existing destination files into a timestamped safety backup. It
 * then swaps the staged directories in, while a durable journal records the Staging, Prepared and
 * Committed phases. RecoverTransaction reads that journal to finish or undo an interrupted swap,
 * and paths are checked for reparse points at each stage.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Peldedex.Core.Persistence;

namespace Peldedex.Core.Migration;

public sealed partial class CoreKeeperWorldMigration
{
    /// <summary>
    /// Name of the destination subdirectory that holds published safety backups; discovery also
    /// skips directories with this name.
    /// </summary>
    public const string SafetyBackupDirectoryName = "PeldedexMigrationBackups";
    /// <summary>
    /// Passed with MaximumDecodedBytes to the compressed-data budget that each manifest build
    /// creates fresh, so the limits apply per manifest and not across calls.
    /// </summary>
    public const int MaximumSupportedFiles = 512;
    /// <summary>
    /// 4 × 1024 × 1024 × 1024 = 4,294,967,296 bytes; the long suffix keeps the multiplication out
    /// of int range.
    /// </summary>
    public const long MaximumDecodedBytes = 4L * 1024 * 1024 * 1024;
    /// <summary>
    /// Directories at this depth below the discovery root are still inspected as sources, but their
    /// children are not queued.
    /// </summary>
    private const int MaximumDiscoveryDepth = 12;
    /// <summary>
    /// Counts every dequeued directory, root included; exceeding it aborts discovery with an
    /// exception instead of returning a partial list.
    /// </summary>
    private const int MaximumDiscoveryDirectories = 50_000;
    /// <summary>
    /// Transaction directories are named this prefix plus a GUID in "N" format, and
    /// ParseTransactionId relies on that shape. The leading dot also lets discovery recognise and
    /// skip them.
    /// </summary>
    private const string TransactionPrefix = ".peldedex-corekeeper-migration-";
    /// <summary>
    /// The only two content directories the migration reads, stages, swaps and restores; order here
    /// fixes the order of copying and of the commit swaps.
    /// </summary>
    private static readonly string[] ContentDirectoryNames = ["worlds", "servermaps"];

    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Optional hook invoked after each durable step of a migration; an exception it throws
    /// propagates out of the step that invoked it.
    /// </summary>
    private readonly Action<CoreKeeperMigrationCheckpoint>? _checkpoint;

    /// <summary>
    /// The public constructor never installs a checkpoint hook, so migrations created this way run
    /// without step callbacks.
    /// </summary>
    public CoreKeeperWorldMigration(TimeProvider? timeProvider = null)
        : this(timeProvider, null)
    {
    }

    internal CoreKeeperWorldMigration(
        TimeProvider? timeProvider,
        Action<CoreKeeperMigrationCheckpoint>? checkpoint)
    {
        // A null provider falls back to the system clock, which only matters for naming
        // safety-backup directories.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _checkpoint = checkpoint;
    }

    /// <summary>
    /// Breadth-first search under an existing, fully qualified directory for data directories that
    /// hold at least one active world. Once a directory qualifies, its own subdirectories are not
    /// searched. The returned list is sorted case-insensitively by data directory.
    /// </summary>
    public IReadOnlyList<CoreKeeperMigrationSource> DiscoverSources(string explicitDirectory)
    {
        var root = NormalizeExplicitDirectory(explicitDirectory, mustExist: true, nameof(explicitDirectory));
        // The root must exist and no segment of it may be a reparse point; children that are
        // reparse points are filtered separately below.
        EnsureNoReparseTraversal(root, allowMissingLeaf: false);

        var found = new List<CoreKeeperMigrationSource>();
        var pending = new Queue<(string Path, int Depth)>();
        pending.Enqueue((root, 0));
        var directoriesVisited = 0;
        while (pending.Count > 0)
        {
            var (path, depth) = pending.Dequeue();
            // The counter is incremented before the check, so the 50,001st dequeued directory is
            // the one that throws.
            if (++directoriesVisited > MaximumDiscoveryDirectories)
            {
                throw new CoreKeeperMigrationException(
                    $"Discovery exceeded the safe limit of {MaximumDiscoveryDirectories:N0} directories.");
            }

            // A qualifying directory ends this branch of the search, so a data directory nested
            // inside another data directory is never reported.
            if (TryInspectSource(path, out var source))
            {
                found.Add(source!);
                continue;
            }

            // With the root at depth 0 and children enqueued at depth + 1, directories down to 12
            // levels below the root are inspected.
            if (depth >= MaximumDiscoveryDepth)
            {
                continue;
            }

            string[] children;
            try
            {
                // Sorting children makes the visiting order, and therefore which directory trips
                // the visit limit, independent of the file system's enumeration order.
                children = Directory.EnumerateDirectories(path)
                    .OrderBy(child => child, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            catch (UnauthorizedAccessException)
            {
                // Unreadable directories are skipped rather than failing the whole discovery.
                continue;
            }
            catch (IOException)
            {
                continue;
            }

            foreach (var child in children)
            {
                FileAttributes attributes;
                try { attributes = File.GetAttributes(child); }
                catch (UnauthorizedAccessException) { continue; }
                catch (IOException) { continue; }
                // Linked directories are never followed, which also keeps cycles out of the queue.
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }

                // The tool's own backup and transaction directories contain copies of world files
                // and would otherwise be reported as extra sources.
                if (IsMigrationWorkingDirectory(child))
                {
                    continue;
                }
                pending.Enqueue((child, depth + 1));
            }
        }

        return found.OrderBy(source => source.DataDirectory, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Unlike TryInspectSource, this throws when the directory has no active world, and it does not
    /// require a worlds directory to exist first. Manifest errors surface to the caller.
    /// </summary>
    public CoreKeeperMigrationSource InspectSource(string sourceDataDirectory)
    {
        var source = NormalizeExplicitDirectory(sourceDataDirectory, true, nameof(sourceDataDirectory));
        EnsureNoReparseTraversal(source, allowMissingLeaf: false);
        var manifest = BuildSourceManifest(source);
        if (manifest.ActiveWorldCount == 0)
        {
            throw new CoreKeeperMigrationException(
                "No completed Core Keeper dedicated-server world save exists in the source. For a new server, let world creation finish and stop it cleanly before trying again.");
        }

        return new CoreKeeperMigrationSource(source, ClassifyLayout(source), manifest);
    }

    /// <summary>
    /// Read-only check of a proposed migration. The source must yield active worlds, the
    /// destination may be missing, and the two paths must not be equal or nested.
    /// </summary>
    public CoreKeeperMigrationPreview Preview(string sourceDataDirectory, string destinationDataDirectory)
    {
        var source = InspectSource(sourceDataDirectory);
        var destination = NormalizeExplicitDirectory(destinationDataDirectory, false, nameof(destinationDataDirectory));
        // Overlap is rejected before the destination is touched, because staging inside the
        // source, or the source inside the destination, would make the copy read its own output.
        RejectOverlappingPaths(source.DataDirectory, destination);
        EnsureNoReparseTraversal(destination, allowMissingLeaf: true);

        // The destination manifest is strict: any subdirectory or unrecognised file inside worlds
        // or servermaps makes Preview throw. A missing destination yields an empty manifest, which
        // Migrate later compares against.
        var existing = Directory.Exists(destination)
            ? BuildDestinationManifest(destination)
            : new CoreKeeperMigrationManifest([]);
        return new CoreKeeperMigrationPreview(source, destination, existing);
    }

    /// <summary>
    /// Runs recovery for every top-level entry named with the transaction prefix in
    /// case-insensitive name order. A missing destination means there is nothing to recover.
    /// </summary>
    public void RecoverIncompleteTransactions(string destinationDataDirectory)
    {
        var destination = NormalizeExplicitDirectory(
            destinationDataDirectory,
            mustExist: false,
            nameof(destinationDataDirectory));
        if (!Directory.Exists(destination))
        {
            return;
        }

        EnsureNoReparseTraversal(destination, allowMissingLeaf: false);
        // Only direct children match, and RecoverTransaction re-checks the name and parent, so an
        // entry that fails those checks stops the loop with an exception.
        foreach (var transaction in Directory.EnumerateDirectories(
                     destination,
                     TransactionPrefix + "*",
                     SearchOption.TopDirectoryOnly).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            RecoverTransaction(destination, transaction);
        }
    }

    /// <summary>
    /// Performs the migration: preview, stage, verify, back up, re-verify, then commit.
    /// Cancellation is honoured only up to the commit; once the directory swaps begin they run to
    /// completion or are rolled back through the journal.
    /// </summary>
    public CoreKeeperMigrationResult Migrate(
        string sourceDataDirectory,
        string destinationDataDirectory,
        CancellationToken cancellationToken = default)
    {
        // Preview is repeated here, so the source manifest and destination snapshot come from this
        // call, not from any earlier preview the caller displayed.
        var preview = Preview(sourceDataDirectory, destinationDataDirectory);
        cancellationToken.ThrowIfCancellationRequested();
        Directory.CreateDirectory(preview.DestinationDataDirectory);
        // The destination is checked again after it may have been created, since allowMissingLeaf
        // was true during Preview.
        EnsureNoReparseTraversal(preview.DestinationDataDirectory, allowMissingLeaf: false);

        var transactionId = Guid.NewGuid();
        var transactionName = TransactionPrefix + transactionId.ToString("N");
        var transactionDirectory = Path.Combine(preview.DestinationDataDirectory, transactionName);
        var stagedRoot = Path.Combine(transactionDirectory, "staged");
        var rollbackRoot = Path.Combine(transactionDirectory, "rollback");
        string? safetyBackupDirectory = null;
        // committed marks that directory swaps may have started; together with destinationChanged
        // it tells the handlers whether rollback is needed and whether the transaction directory
        // may be deleted.
        var committed = false;
        var destinationChanged = false;
        var checkpointFailureForwarded = false;
        try
        {
            Directory.CreateDirectory(transactionDirectory);
            // The Staging journal is written before any staged data, so a crash from here on
            // leaves a journal that recovery treats as disposable.
            DurableTransactionJournal.Write(
                Path.Combine(transactionDirectory, "journal.json"),
                new CoreKeeperMigrationTransactionJournal
                {
                    TransactionId = transactionId,
                    Phase = CoreKeeperMigrationTransactionPhase.Staging
                });
            _checkpoint?.Invoke(CoreKeeperMigrationCheckpoint.JournalStaging);
            Directory.CreateDirectory(stagedRoot);
            foreach (var directory in ContentDirectoryNames)
            {
                Directory.CreateDirectory(Path.Combine(stagedRoot, directory));
            }

            // Source files are copied with their manifest timestamps, then re-read through the
            // strict destination manifest. The staged tree must therefore contain exactly the
            // recognised files, with equal paths, lengths and times.
            CopyManifest(preview.Source.DataDirectory, stagedRoot, preview.Source.Manifest, cancellationToken);
            VerifyStagedManifest(stagedRoot, preview.Source.Manifest);

            // Compares the destination as it is now against the Preview snapshot; a file added,
            // removed, resized or re-timestamped in between aborts before any backup is made.
            var safetyManifest = BuildDestinationManifest(preview.DestinationDataDirectory);
            if (!ManifestsMatch(preview.ExistingDestinationManifest, safetyManifest))
            {
                throw new CoreKeeperMigrationException(
                    "Destination world data changed after preview; migration was not applied.");
            }

            // An empty destination gets no backup, and the result then reports a null
            // safety-backup directory.
            if (safetyManifest.FileCount > 0)
            {
                var safetyStaging = Path.Combine(transactionDirectory, "safety-backup");
                Directory.CreateDirectory(safetyStaging);
                CopyManifest(
                    preview.DestinationDataDirectory,
                    safetyStaging,
                    safetyManifest,
                    cancellationToken);
                VerifyStagedManifest(safetyStaging, safetyManifest);
                // The backup is staged inside the transaction directory and moved out only after
                // verification, so a failed backup copy is removed with the transaction directory.
                safetyBackupDirectory = PublishSafetyBackup(preview.DestinationDataDirectory, safetyStaging);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Both trees are re-checked for reparse points right before the swap, since they may
            // have changed during the copy.
            EnsureNoReparseTraversal(preview.Source.DataDirectory, allowMissingLeaf: false);
            EnsureNoReparseTraversal(preview.DestinationDataDirectory, allowMissingLeaf: false);
            // A third snapshot catches writes to the destination that happened while the backup
            // was being copied; without it the backup might not match what the swap replaces.
            var preCommitDestinationManifest = BuildDestinationManifest(preview.DestinationDataDirectory);
            if (!ManifestsMatch(safetyManifest, preCommitDestinationManifest))
            {
                throw new CoreKeeperMigrationException(
                    "Destination world data changed while its safety backup was being created; migration was not applied.");
            }

            // Set before the swap so that a failure partway through triggers journal recovery. It
            // also keeps the finally block from deleting rollback copies of the original data.
            committed = true;
            CommitDirectorySwaps(
                preview.DestinationDataDirectory,
                transactionDirectory,
                transactionId,
                stagedRoot,
                rollbackRoot);
            destinationChanged = true;
            return new CoreKeeperMigrationResult(
                preview,
                safetyBackupDirectory,
                preview.Source.Manifest.FileCount,
                preview.Source.Manifest.TotalBytes);
        }
        catch (SavePublicationCrashSimulationException)
        {
            checkpointFailureForwarded = true;
            throw;
        }
        catch (CoreKeeperMigrationException publicationException)
        {
            // Rollback is attempted only when the swap started but did not finish; failures before
            // the commit leave the destination untouched and need no recovery.
            if (committed && !destinationChanged)
            {
                RecoverAfterFailure(
                    preview.DestinationDataDirectory,
                    transactionDirectory,
                    publicationException);
            }

            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Same rule as above; if recovery itself fails, RecoverAfterFailure throws its own
            // exception and this wrapping is skipped.
            if (committed && !destinationChanged)
            {
                RecoverAfterFailure(
                    preview.DestinationDataDirectory,
                    transactionDirectory,
                    exception);
            }

            // The wrapped message states whether the failure happened during replacement, so
            // callers can tell whether the destination was ever modified.
            var phase = committed ? "while replacing destination world data" : "before destination replacement";
            throw new CoreKeeperMigrationException("Core Keeper migration failed " + phase + ".", exception);
        }
        finally
        {
            // Cleanup runs when nothing was committed or the commit finished. A failed commit
            // keeps its directory unless recovery already deleted it, and a preserved journal is
            // what the next recovery run needs.
            if (!checkpointFailureForwarded && (!committed || destinationChanged))
            {
                TryDeleteTransactionDirectory(transactionDirectory);
            }
        }
    }

    /// <summary>
    /// Discovery variant of InspectSource: a directory qualifies only if it has a worlds
    /// subdirectory and at least one active world. Manifest failures raised as
    /// CoreKeeperMigrationException make it ineligible, while other exceptions still propagate.
    /// </summary>
    private bool TryInspectSource(string directory, out CoreKeeperMigrationSource? source)
    {
        source = null;
        try
        {
            if (!Directory.Exists(Path.Combine(directory, "worlds")))
            {
                return false;
            }

            var manifest = BuildSourceManifest(directory);
            if (manifest.ActiveWorldCount == 0)
            {
                return false;
            }

            source = new CoreKeeperMigrationSource(directory, ClassifyLayout(directory), manifest);
            return true;
        }
        catch (CoreKeeperMigrationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Source mode skips unrecognised files, so loose files in a server's data directory do not
    /// block migration.
    /// </summary>
    private static CoreKeeperMigrationManifest BuildSourceManifest(string dataDirectory)
        => BuildManifest(dataDirectory, rejectUnsupportedDestinationContent: false);

    /// <summary>
    /// Destination mode throws on any subdirectory or unrecognised file, so only data the tool can
    /// copy and verify is ever backed up and replaced.
    /// </summary>
    private static CoreKeeperMigrationManifest BuildDestinationManifest(string dataDirectory)
        => BuildManifest(dataDirectory, rejectUnsupportedDestinationContent: true);

    /// <summary>
    /// Lists the recognised save files of worlds and then servermaps, validating each one. Missing
    /// content directories contribute nothing. In source mode, subdirectories are tolerated as long
    /// as they are not reparse points.
    /// </summary>
    private static CoreKeeperMigrationManifest BuildManifest(string dataDirectory, bool rejectUnsupportedDestinationContent)
    {
        var entries = new List<CoreKeeperMigrationManifestEntry>();
        var compressedBudget = new CoreKeeperCompressedDataBudget(MaximumSupportedFiles, MaximumDecodedBytes);
        foreach (var directoryName in ContentDirectoryNames)
        {
            var content = Path.Combine(dataDirectory, directoryName);
            if (!Directory.Exists(content))
            {
                continue;
            }
            EnsureNoReparseTraversal(content, allowMissingLeaf: false);

            foreach (var subdirectory in Directory.EnumerateDirectories(content))
            {
                if (rejectUnsupportedDestinationContent)
                {
                    throw new CoreKeeperMigrationException(
                        "Destination content directory '" + directoryName + "' contains an unsupported subdirectory.");
                }
                // In source mode, subdirectories are never descended into; this only refuses a
                // linked directory sitting next to the save files.
                if ((File.GetAttributes(subdirectory) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new CoreKeeperMigrationException("Source world data contains a reparse point.");
                }
            }

            foreach (var filePath in Directory.EnumerateFiles(content))
            {
                var fileName = Path.GetFileName(filePath);
                if (!TryParseAllowedFile(
                        directoryName,
                        fileName,
                        out var kind,
                        out var slot,
                        out var isBackup))
                {
                    if (rejectUnsupportedDestinationContent)
                    {
                        throw new CoreKeeperMigrationException(
                            $"Destination content directory '{directoryName}' contains unsupported file '{fileName}'.");
                    }
                    continue;
                }

                // The attribute check runs only on files that matched a save name, so unmatched
                // files in source mode are never inspected.
                if ((File.GetAttributes(filePath) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new CoreKeeperMigrationException("World data files cannot be reparse points.");
                }
                var info = new FileInfo(filePath);
                // A file of 0 or 1 bytes is rejected outright; the budget check below receives
                // only files of at least 2 bytes.
                if (info.Length < 2)
                {
                    throw new CoreKeeperMigrationException(
                        $"World data file '{directoryName}/{fileName}' is empty or truncated.");
                }
                // The budget receives a factory that opens the file read-only plus a label used in
                // its messages; it is one budget per manifest, bounded by the file and
                // decoded-byte limits above.
                compressedBudget.Validate(
                    () => new FileStream(
                        filePath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read,
                        bufferSize: 1024 * 1024,
                        FileOptions.SequentialScan),
                    $"World data file '{directoryName}/{fileName}'");

                // Relative paths always use '/', which CopyManifest converts to the platform
                // separator and ManifestsMatch compares case-insensitively.
                entries.Add(new CoreKeeperMigrationManifestEntry(
                    directoryName + "/" + fileName,
                    info.Length,
                    info.LastWriteTimeUtc,
                    kind,
                    slot,
                    isBackup));
            }
        }

        // An overflow raised while the manifest constructor aggregates its entries is reported as
        // a migration error rather than escaping as OverflowException.
        try
        {
            return new CoreKeeperMigrationManifest(entries);
        }
        catch (OverflowException exception)
        {
            throw new CoreKeeperMigrationException(
                "World data size exceeds the supported manifest range.",
                exception);
        }
    }

    /// <summary>
    /// Accepts "&lt;slot&gt;.world.gzip" in worlds and "&lt;slot&gt;.mapparts.gzip" in any other
    /// content directory, each with an optional ".pugbackup" suffix. For example
    /// "3.world.gzip.pugbackup" gives World, slot 3 and isBackup true, while "03.world.gzip" fails
    /// because the slot has a leading zero.
    /// </summary>
    private static bool TryParseAllowedFile(
        string directoryName,
        string fileName,
        out CoreKeeperMigrationContentKind kind,
        out int slot,
        out bool isBackup)
    {
        slot = 0;
        var match = directoryName.Equals("worlds", StringComparison.OrdinalIgnoreCase)
            ? WorldFileNameRegex().Match(fileName)
            : ServerMapFileNameRegex().Match(fileName);
        // The regex allows digit runs of any length, so a slot that overflows int (for example
        // eleven digits) matches but fails TryParse, and the file is then treated as unrecognised.
        if (!match.Success || !int.TryParse(
                match.Groups["slot"].Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out slot))
        {
            // The out values on failure are placeholders that callers discard.
            kind = CoreKeeperMigrationContentKind.World;
            isBackup = false;
            return false;
        }

        kind = directoryName.Equals("worlds", StringComparison.OrdinalIgnoreCase)
            ? CoreKeeperMigrationContentKind.World
            : CoreKeeperMigrationContentKind.ServerMap;
        isBackup = match.Groups["backup"].Success;
        return true;
    }

    /// <summary>
    /// Copies each manifest entry to the same relative path under destinationRoot. CreateNew makes
    /// an existing target file an error instead of overwriting it, and each file is flushed to disk
    /// before the next is copied.
    /// </summary>
    private static void CopyManifest(
        string sourceRoot,
        string destinationRoot,
        CoreKeeperMigrationManifest manifest,
        CancellationToken cancellationToken)
    {
        foreach (var entry in manifest.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relative = entry.RelativePath.Replace('/', Path.DirectorySeparatorChar);
            var sourcePath = Path.Combine(sourceRoot, relative);
            var destinationPath = Path.Combine(destinationRoot, relative);
            // The destination parent is checked before creation, created, and checked again, so
            // neither an existing linked parent nor a freshly created one is written through.
            EnsureNoReparseTraversal(sourcePath, allowMissingLeaf: false);
            EnsureNoReparseTraversal(Path.GetDirectoryName(destinationPath)!, allowMissingLeaf: true);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            EnsureNoReparseTraversal(Path.GetDirectoryName(destinationPath)!, allowMissingLeaf: false);
            using (var input = new FileStream(
                       sourcePath,
                       FileMode.Open,
                       FileAccess.Read,
                       FileShare.Read,
                       bufferSize: 1024 * 1024,
                       FileOptions.SequentialScan))
            {
                // Only the length is re-checked at copy time; a same-length change is caught later
                // by VerifyStagedManifest comparing timestamps.
                if (input.Length != entry.Length)
                {
                    throw new CoreKeeperMigrationException(
                        "Source file '" + entry.RelativePath + "' changed after inspection.");
                }

                using var output = new FileStream(
                    destinationPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 1024 * 1024,
                    FileOptions.WriteThrough | FileOptions.SequentialScan);
                input.CopyTo(output, 1024 * 1024);
                output.Flush(flushToDisk: true);
            }

            // The manifest timestamp is copied onto the new file because ManifestsMatch compares
            // last-write times; without it every verification would fail.
            File.SetLastWriteTimeUtc(destinationPath, entry.LastWriteTimeUtc.UtcDateTime);
        }
    }

    private static void VerifyStagedManifest(string stagedRoot, CoreKeeperMigrationManifest expected)
    {
        var actual = BuildDestinationManifest(stagedRoot);
        if (!ManifestsMatch(expected, actual))
        {
            throw new CoreKeeperMigrationException("Staged world data did not match the migration manifest.");
        }
    }

    /// <summary>
    /// Quick rejection on file count and total bytes, then entries are paired by position and
    /// compared on path (case-insensitive), length and last-write time in UTC.
    /// </summary>
    private static bool ManifestsMatch(CoreKeeperMigrationManifest expected, CoreKeeperMigrationManifest actual)
    {
        if (expected.FileCount != actual.FileCount || expected.TotalBytes != actual.TotalBytes)
        {
            return false;
        }

        return expected.Entries.Zip(actual.Entries).All(pair =>
            pair.First.RelativePath.Equals(pair.Second.RelativePath, StringComparison.OrdinalIgnoreCase)
            && pair.First.Length == pair.Second.Length
            && pair.First.LastWriteTimeUtc.UtcDateTime == pair.Second.LastWriteTimeUtc.UtcDateTime);
    }

    /// <summary>
    /// Moves a verified backup staging tree to a new directory under the destination's backup root.
    /// The name is the UTC time with seven fractional second digits; on a name clash it appends
    /// "-1", "-2" and so on, giving up after 10,000 attempts.
    /// </summary>
    private string PublishSafetyBackup(string destinationDataDirectory, string completedBackupStagingDirectory)
    {
        var root = Path.Combine(destinationDataDirectory, SafetyBackupDirectoryName);
        EnsureNoReparseTraversal(root, allowMissingLeaf: true);
        Directory.CreateDirectory(root);
        EnsureNoReparseTraversal(root, allowMissingLeaf: false);
        var now = _timeProvider.GetUtcNow();
        var baseName = now.ToString(
            "yyyyMMdd'T'HHmmss.fffffff'Z'",
            CultureInfo.InvariantCulture);
        // Attempt 0 uses the bare timestamp, so the first collision yields the name ending "-1".
        for (var attempt = 0; attempt < 10_000; attempt++)
        {
            var suffix = attempt == 0 ? baseName : baseName + "-" + attempt;
            var destination = Path.Combine(root, suffix);
            if (Directory.Exists(destination) || File.Exists(destination))
            {
                continue;
            }

            try
            {
                // A directory rename publishes the complete, verified snapshot
                // atomically; there is no state in which a listed backup
                // contains only part of the pre-migration save.
                Directory.Move(completedBackupStagingDirectory, destination);
                return destination;
            }
            catch (IOException) when (Directory.Exists(destination) || File.Exists(destination))
            {
                // Another writer won the collision-probe race. Try the next
                // sortable suffix without touching the completed snapshot.
            }
        }

        throw new CoreKeeperMigrationException("Unable to allocate a unique safety-backup directory.");
    }

    /// <summary>
    /// Swaps staged worlds and servermaps into the destination. The Prepared journal records which
    /// originals existed; each original is then moved into rollback, the staged copy moved into
    /// place, and finally the Committed phase is written.
    /// </summary>
    private void CommitDirectorySwaps(
        string destinationRoot,
        string transactionDirectory,
        Guid transactionId,
        string stagedRoot,
        string rollbackRoot)
    {
        // Rollback holds are created before the journal so that RestoreOriginalDirectory always
        // finds the rollback parent.
        Directory.CreateDirectory(rollbackRoot);
        foreach (var name in ContentDirectoryNames)
        {
            // A file occupying a content path would make the moves below fail halfway; rejecting
            // it before the Prepared journal keeps the journal in Staging, which recovery simply
            // discards.
            if (File.Exists(Path.Combine(destinationRoot, name)))
            {
                throw new CoreKeeperMigrationException(
                    "Destination content path '" + name + "' is a file instead of a directory.");
            }
        }

        var journalPath = Path.Combine(transactionDirectory, "journal.json");
        var journal = new CoreKeeperMigrationTransactionJournal
        {
            TransactionId = transactionId,
            Phase = CoreKeeperMigrationTransactionPhase.Prepared,
            WorldsHadOriginal = Directory.Exists(Path.Combine(destinationRoot, "worlds")),
            ServerMapsHadOriginal = Directory.Exists(Path.Combine(destinationRoot, "servermaps"))
        };
        // The journal is checked with the same rules recovery applies, so a journal that recovery
        // would refuse is never written.
        ValidateJournal(journal, transactionId);
        DurableTransactionJournal.Write(journalPath, journal);
        _checkpoint?.Invoke(CoreKeeperMigrationCheckpoint.JournalPrepared);
        foreach (var name in ContentDirectoryNames)
        {
            var destination = Path.Combine(destinationRoot, name);
            var staged = Path.Combine(stagedRoot, name);
            var rollback = Path.Combine(rollbackRoot, name);
            // The Had-original flags come from the journal rather than a fresh check, so the swap
            // acts on exactly what recovery will later assume.
            var hadOriginal = name.Equals("worlds", StringComparison.Ordinal)
                ? journal.WorldsHadOriginal
                : journal.ServerMapsHadOriginal;
            if (hadOriginal)
            {
                // Retain the original directory under the rollback path
                // instead of deleting it.
                if ((File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new CoreKeeperMigrationException(
                        "Destination world data changed into a reparse point.");
                }
                Directory.Move(destination, rollback);
                _checkpoint?.Invoke(name.Equals("worlds", StringComparison.Ordinal)
                    ? CoreKeeperMigrationCheckpoint.OriginalWorldsMoved
                    : CoreKeeperMigrationCheckpoint.OriginalServerMapsMoved);
            }

            // Both content directories are published even when the source had no servermaps files,
            // because staging always creates both.
            Directory.Move(staged, destination);
            _checkpoint?.Invoke(name.Equals("worlds", StringComparison.Ordinal)
                ? CoreKeeperMigrationCheckpoint.NewWorldsPublished
                : CoreKeeperMigrationCheckpoint.NewServerMapsPublished);
        }

        // Only after both swaps succeed does the phase become Committed; from then on recovery
        // keeps the new data instead of restoring the originals.
        journal = journal with { Phase = CoreKeeperMigrationTransactionPhase.Committed };
        DurableTransactionJournal.Write(journalPath, journal);
        _checkpoint?.Invoke(CoreKeeperMigrationCheckpoint.JournalCommitted);
    }

    /// <summary>
    /// Runs journal recovery after a failed commit. If recovery fails with one of the listed
    /// exception types, both errors are combined and the transaction directory is left for a later
    /// recovery.
    /// </summary>
    private static void RecoverAfterFailure(
        string destinationRoot,
        string transactionDirectory,
        Exception publicationException)
    {
        try
        {
            RecoverTransaction(destinationRoot, transactionDirectory);
        }
        catch (Exception recoveryException)
            when (recoveryException is CoreKeeperMigrationException
                or IOException
                or UnauthorizedAccessException
                or InvalidDataException)
        {
            throw new CoreKeeperMigrationException(
                "Core Keeper migration failed and its durable transaction could not be recovered automatically. Peldedex preserved the transaction and must recover it before this server starts.",
                new AggregateException(publicationException, recoveryException));
        }
    }

    /// <summary>
    /// Brings one transaction to a settled state. Staging is deleted, Committed is verified and
    /// deleted, and Prepared is restored, marked RolledBack, then verified and deleted. A journal
    /// already at RolledBack skips to verification.
    /// </summary>
    private static void RecoverTransaction(string destinationRoot, string transactionDirectory)
    {
        // Name and location are checked before reading the journal, and the GUID taken from the
        // directory name must match the one inside the journal.
        EnsureTransactionIsDirectChild(destinationRoot, transactionDirectory);
        EnsureTransactionTreeHasNoReparsePoints(transactionDirectory);
        var transactionId = ParseTransactionId(transactionDirectory);
        var journalPath = Path.Combine(transactionDirectory, "journal.json");
        var journal = DurableTransactionJournal.Read<CoreKeeperMigrationTransactionJournal>(journalPath);
        // A null result from the journal read is handled as a transaction whose journal was never
        // written.
        if (journal is null)
        {
            RecoverJournalLessPristineTransaction(transactionDirectory);
            return;
        }
        ValidateJournal(journal, transactionId);

        if (journal.Phase == CoreKeeperMigrationTransactionPhase.Staging)
        {
            // No destination content directory has been replaced by this
            // transaction yet, so staged-only state is disposable.
            TryDeleteTransactionDirectory(transactionDirectory);
            return;
        }
        if (journal.Phase == CoreKeeperMigrationTransactionPhase.Committed)
        {
            // Cleanup happens after the committed journal; the new
            // generation is kept and never rolled back.
            EnsureCommittedGenerationPresent(destinationRoot);
            TryDeleteTransactionDirectory(transactionDirectory);
            return;
        }

        // Restoring first and then writing RolledBack means a crash between the two repeats the
        // restore, which RestoreOriginalDirectory tolerates because each of its steps checks
        // current state.
        if (journal.Phase == CoreKeeperMigrationTransactionPhase.Prepared)
        {
            RestoreOriginalDirectory(
                destinationRoot,
                transactionDirectory,
                "worlds",
                journal.WorldsHadOriginal);
            RestoreOriginalDirectory(
                destinationRoot,
                transactionDirectory,
                "servermaps",
                journal.ServerMapsHadOriginal);
            journal = journal with
            {
                Phase = CoreKeeperMigrationTransactionPhase.RolledBack
            };
            DurableTransactionJournal.Write(journalPath, journal);
        }

        // Reached for both Prepared and RolledBack journals; the transaction directory is removed
        // only after the restored state passes these checks.
        EnsureRolledBackGenerationPresent(destinationRoot, journal);
        TryDeleteTransactionDirectory(transactionDirectory);
    }

    /// <summary>
    /// Puts one content directory back to its pre-commit state, based on where the staged, rollback
    /// and destination copies currently are. It always ends with the destination directory
    /// existing, empty when there was no original.
    /// </summary>
    private static void RestoreOriginalDirectory(
        string destinationRoot,
        string transactionDirectory,
        string name,
        bool hadOriginal)
    {
        var destination = Path.Combine(destinationRoot, name);
        var staged = Path.Combine(transactionDirectory, "staged", name);
        var rollback = Path.Combine(transactionDirectory, "rollback", name);
        var discarded = Path.Combine(transactionDirectory, "discarded", name);
        if (hadOriginal)
        {
            // A surviving rollback copy means the original was moved out; any newer destination is
            // set aside before the original returns.
            if (Directory.Exists(rollback))
            {
                if (Directory.Exists(destination))
                {
                    // The newer generation is moved aside under the
                    // transaction's discarded path before the original
                    // is restored.
                    MoveAsideForRecovery(destination, discarded);
                }
                Directory.Move(rollback, destination);
            }
            else if (!Directory.Exists(destination))
            {
                throw new CoreKeeperMigrationException(
                    "The interrupted Core Keeper transaction has no recoverable original '" + name + "' directory.");
            }
            return;
        }

        // A rollback copy without a recorded original contradicts the journal, so recovery stops
        // instead of choosing one.
        if (Directory.Exists(rollback))
        {
            throw new CoreKeeperMigrationException(
                "The interrupted Core Keeper transaction unexpectedly contains an original '" + name + "' directory.");
        }
        if (Directory.Exists(destination))
        {
            // If the staged copy is gone it was moved into the destination, so the destination
            // holds the new generation and is set aside.
            if (!Directory.Exists(staged))
            {
                MoveAsideForRecovery(destination, discarded);
            }
            else if (Directory.EnumerateFileSystemEntries(destination).Any())
            {
                throw new CoreKeeperMigrationException(
                    "The interrupted Core Keeper transaction found unexpected content in '" + name + "'.");
            }
        }
        Directory.CreateDirectory(destination);
    }

    /// <summary>
    /// Moves source into a discarded path. If the discarded path already exists from an earlier
    /// recovery attempt, source must be absent or empty, and an empty source is removed instead.
    /// </summary>
    private static void MoveAsideForRecovery(string source, string destination)
    {
        if (Directory.Exists(destination))
        {
            if (Directory.Exists(source)
                && Directory.EnumerateFileSystemEntries(source).Any())
            {
                throw new CoreKeeperMigrationException(
                    "The interrupted Core Keeper transaction contains two competing generations.");
            }
            if (Directory.Exists(source))
            {
                // Non-recursive delete, which succeeds only on the empty directory confirmed
                // above.
                Directory.Delete(source);
            }
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        Directory.Move(source, destination);
    }

    /// <summary>
    /// A committed transaction must have left both content directories in place, free of reparse
    /// points, with content that passes the strict destination manifest.
    /// </summary>
    private static void EnsureCommittedGenerationPresent(string destinationRoot)
    {
        foreach (var name in ContentDirectoryNames)
        {
            var destination = Path.Combine(destinationRoot, name);
            if (!Directory.Exists(destination))
            {
                throw new CoreKeeperMigrationException(
                    "A committed Core Keeper transaction is missing its '" + name + "' directory.");
            }
            EnsureNoReparseTraversal(destination, allowMissingLeaf: false);
        }

        BuildDestinationManifest(destinationRoot);
    }

    /// <summary>
    /// After rollback both directories must exist. Those with no original must be empty, and the
    /// whole destination must again pass the strict manifest.
    /// </summary>
    private static void EnsureRolledBackGenerationPresent(
        string destinationRoot,
        CoreKeeperMigrationTransactionJournal journal)
    {
        foreach (var (name, hadOriginal) in new[]
                 {
                     ("worlds", journal.WorldsHadOriginal),
                     ("servermaps", journal.ServerMapsHadOriginal)
                 })
        {
            var destination = Path.Combine(destinationRoot, name);
            if (!Directory.Exists(destination))
            {
                throw new CoreKeeperMigrationException(
                    "Core Keeper recovery left the '" + name + "' directory absent.");
            }
            EnsureNoReparseTraversal(destination, allowMissingLeaf: false);
            if (!hadOriginal && Directory.EnumerateFileSystemEntries(destination).Any())
            {
                throw new CoreKeeperMigrationException(
                    "Core Keeper recovery did not restore an empty original '" + name + "' directory.");
            }
        }

        BuildDestinationManifest(destinationRoot);
    }

    /// <summary>
    /// Handles a transaction directory with no readable journal. It is deleted only when nothing
    /// could have been swapped: no rollback content, and either a complete staged tree or no
    /// entries other than those named ".journal.json.*".
    /// </summary>
    private static void RecoverJournalLessPristineTransaction(string transactionDirectory)
    {
        var rollback = Path.Combine(transactionDirectory, "rollback");
        var staged = Path.Combine(transactionDirectory, "staged");
        var hasRollback = Directory.Exists(rollback)
            && Directory.EnumerateFileSystemEntries(rollback).Any();
        var hasCompleteStage = ContentDirectoryNames.All(name =>
            Directory.Exists(Path.Combine(staged, name)));
        var unexpectedEntries = Directory.EnumerateFileSystemEntries(transactionDirectory)
            .Where(path => !Path.GetFileName(path).StartsWith(".journal.json.", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // For example, a directory holding only "staged" with worlds but no servermaps is refused,
        // while a directory holding nothing at all is deleted.
        if (hasRollback || (!hasCompleteStage && unexpectedEntries.Length > 0))
        {
            throw new CoreKeeperMigrationException(
                "An interrupted Core Keeper transaction has no valid durable journal; Peldedex will not guess which save generation is authoritative.");
        }

        // A crash may occur after the transaction directory but before its
        // first journal slot can be written. A complete staged copy by itself
        // is not authoritative destination data and must be discarded.
        TryDeleteTransactionDirectory(transactionDirectory);
    }

    /// <summary>
    /// Rejects a journal whose schema version is not 1, whose transaction id is empty or differs
    /// from the directory name, or whose phase is not a defined enum value.
    /// </summary>
    private static void ValidateJournal(CoreKeeperMigrationTransactionJournal journal, Guid expectedTransactionId)
    {
        if (journal.SchemaVersion != 1
            || journal.TransactionId == Guid.Empty
            || journal.TransactionId != expectedTransactionId
            || !Enum.IsDefined(journal.Phase))
        {
            throw new CoreKeeperMigrationException("The Core Keeper migration transaction journal is not trusted.");
        }
    }

    /// <summary>
    /// The text after the prefix must be exactly 32 hex digits ("N" format). Any other suffix, such
    /// as a hyphenated GUID, is rejected.
    /// </summary>
    private static Guid ParseTransactionId(string transactionDirectory)
    {
        var name = Path.GetFileName(transactionDirectory);
        if (!name.StartsWith(TransactionPrefix, StringComparison.OrdinalIgnoreCase)
            || !Guid.TryParseExact(name[TransactionPrefix.Length..], "N", out var transactionId))
        {
            throw new CoreKeeperMigrationException("The Core Keeper migration transaction directory has an invalid name.");
        }
        return transactionId;
    }

    /// <summary>
    /// Compares the transaction's parent with the destination after full-path normalisation and
    /// trailing-separator trimming; the comparison is case-insensitive only on Windows.
    /// </summary>
    private static void EnsureTransactionIsDirectChild(string destinationRoot, string transactionDirectory)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationRoot));
        var parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetDirectoryName(transactionDirectory)!));
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (!parent.Equals(root, comparison))
        {
            throw new CoreKeeperMigrationException(
                "The Core Keeper migration transaction escaped its destination directory.");
        }
    }

    /// <summary>
    /// Depth-first walk of the whole transaction tree that throws on the first reparse point, so it
    /// never descends through a link.
    /// </summary>
    private static void EnsureTransactionTreeHasNoReparsePoints(string transactionDirectory)
    {
        EnsureNoReparseTraversal(transactionDirectory, allowMissingLeaf: false);
        var pending = new Stack<string>();
        pending.Push(transactionDirectory);
        while (pending.TryPop(out var path))
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(path))
            {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new CoreKeeperMigrationException(
                        "A Core Keeper migration transaction cannot contain reparse points.");
                }
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    pending.Push(entry);
                }
            }
        }
    }

    /// <summary>
    /// Deletes a transaction directory after re-checking its tree for reparse points. IO and access
    /// failures are swallowed, but a reparse point raises CoreKeeperMigrationException, which is
    /// not.
    /// </summary>
    private static void TryDeleteTransactionDirectory(string transactionDirectory)
    {
        if (!Directory.Exists(transactionDirectory))
        {
            return;
        }

        try
        {
            EnsureTransactionTreeHasNoReparsePoints(transactionDirectory);
            // The reparse check just before this line means the recursive delete only ever walks
            // plain files and directories.
            Directory.Delete(transactionDirectory, recursive: true);
        }
        catch (IOException)
        {
            // Cleanup is best effort; a leftover transaction directory is
            // handled by the next recovery run.
        }
        catch (UnauthorizedAccessException)
        {
            // Same rationale as IOException above.
        }
    }

    /// <summary>
    /// Requires a non-blank, fully qualified path with no "." or ".." segments, then returns its
    /// full form without a trailing separator. For example "/srv/data/" becomes "/srv/data", and
    /// "/srv/./data" is rejected.
    /// </summary>
    private static string NormalizeExplicitDirectory(string value, bool mustExist, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        if (!Path.IsPathFullyQualified(value))
        {
            throw new ArgumentException("A fully qualified directory path is required.", parameterName);
        }
        var root = Path.GetPathRoot(value)!;
        // Splitting on both separators catches dot segments written with either slash before
        // GetFullPath would silently collapse them.
        var segments = value[root.Length..].Split(
            ['/', '\\'],
            StringSplitOptions.RemoveEmptyEntries);
        if (segments.Any(segment => segment is "." or ".."))
        {
            throw new ArgumentException("Dot path segments are not allowed.", parameterName);
        }

        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));
        if (mustExist && !Directory.Exists(path))
        {
            throw new DirectoryNotFoundException("Directory does not exist: " + path);
        }

        return path;
    }

    /// <summary>
    /// Appending the separator before the prefix tests keeps sibling names apart. For example
    /// "/srv/a" and "/srv/ab" are allowed, but "/srv/a" and "/srv/a/b" are rejected.
    /// </summary>
    private static void RejectOverlappingPaths(string source, string destination)
    {
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        var sourcePrefix = source + Path.DirectorySeparatorChar;
        var destinationPrefix = destination + Path.DirectorySeparatorChar;
        if (source.Equals(destination, comparison)
            || source.StartsWith(destinationPrefix, comparison)
            || destination.StartsWith(sourcePrefix, comparison))
        {
            throw new CoreKeeperMigrationException(
                "Source and destination directories must be distinct and must not contain one another.");
        }
    }

    /// <summary>
    /// Walks the path segment by segment from its root, throwing on any existing segment that is a
    /// reparse point. With allowMissingLeaf, any number of trailing segments may be missing, but a
    /// missing segment followed by an existing one is treated as a concurrent change.
    /// </summary>
    private static void EnsureNoReparseTraversal(string path, bool allowMissingLeaf)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full)!;
        var relative = full[root.Length..];
        var current = root;
        var missing = false;
        foreach (var segment in relative.Split(
                     [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                     StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            // File.Exists is also tested so that a file standing in a path segment is still
            // attribute-checked instead of counted as missing.
            if (!Directory.Exists(current) && !File.Exists(current))
            {
                missing = true;
                continue;
            }
            if (missing)
            {
                throw new CoreKeeperMigrationException("Path state changed during safety validation.");
            }
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new CoreKeeperMigrationException("Migration paths cannot traverse reparse points.");
            }
        }

        // For example "/srv/new/data", with only "/srv" present, passes when allowMissingLeaf is
        // true and throws DirectoryNotFoundException when it is false.
        if (!allowMissingLeaf && missing)
        {
            throw new DirectoryNotFoundException("Directory does not exist: " + full);
        }
    }

    /// <summary>
    /// Labels a source by its path alone, testing the first matching rule in order: a path ending
    /// with Pugstorm/Core Keeper/DedicatedServer, then one ending with or containing
    /// Data/CoreKeeper/DedicatedServer, then any "steamcmd" segment, and otherwise an explicit data
    /// directory.
    /// </summary>
    private static CoreKeeperMigrationSourceLayout ClassifyLayout(string dataDirectory)
    {
        var normalized = dataDirectory.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (normalized.EndsWith(
                Path.Combine("Pugstorm", "Core Keeper", "DedicatedServer"),
                comparison))
        {
            return CoreKeeperMigrationSourceLayout.WindowsAppDataDedicatedServer;
        }
        if (ContainsPathSuffix(
                normalized,
                Path.Combine("Data", "CoreKeeper", "DedicatedServer"),
                comparison))
        {
            return CoreKeeperMigrationSourceLayout.LegacyDsmPortableData;
        }
        if (normalized.Split(Path.DirectorySeparatorChar, StringSplitOptions.None)
            .Any(segment => segment.Equals("steamcmd", comparison)))
        {
            return CoreKeeperMigrationSourceLayout.LegacyDsmSteamCmdData;
        }
        return CoreKeeperMigrationSourceLayout.ExplicitDedicatedServerData;
    }

    /// <summary>
    /// True when the suffix ends the path or appears as whole segments inside it, so
    /// "/x/Data/CoreKeeper/DedicatedServer/y" matches while
    /// "/x/MyData/CoreKeeper/DedicatedServer/y" does not.
    /// </summary>
    private static bool ContainsPathSuffix(string path, string suffix, StringComparison comparison)
        => path.EndsWith(suffix, comparison)
            || path.Contains(Path.DirectorySeparatorChar + suffix + Path.DirectorySeparatorChar, comparison);

    /// <summary>
    /// Name-only test, case-insensitive, so it matches regardless of which destination the
    /// directory belongs to.
    /// </summary>
    private static bool IsMigrationWorkingDirectory(string path)
    {
        var name = Path.GetFileName(path);
        return name.Equals(SafetyBackupDirectoryName, StringComparison.OrdinalIgnoreCase)
            || name.StartsWith(TransactionPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The slot is "0" or a number without leading zeros; the optional backup group is what
    /// TryParseAllowedFile reads as isBackup.
    /// </summary>
    [GeneratedRegex(@"^(?<slot>0|[1-9][0-9]*)\.world\.gzip(?<backup>\.pugbackup)?$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex WorldFileNameRegex();

    /// <summary>
    /// Same slot and backup rules as the world pattern, applied to map-part files.
    /// </summary>
    [GeneratedRegex(@"^(?<slot>0|[1-9][0-9]*)\.mapparts\.gzip(?<backup>\.pugbackup)?$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ServerMapFileNameRegex();
}
