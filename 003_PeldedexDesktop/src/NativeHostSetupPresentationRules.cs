/*
 * Drives the host power and schedule screen. It sends pipe requests through the shell's client,
 * and each successful reply goes through Render, which caches the HostPowerStatus and pushes it to
 * the view. User actions run inside the shell's RunUiOperationAsync, and most ask for confirmation
 * before changing anything. Long-running changes go through RunHostPowerProgressAsync, which shows
 * per-slot progress in the view while the operation runs. RefreshBestEffortAsync is the only
 * method that swallows failures; it turns them into an unavailable state instead.
 */
using Peldedex.Core.Ipc;
using Peldedex.Core.Power;

namespace Peldedex.Desktop;

/// <summary>
/// The user's Schedule Override choice. When AllNight is true it takes precedence over
/// DurationHours for the description text; both are still sent in the payload.
/// </summary>
internal sealed record ScheduleOverrideSelection(
    int? DurationHours,
    bool AllNight);

internal sealed class HostScheduleViewModel : ViewModelBase
{
    private IDesktopShell _shell;
    private IHostScheduleView _view;
    /// <summary>
    /// Last progress view shown for each slot. OperationProgressPresentationRules.Next needs the
    /// previous view to compute the next one.
    /// </summary>
    private readonly Dictionary<HostScheduleProgressSlot, OperationProgressView> _progress;
    /// <summary>
    /// Passed to ShouldRequestHostPowerRefresh so a refresh that is still running can veto another
    /// one.
    /// </summary>
    private bool _refreshInProgress;

    public HostScheduleViewModel(IDesktopShell shell, IHostScheduleView view)
    {
        _shell = shell;
        _view = view;
        _progress = new Dictionary<HostScheduleProgressSlot, OperationProgressView>();
        // MinValue marks that no refresh has ever been attempted.
        LastRefreshAttemptUtc = DateTimeOffset.MinValue;
    }
    public HostPowerStatus? Status { get; private set; }
        public string? PowerSettingsUri { get; private set; }
        public DateTimeOffset LastRefreshAttemptUtc { get; private set; }
        public bool PowerInputsDirty { get; set; }
        public bool CanRunMissedSchedule => NativePresentationRules.CanRunMissedSchedule(Status);

        /// <summary>
        /// Shows Starting, then runs the operation through OperationProgressWatcher. The watcher
        /// supplies the operation id used for the send and feeds progress updates, and each update
        /// is merged with the slot's current view. The finally block hides the slot whether the
        /// operation succeeds or throws.
        /// </summary>
        private async Task<HostPowerStatus> RunHostPowerProgressAsync<TPayload>(
            PipeOperation operation,
            TPayload payload,
            HostScheduleProgressSlot slot)
        {
            Show(slot, OperationProgressPresentationRules.Starting());
            try
            {
                return await OperationProgressWatcher.RunAsync(
                    operationId => _shell.Client.SendAsync<TPayload, HostPowerStatus>(
                        operation,
                        payload,
                        operationId,
                        CancellationToken.None),
                    _shell.Client.ReadOperationProgressAsync,
                    update => Show(slot, OperationProgressPresentationRules.Next(
                        _progress.GetValueOrDefault(slot, OperationProgressView.Hidden),
                        update)));
            }
            finally
            {
                Show(slot, OperationProgressView.Hidden);
            }
        }

        private void Show(
            HostScheduleProgressSlot slot,
            OperationProgressView progress)
        {
            // The view is cached before it is shown, so the next update's GetValueOrDefault sees
            // it.
            _progress[slot] = progress;
            _view.ShowProgress(slot, progress);
        }

        /// <summary>
        /// Any successful reply, including one from a mutation, also counts as a refresh attempt,
        /// which feeds the refresh throttling in RefreshBestEffortAsync.
        /// </summary>
        public void Render(HostPowerStatus status)
        {
            LastRefreshAttemptUtc = DateTimeOffset.UtcNow;
            Status = status;
            PowerSettingsUri = status.PowerPlan.SettingsUri;
            _view.Render(status);
        }
        public async Task RefreshBestEffortAsync(bool force = false)
        {
            var now = DateTimeOffset.UtcNow;
            if (!NativePresentationRules.ShouldRequestHostPowerRefresh(_refreshInProgress, LastRefreshAttemptUtc, now, force))
            {
                return;
            }
            _refreshInProgress = true;
            // The time is stamped before the request, so a failed request still counts as an
            // attempt.
            LastRefreshAttemptUtc = now;
            try
            {
                Render(await _shell.Client.SendAsync<HostPowerStatus>(
                    PipeOperation.GetHostPowerStatus));
            }
            catch (Exception exception)
            {
                // Clearing the cache makes CanRunMissedSchedule and OpenPowerSettingsAsync act as
                // if no status is known. The exception is not rethrown.
                Status = null;
                PowerSettingsUri = null;
                _view.RenderUnavailable(exception.Message);
            }
            finally
            {
                // Reset in finally, so a failure cannot leave refreshes blocked for good.
                _refreshInProgress = false;
            }
        }

