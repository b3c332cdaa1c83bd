/*
 * Runs administrator commands that the Remote Portal delivers against this host and its managed
 * game servers, and records each one in a persistent ledger so that a command ID delivered again
 * is not run twice. ProcessAsync takes a batch of at most five commands. For each one it validates
 * the envelope, hashes the payload, claims a ledger entry, and then ExecuteAsync dispatches on the
 * action string to the supervisor, backup, installation, host-power, maintenance or portal
 * coordinators. Completed and failed entries are read back by GetPendingResultsAsync as portal
 * results and cleared by AcknowledgePendingResultsAsync. Each optional dependency that is null
 * narrows what an action does instead of failing construction.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Persistence;
using Peldedex.Core.Power;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.Serialization;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Peldedex.Service;

/// <summary>
/// Outside the ledger, the only state that outlives a call is the set of profiles with a background
/// update in flight, so instances carry it across batches.
/// </summary>
internal sealed class RemotePortalCommandProcessor
{
    /// <summary>
    /// Envelope validation accepts only these action names, compared ordinally, so "Start" is
    /// rejected. A name added here also needs a branch in ExecuteAsync, or it reaches the default
    /// case and fails as unsupported.
    /// </summary>
    private static readonly HashSet<string> AllowedActions = new(StringComparer.Ordinal)
    {
        "start","stop","restart","backup","restore","update","schedule_override_enable","schedule_override_disable","set_host_schedule","reorder_servers","test_external_ports"
    };
    /// <summary>
    /// Keyed by command ID. TryBeginAsync on this store decides whether a delivery runs, and the
    /// store also keeps the final status and message reported back to the portal.
    /// </summary>
    private readonly RemotePortalCommandLedgerStore _ledger;
    private readonly CoreKeeperSupervisor _supervisor;
    private readonly CoreKeeperBackupCoordinator _backupCoordinator;
    private readonly SteamCmdInstallationCoordinator _installationCoordinator;
    private readonly HostPowerCoordinator _hostPowerCoordinator;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<RemotePortalCommandProcessor> _logger;
    /// <summary>
    /// When null, test_external_ports throws InvalidOperationException, which is reported as an
    /// operation not allowed in the current state.
    /// </summary>
    private readonly RemotePortalCoordinator? _remotePortalCoordinator;
    /// <summary>
    /// When null, every action runs without begin and complete activity records, and no profile is
    /// loaded just for recording.
    /// </summary>
    private readonly PeldedexActivityRecorder? _activityRecorder;
    /// <summary>
    /// When present, update is queued as a background backup-and-update through this coordinator;
    /// when null, update goes to the installation coordinator instead.
    /// </summary>
    private readonly GamePackageMaintenanceCoordinator? _gameMaintenance;
    /// <summary>
    /// When null, the restore branch passes a null portal version to SupportsStoppedRestore.
    /// </summary>
    private readonly RemotePortalStateStore? _portalStateStore;
    /// <summary>
    /// Used as a concurrent set, and the byte value is ignored. TryAdd refuses a second update for
    /// a profile until RunQueuedUpdateAsync removes the key in its finally block.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _queuedUpdates = new();

    /// <summary>
    /// Only the last four dependencies may be omitted; their fields describe what each null
    /// changes.
    /// </summary>
    public RemotePortalCommandProcessor(RemotePortalCommandLedgerStore ledger, CoreKeeperSupervisor supervisor, CoreKeeperBackupCoordinator backupCoordinator, SteamCmdInstallationCoordinator installationCoordinator, HostPowerCoordinator hostPowerCoordinator, TimeProvider timeProvider, ILogger<RemotePortalCommandProcessor> logger, RemotePortalCoordinator? remotePortalCoordinator = null, PeldedexActivityRecorder? activityRecorder = null, GamePackageMaintenanceCoordinator? gameMaintenance = null, RemotePortalStateStore? portalStateStore = null)
    { _ledger = ledger; _supervisor = supervisor; _backupCoordinator = backupCoordinator; _installationCoordinator = installationCoordinator; _hostPowerCoordinator = hostPowerCoordinator; _timeProvider = timeProvider; _logger = logger; _remotePortalCoordinator = remotePortalCoordinator; _activityRecorder = activityRecorder; _gameMaintenance = gameMaintenance; _portalStateStore = portalStateStore; }

    /// <summary>
    /// Returns ledger rows whose result is still unacknowledged and whose status is final,
    /// Completed or Failed, capped at 50 in ledger order. With 70 such rows, 20 wait until the
    /// first 50 are acknowledged and a later call reads them. Rows still running are never
    /// reported.
    /// </summary>
    public async Task<IReadOnlyList<RemotePortalCommandResult>> GetPendingResultsAsync(CancellationToken cancellationToken)
    {
        var ledger = await _ledger.GetAsync(cancellationToken).ConfigureAwait(false);
        return ledger.Commands.Where(row=>row.ResultPending&&row.Status is RemotePortalCommandExecutionStatus.Completed or RemotePortalCommandExecutionStatus.Failed).Take(50).Select(ToPortalResult).ToArray();
    }
    /// <summary>
    /// Acknowledgement matches on command ID alone, so the status and message fields of the
    /// returned results play no part.
    /// </summary>
    public Task AcknowledgePendingResultsAsync(IReadOnlyList<RemotePortalCommandResult> acknowledgedResults, CancellationToken cancellationToken)
        => _ledger.AcknowledgePendingResultsAsync(acknowledgedResults.Select(result => result.CommandId).ToArray(), cancellationToken);
    /// <summary>
    /// Gives the ledger the current UTC time to settle entries that a cancelled or stopped run left
    /// started; the count returned comes from the ledger.
    /// </summary>
    public Task<int> ReconcileInterruptedAsync(CancellationToken cancellationToken)=>_ledger.ReconcileInterruptedAsync(_timeProvider.GetUtcNow(),cancellationToken);

    public async Task ProcessAsync(IReadOnlyList<RemotePortalCommand> commands, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(commands);
        // The limit is checked before any command runs, so a batch of six throws
        // InvalidDataException with nothing executed, while exactly five is accepted.
        if (commands.Count > 5)
        {
            throw new InvalidDataException("The Remote Portal returned more than five commands.");
        }

        foreach (var command in commands)
        {
            // ProcessOneAsync records execution failures itself, so an exception reaching this
            // point comes from a ledger call or the invalid-envelope path. Such an exception stops
            // the batch, and the remaining commands are not attempted in this call. Cancellation
            // is not caught and propagates to the caller.
            try
            {
                await ProcessOneAsync(command, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogWarning(
                    "Stopped the Remote Portal command batch after a safe pre-dispatch failure ({ExceptionType})",
                    exception.GetType().Name);
                return;
            }
        }
    }

    private async Task ProcessOneAsync(RemotePortalCommand command, CancellationToken cancellationToken)
    {
        // A null entry has no ID to correlate, so it is logged and gets no ledger record or portal
        // result.
        if (command is null)
        {
            _logger.LogWarning("Skipped a null Remote Portal command envelope");
            return;
        }
        // When validation fails, a well-formed ID still gets a ledger entry under the action
        // "invalid", marked Failed, so the portal receives a result for it. An ID that cannot be
        // correlated is only logged.
        try { ValidateCommandEnvelope(command); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            if (IsCorrelatableCommandId(command.Id))
            {
                // The payload may be null here; it is serialized as JSON null before hashing, so
                // the digest is still defined.
                var invalidFingerprint = ComputePayloadDigest(command.Payload);
                var invalidStarted = await _ledger.TryBeginAsync(command.Id, "invalid", invalidFingerprint, _timeProvider.GetUtcNow(), cancellationToken).ConfigureAwait(false);
                // Only the first sighting completes the entry, so a redelivered invalid command
                // leaves its earlier failed record unchanged.
                if (invalidStarted.Item1)
                    await _ledger.CompleteAsync(command.Id, RemotePortalCommandExecutionStatus.Failed, "The Remote Portal command envelope is invalid or unsupported.", _timeProvider.GetUtcNow(), cancellationToken).ConfigureAwait(false);
            }
            else
            {
                _logger.LogWarning("Skipped an uncorrelatable invalid Remote Portal command envelope ({ExceptionType})", exception.GetType().Name);
            }
            return;
        }
        // The fingerprint is stored with the ledger entry; it is the SHA-256 of the payload
        // serialized with the shared JSON options.
        var fingerprint = ComputePayloadDigest(command.Payload);
        var now = _timeProvider.GetUtcNow();
        // The tuple holds whether this call claimed the ID and, when it did not, the entry already
        // on record.
        var (started, existing) = await _ledger.TryBeginAsync(command.Id, command.Action, fingerprint, now, cancellationToken).ConfigureAwait(false);
        // A redelivery neither runs the action nor changes the stored result, so the portal keeps
        // receiving the first outcome.
        if (!started)
        {
            _logger.LogInformation(
                "Remote Portal command {CommandId} ({Action}) was delivered again and is already {Status}; not running it twice",
                command.Id, command.Action, existing?.Status);
            return;
        }
        // Used only for logging. A missing or non-string serverId logs as "(none)", and
        // ResolveProfileIdAsync checks the value later.
        var serverId = command.Payload.TryGetValue("serverId", out var serverIdValue) && serverIdValue.ValueKind == JsonValueKind.String ? serverIdValue.GetString() : null;
        // A monotonic timestamp, so elapsed times in the logs are not affected by wall-clock
        // changes during long actions.
        var startedAt = _timeProvider.GetTimestamp();
        _logger.LogInformation(
            "Remote Portal command {CommandId}: running {Action} for server {ServerId}",
            command.Id, command.Action, serverId ?? "(none)");
        try
        {
            // The string returned by ExecuteAsync becomes the ledger message that the portal later
            // shows as the outcome.
            var message = await ExecuteAsync(command, cancellationToken).ConfigureAwait(false);
            await _ledger.CompleteAsync(command.Id, RemotePortalCommandExecutionStatus.Completed, message, _timeProvider.GetUtcNow(), cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "Remote Portal command {CommandId} ({Action}) completed in {ElapsedSeconds:0.0} s",
                command.Id, command.Action, _timeProvider.GetElapsedTime(startedAt).TotalSeconds);
        }
        catch (OperationCanceledException)
        {
            // The ledger entry stays in its started state, and the rethrow ends the batch;
            // ReconcileInterruptedAsync settles that entry later.
            _logger.LogWarning(
                "Remote Portal command {CommandId} ({Action}) was interrupted after {ElapsedSeconds:0.0} s; the next Service start records it as an ambiguous failure",
                command.Id, command.Action, _timeProvider.GetElapsedTime(startedAt).TotalSeconds);
            throw;
        }
        catch (Exception exception)
        {
            // Both the log and the ledger receive the fixed text chosen by exception type rather
            // than the exception's own message; only the type name is logged as is.
            _logger.LogWarning(
                "Remote Portal command {CommandId} action {Action} failed after {ElapsedSeconds:0.0} s with {ExceptionType}: {Reason}",
                command.Id, command.Action, _timeProvider.GetElapsedTime(startedAt).TotalSeconds,
                exception.GetType().Name, SanitizeCommandFailure(command.Action, exception));
            // Uses CancellationToken.None so the failure is still written even if the caller's
            // token was cancelled while the action was failing.
            await _ledger.CompleteAsync(command.Id, RemotePortalCommandExecutionStatus.Failed, SanitizeCommandFailure(command.Action, exception), _timeProvider.GetUtcNow(), CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The three actions that target no single server are handled first. Every other action first
    /// resolves serverId to an existing profile, so an unknown server fails before its other
    /// payload keys are checked.
    /// </summary>
    private async Task<string> ExecuteAsync(RemotePortalCommand command, CancellationToken cancellationToken)
    {
        if (command.Action == "set_host_schedule")
        {
            var request = ParseHostSchedule(command);
            var status = await _hostPowerCoordinator.SetScheduleAsync(request, cancellationToken).ConfigureAwait(false);
            // The times use the "h:mm tt" format with the current culture, so a wake time of
            // 07:30:00 appears as 7:30 with the culture's AM designator.
            return request.AllDay
                ? "All Day availability is active. Peldedex will not schedule sleep or a wake action."
                : $"Host schedule saved: {request.WakeMode}, wake {request.WakeLocalTime:h:mm tt}, sleep {request.SleepLocalTime:h:mm tt}.";
        }

        if (command.Action is "schedule_override_enable" or "schedule_override_disable")
        {
            var enabled = command.Action == "schedule_override_enable";
            // Enable yields either a whole-hour duration or All Night. Disable must have an empty
            // payload and yields a null duration with AllNight false.
            ScheduleOverrideSelection request = enabled
                ? ParseScheduleOverrideDurationHours(command)
                : new ScheduleOverrideSelection(RequireEmptyScheduleOverrideDisable(command), false);
            // With DurationHours 1 the text reads "for 1 hour", and with 3 it reads "for 3 hours".
            // All Night gets its own sentence about resuming after the next wake time.
            var activityMessage = enabled
                ? (!request.AllNight
                    ? request.DurationHours is int hours
                        ? "Schedule Override enabled for " + hours.ToString(CultureInfo.InvariantCulture) + " " +
                          (hours == 1 ? "hour" : "hours") + " by the Remote Portal administrator."
                        : "Schedule Override enabled by the Remote Portal administrator."
                    : "Schedule Override enabled for All Night by the Remote Portal administrator. "
                                      + "Peldedex will resume the normal schedule after the next configured wake time.")
                : "Schedule Override disabled by the Remote Portal administrator.";
            if (_activityRecorder is null)
            {
                await _hostPowerCoordinator.SetOverrideAsync(enabled, "Remote Portal administrator", request.DurationHours, request.AllNight, cancellationToken).ConfigureAwait(false);
                return activityMessage;
            }

            // The activity begins before the override changes. On failure the exception is
            // recorded on the activity and rethrown, so ProcessOneAsync also marks the ledger
            // entry Failed.
            var activity = await _activityRecorder.BeginSystemAsync(
                PeldedexActivityOperation.HostScheduleOverride,
                "Schedule Override",
                enabled ? "Enabling the Peldedex host-sleep schedule override from Remote Portal." : "Disabling the Peldedex host-sleep schedule override from Remote Portal.",
                cancellationToken,
                PeldedexActivityOrigin.RemotePortal).ConfigureAwait(false);
            try
            {
                await _hostPowerCoordinator.SetOverrideAsync(enabled, "Remote Portal administrator", request.DurationHours, request.AllNight, cancellationToken).ConfigureAwait(false);
                await _activityRecorder.CompleteOperationAsync(activity, activityMessage, PeldedexActivityStatus.Completed).ConfigureAwait(false);
                return activityMessage;
            }
            catch (Exception exception)
            {
                await _activityRecorder.CompleteExceptionAsync(activity, exception).ConfigureAwait(false);
                throw;
            }
        }

        if (command.Action == "reorder_servers")
        {
            // The command carries only the ID list and no serverId, so it skips profile
            // resolution.
            RequireOnlyPayloadKeys(command, "profileIds");
            var profileIds = ParseProfileIds(command);
            await _supervisor.ReorderAsync(new ReorderServersPayload(profileIds), cancellationToken).ConfigureAwait(false);
            return "Server order was saved.";
        }

        // ResolveProfileIdAsync throws for a malformed or unknown serverId, and that exception
        // reaches the failure mapping in ProcessOneAsync.
        var profileId = await ResolveProfileIdAsync(command, cancellationToken).ConfigureAwait(false);
        switch (command.Action)
        {
            case "start":
                // Extra payload keys are rejected. For start, restart, stop, backup, update and
                // the port test, only serverId may appear.
                RequireOnlyPayloadKeys(command, "serverId");
                var startPassword = await GetRemoteStartPasswordAsync(profileId, cancellationToken).ConfigureAwait(false);
                return await ExecuteProfileActivityAsync(
                    profileId,
                    PeldedexActivityOperation.Start,
                    () => _supervisor.StartAsync(profileId, startPassword, cancellationToken),
                    "Server start completed.",
                    cancellationToken).ConfigureAwait(false);
            case "restart":
                RequireOnlyPayloadKeys(command, "serverId");
                var restartPassword = await GetRemoteStartPasswordAsync(profileId, cancellationToken).ConfigureAwait(false);
                return await ExecuteProfileActivityAsync(
                    profileId,
                    PeldedexActivityOperation.Restart,
                    () => _supervisor.RestartAsync(profileId, restartPassword, cancellationToken),
                    "Server restart completed.",
                    cancellationToken).ConfigureAwait(false);
            case "stop":
                RequireOnlyPayloadKeys(command, "serverId");
                return await ExecuteProfileActivityAsync(
                    profileId,
                    PeldedexActivityOperation.Stop,
                    () => _supervisor.StopAsync(profileId, cancellationToken),
                    "Server stop completed.",
                    cancellationToken).ConfigureAwait(false);
            case "backup":
                RequireOnlyPayloadKeys(command, "serverId");
                // Without a recorder, the backup result is discarded. With one, the profile is
                // loaded so the activity can be tied to it, and the result is attached when the
                // activity completes.
                if (_activityRecorder is null)
                {
                    await _backupCoordinator.CreateAsync(profileId, cancellationToken).ConfigureAwait(false);
                    return "Server backup completed.";
                }
                var backupProfile = await _supervisor.GetProfileAsync(profileId, cancellationToken).ConfigureAwait(false);
                var activity = await _activityRecorder.BeginAsync(backupProfile, PeldedexActivityOperation.Backup, cancellationToken, PeldedexActivityOrigin.RemotePortal).ConfigureAwait(false);
                try
                {
                    var backupResult = await _backupCoordinator.CreateAsync(profileId, cancellationToken).ConfigureAwait(false);
                    await _activityRecorder.CompleteBackupAsync(activity, backupResult).ConfigureAwait(false);
                    return "Server backup completed.";
                }
                catch (Exception exception)
                {
                    await _activityRecorder.CompleteExceptionAsync(activity, exception).ConfigureAwait(false);
                    throw;
                }
            case "restore":
                // The checks below all run before any data is touched: portal version support,
                // restartAfter present and false, restoreConfiguration absent or false, then the
                // backup ID's format and its presence in the current catalog.
                RequireOnlyPayloadKeys(command, "serverId", "backupRelativePath", "restartAfter", "restoreConfiguration");
                var portalState = _portalStateStore is null ? null : await _portalStateStore.GetAsync(_timeProvider.GetUtcNow(), cancellationToken).ConfigureAwait(false);
                if (!RemotePortalSnapshotBuilder.SupportsStoppedRestore(portalState?.PortalVersion))
                    throw new NotSupportedException("Update Remote Portal before using stopped-server restore.");
                // A missing restartAfter, or restartAfter true, throws NotSupportedException,
                // which is reported as a request to update the portal. A non-Boolean value throws
                // InvalidDataException instead.
                if (!command.Payload.ContainsKey("restartAfter") || GetOptionalBoolean(command, "restartAfter", true)) throw new NotSupportedException("Update Remote Portal before using stopped-server restore.");
                if (GetOptionalBoolean(command, "restoreConfiguration", false)) throw new InvalidDataException("Remote restore cannot replace configuration.");
                // At most 240 characters, not blank, and with no control characters; it must also
                // pass the snapshot builder's direct-child check.
                var backupId = GetRequiredString(command, "backupRelativePath", 240);
                if (!RemotePortalSnapshotBuilder.IsSafeDirectChildBackupId(backupId)) throw new InvalidDataException("The Remote Portal backup ID is invalid.");
                // The catalog is read fresh, so a backup removed after the portal listed it fails
                // with FileNotFoundException and is reported as not available.
                var restoreCatalog = await _backupCoordinator.GetCatalogAsync(profileId, cancellationToken).ConfigureAwait(false);
                // Reverify the exact direct-child name as an opaque catalog identity.
                if (restoreCatalog.ProfileId != profileId || !restoreCatalog.Backups.Any(backup =>
                    string.Equals(backup.BackupId, backupId, StringComparison.Ordinal)))
                    throw new FileNotFoundException("The selected backup is no longer in this server's catalog.");
                var restoreProfile = await _supervisor.GetProfileAsync(profileId, cancellationToken).ConfigureAwait(false);
                // The null-forgiving uses below hold because restoreActivity is non-null only when
                // a recorder exists.
                var restoreActivity = _activityRecorder is null ? null : await _activityRecorder.BeginAsync(restoreProfile, PeldedexActivityOperation.Restore, cancellationToken, PeldedexActivityOrigin.RemotePortal).ConfigureAwait(false);
                try
                {
                    var job = await _backupCoordinator.RestoreAsync(new RestoreServerBackupPayload(profileId, backupId), cancellationToken).ConfigureAwait(false);
                    if (restoreActivity is not null) await _activityRecorder!.CompleteRestoreAsync(restoreActivity, job).ConfigureAwait(false);
                    // The restore leaves the server stopped; restarting it is a separate command.
                    return "Server backup restored. The server remains stopped.";
                }
                catch (Exception exception)
                {
                    if (restoreActivity is not null) await _activityRecorder!.CompleteExceptionAsync(restoreActivity, exception).ConfigureAwait(false);
                    throw;
                }
            case "update":
                RequireOnlyPayloadKeys(command, "serverId");
                if (_gameMaintenance is not null)
                {
                    // Returning a message here completes the command normally, so a second update
                    // request for the same server is reported as a success stating one is already
                    // running.
                    if (!_queuedUpdates.TryAdd(profileId, 0)) { return "A server package update is already running for this server."; }
                    // Not awaited. The ledger records Completed as soon as the update is queued,
                    // so the portal result shows the queuing, and a failure of the update itself
                    // reaches only the log.
                    _ = RunQueuedUpdateAsync(profileId);
                    return "Backup and server package update were queued.";
                }
                // Without the maintenance coordinator, the installation coordinator's start is
                // awaited, and no backup is queued by this path.
                await _installationCoordinator.StartAsync(profileId, cancellationToken).ConfigureAwait(false);
                return "Server package update was queued.";
            case "test_external_ports":
                RequireOnlyPayloadKeys(command, "serverId");
                if (_remotePortalCoordinator is null)
                {
                    throw new InvalidOperationException("Per-server external-port testing is unavailable in this Service instance.");
                }
                return await ExecuteProfileActivityAsync(
                    profileId,
                    PeldedexActivityOperation.TestExternalPorts,
                    () => _remotePortalCoordinator.TestExternalAccessAsync(new TestServerExternalPortPayload(profileId), cancellationToken),
                    "External-port testing completed for the server's exact declared endpoints.",
                    cancellationToken).ConfigureAwait(false);
            // Reached only by an allowed action with no case above, such as a name added to
            // AllowedActions without a branch.
            default:
                throw new InvalidDataException("The Remote Portal command action is unsupported.");
        }
    }

    /// <summary>
    /// Wraps one profile action in an activity record. The action's result of type TResult is
    /// discarded, and the fixed completion message is returned. Without a recorder, no profile is
    /// loaded and execute runs bare. With one, an exception is recorded on the activity and then
    /// rethrown to ProcessOneAsync.
    /// </summary>
    private async Task<string> ExecuteProfileActivityAsync<TResult>(
        Guid profileId,
        PeldedexActivityOperation operation,
        Func<Task<TResult>> execute,
        string completedMessage,
        CancellationToken cancellationToken)
    {
        if (_activityRecorder is null)
        {
            await execute().ConfigureAwait(false);
            return completedMessage;
        }
        var profile = await _supervisor.GetProfileAsync(profileId, cancellationToken).ConfigureAwait(false);
        var activity = await _activityRecorder.BeginAsync(profile, operation, cancellationToken, PeldedexActivityOrigin.RemotePortal).ConfigureAwait(false);
        try
        {
            await execute().ConfigureAwait(false);
            await _activityRecorder.CompleteOperationAsync(activity, completedMessage, PeldedexActivityStatus.Completed).ConfigureAwait(false);
            return completedMessage;
        }
        catch (Exception exception)
        {
            await _activityRecorder.CompleteExceptionAsync(activity, exception).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Runs detached from any batch and uses CancellationToken.None, so cancelling the batch does
    /// not stop it. It catches every exception because nothing awaits this task, and the finally
    /// block frees the profile's slot even after a failure.
    /// </summary>
    private async Task RunQueuedUpdateAsync(Guid profileId)
    {
        try { await _gameMaintenance!.UpdateAsync(profileId, CancellationToken.None, PeldedexActivityOrigin.RemotePortal).ConfigureAwait(false); }
        catch (Exception exception) { _logger.LogError(exception, "Remote Portal update failed for profile {ProfileId}", profileId); }
        finally { _queuedUpdates.TryRemove(profileId, out _); }
    }
    private async Task<string?> GetRemoteStartPasswordAsync(Guid profileId, CancellationToken ct)
    {
        TrustedServerProfile.IsCoreKeeper(await _supervisor.GetProfileAsync(profileId, ct).ConfigureAwait(false));
        return null;
    }
    /// <summary>
    /// All four keys are checked even when allDay is true. allDay must be a JSON true or false,
    /// wakeMode must be one of two exact names, and both times must use the 24-hour "HH:mm:ss"
    /// format.
    /// </summary>
    private static SetHostSchedulePayload ParseHostSchedule(RemotePortalCommand command)
    {
        var payload = command.Payload;
        RequireOnlyPayloadKeys(command, "allDay", "wakeMode", "wakeLocalTime", "sleepLocalTime");
        if (!payload.TryGetValue("allDay", out var allDayElement) || allDayElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new InvalidDataException("The host schedule requires an explicit All Day selection.");
        var allDay = allDayElement.GetBoolean();
        var wakeMode = GetRequiredString(command, "wakeMode", 32) switch
        {
            "ExternalWakeOnLan" => HostWakeMode.ExternalWakeOnLan,
            "WindowsWakeTimers" => HostWakeMode.WindowsWakeTimers,
            _ => throw new InvalidDataException("The host schedule wake mode is invalid.")
        };
        if (!payload.TryGetValue("wakeLocalTime", out var wakeElement) || wakeElement.ValueKind != JsonValueKind.String ||
            !TimeOnly.TryParseExact(wakeElement.GetString(), "HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var wakeTime) ||
            !payload.TryGetValue("sleepLocalTime", out var sleepElement) || sleepElement.ValueKind != JsonValueKind.String ||
            !TimeOnly.TryParseExact(sleepElement.GetString(), "HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var sleepTime))
            throw new InvalidDataException("The host schedule requires valid wake and sleep times.");
        // Gives the span forward from wake to sleep, crossing midnight if needed. Adding a day
        // keeps the value non-negative before the modulo. Wake 22:00 and sleep 06:00 give -16h +
        // 24h = 8h. Wake 07:00 and sleep 07:30 give 30 minutes, and equal times give zero.
        var dailyDuration = (sleepTime.ToTimeSpan() - wakeTime.ToTimeSpan() + TimeSpan.FromDays(1)).Ticks % TimeSpan.TicksPerDay;
        // The one-hour minimum applies only when allDay is false, so 30 minutes or zero is
        // rejected only in that case.
        if (!allDay && dailyDuration < TimeSpan.FromHours(1).Ticks)
            throw new InvalidDataException("Wake must be at least one hour before sleep.");
        return new SetHostSchedulePayload(allDay, wakeMode, wakeTime, sleepTime);
    }

    private async Task<Guid> ResolveProfileIdAsync(RemotePortalCommand command, CancellationToken ct)
    {
        // serverId must be a string of at most 64 characters in "D" format, meaning hyphenated
        // with 36 characters. The profile lookup result is discarded; it serves only to confirm
        // that the profile exists.
        if (!Guid.TryParseExact(GetRequiredString(command, "serverId", 64), "D", out var profileId))
        {
            throw new InvalidDataException("The Remote Portal server ID is invalid.");
        }
        await _supervisor.GetProfileAsync(profileId, ct).ConfigureAwait(false);
        return profileId;
    }
    private void ValidateCommandEnvelope(RemotePortalCommand command)
    {
        // The ID must be 32 lowercase hex characters, the action must be allowed, and the payload
        // must be non-null with at most eight keys. CreatedAt may be absent, but a value more than
        // five minutes ahead of local UTC is rejected: six minutes ahead fails, four passes.
        if (!IsCorrelatableCommandId(command.Id) || string.IsNullOrWhiteSpace(command.Action) || !AllowedActions.Contains(command.Action) || command.Payload is null || command.Payload.Count > 8 || command.CreatedAt is { } createdAt && createdAt > _timeProvider.GetUtcNow() + TimeSpan.FromMinutes(5))
            throw new InvalidDataException("The Remote Portal command envelope is invalid.");
    }

    /// <summary>
    /// A hyphenated 36-character GUID or one with uppercase hex fails this check, because only the
    /// 32-character lowercase "N"-style form passes.
    /// </summary>
    private static bool IsCorrelatableCommandId(string? commandId)
        => commandId is { Length: 32 } && commandId.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Produces 64 lowercase hex characters.
    /// </summary>
    private static string ComputePayloadDigest(IReadOnlyDictionary<string, JsonElement>? payload)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(payload, PeldedexJson.Options))).ToLowerInvariant();
    private static void RequireNoPayload(RemotePortalCommand command) { if (command.Payload.Count != 0) throw new InvalidDataException("This Remote Portal command does not accept a payload."); }
    /// <summary>
    /// allNight true takes precedence and forbids durationHours. allNight false, or any other value
    /// kind, falls through to the duration path.
    /// </summary>
    private static ScheduleOverrideSelection ParseScheduleOverrideDurationHours(RemotePortalCommand command)
    {
        RequireOnlyPayloadKeys(command, "durationHours", "allNight");

        if (command.Payload.TryGetValue("allNight", out var allNightElement) && allNightElement.ValueKind == JsonValueKind.True)
        {
            if (command.Payload.ContainsKey("durationHours")) throw new InvalidDataException("All Night cannot also have a Schedule Override duration.");
            return new ScheduleOverrideSelection(null, true);
        }

        if (!command.Payload.TryGetValue("durationHours", out var durationElement)) throw new InvalidDataException("Choose a Schedule Override duration or All Night.");
        // The duration must be a JSON number whose raw text has one or two digits only, so 1.5, -1
        // and 1e1 fail the character check, and 100 fails on length.
        // ScheduleOverrideDurationPolicy has the final say on which values are allowed.
        var durationText = durationElement.ValueKind == JsonValueKind.Number ? durationElement.GetRawText() : string.Empty;
        if (durationText.Length is < 1 or > 2 || durationText.Any(character => character is < '0' or > '9') || !int.TryParse(durationText, NumberStyles.None, CultureInfo.InvariantCulture, out var durationHours) || !ScheduleOverrideDurationPolicy.IsAllowed(durationHours))
            throw new InvalidDataException("The Remote Portal Schedule Override duration is invalid.");
        return new ScheduleOverrideSelection(durationHours, false);
    }

    /// <summary>
    /// Rejects any payload and then supplies the null duration used for the disable selection.
    /// </summary>
    private static int? RequireEmptyScheduleOverrideDisable(RemotePortalCommand command)
    {
        RequireNoPayload(command);
        return null;
    }
    /// <summary>
    /// DurationHours is null for All Night and for disable.
    /// </summary>
    private sealed record ScheduleOverrideSelection(int? DurationHours, bool AllNight);
    /// <summary>
    /// Listed keys are permitted rather than required, and key names are compared ordinally; any
    /// unlisted key rejects the whole command.
    /// </summary>
    private static void RequireOnlyPayloadKeys(RemotePortalCommand command, params string[] allowed)
    { if (command.Payload.Keys.Any(key => !allowed.Contains(key, StringComparer.Ordinal))) throw new InvalidDataException("The Remote Portal command payload has unsupported fields."); }
    /// <summary>
    /// Requires a JSON string that is not blank, whose UTF-16 length is within maximumLength, and
    /// that contains no control characters. A missing key and a wrong kind share one message, and a
    /// bad value gets another.
    /// </summary>
    private static string GetRequiredString(RemotePortalCommand command, string key, int maximumLength)
    {
        if (!command.Payload.TryGetValue(key, out var element) || element.ValueKind != JsonValueKind.String) throw new InvalidDataException("The Remote Portal command payload is incomplete.");
        var value = element.GetString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength || value.Any(char.IsControl)) throw new InvalidDataException("The Remote Portal command payload is invalid.");
        return value;
    }
    /// <summary>
    /// Accepts 1 to 16 entries and keeps their order. Each entry must already be in canonical
    /// lowercase "D" form, because the raw text must equal parsed.ToString("D"), so an uppercase
    /// GUID is rejected. A repeated GUID is also rejected.
    /// </summary>
    internal static IReadOnlyList<Guid> ParseProfileIds(RemotePortalCommand command)
    {
        if (!command.Payload.TryGetValue("profileIds", out var element) || element.ValueKind != JsonValueKind.Array || element.GetArrayLength() is <= 0 or > 16)
            throw new InvalidDataException("The Remote Portal server order is invalid.");
        var ids = new List<Guid>(element.GetArrayLength());
        var seen = new HashSet<Guid>();
        foreach (var item in element.EnumerateArray())
        {
            var raw = item.ValueKind == JsonValueKind.String ? item.GetString() : null;
            if (raw is null || !Guid.TryParseExact(raw, "D", out var parsed) || raw != parsed.ToString("D") || !seen.Add(parsed))
                throw new InvalidDataException("The Remote Portal server order is invalid.");
            ids.Add(parsed);
        }
        return ids;
    }
    /// <summary>
    /// A missing key returns the default. Only JSON true or false is accepted; a null or the string
    /// "true" throws.
    /// </summary>
    private static bool GetOptionalBoolean(RemotePortalCommand command, string key, bool defaultValue)
    {
        if (!command.Payload.TryGetValue(key, out var element)) return defaultValue;
        return element.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => throw new InvalidDataException("The Remote Portal command Boolean value is invalid.") };
    }
    /// <summary>
    /// Any status other than Completed maps to "Failed". The ledger's last update time serves as
    /// the completion time.
    /// </summary>
    private static RemotePortalCommandResult ToPortalResult(RemotePortalCommandLedgerEntry entry) => new()
    { CommandId = entry.CommandId, Status = entry.Status == RemotePortalCommandExecutionStatus.Completed ? "Completed" : "Failed", Message = entry.Message, CompletedAt = entry.UpdatedAtUtc };

    /// <summary>
    /// The arms are tried top to bottom, so derived types take the first arm of a base type they
    /// match; for example ArgumentOutOfRangeException reads as an invalid payload.
    /// NotSupportedException outside restore reaches the default arm, which names the action, for
    /// example "Remote backup failed."
    /// </summary>
    private static string SanitizeCommandFailure(string action, Exception exception) => exception switch
    {
        KeyNotFoundException => "The requested managed server was not found.",
        FileNotFoundException => "The requested managed package or backup is not available.",
        InvalidDataException => "The Remote Portal command payload is invalid.",
        ArgumentException => "The Remote Portal command payload is invalid.",
        NotSupportedException when action == "restore" => "Update Remote Portal to version 1.0.34 or later before restoring a stopped server; automatic restart is unavailable.",
        InvalidOperationException when exception.Message.Contains("password", StringComparison.OrdinalIgnoreCase) => "Core Keeper Remote Portal start/restart requires a usable saved Password setting. Configure or replace it in Peldedex Desktop.",
        InvalidOperationException => "The requested operation is not allowed in the server's current state.",
        _ => "Remote " + action + " failed. Review the local Peldedex service log."
    };
}
