using Peldedex.Core.Activity;
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service.Activity;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Backups;

/// <summary>Coordinates copying backups to offsite places, and keeps the records of which servers are gone for good.</summary>
internal sealed partial class OffsiteBackupCoordinator
{
    internal static readonly TimeSpan DiscordRepeatInterval = TimeSpan.FromHours(24);

    /// <summary>
    /// This order, B2 then S3 then the folder, is the order used for passes, status entries,
    /// listings and deletes.
    /// </summary>
    private static readonly OffsiteTargetKind[] Kinds =
    [
        OffsiteTargetKind.BackblazeB2,
        OffsiteTargetKind.S3,
        OffsiteTargetKind.LocalDrive
    ];

    private readonly PeldedexPaths _paths;
    private readonly OffsiteBackupSecretStore _secrets;
    private readonly IOffsiteLocalBackups _local;
    private readonly IOffsiteTargetFactory _targets;
    private readonly IOffsiteNotifier _notifier;
    private readonly OffsiteBackupSignal _signal;
    private readonly ILogger<OffsiteBackupCoordinator> _logger;
    private readonly PeldedexActivityRecorder? _activity;
    private readonly AtomicJsonStore _json = new();
    private readonly SemaphoreSlim _settings = new(1, 1);
    private readonly SemaphoreSlim _pass = new(1, 1);
    private readonly SemaphoreSlim _restore = new(1, 1);
    private readonly TimeProvider _time;
    private readonly Dictionary<OffsiteTargetKind, TargetState> _state;
    /// <summary>
    /// Volatile because GetStatusAsync reads this flag without taking _pass.
    /// </summary>
    private volatile bool _passRunning;

    /// <summary>What removing a server's offsite copies steps through, in order.</summary>
    internal static readonly ProgressedChange DeleteCopiesChange = new(
        "Deleting offsite copies",
        [
            "Confirming the server is gone",
            "Finding its copies",
            "Deleting its folders in the backup folder",
            "Deleting its files in Amazon S3",
            "Deleting its files in Backblaze B2"
        ],
        null, PeldedexActivityOperation.ServerRemove, "Delete offsite copies", "The offsite copies were deleted.");

    /// <summary>What restoring a server's settings from offsite copies steps through, in order.</summary>
    internal static readonly ProgressedChange FindServersChange = new(
        "Restoring server settings",
        [
            "Reading the encryption keys",
            "Reading backups already on this PC",
            "Looking in the backup folder",
            "Looking in Amazon S3",
            "Looking in Backblaze B2"
        ],
        null, PeldedexActivityOperation.ServerRestore, "Restore server settings", "The servers in your backups were found.");

    /// <summary>What opening a backup from offsite copies takes, in the order that time is spent.</summary>
    internal static readonly IReadOnlyList<string> OffsiteRestoreSteps =
    [
        "Reading the encryption keys",
        "Checking offsite backup settings",
        "Reading backups already on this PC",
        "Looking in the backup folder",
        "Looking in Amazon S3",
        "Looking in Backblaze B2",
        "Finding the backup",
        "Downloading it"
    ];

    /// <summary>The stages of restoring a backup that was already on this PC.</summary>
    internal static readonly IReadOnlyList<string> RestoreSteps =
    [
        "Finding the backup",
        "Checking its files",
        "Replacing the files",
        "Applying the server's pak state"
    ];

    /// <summary>How long a download is kept in staging before it is cleared out.</summary>
    internal static readonly TimeSpan DownloadStagingLifetime = TimeSpan.FromHours(24);

    /// <summary>The status text shown while the backup folder is set up but cannot be reached.</summary>
    internal static readonly string FolderWaitingMessage = "The folder could not be reached.";

    internal const string FolderMissingForADayMessage = "The backup folder has not been reachable for over a day. Is the drive connected, or the network share reachable from this PC?";

    /// <summary>The fixed ID that a settings backup's offsite copies are kept under. It is the same on every install, so every PC using the same offsite destinations finds the settings backups the others wrote.</summary>
    internal static readonly Guid PeldedexSettingsProfileId = Guid.Parse("B1E94C3A-2F6D-4C7A-8D5E-3A0F92C65B41");

    /// <summary>How many settings backups are kept offsite at most.</summary>
    internal const int PeldedexSettingsOffsiteKeepCount = 10;

    /// <summary>The archive entry that is a settings backup.</summary>
    private const string PeldedexSettingsEntryName = "peldedex-settings.json";

