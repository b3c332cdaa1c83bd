/*
 * Turns commands polled from a remote portal into local server lifecycle, backup, restore, update,
 * schedule, mod, rename and world-rollback operations, and records every outcome in a durable
 * ledger keyed by command ID. ProcessAsync walks a batch of up to five commands in order.
 * ProcessOneAsync checks the envelope, claims a ledger row with a SHA-256 digest of the payload,
 * and then lets ExecuteAsync dispatch on the action string to the injected coordinators. The
 * result message, or a sanitized failure text, is written back to the row. GetPendingResultsAsync
 * and AcknowledgePendingResultsAsync later hand those rows back to the portal and clear them.
 * Collaborators passed as null either disable the actions that need them or only drop the activity
 * record for that action.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Mods;
using Peldedex.Core.Power;
using Peldedex.Core.Activity;
using Peldedex.Core.Persistence;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.Serialization;
using Peldedex.Service.Activity;
using Peldedex.Core.Runtime;
using Peldedex.Service.Backups;
using Peldedex.Service.Games;
using Peldedex.Service.HostPower;
using Peldedex.Service.Mods;
using Peldedex.Service.Packages;
using Peldedex.Service.SteamCmd;
using Peldedex.Service.Supervisor;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.RemotePortal;

/// <summary>
/// Apart from its collaborators, the only mutable state is the per-profile set of background
/// updates in _queuedUpdates.
/// </summary>
internal sealed class RemotePortalCommandProcessor
{
    /// <summary>
    /// ValidateCommandEnvelope checks this set with the default ordinal, case-sensitive comparer.
    /// An action outside it is never dispatched and, when its ID is well formed, is stored under
    /// the action name "invalid" with a Failed result.
    /// </summary>
    private static readonly HashSet<string> AllowedActions = new()
    {
        "start",
        "stop",
        "restart",
        "backup",
        "restore",
        "update",
        "schedule_override_enable",
        "schedule_override_disable",
        "set_host_schedule",
        "reorder_servers",
        "test_external_ports",
        "mods_apply",
        "mods_rollback",
        "mods_cancel",
        "stop_operation",
        "rename",
        "world_rollback"
    };
    // An on-demand start whose Portal expiry has passed is run no more:
    // the Portal may already have told the player it wouldn't run, and a
    // start is exactly the action where "too late" is surprising.
    internal const string ExpiredStartMessage =
        "This start was asked for too long ago, so it was not run. Ask again.";

    /// <summary>
    /// The first seven collaborators are always supplied by the constructor; those from
    /// _remotePortalCoordinator onward may be null, and each action that needs one checks for it
    /// before use.
    /// </summary>
    private RemotePortalCommandLedgerStore _ledger;
    private GameServerSupervisor _supervisor;
    private CoreKeeperBackupCoordinator _backupCoordinator;
    private SteamCmdInstallationCoordinator _installationCoordinator;
    private HostPowerCoordinator _hostPowerCoordinator;
    private TimeProvider _timeProvider;
    private ILogger<RemotePortalCommandProcessor> _logger;
    private RemotePortalCoordinator _remotePortalCoordinator;
    private PeldedexActivityRecorder _activityRecorder;
    private GamePackageMaintenanceCoordinator _gameMaintenance;
    private RemotePortalStateStore _portalStateStore;
    /// <summary>
    /// Used as a concurrent set of profile IDs whose background update is still running; the byte
    /// value carries nothing. The "update" case adds a key, and RunQueuedUpdateAsync removes it
    /// when the update ends, so a second request for the same profile is turned away while the
    /// first runs.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _queuedUpdates = new();
    private ServerModCoordinator _serverMods;
    private ActivityStopRegistry _stops;
    private PeldedexActivityStore _activityStore;
    private WorldRollbackCoordinator _worldRollback;

    /// <summary>
    /// Stores the references without checking them; the optional parameters default to null, which
    /// switches off the matching features as described at each use.
    /// </summary>
    public RemotePortalCommandProcessor(
        RemotePortalCommandLedgerStore ledger,
        GameServerSupervisor supervisor,
        CoreKeeperBackupCoordinator backupCoordinator,
        SteamCmdInstallationCoordinator installationCoordinator,
        HostPowerCoordinator hostPowerCoordinator,
        TimeProvider timeProvider,
        ILogger<RemotePortalCommandProcessor> logger,
        RemotePortalCoordinator? remotePortalCoordinator = null,
        PeldedexActivityRecorder? activityRecorder = null,
        GamePackageMaintenanceCoordinator? gameMaintenance = null,
        RemotePortalStateStore? portalStateStore = null,
        ServerModCoordinator? serverMods = null,
        ActivityStopRegistry? stops = null,
        PeldedexActivityStore? activityStore = null,
        WorldRollbackCoordinator? worldRollback = null
    )
    {
        _ledger = ledger;
        _supervisor = supervisor;
        _backupCoordinator = backupCoordinator;
        _installationCoordinator = installationCoordinator;
        _hostPowerCoordinator = hostPowerCoordinator;
        _timeProvider = timeProvider;
        _logger = logger;
        _remotePortalCoordinator = remotePortalCoordinator;
        _activityRecorder = activityRecorder;
        _gameMaintenance = gameMaintenance;
        _portalStateStore = portalStateStore;
        _serverMods = serverMods;
        _stops = stops;
        _activityStore = activityStore;
        _worldRollback = worldRollback;
    }

    public async Task<IReadOnlyList<RemotePortalCommandResult>> GetPendingResultsAsync(
        CancellationToken cancellationToken
    )
    {
        // The ledger is read once, so rows completed while this runs show up on the next call.
        var ledger = await _ledger.GetAsync(cancellationToken).ConfigureAwait(false);
        // Only finished rows whose result is still pending are returned; InProgress rows never
        // leave the Service. At most 50 are taken in ledger order, so with 70 pending the portal
        // gets 50 now and the other 20 after those are acknowledged.
        return ledger
            .Commands.Where(row =>
                row.ResultPending
                && row.Status is RemotePortalCommandExecutionStatus.Completed or
                    RemotePortalCommandExecutionStatus.Failed)
            .Take(50)
            .Select(ToPortalResult)
            .ToArray();
    }

    /// <summary>
    /// Only the command IDs reach the ledger; the status and message the portal echoes back are
    /// ignored, so acknowledgement cannot alter a stored result.
    /// </summary>
    public Task AcknowledgePendingResultsAsync(
        IReadOnlyList<RemotePortalCommandResult> acknowledgedResults,
        CancellationToken cancellationToken
    ) => _ledger.AcknowledgePendingResultsAsync(
        acknowledgedResults.Select(result => result.CommandId).ToArray(),
        cancellationToken
    );

    /// <summary>
    /// Passes the current UTC time to the ledger, which settles rows left InProgress by an
    /// interrupted run and returns how many it changed.
    /// </summary>
    public Task<int> ReconcileInterruptedAsync(CancellationToken cancellationToken) =>
        _ledger.ReconcileInterruptedAsync(_timeProvider.GetUtcNow(), cancellationToken);

    public async Task ProcessAsync(IReadOnlyList<RemotePortalCommand> commands, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(commands);
        // An oversized batch is treated as a protocol error and rejected before any command in it
        // is claimed, so none of the five-plus commands runs.
        if (commands.Count > 5)
        {
            throw new InvalidDataException("The Remote Portal returned more than five commands.");
        }

        // Each command is awaited to completion before the next begins, so a long restore or
        // rollback delays every later command in the batch.
        foreach (var command in commands)
        {
            try
            {
                // Failures inside an action are caught and recorded by ProcessOneAsync and do not
                // reach this catch. What arrives here is a validation-time ledger write,
                // TryBeginAsync or a final ledger write failing, and cancellation still propagates
                // to the caller.
                await ProcessOneAsync(command, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
                when (exception is not OperationCanceledException)
            {
                // A storage or protocol failure before a command was safely
                // accepted must not make the Service retry older, already
                // dispatched commands from this batch. Stop the batch and
                // let the next poll use the durable ledger's current row.
                _logger.LogWarning(
                    "Stopped the Remote Portal command batch after a safe pre-dispatch failure ({ExceptionType})",
                    exception.GetType().Name);
                return;
            }
        }
    }

    private async Task ProcessOneAsync(RemotePortalCommand command, CancellationToken cancellationToken)
    {
        // A null entry carries no ID to correlate, so it gets no ledger row and the rest of the
        // batch continues.
        if (command is null)
        {
            _logger.LogWarning("Skipped a null Remote Portal command envelope");
            return;
        }
        try
        {
            ValidateCommandEnvelope(command);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Only an ID of exactly 32 lowercase hex characters can own a ledger row; any other ID
            // is only logged, and the portal never receives a result for it.
            if (IsCorrelatableCommandId(command.Id))
            {
                // A durable ledger row lets one failed command receive a
                // truthful failed result without blocking the newer commands
                // around it. This stores only allow-listed lifecycle facts,
                // not the invalid payload values.
                var invalidDigest = ComputePayloadDigest(command.Payload);
                // The row is stored under the action name "invalid" rather than the action that
                // was sent, so an unrecognized action string is never written to the ledger.
                var (started, _) = await _ledger.TryBeginAsync(
                    command.Id,
                    "invalid",
                    invalidDigest,
                    _timeProvider.GetUtcNow(),
                    cancellationToken
                ).ConfigureAwait(false);
                // A false result means this ID already has a row, so a redelivered invalid command
                // leaves the earlier outcome untouched.
                if (started)
                {
                    await _ledger.CompleteAsync(
                        command.Id,
                        RemotePortalCommandExecutionStatus.Failed,
                        "The Remote Portal command envelope is invalid or unsupported.",
                        _timeProvider.GetUtcNow(),
                        cancellationToken
                    ).ConfigureAwait(false);
                }
            }
            else
            {
                _logger.LogWarning(
                    "Skipped an uncorrelatable invalid Remote Portal command envelope ({ExceptionType})",
                    exception.GetType().Name
                );
            }
            return;
        }


        // The digest is taken over the payload as serialized with the shared JSON options, giving
        // 64 lowercase hex characters that the ledger keeps beside the command ID.
        var digest = ComputePayloadDigest(command.Payload);
        var beganAt = _timeProvider.GetUtcNow();
        // The row is claimed before anything runs, so a crash part-way through leaves an
        // InProgress row for ReconcileInterruptedAsync instead of no trace. When the ID is already
        // known, the call returns false and the existing row.
        var (accepted, existing) = await _ledger.TryBeginAsync(
            command.Id,
            command.Action,
            digest,
            beganAt,
            cancellationToken
        ).ConfigureAwait(false);
        // A redelivered command is neither run again nor given a new result; the portal keeps
        // receiving the outcome stored under the first delivery.
        if (!accepted)
        {
            _logger.LogInformation(
                "Remote Portal command {CommandId} ({Action}) was delivered again and is already {Status}; not running it twice",
                command.Id,
                command.Action,
                existing?.Status
            );
            return;
        }

        // Read only for the log line: an absent or non-string serverId is shown as "(none)". Real
        // parsing and lookup happen later in ResolveProfileIdAsync or ExecuteModsAsync.
        var serverIdText = command.Payload.TryGetValue("serverId", out var serverIdValue)
            && serverIdValue.ValueKind == JsonValueKind.String
            ? serverIdValue.GetString()
            : null;
        // A monotonic timestamp is used so the elapsed seconds in the logs are unaffected by
        // wall-clock changes during a long action.
        var startedAt = _timeProvider.GetTimestamp();
        _logger.LogInformation(
            "Remote Portal command {CommandId}: running {Action} for server {ServerId}",
            command.Id,
            command.Action,
            serverIdText ?? "(none)"
        );
        try
        {
            // The returned text becomes the ledger message and, through ToPortalResult, the
            // message the portal shows for this command.
            var message = await ExecuteAsync(command, cancellationToken).ConfigureAwait(false);
            await _ledger.CompleteAsync(
                command.Id,
                RemotePortalCommandExecutionStatus.Completed,
                message,
                _timeProvider.GetUtcNow(),
                cancellationToken
            ).ConfigureAwait(false);
            _logger.LogInformation(
                "Remote Portal command {CommandId} ({Action}) completed in {ElapsedSeconds:0.0} s",
                command.Id,
                command.Action,
                _timeProvider.GetElapsedTime(startedAt).TotalSeconds
            );
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The durable ledger intentionally remains InProgress. The next
            // Service start reconciles it as an ambiguous failure so a shutdown
            // cannot falsely prove either success or that the lifecycle action
            // did not begin.
            _logger.LogWarning(
                "Remote Portal command {CommandId} ({Action}) was interrupted after {ElapsedSeconds:0.0} s; the next Service start records it as an ambiguous failure",
                command.Id,
                command.Action,
                _timeProvider.GetElapsedTime(startedAt).TotalSeconds
            );
            throw;
        }
        catch (Exception exception)
        {
            // The log carries the exception type plus the same sanitized reason the portal will
            // see, not the raw exception message.
            _logger.LogWarning(
                "Remote Portal command {CommandId} action {Action} failed after {ElapsedSeconds:0.0} s with {ExceptionType}: {Reason}",
                command.Id,
                command.Action,
                _timeProvider.GetElapsedTime(startedAt).TotalSeconds,
                exception.GetType().Name,
                SanitizeCommandFailure(command.Action, exception)
            );
            // CancellationToken.None lets the failure row be written even if shutdown begins while
            // the action is unwinding, so a definite failure is not left InProgress.
            await _ledger.CompleteAsync(
                command.Id,
                RemotePortalCommandExecutionStatus.Failed,
                SanitizeCommandFailure(command.Action, exception),
                _timeProvider.GetUtcNow(),
                CancellationToken.None
            ).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The order matters: actions that need no managed server (host schedule, overrides, reorder,
    /// mods, stop_operation) are handled before ResolveProfileIdAsync, which would otherwise demand
    /// a serverId they do not carry. The method returns the user-facing completion text, and any
    /// exception is turned into a Failed row by ProcessOneAsync.
    /// </summary>
    private async Task<string> ExecuteAsync(
        RemotePortalCommand command,
        CancellationToken cancellationToken
    )
    {
        // Resolving the profile through the same supervisor path as local command
        // execution validates the Portal-provided server ID. Host-wide schedule
        // settings do not refer to a managed game server, so they use a narrower
        // strict payload instead of inheriting a profile lookup.
        if (command.Action == "set_host_schedule")
        {
            // Every field is checked before SetScheduleAsync runs, so a bad field rejects the
            // whole schedule rather than saving part of it.
            var schedule = ParseHostSchedule(command);
            await _hostPowerCoordinator.SetScheduleAsync(schedule, cancellationToken, null)
                .ConfigureAwait(false);
            // The times are formatted with the current culture's 12-hour pattern, so a wake time
            // of 07:30:00 appears as "7:30 AM" under an English culture.
            return schedule.AllDay
                ? "All Day availability is active. Peldedex will not schedule sleep or a wake action."
                : $"Host schedule saved: {schedule.WakeMode}, wake {schedule.WakeLocalTime:h:mm tt}, sleep {schedule.SleepLocalTime:h:mm tt}.";
        }

        if (command.Action is "schedule_override_enable" or "schedule_override_disable")
        {
            // Disabling requires an empty payload, while enabling requires either a duration or
            // All Night, as parsed below.
            var disabling = command.Action == "schedule_override_disable";
            var selection = disabling
                ? new ScheduleOverrideSelection(
                    RequireEmptyScheduleOverrideDisable(command),
                    AllNight: false
                )
                : ParseScheduleOverrideDurationHours(command);
            // For an enable, the duration text picks singular or plural, so 1 gives "1 hour" and 3
            // gives "3 hours". The same text is both the command result and the activity summary.
            var message = !disabling
                ? selection.AllNight
                    ? "Schedule Override enabled for All Night by the Remote Portal administrator. Peldedex will resume the normal schedule after the next configured wake time."
                    : selection.DurationHours is { } duration
                        ? $"Schedule Override enabled for {duration} {(duration == 1 ? "hour" : "hours")} by the Remote Portal administrator."
                        : "Schedule Override enabled by the Remote Portal administrator."
                : "Schedule Override disabled by the Remote Portal administrator.";

            // Without an activity recorder, the same override change runs but leaves no entry in
            // the activity history.
            if (_activityRecorder is null)
            {
                await _hostPowerCoordinator.SetOverrideAsync(
                    !disabling,
                    "Remote Portal administrator",
                    selection.DurationHours,
                    selection.AllNight,
                    cancellationToken,
                    null
                ).ConfigureAwait(false);
                return message;
            }

            // The activity is begun before the change is made, so a failing SetOverrideAsync can
            // still be recorded against it.
            var activity = await _activityRecorder.BeginSystemAsync(
                PeldedexActivityOperation.ScheduleOverride,
                "Schedule Override",
                disabling
                    ? "Disabling the Peldedex host-sleep schedule override from Remote Portal."
                    : "Enabling the Peldedex host-sleep schedule override from Remote Portal.",
                cancellationToken,
                PeldedexActivityOrigin.RemoteControl
            ).ConfigureAwait(false);
            try
            {
                await _hostPowerCoordinator.SetOverrideAsync(
                    !disabling,
                    "Remote Portal administrator",
                    selection.DurationHours,
                    selection.AllNight,
                    cancellationToken,
                    null
                ).ConfigureAwait(false);
                // Keep the displayed container and the reconciled durable
                // row aligned with the existing synthetic command result.
                await _activityRecorder.CompleteOperationAsync(
                    activity,
                    message,
                    PeldedexActivityStatus.Succeeded,
                    ActivityDetailText.Lines(
                        "Asked by: " + ActivityDetailText.RequestedBy(PeldedexActivityOrigin.RemoteControl),
                        disabling
                            ? "What it means: the normal sleep schedule in Availability applies again from now on."
                            : selection.AllNight
                                ? "What it means: the PC stays awake and its servers keep running through tonight's scheduled sleep; the normal schedule returns after the next wake time."
                                : selection.DurationHours is int hours
                                    ? "What it means: the PC stays awake and its servers keep running through the scheduled sleep for the next " + ActivityDetailText.Count(hours, "hour", "hours") + ", then the normal schedule returns."
                                    : "What it means: the PC stays awake and its servers keep running through the scheduled sleep until the override is turned off.",
                        "Change it any time from Availability in Peldedex Desktop, Local Web or the Remote Portal.")
                ).ConfigureAwait(false);
                return message;
            }
            catch (Exception exception)
            {
                // After the failure is recorded on the activity, the rethrow lets ProcessOneAsync
                // store the Failed ledger row as well.
                await _activityRecorder.CompleteExceptionAsync(activity, exception)
                    .ConfigureAwait(false);
                throw;
            }
        }

        if (command.Action == "reorder_servers")
        {
            // ParseProfileIds accepts 1 to 16 distinct canonical GUIDs; whether they match the
            // existing servers is left to the supervisor's ReorderAsync.
            RequireOnlyPayloadKeys(command, "profileIds");
            var profileIds = ParseProfileIds(command);
            await _supervisor.ReorderAsync(new ReorderServersPayload(profileIds), cancellationToken)
                .ConfigureAwait(false);
            return "Server order was saved.";
        }

        // The allow-list admits only mods_apply, mods_rollback and mods_cancel with this prefix.
        // ExecuteModsAsync parses serverId itself, so these actions skip the supervisor lookup
        // below.
        if (command.Action.StartsWith("mods_", StringComparison.Ordinal))
        {
            return await ExecuteModsAsync(command, cancellationToken).ConfigureAwait(false);
        }

        // Stop one already-known, declared activity from the Portal. The
        // declared item, when the activity store is available, is the
        // running activity with that ID.
        if (command.Action == "stop_operation")
        {
            RequireOnlyPayloadKeys(command, "activityId");
            // The ID must be 32 hex digits in the "N" layout with no hyphens (GetRequiredString
            // caps it at 32), and the all-zero GUID is refused.
            if (!Guid.TryParseExact(
                    GetRequiredString(command, "activityId", 32),
                    "N",
                    out var activityId
                ) || activityId == Guid.Empty)
            {
                throw new InvalidDataException("The operation ID is invalid.");
            }
            // This check follows the ID parse, so a malformed ID is reported as an invalid payload
            // even where stopping is unavailable.
            if (_stops == null)
            {
                throw new NotSupportedException("Stopping operations is unavailable in this Service instance.");
            }
            // Only a Running activity with this exact ID is passed as the declared item; a
            // finished, unknown or unlisted ID passes null and leaves the decision to the stop
            // registry.
            var declared = _activityStore is null
                ? null
                : (await _activityStore.GetRecentAsync(cancellationToken).ConfigureAwait(false)).Activities
                    .FirstOrDefault(item => item.ActivityId == activityId
                        && item.Status == PeldedexActivityStatus.Running);
            var result = await _stops.RequestStopAsync(
                activityId,
                PeldedexActivityOrigin.RemoteControl,
                declared,
                cancellationToken
            ).ConfigureAwait(false);
            // Accepted and AlreadyFinished both count as success, so stopping something that has
            // just finished does not fail the command. Any other outcome throws with the
            // registry's message, which SanitizeCommandFailure replaces with its fixed state
            // message for this action.
            if (result.Outcome is not (StopActivityOutcome.Accepted or StopActivityOutcome.AlreadyFinished))
            {
                throw new InvalidOperationException(result.Message);
            }
            return result.Message;
        }

        // Every remaining action needs a managed server. The lookup runs before each case's
        // payload allow-list check, so an unknown server or a malformed serverId is reported
        // before any unexpected fields are.
        var profileId = await ResolveProfileIdAsync(command, cancellationToken).ConfigureAwait(false);
        switch (command.Action)
        {
            case "start":
            {
                // expiresAtUtc is the only extra key a start accepts; StartExpired interprets it.
                RequireOnlyPayloadKeys(command, "serverId", "expiresAtUtc");
                // A start is the one command that isn't safely deferrable: a
                // player's machine may keep waking the Portal for hours, and a
                // start executed much later would surprise them. The Portal
                // records when it queued the start; anything older is refused
                // and stays refused if replayed, so no amount of delivery
                // delay makes a waiting machine start a server. Optional, so
                // a Portal that doesn't send it keeps its current behaviour.
                if (StartExpired(command, _timeProvider.GetUtcNow()))
                {
                    throw new InvalidOperationException(ExpiredStartMessage);
                }
                // The value from GetRemoteStartPasswordAsync is handed to the supervisor's
                // StartAsync.
                var password = await GetRemoteStartPasswordAsync(profileId, cancellationToken).ConfigureAwait(false);
                // ExecuteProfileActivityAsync wraps the supervisor call in an activity whose
                // detail comes from LifecycleDetails once the start succeeds.
                await ExecuteProfileActivityAsync(
                    profileId,
                    PeldedexActivityOperation.ServerStart,
                    () => _supervisor.StartAsync(profileId, password, cancellationToken),
                    "Server start completed.",
                    cancellationToken,
                    LifecycleDetails
                ).ConfigureAwait(false);
                return "Server start completed.";
            }
            case "restart":
            {
                RequireOnlyPayloadKeys(command, "serverId");
                var password = await GetRemoteStartPasswordAsync(profileId, cancellationToken).ConfigureAwait(false);
                await ExecuteProfileActivityAsync(
                    profileId,
                    PeldedexActivityOperation.ServerRestart,
                    () => _supervisor.RestartAsync(profileId, password, cancellationToken),
                    "Server restart completed.",
                    cancellationToken,
                    LifecycleDetails
                ).ConfigureAwait(false);
                return "Server restart completed.";
            }
            case "stop":
            {
                RequireOnlyPayloadKeys(command, "serverId");
                await ExecuteProfileActivityAsync(
                    profileId,
                    PeldedexActivityOperation.ServerStop,
                    () => _supervisor.StopAsync(profileId, cancellationToken),
                    "Server stop completed.",
                    cancellationToken,
                    LifecycleDetails
                ).ConfigureAwait(false);
                return "Server stop completed.";
            }
            case "backup":
            {
                // A backup accepts no field but serverId.
                RequireOnlyPayloadKeys(command, "serverId");
                // The activity row is the same durable receipt the desktop and Local
                // Web callers create. Recording failures are deliberately non-fatal
                // inside the recorder, so operational history cannot change whether a
                // valid Remote Portal backup command succeeds.
                if (_activityRecorder is null)
                {
                    await _backupCoordinator
                        .CreateAsync(profileId, cancellationToken, null)
                        .ConfigureAwait(false);
                    return "Server backup completed.";
                }

                // The profile is fetched so the activity can be tied to the server it belongs to;
                // the backup itself needs only the ID.
                var profile = await _supervisor.GetProfileAsync(profileId, cancellationToken).ConfigureAwait(false);
                var activity = await _activityRecorder.BeginAsync(
                    profile,
                    PeldedexActivityOperation.Backup,
                    cancellationToken,
                    PeldedexActivityOrigin.RemoteControl
                ).ConfigureAwait(false);
                try
                {
                    var result = await _backupCoordinator
                        .CreateAsync(profileId, cancellationToken, null)
                        .ConfigureAwait(false);
                    // The backup result is passed to the recorder, which turns it into the
                    // activity's completion details.
                    await _activityRecorder.CompleteBackupAsync(activity, result)
                        .ConfigureAwait(false);
                    return "Server backup completed.";
                }
                catch (Exception exception)
                {
                    await _activityRecorder.CompleteExceptionAsync(activity, exception)
                        .ConfigureAwait(false);
                    throw;
                }
            }
            case "restore":
            {
                // These four keys are all a restore may carry; the checks below narrow which
                // values each may hold.
                RequireOnlyPayloadKeys(command, "serverId", "backupRelativePath", "restartAfter", "restoreConfiguration");
                // Early Remote Portal builds accepted this command only while Peldedex had
                // the managed server running, then used the normal Restart operation
                // afterwards. Their shared wire protocol does not identify an old client,
                // and the durable command row has already been marked dispatched before we
                // can reject it. No server is stopped in that path. Keep it as a safe
                // compatibility failure; Remote Restore now requires Portal 1.0.34 or
                // later and identifies the absent/undefined restart request level.
                var portalState = _portalStateStore is null
                    ? null
                    : await _portalStateStore.GetAsync(_timeProvider.GetUtcNow(), cancellationToken)
                        .ConfigureAwait(false);
                if (!RemotePortalSnapshotBuilder.SupportsStoppedRestore(portalState?.PortalVersion))
                {
                    throw new NotSupportedException("Update Remote Portal before using stopped-server restore.");
                }
                // Defense in depth for the same legacy failure mode if a newer caller
                // is replaced by an older binary between validation and execution.
                if (!command.Payload.ContainsKey("restartAfter")
                    || GetOptionalBoolean(command, "restartAfter", true))
                {
                    throw new NotSupportedException("Update Remote Portal before using stopped-server restore.");
                }
                // restoreConfiguration may be absent or false; true is refused, and a non-Boolean
                // value is refused by GetOptionalBoolean.
                if (GetOptionalBoolean(command, "restoreConfiguration", false))
                {
                    throw new InvalidDataException("Remote restore cannot replace configuration.");
                }
                // The backup ID is at most 240 characters and must then pass the direct-child
                // check, before it is ever compared with the catalog.
                var backupId = GetRequiredString(command, "backupRelativePath", 240);
                if (!RemotePortalSnapshotBuilder.IsSafeDirectChildBackupId(backupId))
                {
                    throw new InvalidDataException("The Remote Portal backup ID is invalid.");
                }
                // Refresh the authoritative catalog immediately before mutation.
                // When backup listing is disabled by Peldedex Desktop, Peldedex accepts
                // only the canonical direct child ID emitted for that profile when
                // this restore is executed. It still reads only that exact private
                // manifest and performs every full validation/rollback step.
                var catalog = await _backupCoordinator.GetCatalogAsync(
                    profileId,
                    cancellationToken
                ).ConfigureAwait(false);
                // An ordinal match against a freshly read catalog ties the ID to this exact
                // server's current backups, so an ID from another server or a deleted backup is
                // refused before anything is restored.
                if (catalog.ProfileId != profileId
                    || !catalog.Backups.Any(backup => string.Equals(backup.BackupId, backupId, StringComparison.Ordinal)))
                {
                    throw new FileNotFoundException("The selected backup is no longer in this server's catalog.");
                }
                var profile = await _supervisor.GetProfileAsync(profileId, cancellationToken).ConfigureAwait(false);
                // The activity is optional; every later use checks it for null, because
                // _activityRecorder may be absent.
                var activity = _activityRecorder is null
                    ? null
                    : await _activityRecorder.BeginAsync(
                        profile,
                        PeldedexActivityOperation.Restore,
                        cancellationToken,
                        PeldedexActivityOrigin.RemoteControl
                    ).ConfigureAwait(false);
                try
                {
                    // The message below tells the portal the server stays stopped after a restore.
                    var result = await _backupCoordinator.RestoreAsync(
                        new RestoreServerBackupPayload(profileId, backupId, null, false),
                        cancellationToken,
                        null
                    ).ConfigureAwait(false);
                    if (activity is not null)
                    {
                        await _activityRecorder.CompleteRestoreAsync(activity, result).ConfigureAwait(false);
                    }
                    return "Server backup restored. The server remains stopped.";
                }
                catch (Exception exception)
                {
                    if (activity is not null)
                    {
                        await _activityRecorder.CompleteExceptionAsync(activity, exception).ConfigureAwait(false);
                    }
                    throw;
                }
            }
            // This path takes only serverId, and there are two routes depending on whether package
            // maintenance is available.
            case "update":
            {
                RequireOnlyPayloadKeys(command, "serverId");
                // A managed update includes its protected backup and the same
                // start-after/rollback policy as the local Update action. A
                // Portal update is a request to queue that work, not a wait
                // for a large package transfer; reject an overlapping request
                // for the same server instead of running concurrent package
                // maintenance.
                if (_gameMaintenance != null)
                {
                    // TryAdd is atomic, so of two concurrent requests for one profile, only one
                    // starts an update; the other gets a success message saying an update is
                    // already running.
                    if (!_queuedUpdates.TryAdd(profileId, 0))
                    {
                        return "A server package update is already running for this server.";
                    }
                    // The task is not awaited, so the ledger records Completed as soon as the
                    // update is queued. Later failures reach only the log through
                    // RunQueuedUpdateAsync, and that method swallows every exception, so the
                    // discarded task never faults unobserved.
                    _ = RunQueuedUpdateAsync(profileId);
                    return "Backup and server package update were queued.";
                }

                // Without maintenance, the update goes to the installation coordinator, tagged as
                // coming from remote control.
                await _installationCoordinator.StartAsync(
                    profileId,
                    cancellationToken,
                    new InstallationActivityContext(PeldedexActivityOrigin.RemoteControl, null)
                ).ConfigureAwait(false);
                return "Server package update was queued.";
            }
            case "rename":
            {
                RequireOnlyPayloadKeys(command, "serverId", "label");
                // Renaming is a label change, not a game change: the game
                // and every file stay where they are.
                var label = GetRequiredString(command, "label", 64);
                var renamed = await _supervisor.RenameProfileAsync(
                    profileId,
                    (profile, all) => ServerRename.Apply(profile, all, label),
                    cancellationToken).ConfigureAwait(false);
                return $"Renamed to {renamed.DisplayName}.";
            }
            case "world_rollback":
            {
                RequireOnlyPayloadKeys(command, "serverId", "pointId");
                // The point ID is at most 16 characters and must match the point-store format
                // before any version or availability check runs.
                var pointId = GetRequiredString(command, "pointId", 16);
                if (!WorldRollbackPointStore.IsPointId(pointId))
                {
                    throw new InvalidDataException("The rollback point ID is invalid.");
                }
                // Restoring a world is a game snapshot, not a Peldedex
                // backup; an old Portal must be refused as unsupported
                // rather than rejected as a protocol violation.
                var portalState = _portalStateStore is null
                    ? null
                    : await _portalStateStore.GetAsync(_timeProvider.GetUtcNow(), cancellationToken)
                        .ConfigureAwait(false);
                // The version check comes before the coordinator check, so an older portal is told
                // to update even on a Service without world rollback.
                if (!RemotePortalSnapshotBuilder.SupportsWorldRollback(portalState?.PortalVersion))
                {
                    throw new NotSupportedException("Update Remote Portal before rolling back a world.");
                }
                if (_worldRollback is null)
                {
                    throw new NotSupportedException("World rollback is unavailable in this Service instance.");
                }
                var profile = await _supervisor.GetProfileAsync(profileId, cancellationToken).ConfigureAwait(false);
                var activity = _activityRecorder is null
                    ? null
                    : await _activityRecorder.BeginAsync(
                        profile,
                        PeldedexActivityOperation.Restore,
                        cancellationToken,
                        PeldedexActivityOrigin.RemoteControl
                    ).ConfigureAwait(false);
                try
                {
                    // The result carries the detail text returned to the portal, the time rolled
                    // back to, any safety backup ID and whether the server was restarted.
                    var result = await _worldRollback.RollBackAsync(
                        new RollBackWorldPayload(profileId, pointId),
                        null,
                        cancellationToken
                    ).ConfigureAwait(false);
                    if (activity is not null)
                    {
                        await _activityRecorder.CompleteOperationAsync(
                            activity,
                            result.Detail,
                            PeldedexActivityStatus.Succeeded,
                            ActivityDetailText.Lines(
                                "Server: " + activity.DisplayName,
                                "World put back to: how it was at " + ActivityDetailText.When(result.RolledBackToUtc, _timeProvider),
                                "Requested from: Remote Portal",
                                (result.SafetyBackupId != null
                                    ? "Before the rollback: Peldedex backed up the world it replaced; it is listed under Backups if you want it back."
                                    : "Before the rollback: no safety backup was needed."),
                                (result.Restarted ? "Afterwards: the server was started again." : "Afterwards: the server stays stopped; start it when you are ready.")
                            )
                        ).ConfigureAwait(false);
                    }
                    return result.Detail;
                }
                catch (Exception exception)
                {
                    if (activity is not null)
                    {
                        await _activityRecorder.CompleteExceptionAsync(activity, exception)
                            .ConfigureAwait(false);
                    }
                    throw;
                }
            }
            case "test_external_ports":
            {
                RequireOnlyPayloadKeys(command, "serverId");
                // Unlike the optional-recorder cases, a missing coordinator fails the command, and
                // SanitizeCommandFailure reports the generic not-allowed-in-current-state text.
                if (_remotePortalCoordinator is null)
                {
                    throw new InvalidOperationException("Per-server external-port testing is unavailable in this Service instance.");
                }
                // The detail callback receives the test result, so the activity lists the
                // per-endpoint outcome while the portal gets only the fixed completion text.
                await ExecuteProfileActivityAsync(
                    profileId,
                    PeldedexActivityOperation.ExternalPortTest,
                    () => _remotePortalCoordinator.TestExternalAccessAsync(
                        new TestServerExternalPortPayload(profileId),
                        cancellationToken),
                    "External-port testing completed for the server's exact declared endpoints.",
                    cancellationToken,
                    (profile, result) => ActivityDetailText.ExternalPortTest(profile.DisplayName, PeldedexActivityOrigin.RemoteControl, result)).ConfigureAwait(false);
                return "External-port testing completed for the server's exact declared endpoints.";
            }
            default:
                throw new InvalidDataException("The Remote Portal command action is unsupported.");
        }
    }

    /// <summary>
    /// Changes a server's own mods exactly as the desktop does: the same
    /// validated payload, the same coordinator, so an install validates in
    /// a staging directory with the server stopped, applies under the
    /// recovery journal, and refuses to touch a world without a verified
    /// snapshot. Anything not allow-listed here is refused, because a
    /// server's mods are files the game runs.
    /// </summary>
    private async Task<string> ExecuteModsAsync(RemotePortalCommand command, CancellationToken cancellationToken)
    {
        // The server ID must be a hyphenated 36-character GUID in the "D" layout. It is parsed
        // before each action's key allow-list check and is not looked up here, so an unknown
        // server is left to the mod coordinator to reject.
        if (!Guid.TryParseExact(
                GetRequiredString(command, "serverId", 64),
                "D",
                out var serverId))
        {
            throw new InvalidDataException("The Remote Portal server ID is invalid.");
        }

        if (command.Action == "mods_apply")
        {
            // expectedGeneration is handed to the coordinator as the mod-list version the portal
            // based this change on.
            RequireOnlyPayloadKeys(command, "serverId", "timing", "expectedGeneration");
            var result = await RequireServerMods().ApplyAsync(
                new ApplyServerModsPayload(
                    serverId,
                    ParseModTiming(command),
                    GetRequiredGeneration(command)),
                "Remote Portal",
                cancellationToken).ConfigureAwait(false);
            // A non-null PendingApply means the change is waiting (for example with the
            // "whenEmpty" timing), and its WaitingFor text is appended to the result. Otherwise
            // the coordinator's last message is used, or a fixed default.
            return result.PendingApply is { } pending
                ? "Mod change accepted. " + pending.WaitingFor
                : result.LastMessage ?? "Mod change accepted.";
        }

        if (command.Action == "mods_rollback")
        {
            RequireOnlyPayloadKeys(command, "serverId", "restorePointId", "restoreWorld", "timing");
            var restorePointId = GetRequiredString(command, "restorePointId", 64);
            // Restore point IDs come out of the catalog as plain tokens;
            // refuse anything else before it reaches a directory name.
            if (!restorePointId.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
            {
                throw new InvalidDataException("The restore point ID is invalid.");
            }
            var result = await RequireServerMods().RollbackAsync(
                new RollbackServerModsPayload(
                    serverId,
                    restorePointId,
                    GetOptionalBoolean(command, "restoreWorld", false),
                    ParseModTiming(command)),
                "Remote Portal",
                cancellationToken).ConfigureAwait(false);
            return result.PendingApply is { } pending
                ? "Mod rollback accepted. " + pending.WaitingFor
                : result.LastMessage ?? "Mod rollback accepted.";
        }

        if (command.Action == "mods_cancel")
        {
            RequireOnlyPayloadKeys(command, "serverId");
            // Cancel takes only the server ID; the coordinator decides what happens when nothing
            // is waiting.
            await RequireServerMods().CancelPendingAsync(serverId, cancellationToken)
                .ConfigureAwait(false);
            return "The waiting mod change was cancelled.";
        }

        throw new InvalidDataException("Unsupported mod command.");
    }

    /// <summary>
    /// The NotSupportedException thrown here becomes "This server's game package does not support
    /// mods." in SanitizeCommandFailure for any mods_ action.
    /// </summary>
    private ServerModCoordinator RequireServerMods() =>
        _serverMods ?? throw new NotSupportedException("Mod management is unavailable in this Service instance.");

    /// <summary>
    /// The match is exact and case-sensitive: "now" and "whenEmpty" are accepted, while "Now" or
    /// "when_empty" is refused.
    /// </summary>
    private static ModApplyTiming ParseModTiming(RemotePortalCommand command) =>
        GetRequiredString(command, "timing", 16) switch
        {
            "now" => ModApplyTiming.Now,
            "whenEmpty" => ModApplyTiming.WhenEmpty,
            _ => throw new InvalidDataException("The mod change timing is invalid.")
        };

    private static long GetRequiredGeneration(RemotePortalCommand command)
    {
        // The value must be a JSON number that fits in a long and is at least 0. A quoted "3", 3.5
        // or -1 is refused, and 0 is accepted.
        if (!command.Payload.TryGetValue("expectedGeneration", out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt64(out var generation)
            || generation < 0)
        {
            throw new InvalidDataException("The mod list version is invalid.");
        }

        return generation;
    }

    /// <summary>
    /// Validates every host-schedule field before any mutation.
    /// The strict payload allow-list prevents replayed or crafted fields
    /// from changing unrelated server or network settings.
    /// </summary>
    private static SetHostSchedulePayload ParseHostSchedule(RemotePortalCommand command)
    {
        var payload = command.Payload;
        RequireOnlyPayloadKeys(command, "allDay", "wakeMode", "wakeLocalTime", "sleepLocalTime");
        // All Day must be an explicit JSON true or false; an absent key or the string "true" is
        // refused.
        if (!payload.TryGetValue("allDay", out var allDayValue)
            || allDayValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new InvalidDataException("The host schedule requires an explicit All Day selection.");
        }
        var allDay = allDayValue.GetBoolean();
        // Wake modes are matched exactly against the two names listed, with case significant.
        var wakeMode = GetRequiredString(command, "wakeMode", 32) switch
        {
            "WindowsWakeTimers" => HostWakeMode.WindowsWakeTimers,
            "ExternalWakeOnLan" => HostWakeMode.ExternalWakeOnLan,
            _ => throw new InvalidDataException("The host schedule wake mode is invalid.")
        };
        // Both times are required even for All Day, in 24-hour "HH:mm:ss" form with the invariant
        // culture, so "07:30:00" passes and "07:30" (no seconds) fails.
        if (!payload.TryGetValue("wakeLocalTime", out var wakeValue)
            || wakeValue.ValueKind != JsonValueKind.String
            || !TimeOnly.TryParseExact(
                wakeValue.GetString(),
                "HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var wakeLocalTime)
            || !payload.TryGetValue("sleepLocalTime", out var sleepValue)
            || sleepValue.ValueKind != JsonValueKind.String
            || !TimeOnly.TryParseExact(
                sleepValue.GetString(),
                "HH:mm:ss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var sleepLocalTime))
        {
            throw new InvalidDataException("The host schedule requires valid wake and sleep times.");
        }

        // The forward gap from wake to sleep is found modulo one day. Adding a day first keeps the
        // value non-negative because each time is under 24 hours. Wake 22:00 and sleep 01:00 give
        // (1h − 22h + 24h) mod 24h = 3h, which passes. Wake 07:00 and sleep 07:30 give 30 minutes,
        // which fails.
        var difference = (sleepLocalTime.ToTimeSpan()
            - wakeLocalTime.ToTimeSpan()
            + TimeSpan.FromDays(1)).Ticks % TimeSpan.TicksPerDay;
        // The one-hour minimum applies only when All Day is false, so equal wake and sleep times
        // (a gap of 0) are allowed only for All Day.
        if (!allDay && difference < TimeSpan.FromHours(1).Ticks)
        {
            throw new InvalidDataException("Wake must be at least one hour before sleep.");
        }

        return new SetHostSchedulePayload(allDay, wakeMode, wakeLocalTime, sleepLocalTime);
    }

    /// <summary>
    /// Used as the detail callback for start, restart and stop; it reads the status the supervisor
    /// returned after the action.
    /// </summary>
    private static string LifecycleDetails(ServerProfile profile, ServerStatus status) =>
        ActivityDetailText.ServerLifecycle(
            profile.DisplayName,
            PeldedexActivityOrigin.RemoteControl,
            status.State,
            status.DesiredState);

    // A lifecycle/update command is also a normal operation: Active shows it
    // immediately and a durable row backs the cross-boundary receipt.
    private async Task<string> ExecuteProfileActivityAsync<TResult>(
        Guid profileId,
        PeldedexActivityOperation operation,
        Func<Task<TResult>> execute,
        string completedMessage,
        CancellationToken cancellationToken,
        Func<ServerProfile, TResult, string>? details = null)
    {
        // Without a recorder the action still runs, and its result is discarded because there is
        // nowhere to record detail.
        if (_activityRecorder is null)
        {
            await execute().ConfigureAwait(false);
            return completedMessage;
        }
        // The profile is fetched before the activity begins, so an unknown server fails without
        // leaving an activity behind.
        var profile = await _supervisor.GetProfileAsync(profileId, cancellationToken)
            .ConfigureAwait(false);
        var activity = await _activityRecorder.BeginAsync(
            profile,
            operation,
            cancellationToken,
            PeldedexActivityOrigin.RemoteControl).ConfigureAwait(false);
        try
        {
            // The detail callback runs only after success, with the same profile snapshot used to
            // begin the activity.
            var result = await execute().ConfigureAwait(false);
            await _activityRecorder.CompleteOperationAsync(
                activity,
                completedMessage,
                PeldedexActivityStatus.Succeeded,
                details?.Invoke(profile, result)
            ).ConfigureAwait(false);
            return completedMessage;
        }
        catch (Exception exception)
        {
            // The failure is recorded and then rethrown unchanged, so the caller's sanitization
            // still sees the original exception type.
            await _activityRecorder.CompleteExceptionAsync(activity, exception)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Runs detached from the poll: CancellationToken.None keeps the update going when the command
    /// batch's token is cancelled.
    /// </summary>
    private async Task RunQueuedUpdateAsync(Guid profileId)
    {
        try
        {
            await _gameMaintenance!.UpdateAsync(
                profileId,
                CancellationToken.None,
                PeldedexActivityOrigin.RemoteControl
            ).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Failures are only logged, because the portal has already been told the update was
            // queued and its ledger row is Completed.
            _logger.LogError(
                exception,
                "Remote Portal update failed for profile {ProfileId}",
                profileId
            );
        }
        finally
        {
            // The key is removed whether the update succeeded or failed, so a later request for
            // the same server can queue again.
            _queuedUpdates.TryRemove(profileId, out _);
        }
    }

    private async Task<string?> GetRemoteStartPasswordAsync(Guid profileId, CancellationToken cancellationToken)
    {
        await _supervisor.GetProfileAsync(profileId, cancellationToken).ConfigureAwait(false);
        return null;
    }

    private async Task<Guid> ResolveProfileIdAsync(RemotePortalCommand command, CancellationToken cancellationToken)
    {
        // The ID must use the hyphenated "D" layout; braces or the 32-digit "N" form are refused
        // as invalid.
        if (!Guid.TryParseExact(
                GetRequiredString(command, "serverId", 64),
                "D",
                out var profileId
            ))
        {
            throw new InvalidDataException("The Remote Portal server ID is invalid.");
        }

        // The returned profile is discarded; the call is there so an unknown server fails now,
        // before any action-specific work.
        await _supervisor.GetProfileAsync(profileId, cancellationToken).ConfigureAwait(false);
        return profileId;
    }

    private void ValidateCommandEnvelope(RemotePortalCommand command)
    {
        // The envelope checks are: a 32-character lowercase hex ID, an allow-listed action, a
        // non-null payload with at most eight keys, and a CreatedAt no more than five minutes
        // ahead of the local clock. An absent CreatedAt passes, and so does any past value. With
        // the local clock at 10:00, a command stamped 10:04 passes and one stamped 10:06 is
        // refused.
        if (
            !IsCorrelatableCommandId(command.Id)
            || string.IsNullOrWhiteSpace(command.Action)
            || !AllowedActions.Contains(command.Action)
            || command.Payload is null
            || command.Payload.Count > 8
            || command.CreatedAt is { } createdAt
                && createdAt > _timeProvider.GetUtcNow().Add(TimeSpan.FromMinutes(5))
        )
        {
            throw new InvalidDataException("The Remote Portal command envelope is invalid.");
        }
    }

    /// <summary>
    /// This is exactly the lowercase hex form of a 32-digit GUID; uppercase letters, hyphens or any
    /// other length make the ID uncorrelatable.
    /// </summary>
    private static bool IsCorrelatableCommandId(string? commandId) =>
        commandId is { Length: 32 } && commandId.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f'
        );

    /// <summary>
    /// Returns 64 lowercase hex characters; the serializer options come from the shared
    /// PeldedexJson settings, so the digest changes if those options change.
    /// </summary>
    private static string ComputePayloadDigest(
        IReadOnlyDictionary<string, JsonElement> payload
    ) => Convert.ToHexString(
        SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            payload,
            PeldedexJson.Options
        ))
    ).ToLowerInvariant();

    private static void RequireNoPayload(RemotePortalCommand command)
    {
        // Any key at all counts, so even an unrelated empty field makes the command fail.
        if (command.Payload.Count != 0)
        {
            throw new InvalidDataException("This Remote Portal command does not accept a payload.");
        }
    }

    private static ScheduleOverrideSelection ParseScheduleOverrideDurationHours(
        RemotePortalCommand command
    )
    {
        // Only durationHours and allNight are allowed; allNight counts only when it is JSON true,
        // so allNight false still requires a duration.
        RequireOnlyPayloadKeys(command, "durationHours", "allNight");
        if (command.Payload.TryGetValue("allNight", out var allNightValue)
            && allNightValue.ValueKind == JsonValueKind.True)
        {
            // Sending a duration together with All Night is refused rather than letting one
            // silently win.
            if (command.Payload.ContainsKey("durationHours"))
            {
                throw new InvalidDataException("All Night cannot also have a Schedule Override duration.");
            }
            return new ScheduleOverrideSelection(null, AllNight: true);
        }
        if (!command.Payload.TryGetValue("durationHours", out var durationValue))
        {
            throw new InvalidDataException("Choose a Schedule Override duration or All Night.");
        }
        // The raw JSON text is checked rather than the parsed number, so only plain digits count.
        // "3" and "12" pass, while 3.0, 1e1, -1 and 100 are refused before parsing.
        // ScheduleOverrideDurationPolicy then decides which of 0 to 99 are allowed.
        var rawDuration = durationValue.ValueKind == JsonValueKind.Number
            ? durationValue.GetRawText()
            : string.Empty;
        if (
            rawDuration.Length is < 1 or > 2
            || rawDuration.Any(character => character < '0' || character > '9')
            || !int.TryParse(
                rawDuration,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var duration
            )
            || !ScheduleOverrideDurationPolicy.IsAllowed(duration)
        )
        {
            throw new InvalidDataException("The Remote Portal Schedule Override duration is invalid.");
        }

        return new ScheduleOverrideSelection(duration, AllNight: false);
    }

    private static int? RequireEmptyScheduleOverrideDisable(RemotePortalCommand command)
    {
        // A disable carries no duration, so after the emptiness check it returns null for
        // DurationHours.
        RequireNoPayload(command);
        return null;
    }

    /// <summary>
    /// An absent expiresAtUtc means not expired, which keeps starts from portals that omit it
    /// working. A present value that is not a string or cannot be parsed counts as expired. A time
    /// with no offset is read as UTC. The comparison is strict, so an expiry equal to now still
    /// runs and one a tick earlier does not.
    /// </summary>
    internal static bool StartExpired(RemotePortalCommand command, DateTimeOffset nowUtc) =>
        command.Payload.TryGetValue("expiresAtUtc", out var value)
        && (value.ValueKind != JsonValueKind.String
            || !DateTimeOffset.TryParse(value.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var expiresAtUtc) || expiresAtUtc < nowUtc);

    private static void RequireOnlyPayloadKeys(
        RemotePortalCommand command,
        params string[] allowed
    )
    {
        // The comparison is ordinal and case-sensitive, so "ServerId" is an unsupported field. The
        // listed keys are only permitted; whether each is required is up to the getters.
        if (command.Payload.Keys.Any(key => !allowed.Contains(key, StringComparer.Ordinal)))
        {
            throw new InvalidDataException("The Remote Portal command payload has unsupported fields.");
        }
    }

    private static string GetRequiredString(
        RemotePortalCommand command,
        string key,
        int maximumLength
    )
    {
        // A missing or non-string value gives the "incomplete" error, and an empty,
        // whitespace-only, over-length or control-character value gives "invalid". Both are
        // InvalidDataException, so the portal sees the same payload message either way.
        if (!command.Payload.TryGetValue(key, out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("The Remote Portal command payload is incomplete.");
        }
        var text = value.GetString() ?? string.Empty;
        // Length is counted in UTF-16 code units, so characters outside the Basic Multilingual
        // Plane use two units of the limit.
        if (
            string.IsNullOrWhiteSpace(text)
            || text.Length > maximumLength
            || text.Any(char.IsControl)
        )
        {
            throw new InvalidDataException("The Remote Portal command payload is invalid.");
        }
        return text;
    }

    internal static IReadOnlyList<Guid> ParseProfileIds(RemotePortalCommand command)
    {
        // The list must be a JSON array of 1 to 16 entries; an empty array or 17 entries is
        // refused before any element is read.
        if (
            !command.Payload.TryGetValue("profileIds", out var value)
            || value.ValueKind != JsonValueKind.Array
            || value.GetArrayLength() is <= 0 or > 16
        )
        {
            throw new InvalidDataException("The Remote Portal server order is invalid.");
        }

        var profileIds = new List<Guid>(value.GetArrayLength());
        var seen = new HashSet<Guid>();
        foreach (var element in value.EnumerateArray())
        {
            var text = element.ValueKind == JsonValueKind.String
                ? element.GetString()
                : null;
            // Each entry must be a string in the exact text ToString("D") produces, so an
            // uppercase GUID fails even though it parses, and a repeated ID fails through
            // seen.Add. Order is kept as sent.
            if (
                text == null
                || !Guid.TryParseExact(text, "D", out var profileId)
                || text != profileId.ToString("D")
                || !seen.Add(profileId)
            )
            {
                throw new InvalidDataException("The Remote Portal server order is invalid.");
            }
            profileIds.Add(profileId);
        }

        return profileIds;
    }

    private static bool GetOptionalBoolean(
        RemotePortalCommand command,
        string key,
        bool defaultValue
    )
    {
        // Only an absent key yields the default; JSON null, a string or a number is refused rather
        // than read as false.
        if (!command.Payload.TryGetValue(key, out var value))
        {
            return defaultValue;
        }
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new InvalidDataException("The Remote Portal command Boolean value is invalid."),
        };
    }

    /// <summary>
    /// Callers pass only Completed or Failed rows, so anything other than Completed is reported as
    /// "Failed". The row's last update time is given as the completion time.
    /// </summary>
    private static RemotePortalCommandResult ToPortalResult(
        RemotePortalCommandLedgerEntry entry
    ) => new()
    {
        CommandId = entry.CommandId,
        Status = entry.Status == RemotePortalCommandExecutionStatus.Completed
            ? "Completed"
            : "Failed",
        Message = entry.Message,
        CompletedAt = entry.UpdatedAtUtc
    };

    private sealed record ScheduleOverrideSelection(int? DurationHours, bool AllNight);

    /// <summary>
    /// The arms are tried in order and the first match wins, so the action-specific
    /// FileNotFoundException and InvalidOperationException cases must stay ahead of their general
    /// forms. An exception's own message reaches the portal only for world_rollback NotSupported or
    /// InvalidOperation failures and for mods or rename InvalidOperation failures, cut to 300
    /// characters. Every other case gets fixed text, so a restore failing with "no longer in this
    /// server's catalog" shows "The requested managed package or backup is not available."
    /// </summary>
    private static string SanitizeCommandFailure(string action, Exception exception) => exception switch
    {
        KeyNotFoundException => action.StartsWith("mods_", StringComparison.Ordinal)
            ? "That server or restore point no longer exists. Refresh and try again."
            : "The requested managed server was not found.",
        FileNotFoundException when action == "world_rollback" =>
            "That rollback point is no longer kept. Refresh and choose another one.",
        FileNotFoundException => "The requested managed package or backup is not available.",
        InvalidDataException or ArgumentException =>
            "The Remote Portal command payload is invalid.",
        NotSupportedException when action == "restore" =>
            "Update Remote Portal to version 1.0.34 or later before restoring a stopped server; automatic restart is unavailable.",
        NotSupportedException when action == "world_rollback" => exception.Message.Length <= 300
            ? exception.Message
            : exception.Message[..300],
        NotSupportedException when action.StartsWith("mods_", StringComparison.Ordinal) =>
            "This server's game package does not support mods.",
        InvalidOperationException when action == "world_rollback" => exception.Message.Length <= 300
            ? exception.Message
            : exception.Message[..300],
        InvalidOperationException when action.StartsWith("mods_", StringComparison.Ordinal) =>
            exception.Message.Length <= 300 ? exception.Message : exception.Message[..300],
        InvalidOperationException when action == "rename" =>
            exception.Message.Length <= 300 ? exception.Message : exception.Message[..300],
        InvalidOperationException when exception.Message.Contains(
            "password",
            StringComparison.OrdinalIgnoreCase
        ) => "Core Keeper Remote Portal start/restart requires a usable saved Password setting. Configure or replace it in Peldedex Desktop.",
        InvalidOperationException =>
            "The requested operation is not allowed in the server's current state.",
        _ => "Remote " + action + " failed. Review the local Peldedex service log."
    };
}
