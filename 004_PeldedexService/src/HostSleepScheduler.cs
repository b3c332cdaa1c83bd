/*
 * Decides when the host should sleep at the configured local time and, when it should, runs
 * pre-sleep server maintenance, asks Windows to sleep, and resumes retained servers once that call
 * returns. One single-permit semaphore serializes every public entry point. Each entry point first
 * loads configuration and state from the store if they are not cached yet, expires a due timed
 * override, and then reads or changes the cached records, saving each change at once. TickAsync
 * compares the previous and current observed local time with the scheduled occurrence under a
 * two-minute grace, so a late tick records Missed instead of sleeping retroactively. A ledger of
 * the last evaluated local date keeps TickAsync from evaluating a covered date again.
 */
using System.Globalization;
using Peldedex.Core.Activity;
using Peldedex.Core.Ipc;
using Peldedex.Core.Persistence;
using Peldedex.Core.Power;

namespace Peldedex.Service;

/// <summary>
/// Owns the scheduled local Windows sleep and the durable once-per-local-date evaluation ledger.
/// </summary>
internal sealed class HostSleepScheduler
{
    /// <summary>
    /// A tick up to two minutes after the scheduled time still counts as on time. With sleep at
    /// 23:00 and the previous tick at 22:59:30, a tick at 23:01:30 requests sleep, but a tick at
    /// 23:02:30 records Missed.
    /// </summary>
    internal static readonly TimeSpan OnTimeGracePeriod = TimeSpan.FromMinutes(2);
    /// <summary>
    /// The warning window opens this long before the scheduled sleep. With sleep at 23:00, a tick
    /// at 22:51 can send the warning and a tick at 22:49 cannot.
    /// </summary>
    internal static readonly TimeSpan WarningLeadTime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Status detail shown whenever the wake mode is anything other than the managed Windows timer.
    /// </summary>
    internal const string ExternalWakeDetail = "External Wake-on-LAN target only; Peldedex does not wake this computer.";

    /// <summary>
    /// Durable home of both the configuration and the state ledger; every cached change below is
    /// written back through it immediately.
    /// </summary>
    private readonly PortableHostScheduleStore _store;
    private readonly ISystemClock _clock;
    private readonly IHostPowerController _powerController;
    private readonly ILogger<HostSleepScheduler> _logger;
    /// <summary>
    /// When absent, no servers are captured, stopped, backed up or resumed, but Windows sleep is
    /// still requested.
    /// </summary>
    private readonly IScheduledHostMaintenance? _scheduledMaintenance;
    /// <summary>
    /// When absent, no activity items are recorded for scheduled runs or warnings.
    /// </summary>
    private readonly PeldedexActivityRecorder? _activityRecorder;
    /// <summary>
    /// Required only when a wake target exists; SynchronizeWakeTimerAsync fails if a target is
    /// computed and this is null.
    /// </summary>
    private readonly IScheduledWakeTimer? _wakeTimer;
    /// <summary>
    /// Supplies the ApplicationStopping token for the background manual run; without it that run
    /// cannot be cancelled.
    /// </summary>
    private readonly IHostApplicationLifetime? _hostLifetime;
    /// <summary>
    /// Checked before arming a wake timer; when a target exists and this is null, arming fails with
    /// a prerequisite message.
    /// </summary>
    private readonly IWindowsWakeTimerPrerequisite? _wakePrerequisite;
    /// <summary>
    /// Every public method holds this permit for its whole body, and each method named UnderLock
    /// assumes its caller already holds it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null until the first initialization; replaced only after a new configuration has been saved
    /// successfully.
    /// </summary>
    private HostSleepScheduleConfiguration? _configuration;
    /// <summary>
    /// Cached ledger and override record; null until initialization, and every mutation is followed
    /// by a save to the store.
    /// </summary>
    private HostSleepScheduleState? _state;
    /// <summary>
    /// Local time seen at the previous tick or at initialization; it is the lower edge used to
    /// decide whether a scheduled instant was crossed while the service was watching.
    /// </summary>
    private DateTimeOffset? _lastObservedLocal;
    /// <summary>
    /// Written and read through Volatile because it is set without holding the gate.
    /// </summary>
    private Func<string, CancellationToken, Task>? _notificationHandler;
    /// <summary>
    /// Last computed wake target, whether a synchronization has been attempted, and the resulting
    /// error text. These are set even on failure, so an unchanged failing target is not retried on
    /// each tick unless forced.
    /// </summary>
    private DateTimeOffset? _wakeTimerTargetUtc;
    private bool _wakeTimerInitialized;
    private string? _wakeTimerError;
    /// <summary>
    /// Background manual run and its pending flag; while pending, ticks return early and further
    /// manual requests are rejected.
    /// </summary>
    private Task? _manualRunTask;
    private bool _manualRunPending;

    public HostSleepScheduler(
        PortableHostScheduleStore store,
        ISystemClock clock,
        IHostPowerController powerController,
        ILogger<HostSleepScheduler> logger,
        IScheduledHostMaintenance? scheduledMaintenance = null,
        PeldedexActivityRecorder? activityRecorder = null,
        IScheduledWakeTimer? wakeTimer = null,
        IHostApplicationLifetime? hostLifetime = null,
        IWindowsWakeTimerPrerequisite? wakePrerequisite = null)
    {
        _store = store;
        _clock = clock;
        _powerController = powerController;
        _logger = logger;
        _scheduledMaintenance = scheduledMaintenance;
        _activityRecorder = activityRecorder;
        _wakeTimer = wakeTimer;
        _hostLifetime = hostLifetime;
        _wakePrerequisite = wakePrerequisite;
    }

    /// <summary>
    /// Lets a caller await the background manual run; returns a completed task when none has been
    /// started.
    /// </summary>
    internal Task WaitForManualRunAsync() => _manualRunTask ?? Task.CompletedTask;