        public Task RunMissedScheduleAsync() => _shell.RunUiOperationAsync(async () =>
        {
            // A status fetched here is used only for this check and is not rendered or cached.
            var status = Status ?? await _shell.Client.SendAsync<HostPowerStatus>(PipeOperation.GetHostPowerStatus);
            if (!NativePresentationRules.CanRunMissedSchedule(status))
            {
                throw new InvalidOperationException("There is no eligible missed or failed schedule. Check Availability; scheduled mode must be enabled and Schedule Override must be off.");
            }
            if (!_shell.Confirm(
                "Run missed schedule — Peldedex",
                "Stop servers, back up and put this computer to sleep now?",
                "Peldedex will stop and back up every desired-running server, then request Windows sleep now. Windows will sleep even if a server stop or backup fails. Failed backups are reported, not bypassed; retained servers receive safe maintenance and recovery attempts after waking.\n\n" +
                $"The configured wake time is {status.Schedule.ExternalWakeTargetLocalTime:h:mm tt} ({status.Schedule.WakeMode}). " +
                "Keep Peldedex Service running while asleep. Windows wake timers or your external Wake-on-LAN must be available.\n\nRun the missed schedule now?",
                "Back up and sleep now",
                "Cancel",
                DsmDialogKind.Warning,
                false))
            {
                _shell.Feedback("Missed schedule was not run.", FeedbackKind.Info);
                return;
            }
            // The payload names the decision being acted on: the last evaluated sleep date and the
            // time that decision was made, both taken from the status used for eligibility.
            var declined = status.Schedule.LastEvaluatedSleepLocalDate!.Value;
            var result = await _shell.Client.SendAsync<RunMissedHostSchedulePayload, RunMissedHostScheduleResult>(
                PipeOperation.RunMissedHostSchedule,
                new RunMissedHostSchedulePayload(declined, status.Schedule.LastDecisionAtUtc!.Value, true));
            // The button is disabled only after the host accepted the request.
            _view.DisableRunMissedSchedule();
            _shell.Feedback(result.Message, FeedbackKind.Info);
        });
        public Task SaveScheduleAsync(
            bool allDay,
            HostWakeMode wakeMode,
            TimeOnly wake,
            TimeOnly sleep,
            bool fromAllDayToggle = false) => _shell.RunUiOperationAsync(async () =>
        {
            // Captured before saving so the feedback can tell whether turning on All Day switched
            // off the empty-server sleep.
            var wasEnabled = allDay && Status?.EmptySleep is { Enabled: true };
            var validatingWindows = !allDay && wakeMode == HostWakeMode.WindowsWakeTimers;
            // Clears any earlier validation error before a new attempt.
            _view.ShowScheduleValidation(null, false);
            _shell.Feedback(
                validatingWindows
                    ? "Checking Windows sleep support and wake-timer policy, then arming the timer…"
                    : "Saving the host availability schedule…",
                FeedbackKind.Info);
            HostPowerStatus status;
            try
            {
                // The progress slot follows the control that started the save, so an All Day
                // toggle shows its progress beside that toggle.
                status = await RunHostPowerProgressAsync(
                    PipeOperation.SetHostSchedule,
                    new SetHostSchedulePayload(allDay, wakeMode, wake, sleep),
                    fromAllDayToggle
                        ? HostScheduleProgressSlot.AllDay
                        : HostScheduleProgressSlot.Schedule);
            }
            catch (Exception exception)
            {
                _view.ShowScheduleValidation(
                    "Schedule save was not confirmed. " + exception.Message,
                    true);
                // Rethrown after the inline message so RunUiOperationAsync still sees the failure.
                throw;
            }
            Render(status);
            // Messages are checked in order, most specific first. The empty-sleep switch-off wins
            // over the override note, which wins over the plain All Day message.
            _shell.Feedback(
                allDay && wasEnabled && status.EmptySleep?.Enabled != true
                    ? "All Day is on, so Sleep when nobody is playing was switched off."
                    : allDay && !status.Override.Enabled
                        ? "All Day availability is active; Schedule Override is off."
                        : allDay
                            ? "All Day availability is active."
                            : "The host wake and sleep schedule was saved.",
                FeedbackKind.Success);
        });
        public Task ToggleScheduleOverrideAsync(Func<ScheduleOverrideSelection> selection)
            => _shell.RunUiOperationAsync(async () =>
        {
            var status = Status ?? await _shell.Client.SendAsync<HostPowerStatus>(PipeOperation.GetHostPowerStatus);
            // The action is the inverse of the current state. The selection callback runs only
            // when enabling, and disabling skips the confirmation.
            var enable = !status.Override.Enabled;
            var choice = enable ? selection() : new ScheduleOverrideSelection(null, false);
            // For example, AllNight=false with DurationHours=1 gives "for 1 hour". With neither
            // set the text is empty.
            var durationDescription = choice.AllNight
                ? "through the next configured wake time (All Night)"
                : choice.DurationHours is int hours
                    ? $"for {hours} {(hours == 1 ? "hour" : "hours")}".TrimEnd()
                    : "";
            if (enable && !_shell.Confirm(
                "Enable Schedule Override — Peldedex",
                "Pause Peldedex's automatic host sleep?",
                "While Schedule Override is enabled " + durationDescription + ", Peldedex skips its " +
                "automatic 1:00 AM host-sleep decision. The setting is durable. Timed choices " +
                "delay the next scheduled host sleep; All Night ends automatically at the next " +
                "configured wake time. External Wake-on-LAN and Windows Wake Timers remain " +
                "unchanged.\n\n" +
                "Disabling the override after a due time is non-retroactive: Peldedex will not " +
                "suddenly sleep this computer for a missed decision.\n\n" +
                "Enable Schedule Override?",
                "Enable Override",
                "Cancel",
                DsmDialogKind.Warning,
                false))
            {
                // Redraws the view from the unchanged status after a cancel.
                Render(status);
                _shell.Feedback("Schedule Override was not changed.", FeedbackKind.Info);
                return;
            }
            _shell.Feedback(
                enable
                    ? "Enabling the durable host Schedule Override…"
                    : "Disabling the host Schedule Override…",
                FeedbackKind.Warning);
            var result = await RunHostPowerProgressAsync(
                PipeOperation.SetScheduleOverride,
                new SetScheduleOverridePayload(
                    enable,
                    "Changed from Peldedex Desktop",
                    choice.DurationHours,
                    choice.AllNight),
                HostScheduleProgressSlot.ScheduleOverride);
            Render(result);
            _shell.Feedback(
                enable
                    ? "Schedule Override enabled " + durationDescription +
                      ". The automatic 1:00 AM host sleep is skipped while it is active; external Wake-on-LAN is unchanged."
                    : "Schedule Override disabled. The normal schedule resumes at its next future 1:00 AM decision; no missed sleep is applied retroactively.",
                FeedbackKind.Success);
        });
        public Task OpenPowerSettingsAsync() => _shell.RunUiOperationAsync(() =>
        {
            // Only an absolute ms-settings URI from the host status is opened. Anything else,
            // including a missing URI after a failed refresh, is rejected.
            if (string.IsNullOrWhiteSpace(PowerSettingsUri) || !Uri.TryCreate(PowerSettingsUri, UriKind.Absolute, out var uri) || !string.Equals(uri.Scheme, "ms-settings", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Windows Power & battery settings are not available from the current host status.");
            }
            // Shell execution is needed for Windows to route the ms-settings scheme to the
            // Settings app.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            _shell.Feedback("Opened Windows Power & battery settings. Peldedex did not change the active plan or sleep timeout.", FeedbackKind.Info);
            return Task.CompletedTask;
        });
        public Task ApplySleepTimeoutAsync(string input) => _shell.RunUiOperationAsync(async () =>
        {
            // Parsed minutes; 0 means Never.
            if (!NativePresentationRules.TryParseSleepMinutesInput(input, out var m)) throw new InvalidOperationException("Enter whole minutes for plugged-in idle sleep. Use 0 for Never.");
            // Status may be null here, before any successful refresh, so a fresh one is fetched.
            var powerStatus = Status ?? await _shell.Client.SendAsync<HostPowerStatus>(PipeOperation.GetHostPowerStatus);
            // The battery (DC) timeout is read so it can be sent back unchanged. For example, 900
            // seconds becomes 15 minutes through integer division, and a missing value becomes 0.
            var currentSeconds = powerStatus?.PowerPlan.DcIdleSleepTimeoutSeconds;
            var currentMinutes = currentSeconds.GetValueOrDefault() / 60u;

            // Unlike powerStatus, this reads only the cached Status, so no warning is added when
            // Status was fetched just above.
            var sleepWarning = Status?.SleepCapability?.SleepSupported == false ? "\n\nWindows currently reports that this computer has no supported sleep state. Peldedex can update the active power-plan values, but those values cannot make this VM sleep until its host/platform exposes a sleep state." : string.Empty;
            if (!_shell.Confirm("Change Windows idle sleep — Peldedex",
                "Apply inactivity sleep settings to the active Windows power plan?",
                $"Plugged in: {FormatSleepMinutes(m)}\n\nThis changes only the plugged-in value in the active Windows power plan through powercfg. Peldedex preserves the existing battery value. It is separate from Peldedex's fixed 1:00 AM scheduled sleep and does not immediately put the computer to sleep." + sleepWarning,
                "Apply Settings", "Cancel", DsmDialogKind.Warning, false)) { _shell.Feedback("Windows idle sleep settings were not changed.", FeedbackKind.Info); return; }

            _shell.Feedback(
                $"Applying Windows idle sleep — plugged in {FormatSleepMinutes(m)}; preserving the existing battery value…",
                FeedbackKind.Warning);
            // The payload carries the new plugged-in minutes together with the current battery
            // minutes.
            var response = await RunHostPowerProgressAsync(
                PipeOperation.SetHostWindowsSleepTimeout,
                new SetWindowsSleepTimeoutPayload(
                    m,
                    currentMinutes),
                HostScheduleProgressSlot.SleepTimeout);
            // The local-edit flag is cleared only after the host confirmed the change; a failure
            // leaves it set.
            PowerInputsDirty = false;
            Render(response);
            // The confirmation reports the AC timeout the host actually returned, not the value
            // entered. Feedback becomes a warning when the host reports no supported sleep state.
            _shell.Feedback(
                $"Windows idle sleep updated — plugged in {NativePresentationRules.FormatSleepTimeout(response.PowerPlan.AcIdleSleepTimeoutSeconds)}. {(response.SleepCapability?.SleepSupported == false ? "This computer currently reports no supported Windows sleep state, so the timeout cannot make sleep succeed." : "These inactivity settings remain separate from Peldedex's 1:00 AM scheduled sleep.")}",
                response.SleepCapability?.SleepSupported == false ? FeedbackKind.Warning : FeedbackKind.Success);
        });

        public void SleepTimeoutEdited()
        {
            // Marks the inputs as changed locally until ApplySleepTimeoutAsync succeeds.
            PowerInputsDirty = true;
            _shell.Feedback("Windows idle sleep values changed locally. Choose Apply idle sleep settings to change the active power plan.", FeedbackKind.Warning);
        }

        internal static string FormatSleepMinutes(uint minutes)
        {
            // 0 is shown as "Never"; any other value becomes, for example, "30 minutes".
            return minutes == 0 ? "Never" : $"{minutes} minutes";
        }

        /// <summary>
        /// Builds a coarse countdown from the current UTC time. A remaining time of zero or less
        /// reads "expiring now".
        /// </summary>
        internal static string FormatScheduleOverrideRemaining(DateTimeOffset expiresAtUtc)
        {
            var remaining = expiresAtUtc - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                return "expiring now";
            }

            // Rounding up means that 30 seconds left still shows "about 1m remaining".
            var totalMinutes = (long)Math.Ceiling(
                remaining.TotalMinutes);
            totalMinutes = Math.Max(1L, totalMinutes);
            // 1440 is minutes per day. For 1 day 2 hours 30 minutes 10 seconds, the ceiling gives
            // 1591, so days=1 and hours=151/60=2.
            var days = totalMinutes / 1440L;
            var hours = totalMinutes % 1440L / 60L;
            var minutes = totalMinutes % 60L;
            // Only the two largest units are shown. The example above reads "about 1d 2h
            // remaining", with its 31 minutes dropped.
            return days > 0L
                ? $"about {days}d {hours}h remaining"
                : hours > 0L
                    ? $"about {hours}h {minutes}m remaining"
                    : $"about {minutes}m remaining";
        }
}
