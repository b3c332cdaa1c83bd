/*
 * Drives the host power schedule UI. It fills the wake and sleep pickers with hourly times, and it
 * shows or hides the schedule panels and saves whenever the all-day toggle changes. It runs a
 * missed schedule after a confirmation dialog. Saving holds _refreshGate for the whole save and
 * takes a verification-pause lease from the service. It drains pending scans, saves, waits for
 * verification, and updates the inputs and status. It then releases the lease and the gate and
 * resumes background refreshes.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Peldedex.Core.Ipc;
using Peldedex.Core.Power;

namespace Peldedex.Desktop;

public partial class MainWindow
{
    private void PopulateHostScheduleTimeChoices()
    {
        // Adds 24 entries, from hour 0 as "12:00 AM" to hour 23 as "11:00 PM". The invariant
        // culture makes the AM/PM text fixed. Each item's Tag carries the TimeOnly value.
        for (var hour = 0; hour < 24; hour++)
        {
            var time = new TimeOnly(hour, 0);
            var display = time.ToString("h:mm tt", CultureInfo.InvariantCulture);
            WakeTimeComboBox.Items.Add(new ComboBoxItem { Content = display, Tag = time });
            SleepTimeComboBox.Items.Add(new ComboBoxItem { Content = display, Tag = time });
        }
    }

    private async void AllDayToggleButton_Checked(object sender, RoutedEventArgs e)
    {
        // Skips toggles made while _populatingHostSchedule is set, so those changes do not trigger
        // a save.
        if (_populatingHostSchedule) return;
        ScheduledConfigurationPanel.Visibility = Visibility.Collapsed;
        ScheduledStatusPanel.Visibility = Visibility.Collapsed;
        await SaveHostScheduleAsync();
    }

    private async void AllDayToggleButton_Unchecked(object sender, RoutedEventArgs e)
    {
        if (_populatingHostSchedule) return;
        ScheduledConfigurationPanel.Visibility = Visibility.Visible;
        ScheduledStatusPanel.Visibility = Visibility.Visible;
        await SaveHostScheduleAsync();
    }

    private async void SaveHostScheduleButton_Click(object sender, RoutedEventArgs e)
    {
        await SaveHostScheduleAsync();
    }

    private async void RunMissedScheduleButton_Click(object sender, RoutedEventArgs e)
    {
        await RunUiOperationAsync(async () =>
        {
            // Uses the cached status when there is one, and only queries the service when the
            // cache is null.
            var status = _hostPowerStatus
                ?? await _client.SendAsync<HostPowerStatus>(PipeOperation.GetHostPowerStatus);
            if (!NativePresentationRules.CanRunMissedSchedule(status))
            {
                // Throwing here ends the operation before any dialog is shown.
                throw new InvalidOperationException(
                    "There is no eligible missed or failed schedule. Check Availability; scheduled mode must be enabled and Schedule Override must be off.");
            }

            var details =
                "Peldedex will stop and back up every desired-running server, then request Windows sleep now. Windows will sleep even if a server stop or backup fails. Failed backups are reported, not bypassed; retained servers receive safe maintenance and recovery attempts after waking.\n\n" +
                $"The configured wake time is {status.Schedule.ExternalWakeTargetLocalTime:h:mm tt} ({status.Schedule.WakeMode}). " +
                "Keep Peldedex Service running while asleep. Windows wake timers or your external Wake-on-LAN must be available.\n\nRun the missed schedule now?";
            if (!DsmDialogWindow.Confirm(this, "Run missed schedule — Peldedex",
                    "Stop servers, back up and put this computer to sleep now?", details,
                    "Back up and sleep now", DsmDialogKind.Warning, "Cancel", false))
            {
                SetFeedback("Missed schedule was not run.", FeedbackKind.Info);
                return;
            }

            // Passes the last evaluated sleep date and the last decision time from the same status
            // that passed the eligibility check, with true as the third argument.
            var result = await _client.SendAsync<RunMissedHostSchedulePayload, RunMissedHostScheduleResult>(
                PipeOperation.RunMissedHostSchedule,
                new RunMissedHostSchedulePayload(
                    status.Schedule.LastEvaluatedSleepLocalDate!.Value,
                    status.Schedule.LastDecisionAtUtc!.Value,
                    true));
            // Disabled only after the service returns a result; a cancelled dialog or a failed
            // call leaves it as it was.
            RunMissedScheduleButton.IsEnabled = false;
            SetFeedback(result.Message, FeedbackKind.Info);
        });
    }

    private async Task SaveHostScheduleAsync()
    {
        await RunUiOperationAsync(async () =>
        {
            // The gate stays held across the pause, the save and the verification. It is released
            // in the outer finally, before background refreshes resume.
            await _refreshGate.WaitAsync();
            try
            {
                var saveRequest = BuildHostScheduleSaveRequest();
                // Pauses power-path verification for 6000 ms. The inner finally returns the lease
                // even when the save or the verification throws.
                var lease = await _client.RequestPowerPathVerificationPauseAsync(6_000);
                await DrainQueuedPowerPathBackgroundScansAsync();
                try
                {
                    var save = await _client.SendAsync<SaveHostPowerResult>(PipeOperation.SaveHostPowerSettings,
                        saveRequest, timeoutMilliseconds: 20_000);
                    // The expected registration is recorded before the pre-verification changes
                    // are drained and the persisted verification is awaited.
                    ExpectServicePreVerificationRegistration(save.Verification, 12_000);
                    await DrainServicePreVerificationPowerChangesAsync();
                    var verification = await AwaitServicePersistedVerificationAsync(save.Verification, corridorBusy: false, null);
                    _activeProfile?.ApplyHostPowerSettings(save.Settings);
                    // Clears the dirty-profile marker only after the service confirms the save and
                    // the active profile takes the returned settings.
                    _dirtyProfileId = null;
                    ClearUnsavedIndicators();
                    PopulateHostPowerInputs(save.Settings);
                    PresentHostPowerStatus(verification.Status);
                    if (verification.OperationsFailed) SetFeedback(verification.Detail, FeedbackKind.Warning);
                    // Forces a service refresh after the save; its returned status is not used
                    // here.
                    await _client.SendAsync<HostPowerStatus>(PipeOperation.ForceRefresh);
                }
                finally
                {
                    await _client.ReleasePowerPathVerificationPauseAsync(lease);
                }
            }
            finally { _refreshGate.Release(); await _client.ResumeBackgroundRefreshesAsync(); }
        });
    }
}
