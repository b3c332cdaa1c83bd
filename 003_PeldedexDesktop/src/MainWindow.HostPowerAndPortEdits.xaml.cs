/*
 * Drives the host power and Managed Ports parts of the main window. Button handlers run inside
 * RunUiOperationAsync, send a pipe request through _client and draw the returned HostPowerStatus
 * or ManagedPortsStatus into the controls. RenderHostPowerStatus is the shared sink for the
 * refresh path and for each power action, and it caches the status in _hostPowerStatus, which the
 * override toggle reads to choose between enabling and disabling. The _populating… flags are
 * raised while code itself writes into controls, so that change handlers can tell those writes
 * apart from user edits. _powerInputsDirty keeps a refresh from overwriting an edited sleep
 * timeout, and _managedPortsEditor tracks edit revisions, so a save clears the password only if no
 * newer edit arrived meanwhile.
 */
using Peldedex.Core.Updates;
using Peldedex.Core.Ipc;
using Peldedex.Core.Guard;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Networking;
using Peldedex.Core.Networking.Guarding;
using Peldedex.Core.Power;
using Peldedex.Core.Security;
using Peldedex.Core.Wol;
using System.Diagnostics;
using System.Globalization;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Controls = System.Windows.Controls;
using Media = System.Windows.Media;
using Automation = System.Windows.Automation;
using UiAutomationProperties = System.Windows.Automation.AutomationProperties;

