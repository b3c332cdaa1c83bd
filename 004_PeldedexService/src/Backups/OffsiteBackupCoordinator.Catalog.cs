/*
 * Lists and fetches offsite backup copies. It finds settings backups on every configured target,
 * downloads one settings backup into a throwaway staging folder and reads it back as text, and
 * builds a per-server catalog that marks which offsite copies also exist locally. Both listing
 * loops turn a failure accepted by IsTargetFailure into a "label: description" problem string, so
 * one broken target does not hide results from the others. Nested helpers hold per-target status,
 * shift restore step numbers, fold copy lists into a verification summary, and cap the bytes
 * written to a stream.
 */
using System.IO.Compression;
using Peldedex.Core.Backup;
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Backup.PeldedexSettings;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Service.Activity;
using Peldedex.Service.Notifications;

namespace Peldedex.Service.Backups;

sealed partial class OffsiteBackupCoordinator
{
    /// <summary>
    /// Mutable status for one target; the nullable fields let "no value yet" be told apart from
    /// zero.
    /// </summary>
    sealed class TargetState
    {
        public DateTimeOffset? LastAttemptUtc;
        public DateTimeOffset? LastSuccessUtc;
        public string? LastProblem;
        public int Uploaded;
        public int Removed;
        public string? NotifiedProblem;
        public DateTimeOffset? NotifiedAtUtc;
        public DateTimeOffset? FolderMissingSinceUtc;
        public int? CopiesStored;
        public long? StoredBytes;
        public int? ServersCovered;
        public DateTimeOffset? NewestCopyUtc;
    }

