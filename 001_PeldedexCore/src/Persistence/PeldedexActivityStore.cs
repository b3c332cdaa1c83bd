/*
 * Keeps a bounded JSON ledger of recent activity items on disk, and a single semaphore serializes
 * each read, filter and write sequence. Every read checks that the ledger path stays under the
 * root and crosses no reparse point, caps the file size and validates each entry; every write
 * repeats the path check and goes through the atomic JSON store. Retention keeps running items
 * plus terminal items updated within seven days and no more than five minutes ahead, newest first,
 * with at most 100 kept. Startup recovery quarantines an unreadable ledger and closes running
 * items as Unavailable. DisableForServiceSession makes the public read and save methods throw, but
 * recovery still runs.
 */
using System.Text.Json;
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Core.Serialization;

namespace Peldedex.Core.Persistence;

public sealed partial class PeldedexActivityStore : IAsyncDisposable
{
    /// <summary>
    /// Applied after sorting, so on each write only the 100 most recently updated items survive.
    /// </summary>
    public const int MaximumEntries = 100;
    /// <summary>
    /// 1 MiB. A larger file is rejected as invalid before any JSON is parsed.
    /// </summary>
    public const int MaximumLedgerBytes = 1_048_576;
    public static readonly TimeSpan Retention = TimeSpan.FromDays(7);
    /// <summary>
    /// A terminal item updated up to five minutes ahead of the clock is kept. Anything further in
    /// the future is dropped by retention.
    /// </summary>
    private static readonly TimeSpan FutureTolerance = TimeSpan.FromMinutes(5);

    private readonly AtomicJsonStore _jsonStore;
    private readonly PeldedexPaths _paths;
    private readonly TimeProvider _timeProvider;
    private readonly IPeldedexActivityRecoveryFileSystem _recoveryFileSystem;
    private readonly IPeldedexActivityLedgerFileSystem _ledgerFileSystem;
    /// <summary>
    /// Single-slot gate that makes each read-modify-write on the ledger exclusive within this
    /// instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// 1 while usable and 0 once disabled. It is written with Interlocked and read with Volatile,
    /// so the check needs no lock.
    /// </summary>
    private int _available = 1;

    /// <summary>
    /// This constructor always uses the real file system for ledger reads and path checks. Only the
    /// internal overload accepts a substitute.
    /// </summary>
    public PeldedexActivityStore(
        PeldedexPaths paths,
        TimeProvider? timeProvider = null,
        AtomicJsonStore? jsonStore = null,
        IPeldedexActivityRecoveryFileSystem? recoveryFileSystem = null)
        : this(
            paths,
            timeProvider,
            jsonStore,
            recoveryFileSystem,
            new SystemPeldedexActivityLedgerFileSystem())
    {
    }