    /// <summary>
    /// Checks, under a gate that does not wait, that the caller's view still matches the ledger and
    /// that scheduled availability is on with no override. It then starts a background run and
    /// returns acceptance immediately. That run waits for responseFlushed and then for the gate,
    /// which this method releases in finally, so the reply can reach the client before the host
    /// sleeps.
    /// </summary>
    public async Task<RunMissedHostScheduleResult> RunMissedScheduleAsync(RunMissedHostSchedulePayload payload, CancellationToken cancellationToken = default, Task? responseFlushed = null)
    {
        // WaitAsync with a zero timeout returns false at once when another operation holds the
        // gate, so a busy scheduler throws instead of queueing the request.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false)) throw new InvalidOperationException("Host maintenance is already busy. Wait for the current operation to finish.");
        try
        {
            await EnsureInitializedUnderLockAsync(cancellationToken).ConfigureAwait(false);
            await ExpireOverrideIfDueUnderLockAsync(cancellationToken).ConfigureAwait(false);
            var today = DateOnly.FromDateTime(_clock.LocalNow.DateTime);
            // ExpectedDecisionAtUtc acts as a version stamp: any decision recorded after the
            // client read its status changes it and rejects the run. Only Failed or Missed
            // decisions for a date that is not in the future are eligible.
            if (!payload.Confirmed || _manualRunPending || _state!.LastEvaluatedSleepLocalDate != payload.ExpectedLocalDate
                               || _state.LastDecisionAtUtc != payload.ExpectedDecisionAtUtc
                               || payload.ExpectedLocalDate > today
                               || _state.LastDecision is not (HostSleepDecision.Failed or HostSleepDecision.Missed))
            {
                throw new InvalidOperationException("The missed schedule changed or is no longer eligible. Refresh Availability before trying again.");
            }
            // Requires Enabled true and AllDay false together, and no active override.
            if (_configuration is not { Enabled: true, AllDay: false } || _state.Override.Enabled)
                throw new InvalidOperationException("Enable scheduled availability and turn off Schedule Override before running the missed schedule.");
            // Set before the task starts, so a tick that takes the gate after this method releases
            // it returns early instead of evaluating the schedule at the same time.
            _manualRunPending = true;
            _manualRunTask = Task.Run(async () =>
            {
                // Tied to service shutdown rather than to the request token, because the request
                // completes before the run does.
                var token = _hostLifetime?.ApplicationStopping ?? CancellationToken.None;
                // Records whether the gate was actually acquired, so finally releases it only in
                // that case.
                var entered = false;
                try
                {
                    if (responseFlushed is not null) await responseFlushed.WaitAsync(token).ConfigureAwait(false);
                    // This wait can only succeed after the enclosing method's finally has released
                    // the gate.
                    await _gate.WaitAsync(token).ConfigureAwait(false);
                    entered = true;
                    // Repeats the eligibility checks, because configuration, override or ledger
                    // may have changed between acceptance and acquiring the gate; any newly
                    // recorded decision changes LastDecisionAtUtc.
                    if (_configuration is not { Enabled: true, AllDay: false } || _state!.Override.Enabled || _state.LastDecisionAtUtc != payload.ExpectedDecisionAtUtc)
                        throw new InvalidOperationException("The schedule was disabled before the manual run began.");
                    // Reuses the ledger date that the eligibility check matched, so the Requested
                    // decision is recorded against the missed date and not against the current
                    // one.
                    await RequestScheduledSleepUnderLockAsync(_state.LastEvaluatedSleepLocalDate ?? today, "The local operator explicitly ran missed host maintenance: stop, backup and Windows sleep now.", token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { _logger.LogInformation("Manual missed-schedule maintenance canceled during Service shutdown"); }
                catch (Exception exception) { _logger.LogError(exception, "Manual missed-schedule maintenance did not complete"); }
                finally { _manualRunPending = false; if (entered) _gate.Release(); }
            });
            // Returned while the background run is still waiting; its outcome appears only in
            // logs, activity and the ledger.
            return new RunMissedHostScheduleResult(true, "Missed schedule accepted. Peldedex will stop and back up desired-running servers, then request Windows sleep. Progress is recorded in Operations Center.");
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// May be called from any thread without the gate; pairs with the Volatile reads in NotifyAsync
    /// and TickAsync.
    /// </summary>
    internal void SetNotificationHandler(Func<string, CancellationToken, Task>? notificationHandler)
        => Volatile.Write(ref _notificationHandler, notificationHandler);

    /// <summary>
    /// Loads and caches configuration and state and tries to arm the wake timer; a timer failure
    /// does not throw here and is kept for status text.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await InitializeUnderLockAsync(cancellationToken).ConfigureAwait(false);
            // Without force this call does nothing when the target computed during initialization
            // is unchanged.
            await SynchronizeWakeTimerAsync(_configuration!, throwOnFailure: false, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Periodic evaluation. The order is: initialize, resynchronize the wake timer, yield to a
    /// pending manual run, expire a timed override, handle a deferred override, and then evaluate
    /// today's scheduled time against the ledger.
    /// </summary>
    public async Task TickAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedUnderLockAsync(cancellationToken).ConfigureAwait(false);
            // The target is recomputed on every tick, so once today's wake time has passed it
            // moves to tomorrow and the timer is configured again.
            await SynchronizeWakeTimerAsync(_configuration!, throwOnFailure: false, cancellationToken).ConfigureAwait(false);
            // Returns before _lastObservedLocal is updated, so the next tick measures from the
            // last tick that did evaluate.
            if (_manualRunPending) return;
            await ExpireOverrideIfDueUnderLockAsync(cancellationToken).ConfigureAwait(false);

            var nowLocal = _clock.LocalNow;
            // Initialization always seeds _lastObservedLocal, so observed is the previous tick's
            // time or the startup time.
            var observed = _lastObservedLocal ?? nowLocal;
            _lastObservedLocal = nowLocal;

            var scheduleOverride = _state!.Override;
            // The deferred branch runs before the ledger check, so a delayed sleep is handled even
            // when the ledger already covers today.
            if (scheduleOverride.Enabled)
            {
                if (scheduleOverride.DeferredSleepAtUtc is { } deferredSleepUtc)
                {
                    // The stored instant is UTC; it is converted to the local zone so it can be
                    // compared with LocalNow.
                    var deferredLocal = TimeZoneInfo.ConvertTime(deferredSleepUtc, _clock.LocalTimeZone);
                    // Prefers the stored scheduled date, which can be the evening before the
                    // deferred instant's own date.
                    var deferredDate = scheduleOverride.DeferredSleepLocalDate ?? DateOnly.FromDateTime(deferredLocal.DateTime);
                    // Before the deferred time, this tick also skips the normal daily evaluation.
                    if (nowLocal < deferredLocal) return;

                    // The override is cleared and saved first, so a failing sleep request does not
                    // leave the deferral to fire again.
                    await DisableOverrideUnderLockAsync(scheduleOverride, deferredSleepUtc, cancellationToken).ConfigureAwait(false);
                    if (_configuration!.Enabled && !_configuration.AllDay)
                    {
                        // Unlike the daily path, only the grace upper bound is checked here. With
                        // a deferral at 01:00, a tick at 01:01 requests sleep and a tick at 01:03
                        // records Missed.
                        if (nowLocal > deferredLocal + OnTimeGracePeriod)
                        {
                            await RecordDecisionUnderLockAsync(deferredDate, HostSleepDecision.Missed,
                                "The delayed Schedule Override sleep time was missed; Peldedex will not request sleep retroactively.", cancellationToken).ConfigureAwait(false);
                            return;
                        }
                        await RequestScheduledSleepUnderLockAsync(deferredDate,
                            $"Schedule Override delayed host sleep until {deferredLocal:h:mm tt}. Backing up and stopping desired-running servers before Windows sleep.",
                            cancellationToken).ConfigureAwait(false);
                        return;
                    }
                    // Reached when scheduled availability is disabled or All Day is on at the
                    // deferred time; the decision is Skipped, with a reason for each case.
                    await RecordDecisionUnderLockAsync(deferredDate, HostSleepDecision.Skipped,
                        _configuration.AllDay ? "All Day is enabled, so Peldedex did not request the delayed host sleep." : "Scheduled host sleep was disabled before the delayed Schedule Override sleep time.",
                        cancellationToken).ConfigureAwait(false);
                    return;
                }
            }

            var today = DateOnly.FromDateTime(nowLocal.DateTime);
            // The ledger already covers today or a later date, so there is nothing left to decide
            // today.
            if (_state.LastEvaluatedSleepLocalDate is { } evaluatedDate && evaluatedDate >= today) return;
            var scheduledSleep = GetLocalOccurrence(today, _configuration!.SleepLocalTime, _clock.LocalTimeZone);
            if (nowLocal < scheduledSleep)
            {
                // The warning needs scheduled availability on, All Day off, no override, the
                // ten-minute window, no warning yet for today and a registered handler. With no
                // handler, no warning is sent and no warning date is stored.
                if (_configuration.Enabled && !_configuration.AllDay && !_state.Override.Enabled && nowLocal >= scheduledSleep - WarningLeadTime && _state.LastWarningSleepLocalDate != today && Volatile.Read(ref _notificationHandler) is not null)
                {
                    await NotifyAsync($"The daily server window closes at {_configuration.SleepLocalTime.ToString("h:mm tt", CultureInfo.InvariantCulture)} in approximately 10 minutes. Running servers will be backed up and stopped cleanly before Windows sleeps. Desired running states will be retained for the external Wake-on-LAN window.", cancellationToken).ConfigureAwait(false);
                    await RecordScheduleEventAsync("Scheduled host maintenance warning", "The ten-minute warning was sent before the daily availability window closes.", cancellationToken).ConfigureAwait(false);
                    // Storing the warning date makes later ticks, and later restarts, skip the
                    // warning for today.
                    _state = _state with { LastWarningSleepLocalDate = today };
                    await _store.SaveStateAsync(_state, cancellationToken).ConfigureAwait(false);
                }
                return;
            }

            // A small grace period handles ordinary loop jitter. Anything later is missed,
            // including the first tick after Service startup and after system hibernation.
            if (observed >= scheduledSleep || nowLocal > scheduledSleep + OnTimeGracePeriod)
            {
                await RecordDecisionUnderLockAsync(today, HostSleepDecision.Missed,
                    "Peldedex did not observe the scheduled time closely enough; no retroactive sleep was requested.", cancellationToken).ConfigureAwait(false);
                return;
            }

            // AllDay is a bool, so this test is the same as checking AllDay itself.
            if (!_configuration.Enabled || _configuration.AllDay is true)
            {
                await RecordDecisionUnderLockAsync(today, HostSleepDecision.Skipped,
                    _configuration.AllDay ? "All Day is enabled, so Peldedex did not request scheduled host sleep." : "Scheduled host sleep was disabled at the scheduled time.",
                    cancellationToken).ConfigureAwait(false);
                return;
            }

            // Reached only for an override without a deferral, such as an untimed or All Night
            // override, which skips today.
            if (_state.Override.Enabled)
            {
                await RecordDecisionUnderLockAsync(today, HostSleepDecision.Overridden,
                    "The durable schedule override skipped today's host sleep.", cancellationToken).ConfigureAwait(false);
                return;
            }

            await RequestScheduledSleepUnderLockAsync(today, "Backing up and stopping desired-running servers before Windows sleep.", cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs the full sleep sequence for one local date: arm the wake timer, notify, capture and
    /// prepare servers, record Requested, request Windows sleep, then resume retained servers. The
    /// code after RequestSleepAsync runs once that call returns, which the notifications treat as
    /// Windows having resumed. phase names the step in progress for the failure report.
    /// </summary>
    private async Task RequestScheduledSleepUnderLockAsync(DateOnly localDate, string activityDetail, CancellationToken cancellationToken)
    {
        var configuration = _configuration ?? throw new InvalidOperationException("The host sleep scheduler is not initialized.");
        // Empty defaults let the failure path test Count without knowing how far the sequence got.
        IReadOnlyList<GameMaintenanceReservation> reservations = [];
        IReadOnlyList<GameMaintenanceResult> maintenanceResults = [];
        // Separates failures before the power call, which record Failed and cancel preparation,
        // from failures after it, which keep Requested.
        var powerRequestCompleted = false;
        PeldedexActivityItem? scheduledActivity = null;
        // Starts at WakeTimer because arming the timer is the first step that can fail.
        HostMaintenancePhase phase = HostMaintenancePhase.WakeTimer;
        var preparationWarning = false;
        var preparationWarningDetail = "A server stop or backup failed.";
        try
        {
            if (_activityRecorder is not null)
                scheduledActivity = await _activityRecorder.BeginSystemAsync(PeldedexActivityOperation.ScheduledSleepLifecycle,
                    "Scheduled host maintenance", activityDetail, cancellationToken, PeldedexActivityOrigin.Automatic).ConfigureAwait(false);
            // A forced sync that throws, so a timer that cannot be armed aborts the run before any
            // server is stopped.
            await SynchronizeWakeTimerAsync(configuration, throwOnFailure: true, cancellationToken, force: true).ConfigureAwait(false);
            await NotifyAsync($"Daily availability window closed at {configuration.SleepLocalTime.ToString("h:mm tt", CultureInfo.InvariantCulture)}. Nightly backup and clean stop were requested for desired-running servers before Windows sleeps.", cancellationToken).ConfigureAwait(false);

            if (_scheduledMaintenance is not null)
            {
                phase = HostMaintenancePhase.StopAndBackup;
                try
                {
                // The anchor is the scheduled sleep on the previous local date. For a 23:00 sleep
                // on date D, it is 23:00 on D minus one, converted to UTC.
                var sleepAnchorUtc = GetLocalOccurrence(localDate.AddDays(-1), configuration.SleepLocalTime, _clock.LocalTimeZone).ToUniversalTime();
                reservations = await _scheduledMaintenance
                    .CaptureForSleepAsync(cancellationToken, sleepAnchorUtc)
                    .ConfigureAwait(false);
                // Preparation returns the reservations again with PreparationFailed flags, and
                // those flags decide the warning.
                reservations = await _scheduledMaintenance.PrepareForSleepAsync(reservations, cancellationToken).ConfigureAwait(false);
                preparationWarning = reservations.Any(item => item.PreparationFailed);
                if (preparationWarning)
                    preparationWarningDetail = "Pre-sleep stop/backup failed for: " + string.Join(", ", reservations.Where(item => item.PreparationFailed).Select(item => item.DisplayName)) + ".";
                }
                catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // Capture or preparation errors do not stop the run. Any reservations already
                    // held are marked failed and sleep is still requested; if capture itself
                    // threw, the list stays empty.
                    preparationWarning = true;
                    reservations = reservations.Select(item => item with { PreparationFailed = true }).ToArray();
                    _logger.LogError(exception, "Scheduled server maintenance failed; continuing to Windows sleep with retained recovery intentions");
                }
            }

            // Requested is written before the power call, so the ledger covers the date even if
            // the process ends during sleep.
            await RecordDecisionUnderLockAsync(localDate, HostSleepDecision.Requested,
                preparationWarning ? preparationWarningDetail + " Windows sleep requested anyway. Post-wake recovery is retained; inspect Operations Center and the Service log." : "Peldedex backed up and stopped desired-running servers, then requested Windows host sleep.", cancellationToken).ConfigureAwait(false);
            await NotifyAsync(preparationWarning ? preparationWarningDetail + " Windows is entering sleep anyway; Peldedex will retry safe maintenance and recover retained servers after wake." : "All desired-running servers were backed up and stopped cleanly. Windows is entering sleep.", cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Requesting scheduled Windows host sleep for local date {LocalDate}", localDate);
            phase = HostMaintenancePhase.WindowsSleep;
            await _powerController.RequestSleepAsync(cancellationToken).ConfigureAwait(false);
            // From here on, failures are treated as post-wake problems rather than sleep failures.
            powerRequestCompleted = true;

            // Servers are resumed only when some were captured and the maintenance service exists.
            if (reservations.Count != 0 && _scheduledMaintenance is not null)
            {
                phase = HostMaintenancePhase.PostWakeUpdate;
                await NotifyAsync("Windows resumed. Peldedex is validating game updates before restarting the servers retained from the previous window.", cancellationToken).ConfigureAwait(false);
                maintenanceResults = await _scheduledMaintenance.ResumeAfterWakeAsync(reservations, cancellationToken).ConfigureAwait(false);
                // Only results with a version transition get an individual announcement.
                var changed = maintenanceResults.Where(result => result.HasVersionTransition).ToArray();
                foreach (var result in changed)
                    await NotifyAsync($"{result.DisplayName} update result: {PeldedexActivityRecorder.DescribeUpdateVersionOutcome(result.PreviousSteamBuildId, result.Installation.SteamBuildId, result.PreviousGameVersion, result.InstalledGameVersion)}. Players may need to update their game client.", cancellationToken).ConfigureAwait(false);
                await NotifyAsync(changed.Length == 0
                    ? "Post-wake game maintenance check completed; no game-server build changes were detected. Retained servers were restarted."
                    : $"Post-wake game maintenance completed. {changed.Length} game-server build change(s) were detected and announced.", cancellationToken).ConfigureAwait(false);
            }
            if (scheduledActivity is not null)
            {
                var versionSummary = maintenanceResults.Count == 0 ? "No game-server update check was required."
                    : string.Join(" ", maintenanceResults.Select(result => $"{result.DisplayName}: {PeldedexActivityRecorder.DescribeUpdateVersionOutcome(result.PreviousSteamBuildId, result.Installation.SteamBuildId, result.PreviousGameVersion, result.InstalledGameVersion)}."));
                // The activity is marked Failed whenever preparation had a warning, even though
                // sleep and recovery finished.
                await _activityRecorder!.CompleteOperationAsync(scheduledActivity, preparationWarning ? $"Windows sleep and post-wake recovery completed. {preparationWarningDetail} Check the Service log; failed backups were not treated as successful. Version results: {versionSummary}" : $"Scheduled backup, clean stop, Windows sleep request and post-wake server recovery completed. Version results: {versionSummary}",
                    preparationWarning ? PeldedexActivityStatus.Failed : PeldedexActivityStatus.Succeeded).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The activity is closed with the phase that failed, so its message names that step.
            if (scheduledActivity is not null) await _activityRecorder!.CompleteScheduledFailureAsync(scheduledActivity, phase).ConfigureAwait(false);
            // Cancels preparation only if Windows sleep was never requested; it uses
            // CancellationToken.None so this cleanup does not depend on the caller's token.
            if (!powerRequestCompleted && reservations.Count != 0 && _scheduledMaintenance is not null)
                await _scheduledMaintenance.CancelSleepPreparationAsync(reservations, CancellationToken.None).ConfigureAwait(false);
            // Written directly instead of through RecordDecisionUnderLockAsync so the detail can
            // include the phase. It includes the cached wake-timer error when arming failed, and
            // says no retroactive retry happens when sleep was never requested.
            _state = (_state ?? throw new InvalidOperationException("The host sleep scheduler is not initialized.")) with
            {
                LastEvaluatedSleepLocalDate = localDate,
                LastDecision = powerRequestCompleted ? HostSleepDecision.Requested : HostSleepDecision.Failed,
                LastDecisionAtUtc = _clock.UtcNow,
                LastDecisionDetail = PeldedexActivityRecorder.DescribeScheduledFailure(phase) + (phase == HostMaintenancePhase.WakeTimer && _wakeTimerError is not null ? " " + _wakeTimerError : "") + (powerRequestCompleted ? "" : " Peldedex will not retry it retroactively.")
            };
            await _store.SaveStateAsync(_state, cancellationToken).ConfigureAwait(false);
            _logger.LogError(exception, powerRequestCompleted ? "Scheduled post-wake game maintenance failed" : "The scheduled Windows host sleep preparation or request failed");
            // Sent with CancellationToken.None so the failure notice does not depend on the
            // caller's token.
            await NotifyAsync(powerRequestCompleted
                ? "Windows resumed, but one or more game updates or restarts failed. Review Peldedex locally."
                : "The scheduled Peldedex maintenance or Windows sleep request failed. Review Peldedex locally; no sleep success is assumed.", CancellationToken.None)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Best-effort delivery: a handler failure other than cancellation is logged and swallowed, so
    /// notifications never interrupt maintenance, while cancellation still propagates.
    /// </summary>
    private async Task NotifyAsync(string message, CancellationToken cancellationToken)
    {
        var notificationHandler = Volatile.Read(ref _notificationHandler);
        if (notificationHandler is null) return;
        try { await notificationHandler(message, cancellationToken).ConfigureAwait(false); }
        catch (Exception exception) when (exception is not OperationCanceledException) { _logger.LogWarning(exception, "A scheduled host lifecycle notification was not delivered"); }
    }
    /// <summary>
    /// Records a completed activity item for an event that has no separate outcome; does nothing
    /// without a recorder.
    /// </summary>
    private async Task RecordScheduleEventAsync(string title, string message, CancellationToken cancellationToken)
    {
        if (_activityRecorder is null) return;
        var activity = await _activityRecorder.BeginSystemAsync(PeldedexActivityOperation.ScheduledSleepLifecycle, title, message, cancellationToken, PeldedexActivityOrigin.Automatic).ConfigureAwait(false);
        await _activityRecorder.CompleteOperationAsync(activity, message, PeldedexActivityStatus.Succeeded).ConfigureAwait(false);
    }
    public async Task<HostSleepScheduleStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedUnderLockAsync(cancellationToken).ConfigureAwait(false);
            // Expiry is applied first so the status never reports an override whose deadline has
            // passed.
            await ExpireOverrideIfDueUnderLockAsync(cancellationToken).ConfigureAwait(false);
            return BuildStatusUnderLock();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Convenience overload for an override with no duration that is not All Night.
    /// </summary>
    public Task<HostSleepScheduleStatus> SetOverrideAsync(bool enabled, string? reason, CancellationToken cancellationToken = default)
        => SetOverrideAsync(enabled, reason, null, allNight: false, cancellationToken);

    /// <summary>
    /// Validates the arguments before taking the gate. It then settles today's ledger entry if the
    /// sleep time has already passed, computes any expiry or deferral relative to the next
    /// scheduled sleep, and saves the new override record.
    /// </summary>
    public async Task<HostSleepScheduleStatus> SetOverrideAsync(bool enabled, string? reason, int? durationHours, bool allNight = false, CancellationToken cancellationToken = default)
    {
        var normalizedReason = PortableHostScheduleStore.NormalizeOverrideReason(reason);
        ScheduleOverrideDurationPolicy.Validate(durationHours);
        // A disabled override must carry neither a duration nor All Night.
        if (!enabled && (durationHours is not null || allNight)) throw new ArgumentException("A disabled schedule override cannot have a duration or All Night mode.", nameof(durationHours));
        // All Night and a timed duration are mutually exclusive.
        if (allNight && durationHours is not null) throw new ArgumentException("All Night schedule override cannot also have a timed duration.", nameof(allNight));
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedUnderLockAsync(cancellationToken).ConfigureAwait(false);
            await ExpireOverrideIfDueUnderLockAsync(cancellationToken).ConfigureAwait(false);
            // Enabling an override turns All Day off and saves that, because with All Day on no
            // scheduled sleep happens for an override to act on.
            if (enabled && _configuration!.AllDay)
            {
                _configuration = _configuration with { AllDay = false };
                await _store.SaveConfigurationAsync(_configuration, cancellationToken).ConfigureAwait(false);
                _logger.LogInformation("Enabling the host schedule override turned off All Day availability");
            }

            var now = _clock.LocalNow;
            var today = DateOnly.FromDateTime(now.DateTime);
            var todaySleep = GetLocalOccurrence(today, _configuration!.SleepLocalTime, _clock.LocalTimeZone);
            // Runs only when the ledger does not yet cover today; a passed sleep time then gets a
            // decision now, so a later tick does not treat today as pending.
            if (_state!.LastEvaluatedSleepLocalDate is null || _state.LastEvaluatedSleepLocalDate < today)
            {
                if (now >= todaySleep)
                {
                    // Records Overridden only when the existing override was active at today's
                    // sleep instant and that instant was crossed since the last tick within grace,
                    // as TickAsync would have decided; otherwise it records Missed. With sleep at
                    // 23:00, a last tick at 22:59:40, a call at 23:00:30 and an active override,
                    // the result is Overridden.
                    var missedSleep = IsOverrideActiveAt(_state.Override, todaySleep.ToUniversalTime()) &&
                                      _lastObservedLocal is { } observedLocal &&
                                      observedLocal < todaySleep && now <= todaySleep + OnTimeGracePeriod;
                    _state = _state with
                    {
                        LastEvaluatedSleepLocalDate = today,
                        LastDecision = missedSleep ? HostSleepDecision.Overridden : HostSleepDecision.Missed,
                        LastDecisionAtUtc = _clock.UtcNow,
                        LastDecisionDetail = missedSleep
                            ? "Schedule Override was active at today's scheduled time, so host sleep was skipped."
                            : "Today's scheduled time had already passed before the override changed; no retroactive sleep was requested."
                    };
                }
            }

            var current = _state.Override;
            var utcNow = _clock.UtcNow;
            DateTimeOffset? expiresAtUtc = null, deferredSleepAtUtc = null;
            DateOnly? deferredSleepLocalDate = null;
            if (enabled && (durationHours is not null || allNight))
            {
                // If today's sleep time has already passed, the override applies to tomorrow's
                // scheduled sleep.
                var scheduledDate = now < todaySleep ? today : today.AddDays(1);
                var scheduledSleep = GetLocalOccurrence(scheduledDate, _configuration!.SleepLocalTime, _clock.LocalTimeZone);
                var wakeAfter = GetWakeAfter(scheduledSleep, _configuration.ExternalWakeTargetLocalTime, _clock.LocalTimeZone);
                // All Night expires at the next wake and has no deferral, so the daily evaluation
                // records Overridden for that night.
                if (allNight) expiresAtUtc = wakeAfter.ToUniversalTime();
                else
                {
                    // With sleep at 23:00, wake at 07:00 and 3 hours, sleep is deferred to 02:00;
                    // 8 hours reaches 07:00 and is rejected.
                    var candidate = scheduledSleep.AddHours(durationHours!.Value);
                    if (candidate >= wakeAfter) throw new InvalidOperationException("This Schedule Override would extend to or beyond the configured wake time. Select All Night instead.");
                    expiresAtUtc = candidate.ToUniversalTime();
                    // The deferred sleep equals the expiry. ExpireOverrideIfDueUnderLockAsync
                    // ignores overrides that have a deferral, so TickAsync's deferred branch is
                    // what ends this one.
                    deferredSleepAtUtc = expiresAtUtc;
                    // Keeps the evening's date even when the deferred instant falls after
                    // midnight, so the ledger entry matches the evening that was delayed.
                    deferredSleepLocalDate = scheduledDate;
                }
            }
            // EnabledAtUtc restarts on every enable. DisabledAtUtc changes only on a real change
            // from enabled to disabled, and every timing field and the reason are cleared when the
            // override is disabled.
            _state = _state with
            {
                Override = current with
                {
                    Enabled = enabled,
                    EnabledAtUtc = enabled ? utcNow : current.EnabledAtUtc,
                    DisabledAtUtc = enabled ? null : (current.Enabled ? utcNow : current.DisabledAtUtc),
                    UpdatedAtUtc = utcNow,
                    ExpiresAtUtc = enabled ? expiresAtUtc : null,
                    AllNight = enabled && allNight,
                    DeferredSleepAtUtc = enabled ? deferredSleepAtUtc : null,
                    DeferredSleepLocalDate = enabled ? deferredSleepLocalDate : null,
                    Reason = enabled ? normalizedReason : null
                }
            };
            await _store.SaveStateAsync(_state, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Local operator set the host schedule override to {Enabled}", enabled);
            return BuildStatusUnderLock();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<ScheduleOverrideState> GetOverrideAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedUnderLockAsync(cancellationToken).ConfigureAwait(false);
            await ExpireOverrideIfDueUnderLockAsync(cancellationToken).ConfigureAwait(false);
            return _state!.Override;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Arms the wake timer for the new configuration before saving it, so a configuration whose
    /// timer cannot be armed is never stored. If saving fails, the timer is armed again for the
    /// previous configuration and the error is rethrown; the cache is replaced only after the save
    /// succeeds.
    /// </summary>
    public async Task<HostSleepScheduleStatus> SetConfigurationAsync(SetHostSchedulePayload payload, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureInitializedUnderLockAsync(cancellationToken).ConfigureAwait(false);
            var configuration = new HostSleepScheduleConfiguration
            {
                AllDay = payload.AllDay,
                WakeMode = payload.WakeMode,
                ExternalWakeTargetLocalTime = payload.WakeLocalTime,
                SleepLocalTime = payload.SleepLocalTime
            };
            var previous = _configuration;
            await SynchronizeWakeTimerAsync(configuration, throwOnFailure: true, cancellationToken, force: true).ConfigureAwait(false);
            try { await _store.SaveConfigurationAsync(configuration, cancellationToken).ConfigureAwait(false); }
            catch { await SynchronizeWakeTimerAsync(previous!, throwOnFailure: false, CancellationToken.None, force: true).ConfigureAwait(false); throw; }
            _configuration = configuration;
            // Turning All Day on clears any active override and all of its timing fields.
            if (configuration.AllDay && _state!.Override.Enabled)
            {
                var disabledAt = _clock.UtcNow;
                _state = _state with
                {
                    Override = _state.Override with { Enabled = false, DisabledAtUtc = disabledAt, UpdatedAtUtc = disabledAt, ExpiresAtUtc = null,
                        AllNight = false, DeferredSleepAtUtc = null, DeferredSleepLocalDate = null, Reason = null }
                };
                await _store.SaveStateAsync(_state, cancellationToken).ConfigureAwait(false);
                _logger.LogInformation("All Day availability cleared the active host schedule override");
            }
            _logger.LogInformation("Host schedule changed: AllDay {AllDay}, wake mode {WakeMode}, wake {Wake}, sleep {Sleep}",
                configuration.AllDay, configuration.WakeMode, configuration.ExternalWakeTargetLocalTime, configuration.SleepLocalTime);
            return BuildStatusUnderLock();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A target exists only for scheduled availability with All Day off and the managed Windows
    /// timer mode; it is the next wake occurrence strictly after now. Otherwise the target is null,
    /// and Configure still receives null when a provider exists.
    /// </summary>
    private async Task SynchronizeWakeTimerAsync(HostSleepScheduleConfiguration configuration, bool throwOnFailure, CancellationToken cancellationToken, bool force = false)
    {
        DateTimeOffset? target = null;
        if (configuration.Enabled && !configuration.AllDay && configuration.WakeMode == HostWakeMode.ManagedWindowsTimer)
        {
            var today = DateOnly.FromDateTime(_clock.LocalNow.DateTime);
            var wakeLocal = GetLocalOccurrence(today, configuration.ExternalWakeTargetLocalTime, _clock.LocalTimeZone);
            // Because of the less-than-or-equal test, with wake at 07:00 and now exactly 07:00 the
            // target becomes tomorrow's 07:00.
            if (wakeLocal <= _clock.LocalNow) wakeLocal = GetLocalOccurrence(today.AddDays(1), configuration.ExternalWakeTargetLocalTime, _clock.LocalTimeZone);
            target = wakeLocal.ToUniversalTime();
        }
        // An unchanged target is skipped unless forced; a caller asking to throw still gets the
        // cached error.
        if (!force && _wakeTimerInitialized && _wakeTimerTargetUtc == target)
        {
            if (throwOnFailure && _wakeTimerError is not null) throw new InvalidOperationException(_wakeTimerError);
            return;
        }
        try
        {
            if (target is not null && _wakeTimer is null) throw new InvalidOperationException("The Windows wake-timer provider is unavailable.");
            if (target is not null)
            {
                if (_wakePrerequisite is null) throw new InvalidOperationException("Windows Wake Timers cannot be enabled: the Windows sleep/policy checker is unavailable.");
                await _wakePrerequisite.EnsureAsync(cancellationToken).ConfigureAwait(false);
            }
            // With no provider and a null target, nothing is called and the state is recorded as a
            // success.
            _wakeTimer?.Configure(target);
            _wakeTimerTargetUtc = target;
            _wakeTimerInitialized = true;
            _wakeTimerError = null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Recording the target even on failure stops non-forced calls from retrying until the
            // target changes.
            _wakeTimerTargetUtc = target;
            _wakeTimerInitialized = true;
            // Prerequisite messages are kept word for word, and any other error is replaced with
            // general guidance for the status text.
            _wakeTimerError = exception is InvalidOperationException && exception.Message.StartsWith("Windows Wake Timers cannot be enabled:", StringComparison.Ordinal)
                ? exception.Message
                : "Windows wake timer could not be armed. Check sleep support and wake-timer policy, then save the schedule again.";
            _logger.LogError(exception, "Could not configure the scheduled Windows wake timer");
            if (throwOnFailure) throw new InvalidOperationException(_wakeTimerError, exception);
        }
    }

    private async Task EnsureInitializedUnderLockAsync(CancellationToken cancellationToken)
    {
        if (_configuration is null || _state is null) await InitializeUnderLockAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads configuration and state, tries to arm the timer, expires a due override and seeds
    /// _lastObservedLocal with the startup time. If the service starts after today's sleep time and
    /// the ledger lacks today, it records Missed.
    /// </summary>
    private async Task InitializeUnderLockAsync(CancellationToken cancellationToken)
    {
        if (_configuration is not null && _state is not null) return;
        _configuration = await _store.LoadConfigurationAsync(cancellationToken).ConfigureAwait(false);
        _state = await _store.LoadStateAsync(cancellationToken).ConfigureAwait(false);
        await SynchronizeWakeTimerAsync(_configuration, throwOnFailure: false, cancellationToken).ConfigureAwait(false);
        await ExpireOverrideIfDueUnderLockAsync(cancellationToken).ConfigureAwait(false);
        var now = _clock.LocalNow;
        _lastObservedLocal = now;
        var today = DateOnly.FromDateTime(now.DateTime);
        var scheduledSleep = GetLocalOccurrence(today, _configuration.SleepLocalTime, _clock.LocalTimeZone);

        if (_state.LastEvaluatedSleepLocalDate is null || _state.LastEvaluatedSleepLocalDate < today)
        {
            if (now >= scheduledSleep)
            {
                await RecordDecisionUnderLockAsync(today, HostSleepDecision.Missed,
                    "Peldedex started after today's scheduled time; no retroactive sleep was requested.", cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Overwrites the single ledger entry; only the most recent decision and its date are kept.
    /// </summary>
    private async Task RecordDecisionUnderLockAsync(DateOnly localDate, HostSleepDecision decision, string detail, CancellationToken cancellationToken)
    {
        _state = _state! with
        {
            LastEvaluatedSleepLocalDate = localDate,
            LastDecision = decision,
            LastDecisionAtUtc = _clock.UtcNow,
            LastDecisionDetail = detail
        };
        await _store.SaveStateAsync(_state, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Clears a relative override once its wall-clock deadline passes.</summary>
    private async Task ExpireOverrideIfDueUnderLockAsync(CancellationToken cancellationToken)
    {
        var configuration = _configuration ?? throw new InvalidOperationException("The host sleep scheduler is not initialized.");
        var state = _state ?? throw new InvalidOperationException("The host sleep scheduler is not initialized.");
        var scheduleOverride = state.Override;
        // Handles only enabled overrides that have an expiry and no deferral, and only once UtcNow
        // has reached that expiry.
        if (!scheduleOverride.Enabled ||
            scheduleOverride.DeferredSleepAtUtc is not null ||
            scheduleOverride.ExpiresAtUtc is not { } expiresAtUtc ||
            _clock.UtcNow < expiresAtUtc) return;

        var localNow = _clock.LocalNow;
        var scheduledDate = DateOnly.FromDateTime(localNow.DateTime);
        var scheduledSleepForExpiry = GetLocalOccurrence(scheduledDate, configuration.SleepLocalTime, _clock.LocalTimeZone);
        // Checks whether today's sleep instant was crossed between the previous observation and
        // now, within grace, which is the same on-time test that TickAsync uses.
        var sleepTimePassed = _lastObservedLocal is { } previousLocalForExpiry &&
            previousLocalForExpiry < scheduledSleepForExpiry && localNow >= scheduledSleepForExpiry &&
            localNow <= scheduledSleepForExpiry + OnTimeGracePeriod;
        // If the expiring override was active at that instant, today is recorded as Overridden.
        // Otherwise the next tick, seeing the override gone and the crossing on time, would
        // request sleep.
        var activeAtSleepTime = configuration.Enabled && !configuration.AllDay &&
            sleepTimePassed &&
            IsOverrideActiveAt(scheduleOverride, scheduledSleepForExpiry.ToUniversalTime());
        // DisabledAtUtc is the expiry instant rather than the moment the expiry was noticed.
        _state = state with
        {
            Override = scheduleOverride with
            {
                Enabled = false,
                DisabledAtUtc = expiresAtUtc,
                UpdatedAtUtc = _clock.UtcNow,
                ExpiresAtUtc = null,
                AllNight = false,
                DeferredSleepAtUtc = null,
                DeferredSleepLocalDate = null,
                Reason = null
            },
            LastEvaluatedSleepLocalDate = activeAtSleepTime && (state.LastEvaluatedSleepLocalDate is null || state.LastEvaluatedSleepLocalDate < scheduledDate)
                ? scheduledDate
                : state.LastEvaluatedSleepLocalDate,
            LastDecision = activeAtSleepTime && (state.LastEvaluatedSleepLocalDate is null || state.LastEvaluatedSleepLocalDate < scheduledDate)
                ? HostSleepDecision.Overridden
                : state.LastDecision,
            LastDecisionAtUtc = activeAtSleepTime && (state.LastEvaluatedSleepLocalDate is null || state.LastEvaluatedSleepLocalDate < scheduledDate)
                ? _clock.UtcNow
                : state.LastDecisionAtUtc,
            LastDecisionDetail = activeAtSleepTime && (state.LastEvaluatedSleepLocalDate is null || state.LastEvaluatedSleepLocalDate < scheduledDate)
                ? "The timed Schedule Override was active at today's scheduled time, so host sleep was skipped."
                : state.LastDecisionDetail
        };
        await _store.SaveStateAsync(_state, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("The host schedule override expired automatically at {ExpiresAtUtc}", expiresAtUtc);
    }

    /// <summary>
    /// Clears every timing field and the reason, and stamps the disable time supplied by the
    /// caller, which in TickAsync is the deferred sleep instant.
    /// </summary>
    private async Task DisableOverrideUnderLockAsync(ScheduleOverrideState current, DateTimeOffset disabledAtUtc, CancellationToken cancellationToken)
    {
        _state = _state! with
        {
            Override = current with
            {
                Enabled = false,
                DisabledAtUtc = disabledAtUtc,
                UpdatedAtUtc = _clock.UtcNow,
                ExpiresAtUtc = null,
                AllNight = false,
                DeferredSleepAtUtc = null,
                DeferredSleepLocalDate = null,
                Reason = null
            }
        };
        await _store.SaveStateAsync(_state, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the first wake occurrence strictly after the given sleep. With sleep at 23:00 and
    /// wake at 07:00, this is 07:00 on the next date; with wake at 23:30, it is 23:30 on the same
    /// date.
    /// </summary>
    private static DateTimeOffset GetWakeAfter(DateTimeOffset scheduledSleep, TimeOnly wakeTime, TimeZoneInfo timeZone)
    {
        var localSleep = TimeZoneInfo.ConvertTime(scheduledSleep, timeZone);
        var date = DateOnly.FromDateTime(localSleep.DateTime);
        var sameDay = GetLocalOccurrence(date, wakeTime, timeZone);
        return sameDay <= scheduledSleep ? GetLocalOccurrence(date.AddDays(1), wakeTime, timeZone) : sameDay;
    }

    /// <summary>
    /// The next sleep is today if that time is still ahead and not yet evaluated, otherwise
    /// tomorrow, and then moved past any ledger date. An active override changes it: a deferral
    /// replaces it, an expiry skips occurrences before the expiry, and an override without either
    /// clears it.
    /// </summary>
    private HostSleepScheduleStatus BuildStatusUnderLock()
    {
        var configuration = _configuration ?? throw new InvalidOperationException("The host sleep scheduler is not initialized.");
        var state = _state ?? throw new InvalidOperationException("The host sleep scheduler is not initialized.");
        var now = _clock.LocalNow;
        var today = DateOnly.FromDateTime(now.DateTime);
        var todaySleep = GetLocalOccurrence(today, configuration.SleepLocalTime, _clock.LocalTimeZone);
        DateTimeOffset? nextSleep = null;
        if (configuration.Enabled && !configuration.AllDay)
        {
            var nextDate = now < todaySleep && state.LastEvaluatedSleepLocalDate != today
                ? today
                : today.AddDays(1);

            // The ledger can cover a later date, for example after a deferred decision, so the
            // next sleep moves to the day after it.
            if (state.LastEvaluatedSleepLocalDate is { } evaluatedDate && evaluatedDate >= nextDate)
                nextDate = evaluatedDate.AddDays(1);

            nextSleep = GetLocalOccurrence(nextDate, configuration.SleepLocalTime, _clock.LocalTimeZone);
            if (state.Override.Enabled)
            {
                if (state.Override.DeferredSleepAtUtc is { } deferralUtc)
                    nextSleep = TimeZoneInfo.ConvertTime(deferralUtc, _clock.LocalTimeZone);
                else if (state.Override.ExpiresAtUtc is not null)
                    while (nextSleep.Value.ToUniversalTime() < state.Override.ExpiresAtUtc.Value)
                    {
                        nextDate = nextDate.AddDays(1);
                        nextSleep = GetLocalOccurrence(nextDate, configuration.SleepLocalTime, _clock.LocalTimeZone);
                    }
                else
                    nextSleep = null;
            }
        }
        // The next wake is computed whether or not scheduled availability is enabled.
        var wakeLocal = GetLocalOccurrence(today, configuration.ExternalWakeTargetLocalTime, _clock.LocalTimeZone);
        var nextWake = now < wakeLocal ? wakeLocal : GetLocalOccurrence(today.AddDays(1), configuration.ExternalWakeTargetLocalTime, _clock.LocalTimeZone);
        // Precedence: external mode text first, then any cached timer error, then armed or
        // not-armed text depending on whether availability is enabled.
        var wakeTimerDetail = configuration.WakeMode != HostWakeMode.ManagedWindowsTimer
            ? ExternalWakeDetail
            : _wakeTimerError ?? (!configuration.AllDay && configuration.Enabled
                ? _wakeTimerInitialized && _wakeTimerTargetUtc is { } wakeTarget
                    ? $"Windows sleep support and wake policy checked; Peldedex wake timer armed for {TimeZoneInfo.ConvertTime(wakeTarget, _clock.LocalTimeZone):yyyy-MM-dd h:mm tt}. Keep Peldedex Service running. Actual sleep/resume has not been tested; firmware and drivers must permit wake."
                    : "Windows wake timer has not been armed yet."
                : "Windows wake timer is not armed while scheduled availability is disabled.");
        return new HostSleepScheduleStatus(configuration.Enabled && !configuration.AllDay, configuration.SleepLocalTime, configuration.ExternalWakeTargetLocalTime,
            nextSleep, nextWake, configuration.WakeMode == HostWakeMode.ExternalWakeOnLan,
            wakeTimerDetail,
            state.LastEvaluatedSleepLocalDate, state.LastDecision, state.LastDecisionAtUtc, state.LastDecisionDetail,
            configuration.AllDay, configuration.WakeMode);
    }

    /// <summary>
    /// In a spring-forward gap, the time is moved one minute at a time until it is valid, so 02:30
    /// in a zone skipping from 02:00 to 03:00 becomes 03:00. In a fall-back overlap, the larger
    /// offset is used, which picks the earlier of the two instants.
    /// </summary>
    internal static DateTimeOffset GetLocalOccurrence(DateOnly date, TimeOnly time, TimeZoneInfo timeZone)
    {
        var localTime = DateTime.SpecifyKind(date.ToDateTime(time), DateTimeKind.Unspecified);
        while (timeZone.IsInvalidTime(localTime)) localTime = localTime.AddMinutes(1);

        var offset = timeZone.IsAmbiguousTime(localTime)
            ? timeZone.GetAmbiguousTimeOffsets(localTime).Max()
            : timeZone.GetUtcOffset(localTime);
        return new DateTimeOffset(localTime, offset);
    }

    /// <summary>
    /// True when the override is enabled, started at or before the instant or has no start, and the
    /// instant is before its expiry or it has none.
    /// </summary>
    private static bool IsOverrideActiveAt(ScheduleOverrideState scheduleOverride, DateTimeOffset instantUtc) =>
        scheduleOverride.Enabled &&
        (scheduleOverride.EnabledAtUtc is null || scheduleOverride.EnabledAtUtc <= instantUtc) &&
        (scheduleOverride.ExpiresAtUtc is null || instantUtc < scheduleOverride.ExpiresAtUtc);
}
