/*
 * Removes a profile's game files as an undoable transaction. Each existing target is moved into a
 * per-transaction staging folder, the profile's remote-start password is cleared, and a catalog
 * without the profile is saved, with a JSON journal recording the phase after each step. If any
 * step throws, RollBackAsync moves staged paths back in reverse order, restores the captured
 * password and the original catalog, then deletes the staging folder and the journal. At startup
 * RecoverAsync reads leftover journals: for Committed ones it only erases staging and the journal,
 * and it rolls back any other phase. RequireNoPendingForProfile is a read-only check that refuses
 * a profile with pending journal evidence or with unexpected entries in the journal and staging
 * folders.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service.ConsoleOwner;
using Peldedex.Service.RemotePortal;
using Peldedex.Service.Supervisor;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Service;

/// <summary>
/// Holds only injected dependencies; each ExecuteAsync call creates its own transaction id, journal
/// file and staging folder, so calls share no in-memory state.
/// </summary>
internal sealed class PermanentGameRemovalTransaction
{
    private readonly PeldedexPaths _paths;
    private readonly ServerCatalogStore _catalogStore;
    /// <summary>
    /// When null, no password is captured, the receipt is Empty, and rollback throws for any
    /// journal whose receipt says a password existed.
    /// </summary>
    private readonly IRemoteStartPasswordCleaner? _secretStore;
    private readonly ILogger _logger;
    /// <summary>
    /// Optional hook awaited after each path is staged and before the PathsStaged phase is written;
    /// an exception from it rolls the whole transaction back.
    /// </summary>
    private readonly IPermanentGameRemovalCheckpoint? _checkpoint;
    private readonly AtomicJsonStore _json = new();

    public PermanentGameRemovalTransaction(
        PeldedexPaths paths,
        ServerCatalogStore catalogStore,
        IRemoteStartPasswordCleaner? secretStore,
        ILogger logger,
        IPermanentGameRemovalCheckpoint? checkpoint = null)
    {
        _paths = paths;
        _catalogStore = catalogStore;
        _secretStore = secretStore;
        _logger = logger;
        _checkpoint = checkpoint;
    }

    /// <summary>
    /// Journals are handled in case-insensitive file name order, and cancellation is checked before
    /// each one. A bad name or an empty or invalid journal throws and leaves the remaining journals
    /// unprocessed.
    /// </summary>
    public async Task RecoverAsync(CancellationToken cancellationToken)
    {
        var root = _paths.PermanentRemovalJournalDirectory;
        if (!Directory.Exists(root))
        {
            return;
        }
        // Refuses to read anything if the journal directory or any entry beneath it is a reparse
        // point.
        EnsureSafeDirectoryTree(root);

        var files = Directory.EnumerateFiles(root, "*.json", SearchOption.TopDirectoryOnly)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        foreach (var journalPath in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = Path.GetFileNameWithoutExtension(journalPath);
            // Names must be exactly the 32-hex-digit "N" form written by GetJournalPath;
            // ValidateJournal then requires the journal's own id to equal this name.
            if (!Guid.TryParseExact(name, "N", out var transactionId))
            {
                throw new InvalidDataException("A permanent-removal recovery journal has an invalid file name.");
            }
            var journal = await _json.ReadAsync<PermanentGameRemovalJournal>(journalPath, cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidDataException("A permanent-removal recovery journal is empty.");
            ValidateJournal(journal, transactionId);

            // At Committed the catalog already excludes the profile, so only cleanup remains. IO
            // or access failures are logged and the journal is kept, so the next start tries
            // again.
            if (journal.Phase == PermanentGameRemovalPhase.Committed)
            {
                try
                {
                    DeleteStaging(journal);
                    File.Delete(journalPath);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    _logger.LogWarning(
                        exception,
                        "Peldedex will retry cleanup of committed removal transaction {TransactionId} on the next start",
                        journal.TransactionId);
                }
                continue;
            }

            // Every earlier phase, including Prepared where nothing may have moved yet, is undone;
            // a rollback failure propagates and stops recovery of later journals.
            await RollBackAsync(journal, journalPath, cancellationToken).ConfigureAwait(false);
            _logger.LogWarning(
                "Recovered incomplete permanent removal transaction {TransactionId} for profile {ProfileId}",
                journal.TransactionId,
                journal.ProfileId);
        }
    }

    /// <summary>
    /// Returns the number of targets that existed and were staged. For example, targets a, a
    /// missing b, and c give mappings 00 for a and 01 for c, and the method returns 2.
    /// </summary>
    public async Task<int> ExecuteAsync(
        ServerProfile profile,
        IReadOnlyList<string> targets,
        ServerCatalog originalCatalog,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(originalCatalog);

        var transactionId = Guid.NewGuid();
        var stagingRelative = "Data/State/.RemovalStaging/" + transactionId.ToString("N");
        var mappings = new List<PermanentGameRemovalPath>();
        // Targets outside the root throw here, before any journal exists, so there is nothing to
        // undo; missing targets are skipped without error.
        foreach (var target in targets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var full = RequireUnderRoot(target);
            var isDirectory = Directory.Exists(full);
            if (!isDirectory && !File.Exists(full))
            {
                continue;
            }

            var source = Path.GetRelativePath(_paths.RootDirectory, full).Replace('\\', '/');
            // The staged name is the mapping index padded to two digits, so the third existing
            // target goes to ".../<id>/02".
            var staged = stagingRelative + "/" + mappings.Count.ToString("D2");
            mappings.Add(new PermanentGameRemovalPath(source, staged, isDirectory));
        }

        // The password is captured before anything changes, so rollback can restore the exact
        // prior state.
        var receipt = _secretStore is null
            ? RemoteStartPasswordReceipt.Empty
            : await _secretStore.CaptureRemoteStartPasswordAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        var journal = new PermanentGameRemovalJournal
        {
            TransactionId = transactionId,
            ProfileId = profile.Id,
            Phase = PermanentGameRemovalPhase.Prepared,
            StagingRelativePath = stagingRelative,
            Paths = mappings,
            OriginalCatalog = originalCatalog,
            RemoteStartPassword = receipt
        };
        // Validating before anything is created means more than 32 existing targets throw here,
        // with no file moved.
        ValidateJournal(journal, transactionId);
        Directory.CreateDirectory(_paths.PermanentRemovalJournalDirectory);
        EnsureSafeDirectoryTree(_paths.PermanentRemovalJournalDirectory);
        TryMarkHidden(_paths.PermanentRemovalJournalDirectory);
        var journalPath = GetJournalPath(transactionId);
        // The journal is written in Prepared before the first move, so a crash after any move
        // leaves evidence that recovery can roll back.
        await WriteJournalAsync(journalPath, journal, cancellationToken).ConfigureAwait(false);

        // Each phase is written only after its step finishes. A crash in between leaves an earlier
        // phase, and recovery rolls back everything; this works because RollBackAsync skips paths
        // that are still at their source.
        try
        {
            var stagingPath = _paths.ResolveRootRelative(stagingRelative);
            Directory.CreateDirectory(stagingPath);
            TryMarkHidden(stagingPath);

            foreach (var mapping in mappings)
            {
                cancellationToken.ThrowIfCancellationRequested();
                MoveToStaging(mapping);
                if (_checkpoint is not null)
                {
                    await _checkpoint.PathStagedAsync(mapping, cancellationToken).ConfigureAwait(false);
                }
            }
            journal = journal with { Phase = PermanentGameRemovalPhase.PathsStaged };
            await WriteJournalAsync(journalPath, journal, cancellationToken).ConfigureAwait(false);

            if (_secretStore is not null)
            {
                await _secretStore.ClearRemoteStartPasswordForRemovalAsync(
                    profile.Id,
                    receipt,
                    cancellationToken).ConfigureAwait(false);
            }
            journal = journal with { Phase = PermanentGameRemovalPhase.SecretCleared };
            await WriteJournalAsync(journalPath, journal, cancellationToken).ConfigureAwait(false);

            // Removes the profile from ProfileOrder and forces InitialProvisioningCompleted true;
            // for example, order [A, P, B] with P removed becomes [A, B].
            await _catalogStore.SaveAsync(originalCatalog with
            {
                InitialProvisioningCompleted = true,
                ProfileOrder = originalCatalog.ProfileOrder.Where(id => id != profile.Id).ToArray()
            }, cancellationToken).ConfigureAwait(false);
            journal = journal with { Phase = PermanentGameRemovalPhase.CatalogSaved };
            await WriteJournalAsync(journalPath, journal, cancellationToken).ConfigureAwait(false);

            // Once this write succeeds, later failures are no longer rolled back; only cleanup
            // follows.
            journal = journal with { Phase = PermanentGameRemovalPhase.Committed };
            await WriteJournalAsync(journalPath, journal, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception operationException)
        {
            try
            {
                // Rollback ignores the caller's token, so a cancelled removal is still fully
                // undone. If rollback also fails, both exceptions are wrapped and the journal
                // stays for RecoverAsync; otherwise the original exception is rethrown unchanged.
                await RollBackAsync(journal, journalPath, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception rollbackException)
            {
                throw new AggregateException(
                    "Permanent game removal failed and automatic rollback could not complete. Peldedex will retry recovery at startup.",
                    operationException,
                    rollbackException);
            }

            throw;
        }

        // Post-commit cleanup failures are only logged; the Committed journal lets RecoverAsync
        // finish the deletion later.
        try
        {
            DeleteStaging(journal);
            File.Delete(journalPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(
                exception,
                "Permanent removal committed; Peldedex will retry erasing transaction {TransactionId} at startup",
                journal.TransactionId);
        }
        return mappings.Count;
    }

    /// <summary>
    /// Undoes mappings in reverse of staging order. For each mapping: if both source and staged
    /// exist, it throws rather than overwrite; if neither exists, it throws; if only the source
    /// exists, the path was never moved and is left alone; if only the staged copy exists, it is
    /// moved back under a recreated parent.
    /// </summary>
    private async Task RollBackAsync(
        PermanentGameRemovalJournal journal,
        string journalPath,
        CancellationToken cancellationToken)
    {
        foreach (var mapping in journal.Paths.Reverse())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var source = _paths.ResolveRootRelative(mapping.SourceRelativePath);
            var staged = _paths.ResolveRootRelative(mapping.StagedRelativePath);
            var sourceExists = File.Exists(source) || Directory.Exists(source);
            var stagedExists = File.Exists(staged) || Directory.Exists(staged);
            if (sourceExists && stagedExists)
            {
                throw new IOException("Permanent-removal recovery found both the original and staged path and refused to overwrite either.");
            }
            if (!sourceExists && !stagedExists)
            {
                throw new IOException("Permanent-removal recovery could not find an expected original or staged path.");
            }
            if (!sourceExists)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(source)!);
                if (mapping.IsDirectory)
                {
                    Directory.Move(staged, source);
                }
                else
                {
                    File.Move(staged, source);
                }
            }
        }

        // A journal that captured an existing password cannot be undone without the store, so
        // rollback stops before touching the catalog.
        if (_secretStore is null && journal.RemoteStartPassword.Exists)
        {
            throw new InvalidOperationException("Permanent-removal recovery requires the protected credential store.");
        }
        if (_secretStore is not null)
        {
            await _secretStore.RestoreRemoteStartPasswordAsync(
                journal.ProfileId,
                journal.RemoteStartPassword,
                cancellationToken).ConfigureAwait(false);
        }
        // The pre-removal catalog snapshot is written whatever the phase, so a rollback from any
        // phase ends with the original catalog.
        await _catalogStore.SaveAsync(journal.OriginalCatalog, cancellationToken).ConfigureAwait(false);
        // Staging is deleted only after every path has moved back, and the journal is deleted
        // last, so a failure anywhere earlier leaves the journal for a retry.
        DeleteStaging(journal);
        File.Delete(journalPath);
    }

    /// <summary>
    /// Refuses an occupied staging target so no existing data is overwritten, then creates the
    /// staging parent before the move.
    /// </summary>
    private void MoveToStaging(PermanentGameRemovalPath mapping)
    {
        var source = _paths.ResolveRootRelative(mapping.SourceRelativePath);
        var staged = _paths.ResolveRootRelative(mapping.StagedRelativePath);
        if (File.Exists(staged) || Directory.Exists(staged))
        {
            throw new IOException("A permanent-removal staging target already exists.");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
        if (mapping.IsDirectory)
        {
            Directory.Move(source, staged);
        }
        else
        {
            File.Move(source, staged);
        }
    }

    /// <summary>
    /// Checks the whole staging tree for reparse points before the recursive delete, so a link
    /// inside staging makes this throw instead of deleting through it.
    /// </summary>
    private void DeleteStaging(PermanentGameRemovalJournal journal)
    {
        var staging = _paths.ResolveRootRelative(journal.StagingRelativePath);
        if (!Directory.Exists(staging))
        {
            return;
        }
        EnsureSafeDirectoryTree(staging);
        Directory.Delete(staging, recursive: true);
    }

    /// <summary>
    /// Every write is validated first, so a journal that would fail validation on recovery is never
    /// persisted.
    /// </summary>
    private async Task WriteJournalAsync(
        string journalPath,
        PermanentGameRemovalJournal journal,
        CancellationToken cancellationToken)
    {
        ValidateJournal(journal, journal.TransactionId);
        await _json.WriteAsync(journalPath, journal, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Besides the field checks, the staging path must resolve to exactly
    /// Data/State/.RemovalStaging/&lt;transaction id&gt;. Each staged path must lie strictly inside
    /// it, and no two sources or two staged paths may resolve to the same location.
    /// </summary>
    private void ValidateJournal(PermanentGameRemovalJournal journal, Guid expectedTransactionId)
    {
        // A protected password value is required only when the receipt says it exists; it must
        // then be non-blank and at most 8192 characters.
        if (journal.SchemaVersion != 1 ||
            journal.TransactionId == Guid.Empty ||
            journal.TransactionId != expectedTransactionId ||
            journal.ProfileId == Guid.Empty ||
            !Enum.IsDefined(journal.Phase) ||
            journal.Paths is null ||
            journal.Paths.Count > 32 ||
            journal.OriginalCatalog is null ||
            journal.RemoteStartPassword is null ||
            (journal.RemoteStartPassword.Exists &&
                (string.IsNullOrWhiteSpace(journal.RemoteStartPassword.ProtectedValue) ||
                 journal.RemoteStartPassword.ProtectedValue.Length > 8192)))
        {
            throw new InvalidDataException("A permanent-removal recovery journal is invalid or unsupported.");
        }

        var expectedStaging = _paths.ResolveRootRelative(
            "Data/State/.RemovalStaging/" + journal.TransactionId.ToString("N"));
        var stagingPath = _paths.ResolveRootRelative(journal.StagingRelativePath);
        if (!string.Equals(stagingPath, expectedStaging, PathComparison))
        {
            throw new InvalidDataException("A permanent-removal recovery journal has an invalid staging path.");
        }

        var sources = new HashSet<string>(PathComparer);
        var staged = new HashSet<string>(PathComparer);
        foreach (var mapping in journal.Paths)
        {
            var sourcePath = _paths.ResolveRootRelative(mapping.SourceRelativePath);
            var stagedPath = _paths.ResolveRootRelative(mapping.StagedRelativePath);
            if (!sources.Add(sourcePath) || !staged.Add(stagedPath) ||
                !IsWithinDirectory(stagingPath, stagedPath))
            {
                throw new InvalidDataException("A permanent-removal recovery journal contains invalid or duplicate paths.");
            }
        }
    }

    private string GetJournalPath(Guid transactionId) =>
        Path.Combine(_paths.PermanentRemovalJournalDirectory, transactionId.ToString("N") + ".json");

    /// <summary>
    /// Relative values are resolved against the current directory. The root itself is rejected,
    /// because IsWithinDirectory demands a separator after the root.
    /// </summary>
    private string RequireUnderRoot(string value)
    {
        var full = Path.GetFullPath(value);
        if (!IsWithinDirectory(_paths.RootDirectory, full))
        {
            throw new InvalidOperationException("A permanent-removal target escaped the portable Peldedex root.");
        }
        return full;
    }

    /// <summary>
    /// True only for strict descendants. With root C:\P, the candidate C:\P2\x fails because the
    /// compared prefix is "C:\P\", and C:\P itself also fails.
    /// </summary>
    private static bool IsWithinDirectory(string directory, string candidate)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        var full = Path.GetFullPath(candidate);
        return full.StartsWith(root + Path.DirectorySeparatorChar, PathComparison);
    }

    /// <summary>
    /// Checks the directory itself and then every entry at any depth, throwing on the first reparse
    /// point found.
    /// </summary>
    private static void EnsureSafeDirectoryTree(string directory)
    {
        if (((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0))
        {
            throw new InvalidOperationException("Peldedex refused a permanent-removal transaction directory that is a reparse point.");
        }
        foreach (var item in new DirectoryInfo(directory).EnumerateFileSystemInfos(
                     "*",
                     SearchOption.AllDirectories))
        {
            if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("Peldedex refused a permanent-removal transaction containing a reparse point.");
            }
        }
    }

    /// <summary>
    /// Best effort: IO and access errors are swallowed, so a folder that cannot be hidden still
    /// works.
    /// </summary>
    private static void TryMarkHidden(string directory)
    {
        try
        {
            File.SetAttributes(directory, File.GetAttributes(directory) | FileAttributes.Hidden);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Throws for an empty profile id or for a path count outside 1 to 32. Every problem is
    /// reported through exceptions; normal return means no pending evidence was found.
    /// </summary>
    internal void RequireNoPendingForProfile(Guid profileId, IReadOnlyCollection<string> selectedPaths)
    {
        if (profileId == Guid.Empty || selectedPaths is null || selectedPaths.Count is < 1 or > 32)
        {
            throw StartupUnknown();
        }
        var protectedPaths = selectedPaths.Select(RequireUnderRoot).ToArray();
        // Both guards stay in scope until the method returns and are disposed by the using
        // declarations.
        using var journalGuard = ConsoleOwnerStartupEvidenceReader.PinExistingParents(_paths, _paths.PermanentRemovalJournalDirectory);
        using var stagingGuard = ConsoleOwnerStartupEvidenceReader.PinExistingParents(_paths, _paths.PermanentRemovalStagingDirectory);
        var journalEntries = ConsoleOwnerStartupEvidenceReader.DirectoryEntries(
            _paths, _paths.PermanentRemovalJournalDirectory, MaximumStartupTransactions);
        var stagingEntries = ConsoleOwnerStartupEvidenceReader.DirectoryEntries(
            _paths, _paths.PermanentRemovalStagingDirectory, MaximumStartupTransactions);
        var journalIds = new HashSet<Guid>();
        foreach (var entry in journalEntries)
        {
            var name = Path.GetFileName(entry);
            // A length of 37 is 32 hex digits plus ".json". The name must also round-trip to the
            // lowercase canonical form, so a name with uppercase hex parses but is still rejected.
            if (name.Length != 37 || !name.EndsWith(".json", StringComparison.Ordinal) ||
                !Guid.TryParseExact(name[..32], "N", out var transactionId) ||
                transactionId == Guid.Empty || name != transactionId.ToString("N") + ".json" ||
                !journalIds.Add(transactionId))
            {
                throw StartupUnknown();
            }
            var bytes = ConsoleOwnerStartupEvidenceReader.ReadOptional(
                _paths, entry, MaximumStartupJournalBytes) ?? throw StartupUnknown();
            try
            {
                var journal = JsonSerializer.Deserialize<PermanentGameRemovalJournal>(
                    bytes, Peldedex.Core.Serialization.PeldedexJson.Options) ?? throw StartupUnknown();
                ValidateJournal(journal, transactionId);
                // Blocks when a pending journal belongs to this profile, or when any journal
                // source overlaps any selected path, even for another profile.
                if (journal.ProfileId == profileId || journal.Paths.Any(mapping =>
                        protectedPaths.Any(selected => StartupPathsOverlap(
                            _paths.ResolveRootRelative(mapping.SourceRelativePath), selected))))
                {
                    throw new InvalidDataException("The selected profile has pending permanent-removal evidence.");
                }
            }
            finally
            {
                // The raw bytes are zeroed after parsing because a journal can contain the
                // protected password value.
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        // Each staging entry must be a directory whose name is the canonical id of a journal
        // accepted above, so an orphaned staging folder throws.
        foreach (var entry in stagingEntries)
        {
            var name = Path.GetFileName(entry);
            if (!Guid.TryParseExact(name, "N", out var transactionId) || name != transactionId.ToString("N") ||
                !journalIds.Contains(transactionId) ||
                (File.GetAttributes(entry) & FileAttributes.Directory) == 0)
            {
                throw StartupUnknown();
            }
        }
        // Re-lists both directories and compares them with the first listing; any entry added or
        // removed during the check throws.
        var afterJournal = ConsoleOwnerStartupEvidenceReader.DirectoryEntries(
            _paths, _paths.PermanentRemovalJournalDirectory, MaximumStartupTransactions);
        var afterStaging = ConsoleOwnerStartupEvidenceReader.DirectoryEntries(
            _paths, _paths.PermanentRemovalStagingDirectory, MaximumStartupTransactions);
        if (!journalEntries.SequenceEqual(afterJournal, StringComparer.OrdinalIgnoreCase) ||
            !stagingEntries.SequenceEqual(afterStaging, StringComparer.OrdinalIgnoreCase))
        {
            throw StartupUnknown();
        }
    }

    /// <summary>
    /// Paths overlap when they are equal or one is an ancestor of the other, compared
    /// case-insensitively on every OS; /r/game and /r/game/save overlap, while /r/game and /r/games
    /// do not.
    /// </summary>
    internal static bool StartupPathsOverlap(string first, string second)
    {
        first = Path.TrimEndingDirectorySeparator(Path.GetFullPath(first));
        second = Path.TrimEndingDirectorySeparator(Path.GetFullPath(second));
        return string.Equals(first, second, StringComparison.OrdinalIgnoreCase) ||
            first.StartsWith(second + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            second.StartsWith(first + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Limits passed to the directory and file reader: at most 128 entries per folder and 1 MiB per
    /// journal.
    /// </summary>
    internal const int MaximumStartupTransactions = 128;
    internal const int MaximumStartupJournalBytes = 1024 * 1024;
    private static InvalidDataException StartupUnknown() =>
        new("Permanent-removal startup evidence is unknown or unsupported.");

    /// <summary>
    /// Case-insensitive on Windows and ordinal elsewhere, matching how each platform's file system
    /// usually compares names.
    /// </summary>
    private static StringComparer PathComparer =>
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}