    /// <summary>
    /// A null time provider, JSON store or recovery file system gets a default. A null paths or
    /// ledger file system throws.
    /// </summary>
    internal PeldedexActivityStore(
        PeldedexPaths paths,
        TimeProvider? timeProvider,
        AtomicJsonStore? jsonStore,
        IPeldedexActivityRecoveryFileSystem? recoveryFileSystem,
        IPeldedexActivityLedgerFileSystem? ledgerFileSystem)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _timeProvider = timeProvider ?? TimeProvider.System;
        _jsonStore = jsonStore ?? new AtomicJsonStore();
        _recoveryFileSystem = recoveryFileSystem ?? new SystemPeldedexActivityRecoveryFileSystem();
        _ledgerFileSystem = ledgerFileSystem ??
            throw new ArgumentNullException(nameof(ledgerFileSystem));
    }

    public async Task<PeldedexActivityReportResult> GetRecentAsync(
        CancellationToken cancellationToken = default)
    {
        // Checked before waiting on the gate, so a disabled store fails at once instead of
        // queueing.
        EnsureAvailable();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var nowUtc = _timeProvider.GetUtcNow();
            var ledger = await ReadLedgerAsync(cancellationToken).ConfigureAwait(false);
            // Read-only: retention filters the returned items but does not rewrite the file.
            var retained = SelectRetained(ledger.Activities, nowUtc);
            return new PeldedexActivityReportResult(nowUtc, retained);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<PeldedexActivityReportResult> GetRecentForInstalledProfilesAsync(
        IReadOnlySet<Guid> installedProfileIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(installedProfileIds);
        EnsureAvailable();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var nowUtc = _timeProvider.GetUtcNow();
            var ledger = await ReadLedgerAsync(cancellationToken).ConfigureAwait(false);
            // Items with the system profile ID are kept whether or not they appear in the
            // installed set.
            var retained = SelectRetained(
                ledger.Activities.Where(activity =>
                    activity.ProfileId == PeldedexActivityItem.SystemProfileId ||
                    installedProfileIds.Contains(activity.ProfileId)),
                nowUtc);
            // SelectRetained never adds items, so a smaller count means something was removed and
            // the file is rewritten. For example, 10 stored and 8 retained rewrites the file with
            // 8.
            if (retained.Length != ledger.Activities.Count)
            {
                EnsureLedgerPathSafe();
                await _jsonStore.WriteAsync(
                    _paths.PeldedexActivityLedgerPath,
                    new PeldedexActivityLedger { Activities = retained },
                    cancellationToken).ConfigureAwait(false);
            }

            return new PeldedexActivityReportResult(nowUtc, retained);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(
        PeldedexActivityItem activity,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the availability check and the gate, so invalid input throws
        // InvalidDataException even on a disabled store.
        Validate(activity);
        EnsureAvailable();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var ledger = await ReadLedgerAsync(cancellationToken).ConfigureAwait(false);
            // Removing any item with the same ActivityId and then appending the new one makes
            // saving an upsert.
            var updated = ledger.Activities
                .Where(candidate => candidate.ActivityId != activity.ActivityId)
                .Append(activity)
                .ToArray();
            // Retention may drop the item just saved, for example a terminal item whose
            // UpdatedAtUtc is eight days old.
            var retained = SelectRetained(updated, _timeProvider.GetUtcNow());
            // The path check is repeated right before the write rather than relying on the one
            // made inside ReadLedgerAsync.
            EnsureLedgerPathSafe();
            await _jsonStore.WriteAsync(
                _paths.PeldedexActivityLedgerPath,
                new PeldedexActivityLedger { Activities = retained },
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<PeldedexActivityStartupRecoveryResult> RecoverForServiceStartupAsync(
        CancellationToken cancellationToken = default)
    {
        // There is no EnsureAvailable call here, so recovery runs even after the session was
        // disabled.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PeldedexActivityLedger ledger;
            var invalidLedgerQuarantined = false;
            try
            {
                ledger = await ReadLedgerAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (PeldedexActivityUnsafeLedgerPathException)
            {
                // Rethrown so an unsafe path propagates rather than reaching the quarantine branch
                // below.
                throw;
            }
            catch (InvalidDataException)
            {
                // A ledger that is too large, not JSON or holds invalid entries is moved aside,
                // replacing any earlier quarantined copy, and then replaced by an empty ledger.
                if (_recoveryFileSystem.FileExists(_paths.PeldedexActivityLedgerPath))
                {
                    // The quarantine destination gets the same root and reparse-point check as the
                    // ledger before the move.
                    EnsureActivityStatePathSafe(_paths.PeldedexActivityInvalidLedgerPath);
                    _recoveryFileSystem.MoveFile(
                        _paths.PeldedexActivityLedgerPath,
                        _paths.PeldedexActivityInvalidLedgerPath,
                        overwrite: true);
                    invalidLedgerQuarantined = true;
                }

                // An empty ledger is written so later reads succeed instead of throwing again.
                ledger = new PeldedexActivityLedger();
                EnsureLedgerPathSafe();
                await _jsonStore.WriteAsync(
                    _paths.PeldedexActivityLedgerPath,
                    ledger,
                    cancellationToken).ConfigureAwait(false);
            }

            // This count of running items is what the result reports as recovered.
            var runningCount = ledger.Activities.Count(activity =>
                activity.Status == PeldedexActivityStatus.Running);
            // With no running items, nothing more is written; only a quarantine and empty-ledger
            // write may have happened.
            if (runningCount == 0)
            {
                return new PeldedexActivityStartupRecoveryResult(
                    0,
                    invalidLedgerQuarantined);
            }

            var nowUtc = _timeProvider.GetUtcNow();
            // Each running item is closed with the same timestamp, other items are kept as they
            // are, and retention is then applied using that same clock value.
            var recovered = ledger.Activities
                .Select(activity => activity.Status == PeldedexActivityStatus.Running
                    ? CloseInterrupted(activity, nowUtc)
                    : activity)
                .ToArray();
            EnsureLedgerPathSafe();
            await _jsonStore.WriteAsync(
                _paths.PeldedexActivityLedgerPath,
                new PeldedexActivityLedger { Activities = SelectRetained(recovered, nowUtc) },
                cancellationToken).ConfigureAwait(false);
            return new PeldedexActivityStartupRecoveryResult(
                runningCount,
                invalidLedgerQuarantined);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Turns off GetRecentAsync, GetRecentForInstalledProfilesAsync and SaveAsync for the rest of
    /// this instance's life; nothing here sets the flag back. Calls already past their check
    /// continue.
    /// </summary>
    public void DisableForServiceSession()
    {
        Interlocked.Exchange(ref _available, 0);
    }

    /// <summary>
    /// Disposes only the gate. Any later call that waits on it throws ObjectDisposedException.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _gate.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Also applied to every entry on each read, so a single bad entry makes the whole ledger
    /// invalid.
    /// </summary>
    public static void Validate(PeldedexActivityItem activity)
    {
        ArgumentNullException.ThrowIfNull(activity);
        if (activity.SchemaVersion != 1)
        {
            throw new InvalidDataException(
                $"Unsupported Peldedex activity schema version {activity.SchemaVersion}.");
        }

        if (activity.ActivityId == Guid.Empty || activity.ProfileId == Guid.Empty)
        {
            throw new InvalidDataException("Peldedex activity identifiers must not be empty.");
        }

        // Enum.IsDefined rejects numeric values outside the declared members, such as an
        // out-of-range integer cast to the enum.
        if (!Enum.IsDefined(activity.Operation) || !Enum.IsDefined(activity.Origin) ||
            !Enum.IsDefined(activity.Status))
        {
            throw new InvalidDataException("The Peldedex activity operation or status is invalid.");
        }

        ValidateText(activity.PackageId, 64, "package ID");
        ValidateText(activity.DisplayName, 128, "display name");
        // Title and message follow the plain text rules and also refuse anything that looks like a
        // path or URL.
        ValidatePublicText(activity.Title, 160, "title");
        ValidatePublicText(activity.Message, 512, "message");
        // Progress must lie between 0 and the maximum. It must be strictly below the maximum while
        // Running and exactly the maximum for any other status, so Running at the maximum fails
        // and a terminal item at 99 fails.
        if (activity.ProgressPercent < 0 || activity.ProgressPercent > PeldedexActivityItem.MaximumProgressPercent ||
            activity.Status == PeldedexActivityStatus.Running &&
            activity.ProgressPercent == PeldedexActivityItem.MaximumProgressPercent ||
            activity.Status != PeldedexActivityStatus.Running &&
            activity.ProgressPercent != PeldedexActivityItem.MaximumProgressPercent)
        {
            throw new InvalidDataException(
                "Peldedex activity progress must be below 100 while running and exactly 100 when terminal.");
        }

        // A running item must have no completion time. Any other status needs one that is at UTC
        // offset zero and not earlier than StartedAtUtc.
        var completionIsInvalid = activity.Status == PeldedexActivityStatus.Running
            ? activity.CompletedAtUtc is not null
            : activity.CompletedAtUtc is null ||
                activity.CompletedAtUtc.Value.Offset != TimeSpan.Zero ||
                activity.CompletedAtUtc.Value < activity.StartedAtUtc;
        // A default DateTimeOffset counts as missing. Both timestamps must be at offset zero, and
        // UpdatedAtUtc must not be earlier than StartedAtUtc.
        if (activity.StartedAtUtc == default || activity.UpdatedAtUtc == default ||
            activity.StartedAtUtc.Offset != TimeSpan.Zero ||
            activity.UpdatedAtUtc.Offset != TimeSpan.Zero ||
            activity.UpdatedAtUtc < activity.StartedAtUtc ||
            completionIsInvalid)
        {
            throw new InvalidDataException("Peldedex activity timestamps are invalid.");
        }

        // The `is < 0` pattern lets null counts pass; only a present negative value fails.
        if (activity.WorldCount is < 0 || activity.FileCount is < 0 || activity.ByteCount is < 0)
        {
            throw new InvalidDataException("Peldedex activity result counts must not be negative.");
        }
    }

    private void EnsureLedgerPathSafe()
    {
        EnsureActivityStatePathSafe(_paths.PeldedexActivityLedgerPath);
    }

    /// <summary>
    /// Rejects a target that resolves outside the root, and any existing path component, from the
    /// root itself down to the target, that carries the ReparsePoint attribute.
    /// </summary>
    private void EnsureActivityStatePathSafe(string targetPath)
    {
        var rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_paths.RootDirectory));
        var fullPath = Path.GetFullPath(targetPath);
        var relativePath = Path.GetRelativePath(rootPath, fullPath);
        // A fully qualified relative result, such as one on another drive, or a leading ".." means
        // the target is outside the root. For example, root C:\P with target C:\Q\x gives
        // "..\Q\x".
        if (Path.IsPathFullyQualified(relativePath) ||
            relativePath.Equals("..", StringComparison.Ordinal) ||
            relativePath.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
        {
            throw new PeldedexActivityUnsafeLedgerPathException(
                "The durable Peldedex activity ledger escaped the portable root.");
        }

        // Each pass checks the current path before appending the next component, so the root and
        // every intermediate directory are checked; the full target is checked after the loop.
        var current = rootPath;
        foreach (var component in relativePath.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries))
        {
            // Components that do not exist yet are skipped, since they carry no attributes to
            // inspect.
            if (_ledgerFileSystem.PathExists(current) &&
                (_ledgerFileSystem.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new PeldedexActivityUnsafeLedgerPathException(
                    "The durable Peldedex activity ledger cannot traverse a linked path.");
            }

            current = Path.Combine(current, component);
        }

        if (_ledgerFileSystem.PathExists(current) &&
            (_ledgerFileSystem.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
        {
            throw new PeldedexActivityUnsafeLedgerPathException(
                "The durable Peldedex activity ledger cannot be a linked file.");
        }
    }

    /// <summary>
    /// Running items are kept at any age, but Take can still drop them when more than 100 items
    /// remain. Ties on UpdatedAtUtc are ordered by ActivityId, so the order is deterministic. For
    /// example, at 10:00 an item last updated seven days and one minute earlier is dropped.
    /// </summary>
    private static PeldedexActivityItem[] SelectRetained(
        IEnumerable<PeldedexActivityItem> activities,
        DateTimeOffset nowUtc)
        => activities
            .Where(activity => activity.Status == PeldedexActivityStatus.Running ||
                activity.UpdatedAtUtc <= nowUtc + FutureTolerance &&
                nowUtc - activity.UpdatedAtUtc <= Retention)
            .OrderByDescending(activity => activity.UpdatedAtUtc)
            .ThenBy(activity => activity.ActivityId)
            .Take(MaximumEntries)
            .ToArray();

    private static PeldedexActivityItem CloseInterrupted(
        PeldedexActivityItem activity,
        DateTimeOffset nowUtc)
    {
        // Clamping keeps CompletedAtUtc and UpdatedAtUtc from falling before StartedAtUtc, which
        // Validate would reject.
        if (nowUtc < activity.StartedAtUtc)
        {
            nowUtc = activity.StartedAtUtc;
        }

        // Operations with no specific label fall to the generic one. HostMaintenance gets its own
        // message below instead.
        var name = activity.Operation switch
        {
            PeldedexActivityOperation.ServerBackup => "The backup",
            PeldedexActivityOperation.ServerRestore => "The restore",
            PeldedexActivityOperation.WorldImport => "The world import",
            PeldedexActivityOperation.WorldExport => "The world export",
            PeldedexActivityOperation.ServerUpdate => "The server update",
            _ => "The managed save-data operation",
        };
        var message = activity.Operation == PeldedexActivityOperation.HostMaintenance
            ? "The previous Service session did not publish a terminal or post-wake result for scheduled host maintenance. The Windows sleep and wake outcome is unconfirmed; no success, rejection, or retry is implied. Review local Peldedex logs."
            : $"{name} was interrupted or did not publish a terminal result. Review local Peldedex logs before retrying.";
        // The copy is given a non-running status, the maximum progress and a completion time, so
        // it passes Validate's rules for terminal items.
        return activity with
        {
            Status = PeldedexActivityStatus.Unavailable,
            Message = message,
            ProgressPercent = PeldedexActivityItem.MaximumProgressPercent,
            UpdatedAtUtc = nowUtc,
            CompletedAtUtc = nowUtc,
        };
    }

    /// <summary>
    /// Reads the ledger, or an empty one when there is no file yet. A file that is too large, is
    /// not JSON, or holds an invalid entry throws InvalidDataException, which startup recovery
    /// quarantines.
    /// </summary>
    private async Task<PeldedexActivityLedger> ReadLedgerAsync(CancellationToken cancellationToken)
    {
        // The path is checked before the existence test, so a linked path is rejected even when it
        // is only being read.
        EnsureLedgerPathSafe();
        var path = _paths.PeldedexActivityLedgerPath;
        // A missing file means an empty ledger, not an error.
        if (!_ledgerFileSystem.PathExists(path))
        {
            return new PeldedexActivityLedger();
        }

        PeldedexActivityLedger? ledger;
        await using (var stream = _ledgerFileSystem.OpenRead(path))
        {
            // The size is taken from stream.Length before deserializing, so an oversized file is
            // never parsed.
            if (stream.Length > MaximumLedgerBytes)
            {
                throw new InvalidDataException("The Peldedex activity ledger is too large.");
            }

            try
            {
                ledger = await JsonSerializer.DeserializeAsync<PeldedexActivityLedger>(
                    stream,
                    PeldedexJson.Options,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (JsonException error)
            {
                throw new InvalidDataException("The Peldedex activity ledger is not valid JSON.", error);
            }
        }

        // A JSON null document, a missing Activities list or a schema version other than the
        // current one all count as invalid.
        if (ledger?.Activities is null || ledger.SchemaVersion != SchemaVersions.PeldedexActivity)
        {
            throw new InvalidDataException("The Peldedex activity ledger is invalid.");
        }

        foreach (var activity in ledger.Activities)
        {
            Validate(activity);
        }

        return ledger;
    }

    private static void ValidateText(string value, int maximumLength, string fieldName)
    {
        // Rejects null, empty or whitespace-only text, text over the limit, and any control
        // character, including tabs and newlines.
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength ||
            value.Any(char.IsControl))
        {
            throw new InvalidDataException($"The Peldedex activity {fieldName} is invalid.");
        }
    }

    private static void ValidatePublicText(string value, int maximumLength, string fieldName)
    {
        ValidateText(value, maximumLength, fieldName);
        // Any forward or back slash is rejected, as is "://" in any letter case.
        if (value.Contains('\\') || value.Contains('/') ||
            value.Contains("://", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"The Peldedex activity {fieldName} must not contain a path or URL.");
        }
    }

    private void EnsureAvailable()
    {
        if (Volatile.Read(ref _available) == 0)
        {
            throw new InvalidOperationException(
                "Durable Peldedex activity is unavailable for this Service session.");
        }
    }

    private sealed class SystemPeldedexActivityRecoveryFileSystem : IPeldedexActivityRecoveryFileSystem
    {
        public bool FileExists(string path) => File.Exists(path);

        public void MoveFile(string sourcePath, string destinationPath, bool overwrite) =>
            File.Move(sourcePath, destinationPath, overwrite);
    }

    private sealed class SystemPeldedexActivityLedgerFileSystem : IPeldedexActivityLedgerFileSystem
    {
        /// <summary>
        /// Also true for directories, so the component walk in EnsureActivityStatePathSafe inspects
        /// intermediate folders as well as files.
        /// </summary>
        public bool PathExists(string path) => File.Exists(path) || Directory.Exists(path);

        public FileAttributes GetAttributes(string path) => File.GetAttributes(path);

        /// <summary>
        /// Opens read-only for asynchronous sequential reading, and lets other handles read the
        /// file at the same time.
        /// </summary>
        public Stream OpenRead(string path) => new FileStream(
            path,
            new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.Read,
                Options = FileOptions.Asynchronous | FileOptions.SequentialScan,
            });
    }
}