    public async Task<OffsitePeldedexSettingsResult> ListPeldedexSettingsAsync(
        CancellationToken cancellationToken)
    {
        var configuration = await GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
        var found = new List<OffsitePeldedexSettingsBackup>();
        var problems = new List<string>();
        foreach (var kind in Kinds.Where(kind => IsConfigured(configuration, kind)))
        {
            try
            {
                var target = await _targets.CreateAsync(kind, configuration, cancellationToken)
                    .ConfigureAwait(false);
                var objects = await target.ListAsync(PeldedexSettingsProfileId, cancellationToken)
                    .ConfigureAwait(false);
                foreach (var item in objects)
                {
                    // The ".zip" suffix is removed case-insensitively, so "X.ZIP" becomes "X".
                    // Objects whose remaining id fails IsBackupId are skipped silently rather than
                    // reported as problems.
                    var id = item.BackupId.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                        ? item.BackupId[..^4]
                        : item.BackupId;
                    if (PeldedexSettingsBackupFile.IsBackupId(id))
                        found.Add(new OffsitePeldedexSettingsBackup(kind, id, item.CreatedAtUtc));
                }
            }
            catch (Exception exception) when (IsTargetFailure(exception, cancellationToken))
            {
                problems.Add(TargetLabel(kind) + ": " + Describe(exception));
            }
        }
        // Newest copies come first, and copies with equal timestamps are ordered by target kind.
        var backups = found.OrderByDescending(backup => backup.CreatedUtc)
            .ThenBy(backup => backup.Target).ToArray();
        return new OffsitePeldedexSettingsResult(backups, problems);
    }
    public async Task<string> FetchPeldedexSettingsAsync(
        OffsiteTargetKind kind,
        string backupId,
        CancellationToken cancellationToken)
    {
        // The id is checked before any staging path is built, so a bad id creates no folder.
        if (!PeldedexSettingsBackupFile.IsBackupId(backupId))
            throw new InvalidDataException("Choose one Peldedex settings backup.");
        // Each call gets its own folder named with a 32-hex-digit GUID, so concurrent fetches
        // never share staging files.
        var staging = Path.Combine(_paths.OffsiteBackupStagingDirectory,
            "Settings-" + Guid.NewGuid().ToString("N"));
        try
        {
            var plain = Path.Combine(staging, "settings.zip");
            // The ".zip" suffix is added back here, matching the one the listing strips. Both
            // progress callbacks are no-ops.
            await FetchVerifiedAsync(PeldedexSettingsProfileId, kind, backupId + ".zip", staging,
                plain, () => { }, () => { }, cancellationToken).ConfigureAwait(false);
            using var archive = ZipFile.OpenRead(plain);
            // The archive must contain exactly one entry with the expected name, and that entry's
            // uncompressed length must be no more than 786432 bytes (768 KiB). Anything else is
            // rejected before any content is read.
            if (archive.Entries.Count != 1 ||
                archive.Entries[0].FullName != PeldedexSettingsEntryName ||
                archive.Entries[0].Length > 786432L)
            {
                throw new InvalidDataException("This is not a Peldedex settings backup.");
            }
            await using var stream = archive.Entries[0].Open();
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            // The entry is decoded as UTF-8 and returned whole.
            return await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Staging is deleted recursively on success and on failure alike. IO and permission
            // errors during cleanup are swallowed so they cannot replace the result or the
            // original exception.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    public async Task<OffsiteBackupCatalogResult> GetSafeCatalogAsync(
        Guid profileId, CancellationToken cancellationToken)
    {
        if (profileId == Guid.Empty)
            throw new ArgumentException("A server ID is required.", nameof(profileId));
        var configuration = await GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
        var localCatalog = await _local.GetCatalogAsync(profileId, cancellationToken)
            .ConfigureAwait(false);
        // When there is no local catalog, an empty set is used, so every offsite item reports that
        // it is not local. Ids are compared ordinally.
        var localIds = localCatalog?.Backups.Select(item => item.BackupId)
            .ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>();
        var items = new List<OffsiteBackupItem>();
        var problems = new List<string>();
        foreach (var kind in Kinds.Where(kind => IsConfigured(configuration, kind)))
        {
            try
            {
                var target = await _targets.CreateAsync(kind, configuration, cancellationToken)
                    .ConfigureAwait(false);
                var objects = await ListWithSourceAsync(target, profileId, cancellationToken)
                    .ConfigureAwait(false);
                items.AddRange(objects.Select(item => new OffsiteBackupItem(
                    kind,
                    item.BackupId,
                    item.Kind,
                    item.CreatedAtUtc,
                    item.PlainSizeBytes,
                    item.StoredBytes,
                    localIds.Contains(item.BackupId),
                    item.HasSettings)));
            }
            catch (Exception exception) when (IsTargetFailure(exception, cancellationToken))
            {
                problems.Add($"{TargetLabel(kind)}: {Describe(exception)}");
            }
        }
        // Uses the same ordering as the settings listing: newest first, then by target.
        return new OffsiteBackupCatalogResult(
            profileId,
            items.OrderByDescending(item => item.CreatedAtUtc).ThenBy(item => item.Target).ToArray(),
            problems);
    }

    /// <summary>
    /// Forwards progress reports with the step number shifted by OffsiteRestoreSteps.Count, so
    /// these steps continue after that sequence. For example, if Count is 3, step 1 is reported as
    /// step 4.
    /// </summary>
    sealed class OffsetRestoreSteps : IOperationSteps
    {
        readonly IOperationSteps steps;
        public OffsetRestoreSteps(IOperationSteps steps) { this.steps = steps; }
        public void Report(int step, string text)
        { steps.Report(OffsiteRestoreSteps.Count + step, text); }
    }

    static void Merge(IReadOnlyCollection<OffsiteObject> copies, ref VerificationSummary summary)
    {
        // The count and byte totals are added even for an empty list, which adds zero to both.
        summary.stored += copies.Count;
        summary.storedBytes += copies.Sum(copy => copy.StoredBytes);
        // Only a non-empty list counts as a covered server. This also keeps Max from running on an
        // empty sequence.
        if (copies.Count == 0) return;
        summary.servers++;
        var newest = copies.Max(copy => copy.CreatedAtUtc);
        // The newest time is kept as the maximum across calls, and the first non-empty list sets
        // it when it is still null.
        if (summary.newestCopy is not { } current || newest > current)
            summary.newestCopy = newest;
    }
    /// <summary>
    /// A write-only, non-seekable wrapper that counts bytes before passing them on and throws once
    /// the total would exceed the limit.
    /// </summary>
    sealed class LimitedWriteStream(Stream inner, long limit) : Stream
    {
        long written;
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => written;
        /// <summary>
        /// Position reports the bytes counted so far, and assigning it throws.
        /// </summary>
        public override long Position { get => written; set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) =>
            Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // The count is raised before the check, so the chunk that crosses the limit is never
            // written, but earlier chunks already are. With a limit of 100, writes of 60 and then
            // 50 push the count to 110 and throw, leaving 60 bytes in the inner stream.
            written += buffer.Length;
            if (written > limit) throw new InvalidDataException("The saved server settings are too large.");
            inner.Write(buffer);
        }
        /// <summary>
        /// Both async overloads run the span Write synchronously, so a limit error is thrown
        /// directly by the call rather than through the returned task.
        /// </summary>
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            Write(buffer.Span);
            return ValueTask.CompletedTask;
        }
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            Write(buffer.AsSpan(offset, count));
            return Task.CompletedTask;
        }
    }
}