    public OffsiteBackupCoordinator(
        PeldedexPaths paths,
        OffsiteBackupSecretStore secrets,
        IOffsiteLocalBackups local,
        IOffsiteTargetFactory targets,
        IOffsiteNotifier notifier,
        OffsiteBackupSignal signal,
        ILogger<OffsiteBackupCoordinator> logger,
        PeldedexActivityRecorder? activity = null,
        TimeProvider? timeProvider = null)
    {
        _paths = paths;
        _secrets = secrets;
        _local = local;
        _targets = targets;
        _notifier = notifier;
        _signal = signal;
        _logger = logger;
        _activity = activity;
        // Without a time provider, the system clock is used.
        _time = timeProvider ?? TimeProvider.System;
        // Every kind gets its state up front, so _state[kind] never misses for a kind in Kinds.
        _state = Kinds.ToDictionary(kind => kind, _ => new TargetState());
    }

    /// <summary>When the next check is due, if one is set.</summary>
    internal DateTimeOffset? NextCheckUtc { get; set; }

    public async Task<OffsiteBackupConfiguration> GetConfigurationAsync(CancellationToken cancellationToken)
    {
        // A missing file reads as a new, default configuration.
        OffsiteBackupConfiguration configuration =
            await _json.ReadAsync<OffsiteBackupConfiguration>(_paths.OffsiteBackupConfigurationPath, cancellationToken).ConfigureAwait(false)
            ?? new OffsiteBackupConfiguration();
        // Any schema other than 1 is refused rather than read as if it were 1.
        if (configuration.SchemaVersion != 1)
        {
            throw new InvalidDataException("The offsite backup settings use an unsupported schema.");
        }

        return configuration;
    }