namespace Peldedex.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Flips the override to the opposite of the cached host state. A duration is read from the
    /// combo box only when enabling. Disabling sends a selection with no hours and no All Night, so
    /// its description is empty.
    /// </summary>
    private async void ScheduleOverrideButton_Click(object sender, RoutedEventArgs e) => await RunUiOperationAsync(async () =>
    {
        // Falls back to a live request when nothing has been rendered yet, or after a failed
        // refresh has cleared the cache.
        var current = _hostPowerStatus ?? await _client.SendAsync<HostPowerStatus>(PipeOperation.GetHostPowerStatus);
        var enable = !current.Override.Enabled;
        var selection = enable
            ? GetSelectedScheduleOverrideSelection()
            : new ScheduleOverrideSelection(null, false);
        // Builds the duration wording used in both the dialog and the final feedback. For example,
        // 1 gives "for 1 hour" and 4 gives "for 4 hours".
        var durationDescription = selection.AllNight
            ? "through the next configured wake time (All Night)"
            : selection.DurationHours is { } hours
                ? $"for {hours} {(hours == 1 ? "hour" : "hours")}".TrimEnd()
                : string.Empty;
        // Only enabling asks for confirmation. Disabling goes straight to the request.
        if (enable &&
            !DsmDialogWindow.Confirm(
                this,
                "Enable Schedule Override — Peldedex",
                "Pause Peldedex's automatic host sleep?",
                "While Schedule Override is enabled " + durationDescription +
                ", Peldedex skips its automatic 1:00 AM host-sleep decision. The setting is durable. Timed choices delay the next scheduled host sleep; All Night ends automatically at the next configured wake time. External Wake-on-LAN and Windows Wake Timers remain unchanged.\n\nDisabling the override after a due time is non-retroactive: Peldedex will not suddenly sleep this computer for a missed decision.\n\nEnable Schedule Override?",
                "Enable Override",
                DsmDialogKind.Warning,
                "Cancel"))
        {
            // Re-renders the cached status so that the toggle button's IsChecked, which the click
            // may already have flipped, is set back to the host's real state.
            RenderHostPowerStatus(current);
            SetFeedback("Schedule Override was not changed.", FeedbackKind.Info);
            return;
        }

        SetFeedback(
            enable
                ? "Enabling the durable host Schedule Override…"
                : "Disabling the host Schedule Override…",
            FeedbackKind.Warning);
        // The host returns the resulting status, and that status is rendered rather than the local
        // choice being assumed.
        var status = await _client.SendAsync<SetScheduleOverridePayload, HostPowerStatus>(
            PipeOperation.SetScheduleOverride,
            new SetScheduleOverridePayload(
                enable,
                "Changed from Peldedex Desktop",
                selection.DurationHours,
                selection.AllNight));
        RenderHostPowerStatus(status);
        SetFeedback(
            enable
                ? "Schedule Override enabled " + durationDescription +
                    ". The automatic 1:00 AM host sleep is skipped while it is active; external Wake-on-LAN is unchanged."
                : "Schedule Override disabled. The normal schedule resumes at its next future 1:00 AM decision; no missed sleep is applied retroactively.",
            FeedbackKind.Success);
    });


    /// <summary>
    /// Maps the selected item's Tag to a selection. The tag "all-night" (any case) means All Night.
    /// Otherwise the tag must be plain digits that the policy allows. Any other tag, such as
    /// "never", throws, and because this runs before the dialog, no request is sent.
    /// </summary>
    private ScheduleOverrideSelection GetSelectedScheduleOverrideSelection()
    {
        var selectedTag = (ScheduleOverrideDurationComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        if (string.Equals(selectedTag, "all-night", StringComparison.OrdinalIgnoreCase))
        {
            return new ScheduleOverrideSelection(null, true);
        }

        // NumberStyles.None rejects signs, whitespace and separators, so only a bare digit string
        // such as "4" parses.
        if (int.TryParse(
                selectedTag,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var hours) &&
            ScheduleOverrideDurationPolicy.IsAllowed(hours))
        {
            return new ScheduleOverrideSelection(hours, false);
        }

        throw new InvalidOperationException("Select a supported Schedule Override duration.");
    }

    /// <summary>
    /// Rounds the time left up to whole minutes, then splits it into days, hours and minutes. For
    /// example, 90.2 minutes becomes 91, shown as "about 1h 31m remaining". 1500 minutes gives 1
    /// day and 1 hour, and the leftover minutes are dropped once days are shown.
    /// </summary>
    private static string FormatScheduleOverrideRemaining(DateTimeOffset expiresAtUtc)
    {
        var remaining = expiresAtUtc - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            return "expiring now";
        }

        // Thirty seconds left gives a ceiling of 1, so the result is "about 1m remaining" rather
        // than zero.
        var totalMinutes = Math.Max(1L, (long)Math.Ceiling(remaining.TotalMinutes));
        var days = totalMinutes / 1440L;
        var hours = (totalMinutes % 1440L) / 60L;
        var minutes = totalMinutes % 60L;
        if (days > 0L)
        {
            return $"about {days}d {hours}h remaining";
        }

        return hours > 0L ? $"about {hours}h {minutes}m remaining" : $"about {minutes}m remaining";
    }

    /// <summary>
    /// Opens only the settings URI taken from the last rendered status. That URI must be absolute
    /// and use the ms-settings scheme; otherwise the operation fails with a message.
    /// </summary>
    private async void OpenPowerSettingsButton_Click(object sender, RoutedEventArgs e) =>
        await RunUiOperationAsync(() =>
        {
            if (string.IsNullOrWhiteSpace(_powerSettingsUri) ||
                !Uri.TryCreate(_powerSettingsUri, UriKind.Absolute, out var uri) ||
                !string.Equals(uri.Scheme, "ms-settings", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "Windows Power & battery settings are not available from the current host status.");
            }

            // UseShellExecute makes Windows hand the URI to its registered protocol handler
            // instead of treating it as an executable path.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            SetFeedback(
                "Opened Windows Power & battery settings. Peldedex did not change the active plan or sleep timeout.",
                FeedbackKind.Info);
            // The body is synchronous, so it returns a completed task to fit the async delegate
            // that RunUiOperationAsync expects.
            return Task.CompletedTask;
        });

    /// <summary>
    /// Sends only the AC idle-sleep minutes, with 0 meaning Never, together with the current UI
    /// language code. The battery timeout is not part of the payload.
    /// </summary>
    private async void ApplySleepTimeoutButton_Click(object sender, RoutedEventArgs e) =>
        await RunUiOperationAsync(async () =>
        {
            // Parsed before the dialog opens, so the confirmation shows exactly the value that
            // will be sent.
            var acMinutes = NativePresentationRules.ParseSleepMinutesInput(AcSleepMinutesInput.Text);
            if (!DsmDialogWindow.Confirm(
                    this,
                    "Apply idle-sleep settings — Peldedex",
                    "Apply the idle-sleep values below?",
                    "The matching values are " +
                        (acMinutes == 0
                            ? "Never"
                            : acMinutes + " minutes") +
                        " while the computer is plugged in. Peldedex preserves Windows' existing battery timeout. These values apply only while the same Windows power plan remains active. Peldedex does not create a Wake Timer, change Wake-on-LAN or automatically sleep the computer now.",
                    "Apply Settings",
                    DsmDialogKind.Warning,
                    "Cancel"))
            {
                SetFeedback("Windows idle-sleep values were not changed.", FeedbackKind.Info);
                return;
            }

            SetFeedback("Applying the edited idle-sleep values…", FeedbackKind.Warning);
            var status = await _client.SendAsync<
                AdjustPowerPlanSleepPayload,
                HostPowerStatus>(
                PipeOperation.AdjustPowerPlanSleep,
                new AdjustPowerPlanSleepPayload(
                    acMinutes,
                    Localization.CurrentLanguageCode));
            RenderHostPowerStatus(status);
            // The flag is cleared only after rendering. This render therefore still sees the field
            // as dirty and leaves the typed text and its highlight in place; the next render
            // refills them from the host.
            _powerInputsDirty = false;
            SetFeedback(
                acMinutes == 0
                    ? "Windows AC idle sleep was disabled while preserving the current battery timeout. Peldedex did not sleep or wake the computer."
                    : "Windows AC idle-sleep timeout was updated while preserving the current battery timeout. Peldedex did not sleep or wake the computer.",
                FeedbackKind.Success);
        });

    /// <summary>
    /// Ignores writes made by code (_populatingPowerInputs) and events raised before the window has
    /// loaded. Any other edit marks the power inputs dirty and highlights the box that changed.
    /// </summary>
    private void SleepTimeoutInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_populatingPowerInputs || !IsLoaded)
        {
            return;
        }

        _powerInputsDirty = true;
        if (sender is TextBox input)
        {
            input.Background = _dirtyInputBrush;
            input.BorderBrush = (Media.Brush)FindResource("WarningBrush");
        }

        SetFeedback(
            "Windows idle sleep values changed locally. Choose Apply idle sleep settings to change the active power plan.",
            FeedbackKind.Warning);
    }

    /// <summary>
    /// Throttled refresh. NativePresentationRules decides from the in-progress flag, the last
    /// attempt time and force whether to ask the host at all. On failure, the section falls back to
    /// placeholder text instead of throwing.
    /// </summary>
    private async Task RefreshHostPowerStatusBestEffortAsync(bool force = false)
    {
        var now = DateTimeOffset.UtcNow;
        if (!NativePresentationRules.ShouldRequestHostPowerRefresh(
                _hostPowerRefreshInProgress,
                _lastHostPowerRefreshAttemptUtc,
                now,
                force))
        {
            return;
        }

        // Both values are set before the await, so a call that overlaps this one sees the refresh
        // as already running.
        _hostPowerRefreshInProgress = true;
        _lastHostPowerRefreshAttemptUtc = now;
        try
        {
            var status = await _client.SendAsync<HostPowerStatus>(PipeOperation.GetHostPowerStatus);
            RenderHostPowerStatus(status);
        }
        catch (Exception ex)
        {
            // Dropping the cached status and URI makes the override toggle fetch live state next
            // time, and makes the power-settings button fail with its message.
            _hostPowerStatus = null;
            _powerSettingsUri = null;
            HostScheduleStatusText.Text = "Host schedule unavailable";
            HostScheduleStatusText.Foreground = (Media.Brush)FindResource("WarningBrush");
            HostScheduleStatusBullet.Background = (Media.Brush)FindResource("WarningBrush");
            HostScheduleStatusBullet.Effect = null;
            SchedulePlanText.Text = "The local engine did not return host schedule and power-plan status.";
            NextSleepText.Text = "—";
            NextWakeText.Text = "—";
            LastScheduleDecisionText.Text = ex.Message;
            ExternalWakeDetailText.Text =
                "Peldedex has not changed sleep, Wake-on-LAN or Windows power settings.";
            ActivePowerPlanText.Text = "Unavailable";
            PowerPlanDetailText.Text = ex.Message;
            SleepCapabilityText.Text = "Windows sleep capability unavailable";
            SleepCapabilityText.Foreground = (Media.Brush)FindResource("WarningBrush");
            WakeTimerStatusText.Text = "Windows wake-timer status unavailable";
            // The input is cleared under the populating flag so that SleepTimeoutInput_TextChanged
            // does not treat the clear as a user edit. It is cleared even if it held unsaved text.
            _populatingPowerInputs = true;
            AcSleepMinutesInput.Clear();
            _populatingPowerInputs = false;
            SetActionButtonsEnabled(!_busy);
        }
        finally
        {
            // Reset in finally so that a failed request does not block every later refresh.
            _hostPowerRefreshInProgress = false;
        }
    }

    /// <summary>
    /// Stamping the attempt time here means that status returned by an action also counts toward
    /// the refresh throttle.
    /// </summary>
    private void RenderHostPowerStatus(HostPowerStatus status)
    {
        _lastHostPowerRefreshAttemptUtc = DateTimeOffset.UtcNow;
        _hostPowerStatus = status;
        RunMissedScheduleButton.Visibility = NativePresentationRules.CanRunMissedSchedule(status)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The missed-schedule button can be visible yet disabled when the service is offline.
        RunMissedScheduleButton.IsEnabled = _serviceOnline &&
                                            NativePresentationRules.CanRunMissedSchedule(status);
        _powerSettingsUri = status.PowerPlan.SettingsUri;
        var allDay = status.Schedule.AllDay;
        var scheduleEnabled = status.Schedule.Enabled;
        var overrideActive = status.Override.Enabled;
        // Precedence: All Day wins over a disabled schedule, and a disabled schedule wins over an
        // active override.
        HostScheduleStatusText.Text = allDay
            ? "All Day availability"
            : (!scheduleEnabled
                ? "Daily host sleep disabled"
                : overrideActive
                    ? "Daily host sleep paused by Override"
                    : "Daily host sleep active");
        // One color serves All Day or a disabled schedule, a second serves an active override, and
        // a third serves normal daily sleep. The same brush colors both the text and the bullet.
        var hostScheduleColor = allDay || !scheduleEnabled
            ? Color.FromRgb(170, 183, 201)
            : overrideActive
                ? Color.FromRgb(240, 200, 108)
                : Color.FromRgb(93, 224, 146);
        var hostScheduleBrush = new Media.SolidColorBrush(hostScheduleColor);
        HostScheduleStatusText.Foreground = hostScheduleBrush;
        HostScheduleStatusBullet.Background = hostScheduleBrush;
        // The glow depends only on Schedule.Enabled, so it also shows while All Day is on.
        HostScheduleStatusBullet.Effect = scheduleEnabled
            ? CreateGlow(hostScheduleColor, 13, 0.85)
            : null;

        // Raised while the schedule controls are set from host data, so that their change events
        // can be told apart from user edits.
        _populatingHostSchedule = true;
        try
        {
            AllDayToggleButton.IsChecked = allDay;
            // All Day and the override exclude each other. The All Day toggle is locked while an
            // override is active, and the override button is locked during All Day further below.
            AllDayToggleButton.IsEnabled = !overrideActive && !_busy;
            AllDayToggleButton.ToolTip = overrideActive
                ? "All Day is unavailable while Schedule Override is active. Turn off Schedule Override first."
                : "All Day keeps the host available continuously. Turn it off to show the daily wake and sleep schedule.";
            ScheduledConfigurationPanel.Visibility = allDay ? Visibility.Collapsed : Visibility.Visible;
            ScheduledStatusPanel.Visibility = allDay ? Visibility.Collapsed : Visibility.Visible;
            // Relies on the combo's item order: index 1 is the Windows timer, and index 0 is used
            // for any other mode.
            WakeModeComboBox.SelectedIndex = status.Schedule.WakeMode == HostWakeMode.WindowsTimer ? 1 : 0;
            SelectScheduleTime(WakeTimeComboBox, status.Schedule.ExternalWakeTargetLocalTime);
            SelectScheduleTime(SleepTimeComboBox, status.Schedule.SleepLocalTime);
        }
        finally
        {
            _populatingHostSchedule = false;
        }

        SchedulePlanText.Text = allDay
            ? "All Day · no Peldedex sleep or wake schedule"
            : $"Sleep at {status.Schedule.SleepLocalTime:h:mm tt} · {(status.Schedule.WakeMode == HostWakeMode.WindowsTimer ? "Windows Wake Timer" : "external Wake-on-LAN")} at {status.Schedule.ExternalWakeTargetLocalTime:h:mm tt}";
        // Without a next sleep time, a schedule that is enabled and not All Day reports whether an
        // override is pausing it; otherwise it reads Disabled.
        NextSleepText.Text = status.Schedule.NextSleepLocal is { } nextSleep
            ? nextSleep.ToLocalTime()
                .ToString("ddd, MMM d · h:mm tt")
            : (!allDay && scheduleEnabled
                ? (overrideActive
                    ? "Paused by Override"
                    : "Not scheduled")
                : "Disabled");
        WakeLabelText.Text = status.Schedule.WakeMode == HostWakeMode.WindowsTimer
            ? "Windows wake"
            : "External wake";
        NextWakeText.Text = allDay
            ? "Not scheduled"
            : status.Schedule.NextExternalWakeTargetLocal.ToLocalTime()
                .ToString("ddd, MMM d · h:mm tt");
        // Composes "decision · local time — detail". The time part is left out when no decision
        // time was reported.
        LastScheduleDecisionText.Text = NativePresentationRules.FormatHostSleepDecision(
            status.Schedule.LastDecision) +
            (status.Schedule.LastDecisionAtUtc is null
                ? string.Empty
                : " · " + status.Schedule.LastDecisionAtUtc.Value.ToLocalTime().ToString("g")) +
            " — " + status.Schedule.LastDecisionDetail;
        ExternalWakeDetailText.Text = status.Schedule.ExternalWakeDetail;

        ScheduleOverrideBadgeText.Text = overrideActive ? "Override ON" : "Override OFF";
        ScheduleOverrideButton.IsChecked = overrideActive;
        ScheduleOverrideBadge.Background = new Media.SolidColorBrush(
            overrideActive
                ? Color.FromRgb(90, 71, 27)
                : Color.FromRgb(36, 55, 84));
        ScheduleOverrideBadge.BorderBrush = overrideActive
            ? (Media.Brush)FindResource("WarningBrush")
            : (Media.Brush)FindResource("LineBrush");
        ScheduleOverrideCard.BorderBrush = ScheduleOverrideBadge.BorderBrush;
        // A timed override shows its expiry and the time left. It also selects the duration it was
        // started with: for example, enabled at 8:00 and expiring at 12:00 rounds to 4 hours, and
        // "4" is selected only if the policy allows 4.
        if (overrideActive && status.Override.ExpiresAtUtc is { } expiresAt)
        {
            ScheduleOverrideDetailText.Text =
                $"Expires {expiresAt.ToLocalTime():g} · {FormatScheduleOverrideRemaining(expiresAt)}. " +
                "The 1:00 AM automatic sleep is skipped while active; external Wake-on-LAN is unchanged.";
            if (status.Override.EnabledAtUtc is { } enabledAt)
            {
                var hours = (int)Math.Round((expiresAt - enabledAt).TotalHours);
                if (ScheduleOverrideDurationPolicy.IsAllowed(hours))
                {
                    ScheduleOverrideDurationComboBox.SelectedValue =
                        hours.ToString(CultureInfo.InvariantCulture);
                }
            }
        }
        else
        {
            // An active override with no expiry selects "never" in the duration combo.
            ScheduleOverrideDetailText.Text = overrideActive
                ? "Active since " + status.Override.EnabledAtUtc?.ToLocalTime().ToString("g") +
                    " · no automatic expiry. The 1:00 AM automatic sleep is skipped; external Wake-on-LAN is unchanged."
                : string.Empty;
            if (overrideActive)
            {
                ScheduleOverrideDurationComboBox.SelectedValue = "never";
            }
        }

        ScheduleOverrideDetailText.Visibility = overrideActive ? Visibility.Visible : Visibility.Collapsed;
        ScheduleOverrideBadge.ToolTip = !overrideActive
            ? "The persistent override is off. Disabling it never applies a missed 1:00 AM sleep retroactively."
            : status.Override.ExpiresAtUtc is { } expires
                ? $"The timed override is on until {expires.ToLocalTime():g}. Peldedex skips automatic host sleep while it is active; external Wake-on-LAN is unchanged."
                : "The persistent override is on with no automatic expiry. Peldedex skips automatic host sleep until you disable it; external Wake-on-LAN is unchanged.";
        // ANDed with the button's current state, so this line can only disable it, never enable
        // it.
        ScheduleOverrideButton.IsEnabled = ScheduleOverrideButton.IsEnabled && !allDay;
        ScheduleOverrideButton.ToolTip = allDay
            ? "Schedule Override is unavailable while All Day is active. Turn off All Day first."
            : "Enable or disable Schedule Override for the configured duration.";
        // The duration is locked while an override is active, because it is sent only when
        // enabling.
        ScheduleOverrideDurationComboBox.IsEnabled = ScheduleOverrideButton.IsEnabled && !overrideActive;

        ActivePowerPlanText.Text = status.PowerPlan.IsAvailable
            ? (status.PowerPlan.ActivePlanName ?? "Windows power plan")
            : "Unavailable";
        // While the user has unsaved edits, the AC timeout box is not refilled, so a background
        // refresh cannot wipe out a value being typed.
        if (!_powerInputsDirty)
        {
            _populatingPowerInputs = true;
            try
            {
                            AcSleepMinutesInput.Text = NativePresentationRules.FormatSleepMinutesInput(
                                    status.PowerPlan.AcIdleSleepTimeoutSeconds);
                            AcSleepMinutesInput.Background = _normalInputBrush;
                            AcSleepMinutesInput.BorderBrush = (Media.Brush)FindResource("LineBrush");
            }
            finally
            {
                _populatingPowerInputs = false;
            }
        }
        PowerPlanDetailText.Text = status.PowerPlan.Detail;
        SleepCapabilityText.Text = status.SleepCapability is null
            ? "Windows sleep capability not reported"
            : (status.SleepCapability.SleepSupported
                ? "Windows reports a supported sleep state"
                : "Windows reports no supported sleep state");
        // Red-style brush when sleep is reported unsupported, good brush when supported, and
        // warning brush when nothing is reported.
        SleepCapabilityText.Foreground = status.SleepCapability?.SleepSupported == false
            ? (Media.Brush)FindResource("BadBrush")
            : status.SleepCapability?.SleepSupported == true
                ? (Media.Brush)FindResource("GoodBrush")
                : (Media.Brush)FindResource("WarningBrush");
        ToolTipService.SetToolTip(
            SleepCapabilityText,
            status.SleepCapability?.Detail ?? "The local engine did not report Windows sleep capability details.");
        // A missing active timer count is shown as "unknown".
        WakeTimerStatusText.Text = status.WakeTimers is null
            ? "Wake-timer policy not reported"
            : $"Wake timers — AC {status.WakeTimers.AcPolicy}, battery {status.WakeTimers.DcPolicy}, active {status.WakeTimers.ActiveTimerCount?.ToString() ?? "unknown"}. {status.WakeTimers.Detail}";
        SetActionButtonsEnabled(!_busy);
    }

    /// <summary>
    /// Selects the item whose Tag is an equal TimeOnly. If no item matches, the current selection
    /// is left unchanged.
    /// </summary>
    private static void SelectScheduleTime(ComboBox comboBox, TimeOnly time)
    {
        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is TimeOnly itemTime && itemTime == time)
            {
                comboBox.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// Renders 0 as "Never" and any other value as a count of minutes.
    /// </summary>
    private static string FormatSleepMinutes(uint minutes) =>
        minutes == 0 ? "Never" : $"{minutes} minutes";

    /// <summary>
    /// Saves the Managed Ports form, then renders the inspected status the host returns. The
    /// revision is captured before the await, so edits made while the save is in flight can be
    /// detected afterward.
    /// </summary>
    private async void SaveManagedPortsButton_Click(object sender, RoutedEventArgs e) =>
        await RunUiOperationAsync(async () =>
        {
            var submittedRevision = _managedPortsEditor.Revision;
            // Disposed when the lambda ends, which closes the detection watch whether the save
            // succeeds or throws.
            using var detectionWatch = WatchManagedPortsDetection();
            var status = await _client.SendAsync<SaveManagedPortsConfigurationPayload, ManagedPortsStatus>(
                PipeOperation.SaveManagedPortsConfiguration,
                new SaveManagedPortsConfigurationPayload(new ManagedPortsSavePayload(
                    new ManagedPortsConfiguration
                    {
                        Enabled = ManagedPortsEnabledCheckBox.IsChecked == true,
                        RouterAddress = ManagedPortsRouterAddressText.Text,
                        RouterUserName = ManagedPortsUserNameText.Text,
                        LastMatchedRouterDriverId = _managedPortsStatus?.Configuration.LastMatchedRouterDriverId ?? string.Empty
                    },
                    ManagedPortsPasswordBox.Password,
                    false)));
            // Only if the editor accepts the submitted revision is the password box cleared. The
            // populating flag keeps the clear from being recorded as a new edit.
            if (_managedPortsEditor.AcceptSaved(submittedRevision))
            {
                _populatingManagedPorts = true;
                try
                {
                    ManagedPortsPasswordBox.Clear();
                }
                finally
                {
                    _populatingManagedPorts = false;
                }
            }

            RenderManagedPorts(status);
            // IsDirty is read after AcceptSaved, so edits typed during the save are reported as
            // still unsaved.
            SetFeedback(
                _managedPortsEditor.IsDirty
                    ? "Managed Ports settings were saved; your newer edits are still unsaved."
                    : status.Configuration.Enabled
                        ? "Managed Ports configuration was saved and inspected."
                        : "Managed Ports was turned off. Existing DD-WRT rules were left unchanged.",
                FeedbackKind.Success);
        });

    /// <summary>
    /// Forces a refresh, bypassing any throttle inside RefreshManagedPortsBestEffortAsync.
    /// </summary>
    private async void RefreshManagedPortsButton_Click(object sender, RoutedEventArgs e) =>
        await RefreshManagedPortsBestEffortAsync(force: true);

    private async void ApplyManagedPortsButton_Click(object sender, RoutedEventArgs e)
    {
        // The guard runs before RunUiOperationAsync, so no operation starts when the saved rules
        // cannot be used.
        if (!CanUseSavedManagedPortsRules())
        {
            return;
        }

        await RunUiOperationAsync(async () =>
        {
            using var detectionWatch = WatchManagedPortsDetection();
            var status = await _client.SendAsync<ApplyManagedPortsPayload, ManagedPortsStatus>(
                PipeOperation.ApplyManagedPorts,
                new ApplyManagedPortsPayload(new ManagedPortsApplyPayload(true)));
            RenderManagedPorts(status);
            SetFeedback(
                "DD-WRT managed port rules were applied. Review conflicts that require manual removal.",
                FeedbackKind.Success);
        });
    }

    private void ManagedPortsModeChanged(object sender, RoutedEventArgs e) =>
        ManagedPortsConfigurationChanged(sender, e);

    /// <summary>
    /// Shared handler for the form's change events. Writes made by code are ignored; real edits are
    /// recorded in the editor and the controls are updated again.
    /// </summary>
    private void ManagedPortsConfigurationChanged(object sender, RoutedEventArgs e)
    {
        if (_populatingManagedPorts)
        {
            return;
        }

        _managedPortsEditor.MarkChanged();
        UpdateManagedPortsEditorControls();
    }

    /// <summary>
    /// Greys out and locks the router fields when management is unchecked. Refresh, apply and each
    /// take-over button follow the editor's CanUseSavedRules for the current checkbox state.
    /// </summary>
    private void UpdateManagedPortsEditorControls()
    {
        var enabled = ManagedPortsEnabledCheckBox.IsChecked == true;
        ManagedPortsRouterAddressText.IsEnabled = enabled;
        ManagedPortsUserNameText.IsEnabled = enabled;
        ManagedPortsPasswordBox.IsEnabled = enabled;
        ManagedPortsRouterStripPanel.Opacity = enabled ? 1 : 0.62;
        ManagedPortsRouterAddressText.Opacity = enabled ? 1 : 0.62;
        ManagedPortsUserNameText.Opacity = enabled ? 1 : 0.62;
        ManagedPortsRouterAddressText.Cursor = enabled ? Cursors.IBeam : Cursors.No;
        ManagedPortsUserNameText.Cursor = enabled ? Cursors.IBeam : Cursors.No;
        SaveManagedPortsButton.Content = enabled ? "Save and inspect" : "Save Managed Ports setting";
        var canUseSavedRules = _managedPortsEditor.CanUseSavedRules(enabled);
        RefreshManagedPortsButton.IsEnabled = canUseSavedRules;
        ApplyManagedPortsButton.IsEnabled = canUseSavedRules;
        foreach (var button in _managedPortsTakeOverButtons)
        {
            button.IsEnabled = canUseSavedRules;
        }

        // The draft notice appears only while the editor holds unsaved changes. Its wording
        // depends on whether saving will turn management on or off.
        ManagedPortsDraftNotice.Visibility = _managedPortsEditor.IsDirty
            ? Visibility.Visible
            : Visibility.Collapsed;
        ManagedPortsDraftNotice.Text = enabled
            ? "Unsaved changes. Choose Save and inspect before refreshing or changing router rules."
            : "Unsaved changes. Choose Save Managed Ports setting to turn management off. Existing router rules will be left unchanged.";
    }
}
