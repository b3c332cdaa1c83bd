/*
 * Holds small row records for the window's lists and two save handlers for host power settings.
 * Each handler reads its inputs from the window's controls, sends one request through `_client`,
 * then renders the returned `HostPowerStatus` and sets feedback from it. Errors are not caught for
 * good: bad idle-sleep input throws before any request, and a failed schedule save marks its
 * validation text and then rethrows to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Peldedex.Core.Activity;
using Peldedex.Core.Continuity;
using Peldedex.Core.Health;
using Peldedex.Core.Ipc;
using Peldedex.Core.Network;
using Peldedex.Core.Power;
using Peldedex.Core.Runtime;

namespace Peldedex.Desktop;

public partial class MainWindow : Window
{
    private sealed partial record ActivityEntry(
        string Time,
        string Title,
        string Detail,
        string Evidence,
        Visibility EvidenceVisibility,
        double Opacity,
        Brush AccentBrush,
        string CompactText,
        Guid? RecordId = null,
        DateTimeOffset? OccurredAt = null,
        Guid? RelatedGuardRunId = null,
        PeldedexActivityOperation? Operation = null,
        PeldedexActivityOrigin? Origin = null,
        string OriginLabel = "",
        bool IsActivelyExpanded = false)
    {
        /// <summary>
        /// Redeclaring the positional parameter as a get/set property lets the expanded state
        /// change on an existing entry, while the other positional members stay init-only.
        /// </summary>
        public bool IsActivelyExpanded { get; set; } = IsActivelyExpanded;
    }

    private sealed record HealthSignalEntry(
        string Name,
        string Symbol,
        string Detail,
        Brush Brush);

    private sealed record InstallationNetworkGraphBar(double Height);

    private sealed record TerminalShutdownRetry(
        PipeOperation Operation,
        IReadOnlyList<string> RunningServerNames);

    private async Task SaveWindowsSleepTimeoutsAsync()
    {
        // On a parse failure this throws before any dialog or request, so nothing is changed and
        // the caller must handle the exception.
        if (!NativePresentationRules.TryParseSleepMinutesInput(
                AcSleepMinutesInput.Text,
                out var acMinutes))
        {
            throw new InvalidOperationException("Enter whole minutes for plugged-in idle sleep. Use 0 for Never.");
        }

        // The battery value is resent as it is, truncated to whole minutes by integer division.
        // For example, 900 seconds gives 15 and 90 seconds gives 1. With no status loaded, 0 is
        // sent.
        var dcMinutes = (_hostPowerStatus?.PowerPlan.DcIdleSleepTimeoutSeconds ?? 0) / 60;
        // The note is added only when sleep support is reported as false; a missing status or
        // capability adds nothing.
        var limitationDetail = _hostPowerStatus?.SleepCapability?.SleepSupported == false
            ? "\n\nWindows currently reports that this computer has no supported sleep state. Peldedex can update the active power-plan values, but those values cannot make this VM sleep until its host/platform exposes a sleep state."
            : string.Empty;

        if (!DsmDialogWindow.Confirm(
                this,
                "Change Windows idle sleep — Peldedex",
                "Apply inactivity sleep settings to the active Windows power plan?",
                "Plugged in: " + FormatSleepMinutes(acMinutes) +
                "\n\nThis changes only the plugged-in value in the active Windows power plan through powercfg. Peldedex preserves the existing battery value. It is separate from Peldedex's fixed 1:00 AM scheduled sleep and does not immediately put the computer to sleep." + limitationDetail,
                "Apply Settings",
                DsmDialogKind.Warning))
        {
            // Cancelling returns without clearing `_powerInputsDirty`, so the edited inputs remain
            // marked as unsaved.
            SetFeedback("Windows idle sleep settings were not changed.", FeedbackKind.Info);
            return;
        }

        SetFeedback(
            "Applying Windows idle sleep — plugged in " + FormatSleepMinutes(acMinutes) +
            "; preserving the existing battery value…",
            FeedbackKind.Warning);

        // If the request throws, the flag below stays set and the warning feedback stays shown
        // while the exception reaches the caller.
        var hostStatus = await _client.SendAsync<SetWindowsSleepTimeoutPayload, HostPowerStatus>(
            PipeOperation.SetWindowsSleepTimeout,
            new SetWindowsSleepTimeoutPayload(acMinutes, dcMinutes));
        // The flag is cleared only after the service has returned a status.
        _powerInputsDirty = false;
        RenderHostPowerStatus(hostStatus);
        // The message uses the AC timeout from the returned status rather than the typed input, so
        // it shows what was actually applied.
        SetFeedback(
            "Windows idle sleep updated — plugged in " +
            NativePresentationRules.FormatSleepTimeout(
                hostStatus.PowerPlan.AcIdleSleepTimeoutSeconds) + ". " +
            (hostStatus.SleepCapability?.SleepSupported == false
                ? "This computer currently reports no supported Windows sleep state, so the timeout cannot make sleep succeed."
                : "These inactivity settings remain separate from Peldedex's 1:00 AM scheduled sleep."),
            hostStatus.SleepCapability?.SleepSupported == false
                ? FeedbackKind.Warning
                : FeedbackKind.Success);
    }

    private async Task SaveHostScheduleAsync()
    {
        var allDay = AllDayToggleButton.IsChecked == true;
        // Only an item tagged "WindowsWakeTimers" selects Windows wake timers. No selection, or
        // any other tag, falls back to the Peldedex schedule.
        var mode = WakeModeComboBox.SelectedItem is ComboBoxItem wakeItem &&
                   wakeItem.Tag?.ToString() == "WindowsWakeTimers"
            ? HostWakeMode.WindowsWakeTimers
            : HostWakeMode.PeldedexSchedule;
        // If no item is selected or its Tag is not a `TimeOnly`, wake defaults to 13:00. Sleep
        // below falls back to 1:00 in the same way.
        var wakeTime = WakeTimeComboBox.SelectedItem is ComboBoxItem selectedWake &&
                       selectedWake.Tag is TimeOnly selectedWakeTime
            ? selectedWakeTime
            : new TimeOnly(13, 0);
        var sleepTime = SleepTimeComboBox.SelectedItem is ComboBoxItem selectedSleep &&
                        selectedSleep.Tag is TimeOnly selectedSleepTime
            ? selectedSleepTime
            : new TimeOnly(1, 0);

        // The colour is reset because an earlier failed save leaves the text in Salmon.
        HostScheduleValidationText.Foreground =
            (Brush)FindResource("MutedBrush");
        // Windows sleep support and wake-timer policy are checked only for a timed
        // Windows-wake-timer schedule. All Day or the Peldedex schedule just saves.
        HostScheduleValidationText.Text =
            allDay || mode != HostWakeMode.WindowsWakeTimers
                ? "Saving the host availability schedule…"
                : "Checking Windows sleep support and wake-timer policy, then arming the timer…";
        SetFeedback(HostScheduleValidationText.Text, FeedbackKind.Info);
        HostPowerStatus hostStatus;
        try
        {
            hostStatus = await _client.SendAsync<SetHostSchedulePayload, HostPowerStatus>(
                PipeOperation.SetHostSchedule,
                new SetHostSchedulePayload(allDay, mode, wakeTime, sleepTime));
        }
        catch (Exception exception)
        {
            // The error text stays visible after the rethrow, so the panel shows the failure even
            // if the caller only reports it elsewhere.
            HostScheduleValidationText.Foreground = Brushes.Salmon;
            HostScheduleValidationText.Text = "Schedule save was not confirmed. " + exception.Message;
            throw;
        }
        RenderHostPowerStatus(hostStatus);
        // Only a timed wake-timer schedule shows the service's `ExternalWakeDetail`; the other
        // cases state that Windows settings were left alone.
        HostScheduleValidationText.Text =
            allDay || mode != HostWakeMode.WindowsWakeTimers
                ? "Schedule saved. Windows settings were not changed."
                : hostStatus.Schedule.ExternalWakeDetail;
        // The All Day message depends on `Override.Enabled` from the returned status, not from any
        // local control.
        SetFeedback(
            allDay
                ? (hostStatus.Override.Enabled
                    ? "All Day availability is active."
                    : "All Day availability is active; Schedule Override is off.")
                : "The host wake and sleep schedule was saved.",
            FeedbackKind.Success);
    }
}