    public async Task<OffsiteBackupStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        OffsiteBackupConfiguration configuration = await GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
        OffsiteSecretSummary secrets = await _secrets.DescribeAsync(cancellationToken).ConfigureAwait(false);
        // The status is built while holding the lock on _state, so each place's values cannot
        // change midway for any code that takes the same lock.
        lock (_state)
        {
            return new OffsiteBackupStatus(
                configuration,
                secrets.HasB2Credentials,
                secrets.EncryptionKeyId,
                secrets.KeysExportedUtc,
                OffsiteBackupRules.DefaultRetention,
                _passRunning,
                Kinds.Select(kind =>
                {
                    TargetState state = _state[kind];
                    return new OffsiteTargetStatus(
                        kind,
                        IsEnabled(configuration, kind),
                        Retention(configuration, kind),
                        state.LastAttemptUtc,
                        state.LastSuccessUtc,
                        state.LastProblem,
                        state.Uploaded,
                        state.Removed,
                        state.CopiesStored,
                        state.StoredBytes,
                        state.ServersCovered,
                        state.NewestCopyUtc,
                        kind == OffsiteTargetKind.LocalDrive ? DriveFreeBytes(configuration.DriveFolder) : null);
                }).ToArray(),
                NextCheckUtc,
                secrets.HasS3Credentials);
        }
    }

    /// <summary>Asks for a pass, for one place only when one is given.</summary>
    public void RequestPass(OffsiteTargetKind? target = null)
    {
        // When a place is named, only that place is signalled, not a full pass.
        if (target is { } kind)
        {
            _signal.NotifyTarget(kind);
            return;
        }

        _signal.Notify();
    }

    /// <summary>The free space on the volume a target's folder lives on, so the settings can warn before it is filled. Null when no folder is set or its volume cannot be reached.</summary>
    private static long? DriveFreeBytes(string? folder)
    {
        try
        {
            string? root = string.IsNullOrWhiteSpace(folder) ? null : Path.GetPathRoot(folder);
            if (string.IsNullOrEmpty(root))
            {
                return null;
            }

            // GetPathRoot returns a share root without a closing separator but a drive root with
            // one. Adding it makes both forms end the same way.
            if (!root.EndsWith('\\'))
            {
                root += "\\";
            }

            // The free bytes come back as a ulong, and casting a value above long.MaxValue
            // straight to long would turn negative, so it is capped first.
            return NativeMethods.GetDiskFreeSpaceEx(root, out ulong freeToCaller, out _, out _)
                ? (long)Math.Min(freeToCaller, long.MaxValue)
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Runs a pass over the places that are enabled, unless a pass is already running.</summary>
    /// <returns>True when nothing failed, or when no pass was run.</returns>
    /// <param name="only">If given, only these places are copied to; the rest are left alone entirely. Null, the default, is every place. A place that is not enabled is left alone whatever this says.</param>
    public async Task<bool> RunPassAsync(CancellationToken cancellationToken, IReadOnlySet<OffsiteTargetKind>? only = null)
    {
        // This only tries the lock and does not wait for it. A second caller returns at once
        // instead of queueing behind the running pass, and the result then means "no pass was run"
        // rather than "a pass succeeded".
        if (!await _pass.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return true;
        }

        _passRunning = true;
        _signal.PassRunning = true;
        try
        {
            OffsiteBackupConfiguration configuration = await GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
            // With no place enabled the method returns before stale staging is cleared, so staging
            // is only tidied by a pass that has somewhere to copy to.
            if (!Kinds.Any(kind => IsEnabled(configuration, kind)))
            {
                return true;
            }

            RemoveStaleStaging();

            bool succeeded = true;
            foreach (OffsiteTargetKind kind in Kinds.Where(kind => IsEnabled(configuration, kind) && (only is null || only.Contains(kind))))
            {
                // A pause during a pass stops what has not been started; what is running ends on its own.
                if (_signal.IsPaused)
                {
                    break;
                }

                // The compound assignment always evaluates the call, so a failed place makes the
                // result false without skipping the places after it.
                succeeded &= await RunTargetAsync(kind, configuration, cancellationToken).ConfigureAwait(false);
            }

            return succeeded;
        }
        finally
        {
            _passRunning = false;
            _signal.PassRunning = false;
            _pass.Release();
        }
    }

    /// <summary>The file that records which earlier ID a server's offsite copies are kept under.</summary>
    private string SourcesPath => Path.Combine(Path.GetDirectoryName(_paths.OffsiteBackupConfigurationPath)!, "offsite-sources.json");

    /// <summary>The ID a server's copies are kept under instead of its own, if one is linked.</summary>
    private async Task<Guid?> GetSourceAsync(Guid profileId, CancellationToken cancellationToken)
    {
        Dictionary<Guid, Guid>? all = await _json.ReadAsync<Dictionary<Guid, Guid>>(SourcesPath, cancellationToken).ConfigureAwait(false);
        // A server linked to its own ID counts as not linked, so callers never look under or
        // delete the same ID twice.
        return all is not null && all.TryGetValue(profileId, out Guid sourceProfileId) && sourceProfileId != profileId ? sourceProfileId : null;
    }

    /// <summary>Every server whose copies are kept under some other ID, with that ID.</summary>
    internal async Task<IReadOnlyDictionary<Guid, Guid>> GetSourcesAsync(CancellationToken cancellationToken)
    {
        // A missing file reads as no links.
        return await _json.ReadAsync<Dictionary<Guid, Guid>>(SourcesPath, cancellationToken).ConfigureAwait(false) ?? [];
    }

    /// <summary>Points one server at its copies under another ID. Read-modify-write under the same lock as every other edit of these files.</summary>
    internal async Task LinkSourceAsync(Guid profileId, Guid sourceProfileId, CancellationToken cancellationToken)
    {
        await _settings.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Dictionary<Guid, Guid> all = await _json.ReadAsync<Dictionary<Guid, Guid>>(SourcesPath, cancellationToken).ConfigureAwait(false) ?? [];
            // An existing link for the same server is replaced.
            all[profileId] = sourceProfileId;
            await _json.WriteAsync(SourcesPath, all, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _settings.Release();
        }
    }

    /// <summary>The file that records the servers that are gone for good. Their copies are kept, and they no longer take part in retention.</summary>
    private string RemovedPath => Path.Combine(Path.GetDirectoryName(_paths.OffsiteBackupConfigurationPath)!, "offsite-removed.json");

    /// <summary>The servers recorded as gone for good, keyed by their ID.</summary>
    internal async Task<IReadOnlyDictionary<Guid, OffsiteRemovedServer>> GetRemovedAsync(CancellationToken cancellationToken)
    {
        return await _json.ReadAsync<Dictionary<Guid, OffsiteRemovedServer>>(RemovedPath, cancellationToken).ConfigureAwait(false) ?? [];
    }

    /// <summary>Records a server as gone, so its copies are kept but nothing still manages them. Read-modify-write under the same lock as saving the settings, so a change in progress cannot be lost.</summary>
    internal async Task MarkRemovedAsync(Guid profileId, OffsiteRemovedServer marker, CancellationToken cancellationToken)
    {
        await _settings.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // GetRemovedAsync, and the link reads below, do not take _settings. That matters
            // because _settings is already held here, and a SemaphoreSlim does not let the same
            // caller take it twice, so taking it again would hang.
            IReadOnlyDictionary<Guid, OffsiteRemovedServer> existing = await GetRemovedAsync(cancellationToken).ConfigureAwait(false);
            Dictionary<Guid, OffsiteRemovedServer> removed = new(existing);
            removed[profileId] = marker;
            // The earlier ID its copies are linked to is marked too, when nothing else here still uses it.
            if (await LinkedSourceStillUnusedAsync(profileId, cancellationToken).ConfigureAwait(false) is { } old)
            {
                removed[old] = marker;
            }

            await _json.WriteAsync(RemovedPath, removed, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _settings.Release();
        }

        _logger.LogInformation("Offsite copies of removed profile {ProfileId} are kept and no longer managed", profileId);
    }

    /// <summary>Takes servers back out of the list, for a settings import that names them: a server that was removed and is set up here again must not stay excluded from everything. Read-modify-write under the lock, so a change in progress cannot be lost.</summary>
    internal async Task ClearRemovedAsync(IEnumerable<Guid> profileIds, CancellationToken cancellationToken)
    {
        await _settings.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Dictionary<Guid, OffsiteRemovedServer> removed = new(await GetRemovedAsync(cancellationToken).ConfigureAwait(false));
            // Count runs Remove for every ID, duplicates included, and counts only the ones that
            // were there. The file is rewritten only when something was removed, so an empty list
            // or unknown IDs never write.
            if (profileIds.Count(removed.Remove) > 0)
            {
                await _json.WriteAsync(RemovedPath, removed, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _settings.Release();
        }
    }

    /// <summary>The ID a server's offsite copies are linked to, when no other server on this PC is that ID or is linked to it. Null otherwise.</summary>
    private async Task<Guid?> LinkedSourceStillUnusedAsync(Guid profileId, CancellationToken cancellationToken)
    {
        if (await GetSourceAsync(profileId, cancellationToken).ConfigureAwait(false) is not { } source)
        {
            return null;
        }

        IReadOnlyList<OffsiteLocalServer> here = await _local.ListLocalServersAsync(cancellationToken).ConfigureAwait(false);
        // The server itself is left out, so its own entry here never keeps its linked ID in use.
        HashSet<Guid> used = here.Select(server => server.ProfileId).Where(id => id != profileId).ToHashSet();
        // The linked ID is still a server on this PC, so its copies must not be marked or deleted
        // with this one.
        if (used.Contains(source))
        {
            return null;
        }

        // Another server on this PC linked to the same ID still keeps its copies under it.
        return await GetSourcesAsync(cancellationToken).ConfigureAwait(false) is { } sources
            && !sources.Any(link => link.Value == source && link.Key != profileId && used.Contains(link.Key))
            ? source
            : null;
    }

    /// <summary>
    /// Deletes every offsite copy a removed server has in each place that is set up, then records the server as
    /// removed. A place that cannot be reached is reported and its copies are kept; the record then says that not
    /// every copy was deleted.
    /// </summary>
    public async Task<DeleteOffsiteServerCopiesResult> DeleteServerCopiesAsync(
        Guid sourceProfileId, CancellationToken cancellationToken, IOperationSteps? steps = null)
    {
        // Guid.Empty is rejected, so an empty ID can never select copies to delete.
        if (sourceProfileId == Guid.Empty)
        {
            throw new ArgumentException("A server ID is required.", nameof(sourceProfileId));
        }

        steps?.Report(1, DeleteCopiesChange.Steps[0]);

        // A server still on this PC is refused before anything is listed or deleted.
        if ((await _local.ListLocalServersAsync(cancellationToken).ConfigureAwait(false)).Any(server => server.ProfileId == sourceProfileId))
        {
            throw new InvalidOperationException(
                "This server is still on this PC. Remove it first; its offsite copies are deleted only after that.");
        }

        IReadOnlyDictionary<Guid, OffsiteRemovedServer> removed =
            await GetRemovedAsync(cancellationToken).ConfigureAwait(false);

        // Copies kept under a linked earlier ID that nothing else here uses are deleted too.
        List<Guid> ids = [sourceProfileId];
        // The linked ID is worked out before the pass lock is taken, and is deleted in the same
        // places as the server's own ID.
        if (await LinkedSourceStillUnusedAsync(sourceProfileId, cancellationToken).ConfigureAwait(false) is Guid linked)
        {
            ids.Add(linked);
        }

        steps?.Report(2, DeleteCopiesChange.Steps[1]);
        OffsiteBackupConfiguration configuration = await GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
        List<OffsiteDeletedPlace> places = [];
        List<string> problems = [];

        // A running pass works on the same folders, so the delete waits for it to finish.
        await _pass.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        // Each report number is the step's list index plus one. Any place that is neither the
        // folder nor S3, which here is B2, takes the last step.
        foreach (OffsiteTargetKind kind in Kinds.Where(kind => IsConfigured(configuration, kind)))
        {
            steps?.Report(
                kind switch
                {
                    OffsiteTargetKind.LocalDrive => 3,
                    OffsiteTargetKind.S3 => 4,
                    _ => 5
                },
                DeleteCopiesChange.Steps[kind switch
                {
                    OffsiteTargetKind.LocalDrive => 2,
                    OffsiteTargetKind.S3 => 3,
                    _ => 4
                }]);
            // The count goes up after each delete, so a place that fails partway reports the
            // copies that did go before the failure.
            int deleted = 0;
            try
            {
                IOffsiteTarget target = await _targets.CreateAsync(kind, configuration, cancellationToken).ConfigureAwait(false);
                foreach (Guid id in ids)
                {
                    foreach (OffsiteObject item in await target.ListAsync(id, cancellationToken).ConfigureAwait(false))
                    {
                        // A failed delete stops work in this place only. The places after it are
                        // still tried.
                        await target.DeleteAsync(item, cancellationToken).ConfigureAwait(false);
                        deleted++;
                    }
                }
            }
            catch (Exception exception) when (IsTargetFailure(exception, cancellationToken))
            {
                // The copies in this place are still there; the problem is reported and recorded.
                problems.Add($"{TargetLabel(kind)}: {Describe(exception)}");
            }

            // A place is added even when it failed, so Places has one entry per place that is set
            // up.
            places.Add(new OffsiteDeletedPlace(kind, deleted));
        }
        }
        finally
        {
            // The pass lock is released before the server is recorded as removed. MarkRemovedAsync
            // takes _settings, not _pass, so holding both is never needed.
            _pass.Release();
        }

        // An existing record keeps its display name; a server with none gets a generic one.
        string name = removed.TryGetValue(sourceProfileId, out OffsiteRemovedServer? existing)
            ? existing.DisplayName
            : "Removed server";
        // CopiesDeleted is true only when every place that is set up was reached. With no place
        // set up there are no problems, so it is also true. The with expression keeps every other
        // field of an existing record.
        await MarkRemovedAsync(
            sourceProfileId,
            (existing ?? new OffsiteRemovedServer(name, null, null, _time.GetUtcNow(), false)) with
            {
                CopiesDeleted = problems.Count == 0
            },
            cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Deleted {Count} offsite copies of removed profile {ProfileId}; {Problems} place(s) not reached",
            places.Sum(place => place.Deleted), sourceProfileId, problems.Count);
        return new DeleteOffsiteServerCopiesResult(sourceProfileId, name, places, problems);
    }

    /// <summary>The activity detail text for an offsite copy removal: what was deleted where, and what was not reached.</summary>
    internal static string DescribeDeletedCopies(DeleteOffsiteServerCopiesResult result)
    {
        List<string> lines = [$"Server: {ActivityDetailText.Label(result.DisplayName, "the removed server")}"];
        lines.AddRange(result.Places.Select(place =>
            $"{CapitalizedTargetLabel(place.Target)}: {ActivityDetailText.Count(place.Deleted, "copy", "copies")} deleted"));
        // Places is empty only when no place is set up, because every set-up place adds an entry
        // whether or not it was reached.
        if (result.Places.Count == 0)
        {
            lines.Add("No backup location is set up, so there was nothing to delete.");
        }

        lines.AddRange(result.Problems.Select(problem => $"Not reached: {problem}"));
        lines.Add(result.Problems.Count == 0
            ? "Its offsite copies are gone and cannot be restored. Other servers' copies were not touched."
            : "The copies in a place that was not reached are kept; Peldedex no longer copies this server, and they stay listed in Restore servers from your backups.");
        return ActivityDetailText.Lines(lines)!;
    }

    private static string CapitalizedTargetLabel(OffsiteTargetKind kind)
        => kind == OffsiteTargetKind.LocalDrive ? "The backup folder" : TargetLabel(kind);
}
