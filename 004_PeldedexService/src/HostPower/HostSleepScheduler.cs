/*
 * Runs the host's power schedule. Each tick compares the local clock with the persisted
 * configuration and decision state, then either records a skipped or missed nightly sleep, sends
 * warnings, or runs a full maintenance cycle. The cycle arms the wake timer, stops and backs up
 * servers, requests Windows sleep, waits for the network, then updates and restarts servers. The
 * same cycle serves empty-server sleep and a confirmed manual run of a missed schedule, which runs
 * on a background task that takes the gate again. Setters persist through the store and re-sync
 * the wake timer, and every method ending in UnderLock expects the caller to hold _gate.
 */
using System.Net.NetworkInformation;
using Peldedex.Core.Activity;
using Peldedex.Core.Ipc;
using Peldedex.Core.Notifications;
using Peldedex.Core.Power;
using Peldedex.Core.Persistence;
using Peldedex.Service.Activity;
using Peldedex.Service.Backups;
using Peldedex.Service.Notifications;
using Peldedex.Service.Packages;
using Peldedex.Service.SteamCmd;
using Peldedex.Service.Supervisor;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.HostPower;

/// <summary>
/// Optional collaborators default to null and each use checks for null first, so a missing one
/// skips its part of the cycle. The exception is a missing wake timer or prerequisite checker:
/// either one makes arming a Windows wake timer fail with an error.
/// </summary>
internal sealed class HostSleepScheduler(
    PortableHostScheduleStore store,
    ISystemClock clock,
    IHostPowerController powerController,
    ILogger<HostSleepScheduler> logger,
    IScheduledHostMaintenance? scheduledMaintenance = null,
    PeldedexActivityRecorder? activityRecorder = null,
    IScheduledWakeTimer? wakeTimer = null,
    IHostApplicationLifetime? hostLifetime = null,
    IWindowsWakeTimerPrerequisite? wakePrerequisite = null,
    ISteamReachabilityProbe? steamReachability = null,
    OffsiteBackupSignal? offsiteSignal = null,
    ServerHistoryRecorder? serverHistory = null,
    PlayerWarningCoordinator? playerWarnings = null) : IEmptySleepHost
{
    // How many minutes before the scheduled sleep time members get the warning.
    internal static readonly TimeSpan WarningLeadTime = TimeSpan.FromMinutes(10);
    // How long a single warning or completion notice may wait for chat or a Remote Portal.
    internal static readonly TimeSpan SleepHookLimit = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Progress labels for the five-step cycle. Index 0 to 4 is reported as step 1 to 5, and the
    /// count sizes the ActivityOperationSteps. An empty-server sleep shows EmptySleepUpdateStep in
    /// step 2 and EmptySleepRestartStep in step 5 in place of these labels.
    /// </summary>
    internal static readonly IReadOnlyList<string> ScheduledMaintenanceSteps =
    [
        "Check wake timer",
        "Stop and back up servers",
        "Sleeping",
        // Runs after wake, before the saved game-server updates.
        "Waiting for network",
        "Update and restart servers",
    ];

    /// <summary>
    /// Upper bound for WaitForNetworkAfterWakeAsync, which polls every two seconds, so about sixty
    /// extra checks at most. After this limit the post-wake maintenance runs anyway rather than
    /// leaving the servers stopped.
    /// </summary>
    internal static readonly TimeSpan NetworkAfterWakeLimit = TimeSpan.FromMinutes(2);

    // The scheduled time is processed on Service start or on the next tick at most one minute
    // late; more than two minutes later the host was off or asleep and the scheduler must not
    // shut down a machine retroactively.
    internal static readonly TimeSpan OnTimeGracePeriod = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Marks a sleep cycle as an empty-server sleep. When it is non-null the cycle changes its
    /// titles and messages and does not throw when the wake timer fails. It also captures servers
    /// as of now, updates them before sleeping, and writes no daily decision row. Why holds the
    /// reason sentence that goes into the notifications.
    /// </summary>
    private sealed record EmptySleepRun(string Why);

    /// <summary>
    /// Shown as the automatic wake detail whenever the wake mode is not Windows wake timers.
    /// </summary>
    internal const string ExternalWakeDetail = "External Wake-on-LAN target only; Peldedex does not wake this computer.";
    /// <summary>
    /// Single-entry async lock around every read and write of _configuration, _state and the
    /// override. Entries that try it with a zero timeout fail or return false at once instead of
    /// queueing behind a long maintenance cycle.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Loaded lazily from the store by the first locked entry. A null value means not initialized,
    /// and most UnderLock helpers throw in that case.
    /// </summary>
    private HostSleepScheduleConfiguration? _configuration;
    /// <summary>
    /// The persisted decision record and override. It is replaced as a whole record through
    /// with-expressions and saved to the store after each change.
    /// </summary>
    private HostSleepScheduleState? _state;
    /// <summary>
    /// Local time of the previous tick or of initialization. It tells the schedule apart from a
    /// clock that jumped past the sleep time, because a sleep only counts as on time if the last
    /// observation was before it.
    /// </summary>
    private DateTimeOffset? _lastObservedLocal;
    /// <summary>
    /// Both hooks are swapped with Volatile writes from outside the gate. Callers read them once
    /// into a local before invoking them, so a replacement during a call does not change which
    /// delegate runs.
    /// </summary>
    private Func<string, CancellationToken, Task>? _notificationHandler;
    private Func<HostSleepReason, DateTimeOffset?, CancellationToken, Task>? _beforeSleep;

    // Set only once a timer or scheduled task has actually been changed; avoids redundant work.
    private DateTimeOffset? _wakeTimerTargetUtc;
    /// <summary>
    /// Separates "never synchronized" from "synchronized to no target". Together with
    /// _wakeTimerTargetUtc it lets an unforced sync skip when nothing changed, and this includes a
    /// target whose last attempt failed.
    /// </summary>
    private bool _wakeTimerInitialized;
    /// <summary>
    /// Message from the last failed arm; a successful arm clears it. BuildStatusUnderLock shows it,
    /// and an unforced sync with an unchanged target rethrows it when throwOnFailure is set.
    /// </summary>
    private string? _wakeTimerError;

    // A missed-window run is accepted by IPC and executed by a server-lifetime background task
    // so the local window can show live operation steps and close before the run finishes.
    private Task? _manualRunTask;
    /// <summary>
    /// True from the moment a missed-schedule run is accepted until its background task ends. While
    /// it is true, ticks return early, empty sleeps and further manual runs are refused, and
    /// empty-sleep status reports the host as busy.
    /// </summary>
    private bool _manualRunPending;
    /// <summary>
    /// Set for the whole of RecoverInterruptedSleepAsync, which runs without the gate. Other
    /// entries check it before touching the gate and refuse the request or return a placeholder.
    /// </summary>
    private bool _recoveryInProgress;

    /// <summary>
    /// Lets a caller await the background manual run. It returns an already completed task when no
    /// run has started.
    /// </summary>
    internal Task WaitForManualRunAsync() => _manualRunTask ?? Task.CompletedTask;

    /// <summary>
    /// Accepts a missed-schedule run only when the payload still matches the current decision: the
    /// same local date and the same decision timestamp. It also requires the date not to be in the
    /// future and the last decision to be a failed or missed sleep. After acceptance it returns at
    /// once and leaves the work to a background task.
    /// </summary>
    public async Task<RunMissedHostScheduleResult> RunMissedScheduleAsync(
        RunMissedHostSchedulePayload payload,
        CancellationToken cancellationToken = default,
        Task? responseFlushed = null)
    {
        // The gate is only tried, never waited on, so a busy scheduler throws at once instead of
        // holding the IPC caller.
        if (Volatile.Read(ref _recoveryInProgress) || !await _gate.WaitAsync(0, cancellationToken))
        {
            throw new InvalidOperationException("Host maintenance is already busy. Wait for the current operation to finish.");
        }

        try
        {
            await EnsureInitializedUnderLockAsync(cancellationToken);
            await ExpireOverrideIfDueUnderLockAsync(cancellationToken);
            var today = DateOnly.FromDateTime(clock.LocalNow.DateTime);
            // Works as an optimistic concurrency check. If a tick has recorded any new decision
            // since the window loaded its data, LastDecisionAtUtc differs from
            // ExpectedDecisionAtUtc and the request is rejected. Setting _manualRunPending here
            // also blocks a second confirmation while the first run is pending.
            if (!payload.Confirmed
                || _manualRunPending
                || _state!.LastEvaluatedSleepLocalDate != payload.ExpectedLocalDate
                || _state.LastDecisionAtUtc != payload.ExpectedDecisionAtUtc
                || payload.ExpectedLocalDate > today
                || _state.LastDecision is not (HostSleepDecision.SleepRequestFailed or HostSleepDecision.MissedWhilePeldedexWasUnavailable))
            {
                throw new InvalidOperationException("The missed schedule changed or is no longer eligible. Refresh Availability before trying again.");
            }

            // Running a missed sleep needs the nightly schedule to be in force. An All Day
            // schedule or an active override would contradict the sleep that the run is about to
            // request.
            if (!_configuration!.Enabled || _configuration.AllDay || _state.Override.Enabled)
            {
                throw new InvalidOperationException("Enable scheduled availability and turn off Schedule Override before running the missed schedule.");
            }

            // Set while the gate is still held, so a tick that gets the gate between this release
            // and the background task's acquisition sees the flag and returns without evaluating.
            _manualRunPending = true;

            // Keep only the main semaphore here. The lock is acquired later so an
            // explicit local action does not contend with the overnight sleep worker.
            _manualRunTask = Task.Run(async () =>
            {
                // Uses the application-stopping token rather than the IPC caller's token, so the
                // run outlives the request and stops only on Service shutdown.
                var token = hostLifetime?.ApplicationStopping ?? CancellationToken.None;
                var entered = false;
                try
                {
                    // Waits until the IPC response has been flushed before taking the gate, so the
                    // client receives the acceptance before the maintenance starts.
                    if (responseFlushed is not null)
                    {
                        await responseFlushed.WaitAsync(token);
                    }

                    // A blocking wait, unlike the outer try. It succeeds only after the outer
                    // finally has released the gate and any tick in progress has finished.
                    await _gate.WaitAsync(token);
                    entered = true;
                    // Checked again because configuration or state may have changed while the gate
                    // was free. A changed LastDecisionAtUtc means a newer decision now owns the
                    // date.
                    if (!_configuration!.Enabled
                        || _configuration.AllDay
                        || _state!.Override.Enabled
                        || _state.LastDecisionAtUtc != payload.ExpectedDecisionAtUtc)
                    {
                        throw new InvalidOperationException("The schedule was disabled before the manual run began.");
                    }

                    // Reuses the date of the missed decision, so the decision row overwrites that
                    // day's record. It falls back to today only when no date was ever evaluated.
                    await RequestScheduledSleepUnderLockAsync(
                        _state.LastEvaluatedSleepLocalDate ?? today,
                        "The local operator explicitly ran missed host maintenance: stop, backup and Windows sleep now.",
                        token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    logger.LogInformation("Manual missed-schedule maintenance canceled during Service shutdown");
                }
                catch (Exception exception)
                {
                    logger.LogError(exception, "Manual missed-schedule maintenance did not complete");
                }
                finally
                {
                    // Runs after success, cancellation or failure alike. The gate is released only
                    // if this task acquired it, because cancellation during either wait leaves it
                    // unheld.
                    _manualRunPending = false;
                    if (entered)
                    {
                        _gate.Release();
                    }
                }
            });

            // Returned while the background task may still be waiting for the gate; the outer
            // finally then releases it.
            return new RunMissedHostScheduleResult(
                true,
                "Missed schedule accepted. Peldedex will stop and back up desired-running servers, then request Windows sleep. Progress is recorded in Operations Center.");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The hook receives the sleep reason and the next wake time in UTC. It runs just before the
    /// power request, within the time limit set by RunSleepHookAsync.
    /// </summary>
    internal void SetSleepHook(Func<HostSleepReason, DateTimeOffset?, CancellationToken, Task>? beforeSleep) =>
        Volatile.Write(ref _beforeSleep, beforeSleep);

    /// <summary>
    /// Runs an optional notice for at most SleepHookLimit. Every exception, including the timeout,
    /// is logged with only its type name and then swallowed, so the power request that follows
    /// always goes ahead.
    /// </summary>
    private async Task RunSleepHookAsync(Func<CancellationToken, Task>? hook, string name)
    {
        if (hook is null)
        {
            return;
        }

        try
        {
            // A missing chat account or remote session must not delay host suspension.
            using var limit = new CancellationTokenSource(SleepHookLimit);
            // The token asks the hook to stop, and WaitAsync stops waiting even if the hook
            // ignores that token. Either path ends in an exception that the catch below absorbs.
            await hook(limit.Token).WaitAsync(SleepHookLimit).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            logger.LogWarning("The {Hook} notice was not delivered ({ExceptionType})", name, exception.GetType().Name);
        }
    }

    /// <inheritdoc />
    public async Task<EmptySleepHostState> GetEmptySleepStateAsync(CancellationToken cancellationToken)
    {
        // During recovery this answers without the gate, straight from the cached configuration.
        // Before initialization that gives false and a ten-minute delay. The override is reported
        // as off, and the busy flag is reported true, as a pending manual run would be.
        if (Volatile.Read(ref _recoveryInProgress))
        {
            return new EmptySleepHostState(
                _configuration?.SleepWhenEmpty is true && _configuration.AllDay is false,
                _configuration?.EmptySleepDelayMinutes ?? 10,
                false,
                true);
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureInitializedUnderLockAsync(cancellationToken);
            // Empty sleep counts as enabled only while All Day is off, even if SleepWhenEmpty is
            // stored as true.
            return new EmptySleepHostState(
                _configuration!.SleepWhenEmpty && !_configuration.AllDay,
                _configuration.EmptySleepDelayMinutes,
                _state!.Override.Enabled,
                _manualRunPending);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task SetEmptySleepAsync(bool enabled, int delayMinutes, CancellationToken cancellationToken = default)
    {
        // Rejected before the gate is taken, so an invalid delay changes and saves nothing.
        if (!EmptySleepPolicy.IsAllowedDelay(delayMinutes))
        {
            throw new ArgumentOutOfRangeException(
                nameof(delayMinutes),
                "Choose between 5 and 60 minutes.");
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureInitializedUnderLockAsync(cancellationToken);
            // Turning empty sleep on while All Day is on leaves All Day. With AllDay true and
            // enabled true, the result is AllDay false and Enabled true. When enabled is false,
            // both flags keep their old values.
            var leavesAllDay = enabled && _configuration!.AllDay;
            var configuration = _configuration! with
            {
                SleepWhenEmpty = enabled,
                EmptySleepDelayMinutes = delayMinutes,
                AllDay = !leavesAllDay && _configuration.AllDay,
                Enabled = leavesAllDay || _configuration.Enabled,
            };
            // Leaving All Day may mean a wake timer is now wanted, so the timer is re-armed with
            // force before saving. A failure is recorded in _wakeTimerError and not thrown.
            if (leavesAllDay)
            {
                await SynchronizeWakeTimerAsync(configuration, throwOnFailure: false, cancellationToken, force: true);
            }

            // Saved before the in-memory copy is replaced, so a failed save leaves the running
            // configuration as it was.
            await store.SaveConfigurationAsync(configuration, cancellationToken);
            _configuration = configuration;
            // Recomputed from the new configuration so the controller follows the changed flags
            // without waiting for the next tick.
            powerController.HoldAwake(HoldsAwake(configuration));
            logger.LogInformation(
                "Sleep when nobody is playing: {Enabled}, after {Minutes} minute(s)",
                enabled,
                delayMinutes);
            if (leavesAllDay)
            {
                logger.LogInformation("Turning on sleep when nobody is playing turned off All Day availability");
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Read without the gate; it returns ten before the configuration has been loaded.
    /// </summary>
    internal int EmptySleepDelayMinutes => _configuration?.EmptySleepDelayMinutes ?? 10;

    /// <summary>
    /// When true, the nightly sleep time only produces a skipped decision, and sleeping is left to
    /// RequestEmptySleepAsync. A null configuration gives false.
    /// </summary>
    internal static bool NightlySleepReplacedByEmptySleep(HostSleepScheduleConfiguration configuration) =>
        configuration is not null
        && configuration.Enabled
        && !configuration.AllDay
        && configuration.SleepWhenEmpty;

    internal const string EmptySleepReplacesNightlyDetail =
        "Sleep when nobody is playing is on, so the nightly sleep time is not used. This PC sleeps when its servers are empty.";

    internal const string EmptySleepUpdateStep = "Check for game updates";
    internal const string EmptySleepRestartStep = "Restart servers";

    /// <summary>
    /// The value passed to powerController.HoldAwake on each tick and after each configuration
    /// change. It is true while scheduled nightly sleep is in force or empty sleep is on.
    /// </summary>
    private static bool HoldsAwake(HostSleepScheduleConfiguration configuration) =>
        (configuration.Enabled && !configuration.AllDay)
        || configuration.SleepWhenEmpty;


    /// <summary>
    /// The operating-system side of <see cref="EmptySleepMonitor"/>: stop and back up the running
    /// servers, then put Windows to sleep. Saved desired states survive and the existing recovery
    /// starts the servers again after wake. Returns false when a scheduled window or manual run
    /// already owns the machine; the monitor tries again on a later evaluation.
    /// </summary>
    public async Task<bool> RequestEmptySleepAsync(int delayMinutes, bool waitedForFirstPlayer, CancellationToken cancellationToken)
    {
        // A busy gate or a recovery in progress returns false at once, so the monitor's evaluation
        // never waits behind another cycle.
        if (Volatile.Read(ref _recoveryInProgress) || !await _gate.WaitAsync(0, cancellationToken))
        {
            return false;
        }

        try
        {
            await EnsureInitializedUnderLockAsync(cancellationToken);
            // Checked again under the gate because the settings may have changed since the monitor
            // decided to sleep.
            if (_manualRunPending || !_configuration!.SleepWhenEmpty || _configuration.AllDay || _state!.Override.Enabled)
            {
                return false;
            }

            // With delay 0 the reason is "Sleep now was pressed." With delay 15 and
            // waitedForFirstPlayer set, it is "Nobody joined a server within 15 minutes." Without
            // that flag, it is the nobody-has-been-playing sentence.
            var reason = delayMinutes == 0
                ? "Sleep now was pressed."
                : waitedForFirstPlayer
                    ? $"Nobody joined a server within {delayMinutes} minutes."
                    : $"Nobody has been playing for {delayMinutes} minutes.";

            // Today's date is passed, but an empty run writes no decision row, so the date is used
            // only in log text and in the failure path that empty runs return from early.
            await RequestScheduledSleepUnderLockAsync(
                DateOnly.FromDateTime(clock.LocalNow.DateTime),
                reason + " Backing up and stopping running servers before Windows sleep.",
                cancellationToken,
                new EmptySleepRun(reason));
            // True means the cycle ran. Failures other than cancellation inside it are logged and
            // notified there and are not reported through this result.
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    internal void SetNotificationHandler(Func<string, CancellationToken, Task>? notificationHandler) =>
        Volatile.Write(ref _notificationHandler, notificationHandler);

    /// <summary>
    /// InitializeUnderLockAsync already syncs the timer on a first load. This second, unforced sync
    /// does nothing when the target matches the last attempt, so it only matters when the scheduler
    /// was already loaded.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await InitializeUnderLockAsync(cancellationToken);
            await SynchronizeWakeTimerAsync(_configuration!, throwOnFailure: false, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    // Finds game servers a previous Service instance stopped for maintenance and never started
    // again, restarts them and tells the notification channels what happened.
    public async Task RecoverInterruptedSleepAsync(CancellationToken cancellationToken = default)
    {
        // Without the maintenance service there is nothing to recover, so the flag is never set
        // and no notice is sent.
        if (scheduledMaintenance is null)
        {
            return;
        }

        // Set without the gate. Concurrent entries read the flag and back off until the finally
        // clears it, even if recovery throws.
        Volatile.Write(ref _recoveryInProgress, true);
        try
        {
            var recovered = await scheduledMaintenance.RecoverInterruptedSleepAsync(cancellationToken);
            // Only a nonzero count is announced; a clean start stays silent.
            if (recovered != 0)
            {
                await NotifyAsync(
                    $"Peldedex started after a nightly maintenance cycle was interrupted (power loss, reboot or Service restart) and restarted {recovered} server(s) it had stopped.",
                    cancellationToken);
            }
        }
        finally
        {
            Volatile.Write(ref _recoveryInProgress, false);
        }
    }

    /// <summary>
    /// Each call makes at most one decision. It syncs the wake timer, applies HoldAwake, stops if a
    /// manual run is pending, and expires a due override. It then handles a pending deferred sleep,
    /// or else the daily sleep time. LastEvaluatedSleepLocalDate allows one decision per local
    /// date.
    /// </summary>
    public async Task TickAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureInitializedUnderLockAsync(cancellationToken);
            await SynchronizeWakeTimerAsync(_configuration!, throwOnFailure: false, cancellationToken);
            powerController.HoldAwake(HoldsAwake(_configuration!));
            if (_manualRunPending)
            {
                return;
            }

            await ExpireOverrideIfDueUnderLockAsync(cancellationToken);

            var nowLocal = clock.LocalNow;
            // On the first tick after initialization this is the time initialization ran. Without
            // any earlier observation it equals now, and then previousCheck >= due holds from the
            // sleep time onward.
            var previousCheck = _lastObservedLocal ?? nowLocal;
            _lastObservedLocal = nowLocal;

            var scheduleOverride = _state!.Override;
            // A timed override that moved the sleep later takes the place of the daily evaluation.
            // The daily branch below is not reached while that override is still enabled.
            if (scheduleOverride.Enabled
                && scheduleOverride.DeferredSleepAtUtc is { } deferredSleepAtUtc)
            {
                var deferredLocal = TimeZoneInfo.ConvertTime(deferredSleepAtUtc, clock.LocalTimeZone);
                // Falls back to the local date of the deferred instant when the stored date is
                // missing.
                var deferredDate = scheduleOverride.DeferredSleepLocalDate
                    ?? DateOnly.FromDateTime(deferredLocal.DateTime);
                // Before the deferred time, players may be warned, and no decision or channel
                // notice is made.
                if (nowLocal < deferredLocal)
                {
                    if (playerWarnings is not null && _configuration!.Enabled && !_configuration.AllDay && !_configuration.SleepWhenEmpty)
                    {
                        await playerWarnings.SendDueSleepWarningsAsync(deferredLocal, nowLocal, cancellationToken);
                    }

                    return;
                }

                // Disabled first, with the deferred time as its disable time. The decisions below
                // and later status calls then no longer treat the override as active.
                await DisableOverrideUnderLockAsync(scheduleOverride, deferredSleepAtUtc, cancellationToken);
                if (NightlySleepReplacedByEmptySleep(_configuration!))
                {
                    await RecordDecisionUnderLockAsync(deferredDate, HostSleepDecision.SkippedBecauseDisabled, EmptySleepReplacesNightlyDetail, cancellationToken);
                    return;
                }

                if (!_configuration!.Enabled || _configuration.AllDay)
                {
                    await RecordDecisionUnderLockAsync(
                        deferredDate,
                        HostSleepDecision.SkippedBecauseDisabled,
                        _configuration.AllDay
                            ? "All Day is enabled, so Peldedex did not request the delayed host sleep."
                            : "Scheduled host sleep was disabled before the delayed Schedule Override sleep time.",
                        cancellationToken);
                    return;
                }

                // With a deferred time of 1:00, a tick at 1:02 still sleeps and a tick at 1:03
                // records a miss. This prevents a sleep long after the operator's chosen time.
                if (nowLocal > deferredLocal + OnTimeGracePeriod)
                {
                    await RecordDecisionUnderLockAsync(deferredDate, HostSleepDecision.MissedWhilePeldedexWasUnavailable, "The delayed Schedule Override sleep time was missed; Peldedex will not request sleep retroactively.", cancellationToken);
                    return;
                }

                await RequestScheduledSleepUnderLockAsync(
                    deferredDate,
                    $"Schedule Override delayed host sleep until {deferredLocal:h:mm tt}. Backing up and stopping desired-running servers before Windows sleep.",
                    cancellationToken);
                return;
            }

            var today = DateOnly.FromDateTime(nowLocal.DateTime);
            // Once a decision exists for today or later, the rest of the day is a no-op until the
            // local date advances.
            if (_state.LastEvaluatedSleepLocalDate is { } evaluatedDate && evaluatedDate >= today)
            {
                return;
            }

            var due = GetLocalOccurrence(today, _configuration!.SleepLocalTime, clock.LocalTimeZone);

            // Sleep when nobody is playing replaces the nightly sleep time: the host sleeps
            // when its servers are empty.
            if (NightlySleepReplacedByEmptySleep(_configuration))
            {
                // The skip is recorded only once the sleep time has passed, so before then today
                // has no decision and later ticks return here.
                if (nowLocal >= due)
                {
                    await RecordDecisionUnderLockAsync(
                        today,
                        HostSleepDecision.SkippedBecauseDisabled,
                        EmptySleepReplacesNightlyDetail,
                        cancellationToken);
                }

                return;
            }

            if (nowLocal < due)
            {
                // Player-facing warnings ahead of the sleep time; the player warning coordinator
                // decides which of them are due.
                if (playerWarnings is not null && _configuration!.Enabled && !_configuration.AllDay && !_state!.Override.Enabled)
                {
                    await playerWarnings.SendDueSleepWarningsAsync(due, nowLocal, cancellationToken);
                }

                // Ten minutes before the scheduled sleep time a heads-up goes to the
                // notification channels, once per day.
                if (_configuration.Enabled && !_configuration.AllDay && !_state.Override.Enabled && nowLocal >= due - WarningLeadTime
                    && _state.LastWarningSleepLocalDate != today
                    && _notificationHandler is not null)
                {
                    // Reached on the first tick at or after due minus WarningLeadTime. With a
                    // sleep time of 23:00, that is the first tick from 22:50. A notice is sent
                    // only when a notification handler is set and none was sent for today yet.
                    await NotifyAsync(
                        "The daily server window closes at " + _configuration.SleepLocalTime.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture)
                        + " in approximately 10 minutes. Running servers will be backed up and stopped cleanly before Windows sleeps. Desired running states will be retained for the external Wake-on-LAN window.",
                        cancellationToken);
                    await RecordScheduleEventAsync(
                        "Scheduled host maintenance warning",
                        "The ten-minute warning was sent before the daily availability window closes.",
                        cancellationToken,
                        ActivityDetailText.Lines([
                            $"Scheduled sleep: {due.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture)} today, this PC's time",
                            "Sent to: Peldedex's notification channels, such as Discord, when they are set up",
                            "What happens next: at that time Peldedex backs up and stops each running server cleanly, then puts the PC to sleep. The servers that were running start again after it wakes.",
                            "To keep the servers running tonight, turn on Schedule Override in Availability before then.",
                        ]));
                    // Stored only after the notice and the timeline entry. If recording the event
                    // throws, the date stays unset and the next tick tries again; a failed notice
                    // alone is swallowed by NotifyAsync.
                    _state = _state with { LastWarningSleepLocalDate = today };
                    await store.SaveStateAsync(_state, cancellationToken);
                }

                return;
            }

            // After Service restart or host power-loss recovery, missing or late scheduled
            // state is recorded but never converted into physical Windows sleep.
            if (previousCheck >= due || nowLocal > due + OnTimeGracePeriod)
            {
                // With due at 23:00, a previous check at 22:59 and now at 23:00:40, neither
                // condition holds and the sleep goes ahead. A previous check already at or past
                // 23:00, or now past 23:02, records a miss instead.
                await RecordDecisionUnderLockAsync(today, HostSleepDecision.MissedWhilePeldedexWasUnavailable, "Peldedex did not observe the scheduled time closely enough; no retroactive sleep was requested.", cancellationToken);
                return;
            }

            // Reached only at an on-time tick, so a schedule turned off or set to All Day records
            // an explicit skip for today.
            if (!_configuration.Enabled || _configuration.AllDay)
            {
                await RecordDecisionUnderLockAsync(
                    today,
                    HostSleepDecision.SkippedBecauseDisabled,
                    _configuration.AllDay
                        ? "All Day is enabled, so Peldedex did not request scheduled host sleep."
                        : "Scheduled host sleep was disabled at the scheduled time.",
                    cancellationToken);
                return;
            }

            if (_state.Override.Enabled)
            {
                // An open-ended or expiry-only override still active at the sleep time consumes
                // today's slot. Timed overrides with a deferred sleep were handled earlier.
                await RecordDecisionUnderLockAsync(today, HostSleepDecision.SkippedByOverride, "The durable schedule override skipped today's host sleep.", cancellationToken);
                return;
            }

            // Every check passed: run the full stop, back up, sleep and resume cycle for today.
            await RequestScheduledSleepUnderLockAsync(today, "Backing up and stopping desired-running servers before Windows sleep.", cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    // Flushes pending operation progress; replaceable so a test can plug in one that has
    // nothing to write.
    internal Func<ActivityOperationSteps, Task<PeldedexActivityItem>> FlushScheduledActivity { get; init; } =
        steps => steps.FlushAsync();

    /// <summary>
    /// Returns the refreshed activity item when flushing works. It returns the item it was given
    /// when there are no steps or the flush throws.
    /// </summary>
    private async Task<PeldedexActivityItem> FlushScheduledStepsAsync(ActivityOperationSteps? steps, PeldedexActivityItem activity)
    {
        if (steps is null)
        {
            return activity;
        }

        try
        {
            return await FlushScheduledActivity(steps);
        }
        catch (Exception exception)
        {
            // Progress is presentation only; the scheduled action never rides on it.
            logger.LogWarning(exception, "Could not flush scheduled host maintenance progress");
            return activity;
        }
    }

    // A sleep that asks the host to power off (an automatic scheduled cycle, sleep when nobody
    // is playing, or one the operator asked for) in the only order a graceful power-off can
    // succeed: ask every desired-running server to leave cleanly and take its fresh world
    // backup, then request Windows sleep. On wake, retained servers are updated and restarted
    // and version changes are announced. The decision row, notification, and Discord warning
    // are part of the same action.
    private async Task RequestScheduledSleepUnderLockAsync(
        DateOnly localDate,
        string activityDetail,
        CancellationToken cancellationToken,
        EmptySleepRun? empty = null)
    {
        // All callers initialize first, so this throw only guards direct misuse. The gate is held
        // for the whole cycle, so this snapshot stays current through the sleep.
        var configuration = _configuration ?? throw new InvalidOperationException("The host sleep scheduler is not initialized.");
        // These locals outlive the try block. The catch uses reservations to undo preparation,
        // powerRequestCompleted to tell pre-sleep failures from post-wake ones, and phase to name
        // the failing stage.
        IReadOnlyList<GameMaintenanceReservation> reservations = [];
        IReadOnlyList<GameMaintenanceResult> maintenanceResults = [];
        var powerRequestCompleted = false;
        PeldedexActivityItem? scheduledActivity = null;
        ActivityOperationSteps? activitySteps = null;
        // Moved forward before each stage, so a failure is reported with the stage it happened in.
        var phase = HostMaintenancePhase.WakeTimer;
        var preparationWarning = false;
        var preparationWarningDetail = "A server stop or backup failed.";

        try
        {
            // Progress steps exist only with a recorder, so every Report call below is
            // null-conditional.
            if (activityRecorder is not null)
            {
                scheduledActivity = await activityRecorder.BeginSystemAsync(
                    PeldedexActivityOperation.HostPower,
                    empty is null ? "Scheduled host maintenance" : "Sleeping: nobody is playing",
                    activityDetail,
                    cancellationToken,
                    PeldedexActivityOrigin.Scheduled);
                activitySteps = new(activityRecorder, scheduledActivity, ScheduledMaintenanceSteps.Count);
            }

            activitySteps?.Report(1, ScheduledMaintenanceSteps[0]);

            // Forced so the next wake is armed even if the target looks unchanged. A scheduled
            // cycle throws on failure, stopping before any server is touched and ending as
            // SleepRequestFailed in the WakeTimer phase. An empty run keeps going without the
            // timer.
            await SynchronizeWakeTimerAsync(configuration, throwOnFailure: empty is null, cancellationToken, force: true);
            await NotifyAsync(
                empty is null
                    ? "Daily availability window closed at " + configuration.SleepLocalTime.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture) + ". Nightly backup and clean stop were requested for desired-running servers before Windows sleeps."
                    : empty.Why + " Running servers are being saved, stopped and backed up, then this PC goes to sleep.",
                cancellationToken);

            if (scheduledMaintenance is not null)
            {
                phase = HostMaintenancePhase.StopAndBackup;
                activitySteps?.Report(2, ScheduledMaintenanceSteps[1]);
                try
                {
                    // Capture picks the servers to stop, and prepare stops and backs them up. The
                    // result replaces the list, so each reservation carries its own
                    // PreparationFailed and backup details.
                    reservations = await scheduledMaintenance.CaptureForSleepAsync(
                        cancellationToken,
                        // A scheduled cycle passes the previous day's sleep time; an
                        // empty-server sleep passes the current time.
                        empty is null
                            ? GetLocalOccurrence(localDate.AddDays(-1), configuration.SleepLocalTime, clock.LocalTimeZone).ToUniversalTime()
                            : clock.UtcNow.ToUniversalTime());
                    reservations = await scheduledMaintenance.PrepareForSleepAsync(reservations, cancellationToken);
                    // With two failed servers named A and B, the detail becomes "Pre-sleep
                    // stop/backup failed for: A, B." That text is reused in the decision row, the
                    // notices and the completion message.
                    preparationWarning = reservations.Any(item => item.PreparationFailed);
                    if (preparationWarning)
                    {
                        preparationWarningDetail = "Pre-sleep stop/backup failed for: " + string.Join(
                            ", ",
                            reservations.Where(item => item.PreparationFailed).Select(item => item.DisplayName)) + ".";
                    }
                }
                catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // A save or scratch-copy failure must not prevent the operator's safe host sleep
                    // or erase the desired-running intention needed for post-wake recovery and Wake-on-LAN.
                    // Only this cycle's own reservations: an interrupted-cycle entry is still the
                    // recovery ledger, and clearing it after a shutdown would lose the restart.
                    preparationWarning = true;
                    // If capture itself threw, reservations is still empty and nothing is marked;
                    // otherwise every captured server is marked failed.
                    reservations = reservations.Select(item => item with { PreparationFailed = true }).ToArray();

                    logger.LogError(
                        exception,
                        "Scheduled server maintenance failed; continuing to Windows sleep with retained recovery intentions");
                }
            }

            var updatesCheckedBeforeSleep = false;
            // Only an empty-server sleep updates before sleeping, and only when there is something
            // to update and every preparation succeeded.
            if (empty is not null && scheduledMaintenance is not null && reservations.Count > 0 && !preparationWarning)
            {
                // The saved servers are updated while the host is still awake; after wake
                // they are only restarted.
                activitySteps?.Report(2, EmptySleepUpdateStep);
                try
                {
                    maintenanceResults = await scheduledMaintenance.UpdateBeforeSleepAsync(
                        reservations,
                        cancellationToken);
                    // Set only after the update call returns. If it throws, the flag stays false
                    // and the post-wake path runs the full resume with its update check.
                    updatesCheckedBeforeSleep = true;
                    foreach (var result in maintenanceResults.Where(result => result.HasVersionTransition))
                    {
                        await NotifyAsync(
                            $"{result.DisplayName} update result: {PeldedexActivityRecorder.DescribeUpdateVersionOutcome(result.PreviousSteamBuildId, result.Installation.SteamBuildId, result.PreviousGameVersion, result.InstalledGameVersion)}. Players may need to update their game client.",
                            cancellationToken);
                    }
                }
                catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                {
                    logger.LogError(
                        exception,
                        "The game update check before an empty-server sleep failed; the servers are updated after the wake instead");
                }
            }

            // Only scheduled cycles write the daily decision, and they write it before sleeping. A
            // Service restart during the sleep then finds the date already evaluated and does not
            // run the cycle again.
            if (empty is null)
            {
                await RecordDecisionUnderLockAsync(
                    localDate,
                    HostSleepDecision.SleepRequested,
                    preparationWarning
                        ? preparationWarningDetail + " Windows sleep requested anyway. Post-wake recovery is retained; inspect Operations Center and the Service log."
                        : "Peldedex backed up and stopped desired-running servers, then requested Windows host sleep.",
                    cancellationToken);
            }

            await NotifyAsync(
                preparationWarning
                    ? preparationWarningDetail + " Windows is entering sleep anyway; Peldedex will retry safe maintenance and recover retained servers after wake."
                    : empty is null
                        ? "All desired-running servers were backed up and stopped cleanly. Windows is entering sleep."
                        : "Nobody is playing, so this PC is going to sleep. Its servers were saved, stopped and backed up. To wake it, use the Remote Portal or type !wake in Discord.",
                cancellationToken);
            logger.LogInformation("Requesting scheduled Windows host sleep for local date {LocalDate}", localDate);

            phase = HostMaintenancePhase.WindowsSleep;
            activitySteps?.Report(3, ScheduledMaintenanceSteps[2]);
            // Taken just before the sleep request. The time spent in RequestSleepAsync is used as
            // how long the PC slept.
            var sleptAtUtc = clock.UtcNow;
            // Pause and resume are paired through the finally, so the offsite signal resumes even
            // if the power request or a hook throws.
            offsiteSignal?.PauseForSleep();
            try
            {
                // Flushed before sleeping so the timeline shows the Sleeping step while the PC is
                // down.
                if (scheduledActivity is not null)
                {
                    scheduledActivity = await FlushScheduledStepsAsync(activitySteps, scheduledActivity);
                }

                var reason = empty is null ? HostSleepReason.Schedule : HostSleepReason.NobodyPlaying;
                // The hook gets a wake time only while scheduled availability is in force. That
                // time is the status's next external wake target converted to UTC.
                DateTimeOffset? nextWakeUtc = configuration.Enabled && !configuration.AllDay
                    ? BuildStatusUnderLock().NextExternalWakeTargetLocal.ToUniversalTime()
                    : null;
                var beforeSleep = Volatile.Read(ref _beforeSleep);
                await RunSleepHookAsync(
                    beforeSleep is null ? null : (CancellationToken token) => beforeSleep(reason, nextWakeUtc, token),
                    "going to sleep");
                // When this returns, the code treats the host as having slept and woken;
                // everything after it is post-wake work.
                await powerController.RequestSleepAsync(cancellationToken);
            }
            finally
            {
                offsiteSignal?.ResumeAfterWake();
            }

            powerRequestCompleted = true;
            // The host's own line in its timeline: how long this PC slept and why. A sleep the
            // host simply lived through (a power cycle, or hibernation after a long idle spell)
            // is not in the record at all; this entry only exists because Peldedex slept it.
            var slept = clock.UtcNow - sleptAtUtc;
            // The duration is clamped to whole non-negative seconds, so 7 h 30 min becomes 27000.
            // CancellationToken.None keeps the history write from being dropped by a cancel that
            // arrives during wake-up.
            if (serverHistory is not null)
            {
                await serverHistory.RecordEventAsync(
                    ServerHistoryRecorder.HostProfileId,
                    "Host",
                    "peldedex",
                    ServerHistoryEventKind.HostSleep,
                    sleptAtUtc,
                    (int)Math.Max(0, (clock.UtcNow - sleptAtUtc).TotalSeconds),
                    CancellationToken.None);
            }

            // With no reservations nothing was stopped, so there is nothing to update or restart.
            if (reservations.Count > 0 && scheduledMaintenance is not null)
            {
                phase = HostMaintenancePhase.PostWakeUpdate;
                activitySteps?.Report(4, ScheduledMaintenanceSteps[3]);
                // The update check needs Steam, so it waits here; even after the limit the code
                // goes on.
                await WaitForNetworkAfterWakeAsync(cancellationToken);
                await NotifyAsync(
                    empty is null
                        ? "Windows resumed. Peldedex is validating game updates before restarting the servers retained from the previous window."
                        : "This PC is awake again. Peldedex is checking for game updates and restarting the servers that were running.",
                    cancellationToken);
                // Step 5 is labelled as a restart only when the update already happened before the
                // sleep.
                activitySteps?.Report(5, updatesCheckedBeforeSleep ? EmptySleepRestartStep : ScheduledMaintenanceSteps[4]);
                if (updatesCheckedBeforeSleep)
                {
                    await scheduledMaintenance.RestartAfterWakeAsync(reservations, cancellationToken);
                }
                else
                {
                    maintenanceResults = await scheduledMaintenance.ResumeAfterWakeAsync(reservations, cancellationToken);
                }
                // Version changes from the pre-sleep update were already announced, so only
                // post-wake results are announced here.
                var changed = updatesCheckedBeforeSleep
                    ? Array.Empty<GameMaintenanceResult>()
                    : maintenanceResults.Where(static result => result.HasVersionTransition).ToArray();
                foreach (var result in changed)
                {
                    await NotifyAsync(
                        $"{result.DisplayName} update result: {PeldedexActivityRecorder.DescribeUpdateVersionOutcome(result.PreviousSteamBuildId, result.Installation.SteamBuildId, result.PreviousGameVersion, result.InstalledGameVersion)}. Players may need to update their game client.",
                        cancellationToken);
                }

                // The summary notice belongs to the post-wake update path only; an empty run that
                // updated earlier just restarts.
                if (!updatesCheckedBeforeSleep)
                {
                    await NotifyAsync(
                        changed.Length == 0
                            ? "Post-wake game maintenance check completed; no game-server build changes were detected. Retained servers were restarted."
                            : $"Post-wake game maintenance completed. {changed.Length} game-server build change(s) were detected and announced.",
                        cancellationToken);
                }
            }

            if (scheduledActivity is not null)
            {
                scheduledActivity = await FlushScheduledStepsAsync(activitySteps, scheduledActivity);
                // One sentence per server, joined with spaces, or a fixed sentence when no update
                // check ran.
                var updateSummary = maintenanceResults.Count == 0
                    ? "No game-server update check was required."
                    : string.Join(" ", maintenanceResults.Select(result => $"{result.DisplayName}: {PeldedexActivityRecorder.DescribeUpdateVersionOutcome(result.PreviousSteamBuildId, result.Installation.SteamBuildId, result.PreviousGameVersion, result.InstalledGameVersion)}."));
                await activityRecorder!.CompleteOperationAsync(
                    scheduledActivity,
                    preparationWarning
                        ? "Windows sleep and post-wake recovery completed. " + preparationWarningDetail + " Check the Service log; failed backups were not treated as successful. Version results: " + updateSummary
                        : "Scheduled backup, clean stop, Windows sleep request and post-wake server recovery completed. Version results: " + updateSummary,
                    preparationWarning ? PeldedexActivityStatus.Warning : PeldedexActivityStatus.Succeeded,
                    DescribeScheduledMaintenance(reservations, maintenanceResults, slept));
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // OperationCanceledException is excluded by the filter and propagates without a
            // failure record. Any other failure closes the activity with the failing phase and
            // undoes preparation that never led to sleep. The code then either notifies and
            // returns for an empty run, or records the scheduled decision.
            if (scheduledActivity is not null)
            {
                scheduledActivity = await FlushScheduledStepsAsync(activitySteps, scheduledActivity);
                await activityRecorder!.CompleteScheduledFailureAsync(
                    scheduledActivity,
                    phase,
                    DescribeServersBeforeSleep(reservations));
            }

            // Undone only before the power request finished. After wake, the reservations stay
            // with the maintenance service, which the recovery path uses.
            if (!powerRequestCompleted && reservations.Count > 0 && scheduledMaintenance is not null)
            {
                // CancellationToken.None lets the undo run even when the cycle's token is already
                // canceled.
                await scheduledMaintenance.CancelSleepPreparationAsync(reservations, CancellationToken.None);
            }

            // An empty run returns without touching _state, so no daily decision is written for
            // it.
            if (empty is not null)
            {
                logger.LogError(
                    exception,
                    powerRequestCompleted
                        ? "Game maintenance after an empty-server sleep failed"
                        : "The empty-server sleep preparation or request failed");
                await NotifyAsync(
                    powerRequestCompleted
                        ? "This PC woke up, but one or more game updates or restarts failed. Review Peldedex locally."
                        : "Nobody is playing, but this PC could not be put to sleep. Review Peldedex locally.",
                    CancellationToken.None);
                return;
            }

            // The scheduled date is recorded so the cycle is not retried. If the timer failed
            // before the sleep, the detail is the phase description, then the timer error, then
            // the no-retry sentence. After a completed sleep the decision stays SleepRequested.
            _state = (_state ?? throw new InvalidOperationException("The host sleep scheduler is not initialized.")) with
            {
                LastEvaluatedSleepLocalDate = localDate,
                LastDecision = powerRequestCompleted
                    ? HostSleepDecision.SleepRequested
                    : HostSleepDecision.SleepRequestFailed,
                LastDecisionAtUtc = clock.UtcNow,
                LastDecisionDetail = PeldedexActivityRecorder.DescribeScheduledFailure(phase)
                    + (phase == HostMaintenancePhase.WakeTimer && _wakeTimerError is not null ? " " + _wakeTimerError : "")
                    + (powerRequestCompleted ? "" : " Peldedex will not retry it retroactively.")
            };
            await store.SaveStateAsync(_state, cancellationToken);
            logger.LogError(
                exception,
                powerRequestCompleted
                    ? "Scheduled post-wake game maintenance failed"
                    : "The scheduled Windows host sleep preparation or request failed");
            await NotifyAsync(
                powerRequestCompleted
                    ? "Windows resumed, but one or more game updates or restarts failed. Review Peldedex locally."
                    : "The scheduled Peldedex maintenance or Windows sleep request failed. Review Peldedex locally; no sleep success is assumed.",
                CancellationToken.None);
        }
    }

    /// <summary>
    /// Checks the machine's own network report first, then Steam reachability when a probe is
    /// configured. Without a probe, an available network counts as ready.
    /// </summary>
    private async Task<bool> IsNetworkReadyAfterWakeAsync(CancellationToken cancellationToken)
    {
        // First readiness is the platform's local machine report; the Steam
        // self-check then proves the application path before maintenance runs.
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            return false;
        }

        return steamReachability is null || await steamReachability.IsReachableAsync(cancellationToken);
    }

    private async Task WaitForNetworkAfterWakeAsync(CancellationToken cancellationToken)
    {
        // Environment.TickCount64 is monotonic, so changes to the wall clock after wake do not
        // shorten or stretch the two-minute limit. Cancellation from Task.Delay or the probe
        // propagates to the cycle.
        var started = Environment.TickCount64;
        var ready = await IsNetworkReadyAfterWakeAsync(cancellationToken);
        while (!ready && TimeSpan.FromMilliseconds(Environment.TickCount64 - started) < NetworkAfterWakeLimit)
        {
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            ready = await IsNetworkReadyAfterWakeAsync(cancellationToken);
        }

        // Logged only when the wait lasted two seconds or more, so an immediately ready network
        // stays quiet.
        var elapsed = TimeSpan.FromMilliseconds(Environment.TickCount64 - started);
        if (!ready)
        {
            logger.LogWarning(
                "{Seconds} seconds after wake there was still no network connection or Steam was unreachable (network available: {Available}); the post-wake update check runs anyway and may fail",
                (int)elapsed.TotalSeconds,
                NetworkInterface.GetIsNetworkAvailable());
        }
        else if (elapsed >= TimeSpan.FromSeconds(2))
        {
            logger.LogInformation("Waited {Seconds} seconds after wake for Steam to become reachable", (int)elapsed.TotalSeconds);
        }
    }

    /// <summary>
    /// Notices are best effort. Any failure other than cancellation is logged and dropped, so a
    /// broken chat channel never stops maintenance or sleep.
    /// </summary>
    private async Task NotifyAsync(string message, CancellationToken cancellationToken)
    {
        var handler = Volatile.Read(ref _notificationHandler);
        if (handler is null)
        {
            return;
        }

        try
        {
            await handler(message, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(exception, "A scheduled host lifecycle notification was not delivered");
        }
    }

    // A schedule change that is not backup/stop/sleep/post-wake work but is still part
    // of what kept the servers running or delayed them, so the Operations Center
    // timeline explains a host that later shut down instead of looking like it
    // happened on its own.
    private async Task RecordScheduleEventAsync(
        string title,
        string message,
        CancellationToken cancellationToken,
        string? details = null)
    {
        // Without a recorder the event is simply not kept.
        if (activityRecorder is null)
        {
            return;
        }

        // Begun and completed at once as succeeded, which gives a single timeline entry for a
        // non-maintenance schedule event.
        var activity = await activityRecorder.BeginSystemAsync(
            PeldedexActivityOperation.HostPower,
            title,
            message,
            cancellationToken,
            PeldedexActivityOrigin.Scheduled);

        await activityRecorder.CompleteOperationAsync(activity, message, PeldedexActivityStatus.Succeeded, details);
    }

    /// <summary>
    /// Builds the per-server lines of a completed or failed cycle. For example, a server with three
    /// save files reads "backed up (3 save files) and stopped cleanly". A failed one reads that the
    /// stop or backup did not finish.
    /// </summary>
    internal static string DescribeServersBeforeSleep(
        IReadOnlyList<GameMaintenanceReservation> reservations)
    {
        // No reservations produces one explanatory sentence instead of an empty list.
        if (reservations.Count == 0)
        {
            return "Servers before sleep: none were running, so none had to be stopped or backed up.";
        }

        return "Servers before sleep:\n" + string.Join(
            "\n",
            reservations.Select(item =>
            {
                var label = ActivityDetailText.Label(item.DisplayName, "A game server");
                if (item.PreparationFailed)
                {
                    return $"• {label}: the stop or backup did not finish; Peldedex tried again after wake";
                }

                // PreparationFailed is checked first, so a failed server is never described by its
                // backup counters.
                return item.BackupSkipped
                    ? $"• {label}: stopped cleanly; it had no saved world to back up"
                    : $"• {label}: backed up ({ActivityDetailText.Count(item.BackupFileCount, "save file", "save files")}) and stopped cleanly";
            }));
    }

    // The detail of a cycle the host finished: server by server what was stopped and backed
    // up, how long the PC slept, and what the update and restart check did afterwards.
    internal static string DescribeScheduledMaintenance(
        IReadOnlyList<GameMaintenanceReservation> reservations,
        IReadOnlyList<GameMaintenanceResult> results,
        TimeSpan? slept)
    {
        // Always starts with the before-sleep lines and adds the sleep duration only when given.
        var lines = new List<string> { DescribeServersBeforeSleep(reservations) };
        if (slept is { } duration)
        {
            lines.Add("The PC slept for: " + ActivityDetailText.Duration(duration));
        }

        // Post-wake results list the version outcome and whether each server started again.
        // Reservations without results get one sentence saying no update check was needed.
        if (results.Count > 0)
        {
            lines.Add("After wake:");
            lines.AddRange(results.Select(result =>
                $"• {ActivityDetailText.Label(result.DisplayName, "A game server")}: {PeldedexActivityRecorder.DescribeUpdateVersionOutcome(result.PreviousSteamBuildId, result.Installation.SteamBuildId, result.PreviousGameVersion, result.InstalledGameVersion)}"
                + (result.Restarted ? "; started again" : "; left stopped")));
        }
        else if (reservations.Count > 0)
        {
            lines.Add("After wake: no server needed an update check.");
        }

        return ActivityDetailText.Lines(lines);
    }

    /// <summary>
    /// A due override is expired before the status is built, so the status never reports an
    /// override that has already ended.
    /// </summary>
    public async Task<HostSleepScheduleStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureInitializedUnderLockAsync(cancellationToken);
            await ExpireOverrideIfDueUnderLockAsync(cancellationToken);
            return BuildStatusUnderLock();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Short form: no duration and no All Night, so it can only set an open-ended override or turn
    /// one off.
    /// </summary>
    public Task<HostSleepScheduleStatus> SetOverrideAsync(
        bool enabled,
        string? reason,
        CancellationToken cancellationToken = default) =>
        SetOverrideAsync(enabled, reason, null, cancellationToken: cancellationToken);

    public async Task<HostSleepScheduleStatus> SetOverrideAsync(
        bool enabled,
        string? reason,
        int? durationHours,
        bool allNight = false,
        CancellationToken cancellationToken = default,
        IOperationSteps? steps = null)
    {
        // Validated before the gate. A disabled override may not carry a duration or All Night,
        // and All Night excludes a timed duration.
        var normalized = PortableHostScheduleStore.NormalizeOverrideReason(reason);
        ScheduleOverrideDurationPolicy.Validate(durationHours);
        if (!enabled && (durationHours is not null || allNight))
        {
            throw new ArgumentException("A disabled schedule override cannot have a duration or All Night mode.", nameof(durationHours));
        }

        if (allNight && durationHours is not null)
        {
            throw new ArgumentException("All Night schedule override cannot also have a timed duration.", nameof(allNight));
        }

        // Steps 1 to 4 follow the coordinator's override-change labels; step 3 is reported only
        // when All Day is turned off.
        steps?.Report(1, HostPowerCoordinator.OverrideChange.Steps[0]);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            steps?.Report(2, HostPowerCoordinator.OverrideChange.Steps[1]);
            await EnsureInitializedUnderLockAsync(cancellationToken);
            await ExpireOverrideIfDueUnderLockAsync(cancellationToken);
            // An override keeps the servers running tonight, so it turns off All Day availability.
            if (enabled && _configuration!.AllDay)
            {
                // Saved right away, before the override itself. A later failure therefore still
                // leaves All Day off.
                _configuration = _configuration with { AllDay = false };
                steps?.Report(3, HostPowerCoordinator.OverrideChange.Steps[2]);
                await store.SaveConfigurationAsync(_configuration, cancellationToken);
                logger.LogInformation("Enabling the host schedule override turned off All Day availability");
            }

            var nowLocal = clock.LocalNow;
            var today = DateOnly.FromDateTime(nowLocal.DateTime);
            var todaySleep = GetLocalOccurrence(today, _configuration!.SleepLocalTime, clock.LocalTimeZone);
            // With a sleep time of 23:00, a call at 23:30 on a date with no decision lands here.
            // It records today's decision before the override changes, so the new override cannot
            // reach back to the past sleep time.
            if ((_state!.LastEvaluatedSleepLocalDate is null || _state.LastEvaluatedSleepLocalDate < today)
                && nowLocal >= todaySleep)
            {
                // The automatic check ran before a later durable override or host-local toggle.
                // Record today's decision once; do not cause retroactive sleep.
                var overrideActive = IsOverrideActiveAt(_state.Override, todaySleep.ToUniversalTime());
                // Counts as on time only if the last tick saw the time before the sleep and the
                // call comes within the grace period after it. Only then is the result a skip by
                // override rather than a miss.
                var observedOnTime = _lastObservedLocal is { } observed
                    && observed < todaySleep
                    && nowLocal <= todaySleep + OnTimeGracePeriod;
                _state = _state with
                {
                    LastEvaluatedSleepLocalDate = today,
                    LastDecision = overrideActive && observedOnTime
                        ? HostSleepDecision.SkippedByOverride
                        : HostSleepDecision.MissedWhilePeldedexWasUnavailable,
                    LastDecisionAtUtc = clock.UtcNow,
                    LastDecisionDetail = overrideActive && observedOnTime
                        ? "Schedule Override was active at today's scheduled time, so host sleep was skipped."
                        : "Today's scheduled time had already passed before the override changed; no retroactive sleep was requested."
                };
            }

            var scheduleOverride = _state.Override;
            var changedAt = clock.UtcNow;
            DateTimeOffset? expiresAtUtc = null;
            DateTimeOffset? deferredSleepAtUtc = null;
            DateOnly? deferredSleepLocalDate = null;
            if (enabled && (durationHours is not null || allNight))
            {
                // The override refers to the next sleep time. With a sleep time of 23:00, a call
                // at 20:00 uses today and a call at 23:30 uses tomorrow.
                var occurrenceDate = nowLocal < todaySleep
                    ? today
                    : today.AddDays(1);
                var occurrence = GetLocalOccurrence(occurrenceDate, _configuration.SleepLocalTime, clock.LocalTimeZone);
                var nextWake = GetWakeAfter(occurrence, _configuration.ExternalWakeTargetLocalTime, clock.LocalTimeZone);
                if (allNight)
                {
                    // All Night lasts until the wake time after that sleep and sets no deferred
                    // sleep. ExpireOverrideIfDueUnderLockAsync then ends it, and that night's
                    // sleep is skipped.
                    expiresAtUtc = nextWake.ToUniversalTime();
                }
                else
                {
                    // With a sleep time of 23:00, a wake time of 07:00 and 3 hours, the sleep is
                    // deferred to 02:00, before 07:00, so it is accepted. Eight hours would reach
                    // 07:00 and throw.
                    var deferred = occurrence.AddHours(durationHours!.Value);
                    if (deferred >= nextWake)
                    {
                        throw new InvalidOperationException("This Schedule Override would extend to or beyond the configured wake time. Select All Night instead.");
                    }

                    expiresAtUtc = deferred.ToUniversalTime();
                    deferredSleepAtUtc = expiresAtUtc;
                    deferredSleepLocalDate = occurrenceDate;
                }
            }

            // Enabling stamps EnabledAtUtc and clears DisabledAtUtc. Disabling an active override
            // stamps DisabledAtUtc now, while disabling one that is already off keeps its old
            // stamps. Expiry, deferral and reason are cleared whenever it is disabled.
            _state = _state with
            {
                Override = scheduleOverride with
                {
                    Enabled = enabled,
                    EnabledAtUtc = enabled ? changedAt : scheduleOverride.EnabledAtUtc,
                    DisabledAtUtc = !enabled ? scheduleOverride.Enabled ? changedAt : scheduleOverride.DisabledAtUtc : null,
                    UpdatedAtUtc = changedAt,
                    ExpiresAtUtc = enabled ? expiresAtUtc : null,
                    AllNight = enabled && allNight,
                    DeferredSleepAtUtc = enabled ? deferredSleepAtUtc : null,
                    DeferredSleepLocalDate = enabled ? deferredSleepLocalDate : null,
                    Reason = enabled ? normalized : null
                }
            };
            steps?.Report(4, HostPowerCoordinator.OverrideChange.Steps[3]);
            await store.SaveStateAsync(_state, cancellationToken);
            logger.LogInformation("Local operator set the host schedule override to {Enabled}", enabled);
            return BuildStatusUnderLock();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Expires a due override before returning it, so callers never see one that has already run
    /// out.
    /// </summary>
    public async Task<ScheduleOverrideState> GetOverrideAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureInitializedUnderLockAsync(cancellationToken);
            await ExpireOverrideIfDueUnderLockAsync(cancellationToken);
            return _state!.Override;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Every save turns the schedule on, and turning All Day on also clears SleepWhenEmpty.
    /// Changing the wake time or mode re-arms the timer before anything is saved.
    /// </summary>
    public async Task<HostSleepScheduleStatus> SetConfigurationAsync(
        SetHostSchedulePayload payload,
        CancellationToken cancellationToken = default,
        IOperationSteps? steps = null)
    {
        steps?.Report(1, HostPowerCoordinator.ScheduleChange.Steps[0]);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            steps?.Report(2, HostPowerCoordinator.ScheduleChange.Steps[1]);
            await EnsureInitializedUnderLockAsync(cancellationToken);
            // A schedule is always active now: there is no way to turn it off any more.
            var configuration = _configuration! with
            {
                Enabled = true,
                AllDay = payload.AllDay,
                WakeMode = payload.WakeMode,
                ExternalWakeTargetLocalTime = payload.WakeLocalTime,
                SleepLocalTime = payload.SleepLocalTime,
                SleepWhenEmpty = !payload.AllDay && _configuration.SleepWhenEmpty
            };
            var previous = _configuration;

            // Arming with throwOnFailure means a timer failure aborts before the save, leaving the
            // stored and in-memory configuration unchanged.
            await SynchronizeWakeTimerAsync(configuration, throwOnFailure: true, cancellationToken, force: true, steps: steps);
            try
            {
                steps?.Report(5, HostPowerCoordinator.ScheduleChange.Steps[4]);
                await store.SaveConfigurationAsync(configuration, cancellationToken);
            }
            catch
            {
                // If the save fails after the new timer was armed, the previous configuration's
                // timer is restored as far as possible, and the original exception is rethrown.
                steps?.Report(6, HostPowerCoordinator.ScheduleChange.Steps[5]);
                await SynchronizeWakeTimerAsync(previous, throwOnFailure: false, CancellationToken.None, force: true);
                throw;
            }

            // Replaced in memory only after a successful save.
            _configuration = configuration;
            powerController.HoldAwake(HoldsAwake(configuration));
            if (previous.SleepWhenEmpty && !configuration.SleepWhenEmpty)
            {
                logger.LogInformation("All Day availability turned off sleep when nobody is playing");
            }
            // Turning All Day on also ends any active override in the same change, so no deferred
            // or All Night sleep stays behind.
            if (configuration.AllDay && _state!.Override.Enabled)
            {
                // Clear the timed/All Night override in the same change as turning All Day
                // on. No host sleep style is selected while nightly sleep is disabled.
                var now = clock.UtcNow;
                _state = _state with
                {
                    Override = _state.Override with
                    {
                        Enabled = false,
                        DisabledAtUtc = now,
                        UpdatedAtUtc = now,
                        ExpiresAtUtc = null,
                        AllNight = false,
                        DeferredSleepAtUtc = null,
                        DeferredSleepLocalDate = null,
                        Reason = null
                    }
                };
                await store.SaveStateAsync(_state, cancellationToken);
                logger.LogInformation("All Day availability cleared the active host schedule override");
            }

            logger.LogInformation(
                "Host schedule changed: AllDay {AllDay}, wake mode {WakeMode}, wake {Wake}, sleep {Sleep}",
                configuration.AllDay,
                configuration.WakeMode,
                configuration.ExternalWakeTargetLocalTime,
                configuration.SleepLocalTime);
            return BuildStatusUnderLock();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Computes the wanted wake instant: the next occurrence of the wake time strictly after now. A
    /// target exists only for an enabled, non-All-Day schedule in Windows wake-timer mode. With a
    /// wake time of 07:00, a check at 06:59 targets today and a check at 07:00 targets tomorrow.
    /// </summary>
    private async Task SynchronizeWakeTimerAsync(
        HostSleepScheduleConfiguration configuration,
        bool throwOnFailure,
        CancellationToken cancellationToken,
        bool force = false,
        IOperationSteps? steps = null)
    {
        DateTimeOffset? target = null;
        if (configuration.Enabled
            && !configuration.AllDay
            && configuration.WakeMode == HostWakeMode.WindowsWakeTimers)
        {
            var todayLocal = DateOnly.FromDateTime(clock.LocalNow.DateTime);
            var next = GetLocalOccurrence(todayLocal, configuration.ExternalWakeTargetLocalTime, clock.LocalTimeZone);
            if (next <= clock.LocalNow)
            {
                next = GetLocalOccurrence(todayLocal.AddDays(1), configuration.ExternalWakeTargetLocalTime, clock.LocalTimeZone);
            }

            target = next.ToUniversalTime();
        }

        // An unforced call with an unchanged target does nothing, even if the last attempt failed;
        // it rethrows that error only when asked to.
        if (!force && _wakeTimerInitialized && _wakeTimerTargetUtc == target)
        {
            if (throwOnFailure && _wakeTimerError is not null)
            {
                throw new InvalidOperationException(_wakeTimerError);
            }

            return;
        }

        try
        {
            if (target is not null)
            {
                steps?.Report(3, HostPowerCoordinator.ScheduleChange.Steps[2]);
            }

            // A wanted target with no provider or no prerequisite checker fails through the catch
            // below, which records the error.
            if (target is not null && wakeTimer is null)
            {
                throw new InvalidOperationException("The Windows wake-timer provider is unavailable.");
            }

            if (target is not null)
            {
                if (wakePrerequisite is null)
                {
                    throw new InvalidOperationException("Windows Wake Timers cannot be enabled: the Windows sleep/policy checker is unavailable.");
                }

                // The prerequisite check runs before the timer is configured, so a failed check
                // never leaves a new timer armed.
                await wakePrerequisite.EnsureAsync(cancellationToken);
            }

            if (wakeTimer is not null)
            {
                steps?.Report(4, HostPowerCoordinator.ScheduleChange.Steps[3]);
            }

            // Called even when the target is null, so a schedule that no longer wants a timer
            // passes null to the provider.
            wakeTimer?.Configure(target);
            _wakeTimerTargetUtc = target;
            _wakeTimerInitialized = true;
            _wakeTimerError = null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Keep the last successfully armed timer if the newly requested one cannot be armed.
            // Startup retries; an explicit schedule save can report this failure immediately.
            _wakeTimerTargetUtc = target;
            _wakeTimerInitialized = true;
            // Only the prerequisite checker's own message, with its fixed prefix, is shown to the
            // operator; any other failure gets the generic advice text.
            _wakeTimerError = exception is InvalidOperationException
                              && exception.Message.StartsWith("Windows Wake Timers cannot be enabled:", StringComparison.Ordinal)
                ? exception.Message
                : "Windows wake timer could not be armed. Check sleep support and wake-timer policy, then save the schedule again.";
            logger.LogError(exception, "Could not configure the scheduled Windows wake timer");
            if (throwOnFailure)
            {
                throw new InvalidOperationException(_wakeTimerError, exception);
            }
        }
    }

    /// <summary>
    /// Loads only when either cached value is missing, so repeated entries cost nothing after the
    /// first.
    /// </summary>
    private async Task EnsureInitializedUnderLockAsync(CancellationToken cancellationToken)
    {
        if (_configuration is null || _state is null)
        {
            await InitializeUnderLockAsync(cancellationToken);
        }
    }

    private async Task InitializeUnderLockAsync(CancellationToken cancellationToken)
    {
        if (_configuration is not null && _state is not null)
        {
            return;
        }

        // Configuration is loaded before state, and then the timer, expiry and missed-day checks
        // all run on this fresh data.
        _configuration = await store.LoadConfigurationAsync(cancellationToken);
        _state = await store.LoadStateAsync(cancellationToken);
        // On the first load _wakeTimerInitialized is false, so this unforced sync always runs
        // once.
        await SynchronizeWakeTimerAsync(_configuration, throwOnFailure: false, cancellationToken);
        await ExpireOverrideIfDueUnderLockAsync(cancellationToken);

        var nowLocal = clock.LocalNow;
        // Seeds the previous observation with the start time, so a first tick after the sleep time
        // sees previousCheck past due and records a miss.
        _lastObservedLocal = nowLocal;
        var today = DateOnly.FromDateTime(nowLocal.DateTime);
        var todaySleep = GetLocalOccurrence(today, _configuration.SleepLocalTime, clock.LocalTimeZone);
        // Starting after today's sleep time with no decision for today records a miss, which
        // prevents a sleep right after boot.
        if (_state.LastEvaluatedSleepLocalDate is null || _state.LastEvaluatedSleepLocalDate < today)
        {
            if (nowLocal >= todaySleep)
            {
                await RecordDecisionUnderLockAsync(today, HostSleepDecision.MissedWhilePeldedexWasUnavailable, "Peldedex started after today's scheduled time; no retroactive sleep was requested.", cancellationToken);
            }
        }
    }

    /// <summary>
    /// Overwrites the single last-decision record and saves it. Skips and misses also go to server
    /// history; SleepRequested and the default value do not.
    /// </summary>
    private async Task RecordDecisionUnderLockAsync(
        DateOnly localDate,
        HostSleepDecision decision,
        string detail,
        CancellationToken cancellationToken)
    {
        _state = _state! with
        {
            LastEvaluatedSleepLocalDate = localDate,
            LastDecision = decision,
            LastDecisionAtUtc = clock.UtcNow,
            LastDecisionDetail = detail
        };

        await store.SaveStateAsync(_state, cancellationToken);
        if (serverHistory is not null
            && decision != default(HostSleepDecision)
            && decision != HostSleepDecision.SleepRequested)
        {
            // Uses CancellationToken.None so the history entry is written even if the caller's
            // token is canceled after the state save.
            await serverHistory.RecordEventAsync(
                ServerHistoryRecorder.HostProfileId,
                "Host",
                "peldedex",
                ServerHistoryEventKind.HostSleepSkipped,
                clock.UtcNow,
                null,
                CancellationToken.None,
                HostSleepSkipDetail.Format(decision, localDate));
        }
    }

    /// <summary>
    /// Ends only overrides that carry an expiry but no deferred sleep, such as All Night. TickAsync
    /// ends deferred overrides when their sleep comes due. Nothing happens before the expiry
    /// instant.
    /// </summary>
    private async Task ExpireOverrideIfDueUnderLockAsync(CancellationToken cancellationToken)
    {
        var configuration = _configuration
            ?? throw new InvalidOperationException("The host sleep scheduler is not initialized.");
        var state = _state
            ?? throw new InvalidOperationException("The host sleep scheduler is not initialized.");
        var scheduleOverride = state.Override;
        if (!scheduleOverride.Enabled
            || scheduleOverride.DeferredSleepAtUtc is not null
            || scheduleOverride.ExpiresAtUtc is not { } expiresAtUtc
            || clock.UtcNow < expiresAtUtc)
        {
            return;
        }

        var nowLocal = clock.LocalNow;
        var nowLocalDate = DateOnly.FromDateTime(nowLocal.DateTime);
        var nowLocalSleep = GetLocalOccurrence(nowLocalDate, configuration.SleepLocalTime, clock.LocalTimeZone);
        // True only when the expiry lands within the grace period after today's sleep time and the
        // last observation was before that time.
        var observedOnTime = _lastObservedLocal is { } observed
            && observed < nowLocalSleep
            && nowLocal >= nowLocalSleep
            && nowLocal <= nowLocalSleep + OnTimeGracePeriod;
        // If the override was active at today's sleep time and the date has no decision yet, that
        // sleep is recorded as skipped by override. Otherwise the old decision fields are kept as
        // they were.
        var skipped = configuration.Enabled
            && !configuration.AllDay
            && observedOnTime
            && IsOverrideActiveAt(scheduleOverride, nowLocalSleep.ToUniversalTime())
            && (state.LastEvaluatedSleepLocalDate is null || state.LastEvaluatedSleepLocalDate < nowLocalDate);
        // DisabledAtUtc is the stored expiry, not now, so a late check still records when the
        // override really ended.
        _state = state with
        {
            Override = scheduleOverride with
            {
                Enabled = false,
                DisabledAtUtc = expiresAtUtc,
                UpdatedAtUtc = clock.UtcNow,
                ExpiresAtUtc = null,
                AllNight = false,
                DeferredSleepAtUtc = null,
                DeferredSleepLocalDate = null,
                Reason = null
            },
            LastEvaluatedSleepLocalDate = skipped
                ? nowLocalDate
                : state.LastEvaluatedSleepLocalDate,
            LastDecision = skipped
                ? HostSleepDecision.SkippedByOverride
                : state.LastDecision,
            LastDecisionAtUtc = skipped
                ? clock.UtcNow
                : state.LastDecisionAtUtc,
            LastDecisionDetail = skipped
                ? "The timed Schedule Override was active at today's scheduled time, so host sleep was skipped."
                : state.LastDecisionDetail
        };
        await store.SaveStateAsync(_state, cancellationToken);
        logger.LogInformation("The host schedule override expired automatically at {ExpiresAtUtc}", expiresAtUtc);
    }

    /// <summary>
    /// Clears every override field and saves at once; disabledAtUtc is chosen by the caller.
    /// </summary>
    private async Task DisableOverrideUnderLockAsync(
        ScheduleOverrideState current,
        DateTimeOffset disabledAtUtc,
        CancellationToken cancellationToken)
    {
        _state = _state! with
        {
            Override = current with
            {
                Enabled = false,
                DisabledAtUtc = disabledAtUtc,
                UpdatedAtUtc = clock.UtcNow,
                ExpiresAtUtc = null,
                AllNight = false,
                DeferredSleepAtUtc = null,
                DeferredSleepLocalDate = null,
                Reason = null
            }
        };
        await store.SaveStateAsync(_state, cancellationToken);
    }

    /// <summary>
    /// Returns the first wake after a sleep. A sleep at 23:00 with a wake time of 07:00 gives 07:00
    /// the next day. A sleep at 01:00 gives 07:00 the same day.
    /// </summary>
    private static DateTimeOffset GetWakeAfter(DateTimeOffset scheduledSleep, TimeOnly wakeTime, TimeZoneInfo timeZone)
    {
        var local = TimeZoneInfo.ConvertTime(scheduledSleep, timeZone);
        var date = DateOnly.FromDateTime(local.DateTime);
        var wake = GetLocalOccurrence(date, wakeTime, timeZone);
        return wake > scheduledSleep ? wake : GetLocalOccurrence(date.AddDays(1), wakeTime, timeZone);
    }

    /// <summary>
    /// Builds the status from cached state without saving anything. Callers expire due overrides
    /// first.
    /// </summary>
    private HostSleepScheduleStatus BuildStatusUnderLock()
    {
        var configuration = _configuration ?? throw new InvalidOperationException("The host sleep scheduler is not initialized.");
        var state = _state ?? throw new InvalidOperationException("The host sleep scheduler is not initialized.");
        var nowLocal = clock.LocalNow;
        var today = DateOnly.FromDateTime(nowLocal.DateTime);
        var todaySleep = GetLocalOccurrence(today, configuration.SleepLocalTime, clock.LocalTimeZone);
        DateTimeOffset? nextSleep = null;
        if (configuration.Enabled && !configuration.AllDay && !configuration.SleepWhenEmpty)
        {
            // Moves to tomorrow once today's sleep time has passed or today already has a
            // decision.
            var sleepCandidateDate = nowLocal >= todaySleep
                || state.LastEvaluatedSleepLocalDate == today
                ? today.AddDays(1)
                : today;
            // Moves one day past the last evaluated date when that date is today or later, for
            // example a deferred sleep recorded under tomorrow's date.
            if (state.LastEvaluatedSleepLocalDate is { } lastEvaluated && lastEvaluated >= sleepCandidateDate)
            {
                sleepCandidateDate = lastEvaluated.AddDays(1);
            }

            nextSleep = GetLocalOccurrence(sleepCandidateDate, configuration.SleepLocalTime, clock.LocalTimeZone);
            if (state.Override.Enabled)
            {
                // A timed override reports the sleep time it delayed; All Night and expiry-only
                // overrides push the next sleep past their expiry, and an open-ended override
                // has no next sleep.
                if (state.Override.DeferredSleepAtUtc is { } deferredSleepAtUtc)
                {
                    nextSleep = TimeZoneInfo.ConvertTime(deferredSleepAtUtc, clock.LocalTimeZone);
                }
                else if (state.Override.ExpiresAtUtc is not null)
                {
                    // Steps day by day past the expiry. An override expiring at 07:00 tomorrow
                    // moves a 23:00 candidate for tonight to 23:00 tomorrow.
                    while (nextSleep < state.Override.ExpiresAtUtc)
                    {
                        sleepCandidateDate = sleepCandidateDate.AddDays(1);
                        nextSleep = GetLocalOccurrence(sleepCandidateDate, configuration.SleepLocalTime, clock.LocalTimeZone);
                    }
                }
                else
                {
                    nextSleep = null;
                }
            }
        }

        // The external Wake-on-LAN target deliberately exposes the received local time word for
        // word. Deriving the normal next scheduled sleep can move to tomorrow while today's target
        // is still pending, and parsing text is too fragile as an external contract.
        var externalWakeTodayUtc = GetLocalOccurrence(today, configuration.ExternalWakeTargetLocalTime, clock.LocalTimeZone);
        // The next occurrence of the wake time strictly after now. The sleep calculation does not
        // affect it.
        var externalWakeTargetLocalTime = nowLocal < externalWakeTodayUtc
            ? externalWakeTodayUtc
            : GetLocalOccurrence(today.AddDays(1), configuration.ExternalWakeTargetLocalTime, clock.LocalTimeZone);
        // Chosen in order: external mode, then a recorded timer error, then an armed timer with
        // its local time, then a timer not armed yet, then a schedule not in force.
        var automaticWakeDetail = configuration.WakeMode != HostWakeMode.WindowsWakeTimers
            ? ExternalWakeDetail
            : _wakeTimerError is not null
            ? _wakeTimerError
            : configuration.Enabled && !configuration.AllDay
                ? _wakeTimerInitialized && _wakeTimerTargetUtc is not null
                    ? $"Windows sleep support and wake policy checked; Peldedex wake timer armed for {TimeZoneInfo.ConvertTime(_wakeTimerTargetUtc.Value, clock.LocalTimeZone):yyyy-MM-dd h:mm tt}. Keep Peldedex Service running. Actual sleep/resume has not been tested; firmware and drivers must permit wake."
                    : "Windows wake timer has not been armed yet."
                : "Windows wake timer is not armed while scheduled availability is disabled.";
        // Availability is reported only for an enabled, non-All-Day schedule, and the external
        // Wake-on-LAN flag comes from the wake mode.
        return new HostSleepScheduleStatus(
            configuration.Enabled && !configuration.AllDay,
            configuration.SleepLocalTime,
            configuration.ExternalWakeTargetLocalTime,
            nextSleep,
            externalWakeTargetLocalTime,
            configuration.WakeMode == HostWakeMode.ExternalWakeOnLan,
            automaticWakeDetail,
            state.LastEvaluatedSleepLocalDate,
            state.LastDecision,
            state.LastDecisionAtUtc,
            state.LastDecisionDetail,
            configuration.AllDay,
            configuration.WakeMode);
    }

    /// <summary>
    /// DateTimeKind.Unspecified lets the time zone set the offset. In a zone that skips from 02:00
    /// to 03:00, 02:30 becomes 03:00 after thirty one-minute steps.
    /// </summary>
    internal static DateTimeOffset GetLocalOccurrence(DateOnly date, TimeOnly time, TimeZoneInfo timeZone)
    {
        var local = date.ToDateTime(time, DateTimeKind.Unspecified);

        // A time that does not exist on a daylight-saving spring-forward day moves forward to
        // the first valid minute; an ambiguous time on a fall-back day uses the larger UTC
        // offset, which is its first occurrence.
        while (timeZone.IsInvalidTime(local))
        {
            local = local.AddMinutes(1);
        }

        // For an ambiguous time with offsets of -4 h and -5 h, -4 h is chosen, which is the
        // earlier UTC instant.
        var offset = timeZone.IsAmbiguousTime(local)
            ? timeZone.GetAmbiguousTimeOffsets(local).Max()
            : timeZone.GetUtcOffset(local);
        return new DateTimeOffset(local, offset);
    }

    /// <summary>
    /// An override is active at an instant if it is enabled, was enabled at or before that instant
    /// (a missing EnabledAtUtc counts as always), and has not expired. The expiry is exclusive: at
    /// the exact expiry instant it is no longer active.
    /// </summary>
    private static bool IsOverrideActiveAt(ScheduleOverrideState scheduleOverride, DateTimeOffset instantUtc) =>
        scheduleOverride.Enabled
        && (scheduleOverride.EnabledAtUtc is null || scheduleOverride.EnabledAtUtc <= instantUtc)
        && (scheduleOverride.ExpiresAtUtc is null || instantUtc < scheduleOverride.ExpiresAtUtc);


}
