/*
 * Shows the settings-backup status from the background service in a card, polling every 30 seconds
 * while loaded and running on/off, backup, phrase and restore requests over the pipe client.
 * Render is the single place that pushes a status into the controls, while flags coordinate
 * overlapping work: _busy blocks actions and timed refreshes, _refreshing stops refreshes from
 * stacking up, and _rendering keeps programmatic toggle changes from counting as user input.
 * Turning backups on without a confirmed phrase starts setup: the service creates a phrase, the
 * user types it back, and a successful confirmation ends setup and renders the returned status.
 * Messages reach the user only through MainWindow's tile feedback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Peldedex.Core.Ipc;
using Peldedex.Core.Backup.PeldedexSettings;
using PeldedexSettingsBackupStatus = Peldedex.Core.Backup.PeldedexSettings.PeldedexSettingsBackupStatus;

namespace Peldedex.Desktop
{
    public partial class PeldedexSettingsBackupCard : UserControl
    {
        private readonly PeldedexServiceClient _client = DesktopServiceClients.Create();
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Last status received from the service, or null before the first successful refresh; most
        /// buttons stay disabled while it is null.
        /// </summary>
        private PeldedexSettingsBackupStatus? _status;
        /// <summary>
        /// True from phrase creation until confirmation succeeds or the toggle is turned off; while
        /// true and unconfirmed, Render keeps the toggle checked and the setup panel visible.
        /// </summary>
        private bool _settingUp;
        private bool _busy;
        private bool _refreshing;
        /// <summary>
        /// Set while Render writes IsChecked, so Toggle_Changed ignores that change instead of
        /// sending a request.
        /// </summary>
        private bool _rendering;

        public PeldedexSettingsBackupCard()
        {
            InitializeComponent();
            // Each tick goes through RefreshAsync, so its guards also skip ticks while an action
            // is running or the card is unloaded.
            _timer.Tick += async (_, _) => await RefreshAsync();
        }

        private async void Card_Loaded(object sender, RoutedEventArgs e)
        {
            _timer.Start();
            await RefreshAsync();
        }

        private void Card_Unloaded(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            // Clears the revealed phrase text so it is not left in the control after the card
            // leaves the screen.
            HideRevealedPhrase();
        }

        private async System.Threading.Tasks.Task RefreshAsync()
        {
            // The timer should report the newest status, but it must not interrupt a protection action.
            if (_busy || _refreshing || !IsLoaded) return;
            _refreshing = true;
            try
            {
                PeldedexSettingsBackupStatus status =
                    await _client.SendAsync<PeldedexSettingsBackupStatus>(
                        PipeOperation.GetPeldedexSettingsBackupStatus);
                Render(status);
            }
            catch (Exception)
            {
                // A failed refresh keeps the previous status and only re-evaluates the buttons.
                UpdateButtons();
            }
            finally
            {
                _refreshing = false;
            }
        }

        private void Render(PeldedexSettingsBackupStatus status)
        {
            _status = status;
            var confirmed = status.Phrase == RestorePhraseStatus.Confirmed;
            // Once the service reports the phrase confirmed, any setup still open is finished so
            // its panel and typed words are cleared.
            if (confirmed && _settingUp) EndSetup();

            _rendering = true;
            try
            {
                // Unconfirmed, the toggle shows whether setup is in progress: unchecked normally,
                // checked while the phrase is being typed back.
                EnabledToggle.IsChecked = confirmed ? status.Enabled : _settingUp;
            }
            finally
            {
                _rendering = false;
            }

            PhraseSetupPanel.Visibility = !confirmed && _settingUp ? Visibility.Visible : Visibility.Collapsed;
            ConfirmedPanel.Visibility = confirmed ? Visibility.Visible : Visibility.Collapsed;
            // The revealed phrase is removed as soon as backups are off or the phrase is no longer
            // confirmed.
            if (!confirmed || !status.Enabled) HideRevealedPhrase();

            LastBackupValue.Text = PeldedexSettingsPresentation.LastBackup(status, DateTimeOffset.Now);
            BackupCountValue.Text = PeldedexSettingsPresentation.Count(status.Backups.Count);
            KeepCountValue.Text = PeldedexSettingsPresentation.Count(status.KeepCount);

            LastProblemText.Text = status.LastProblem ?? string.Empty;
            LastProblemText.Visibility = status.LastProblem is null ? Visibility.Collapsed : Visibility.Visible;

            RenderBadge();
            UpdateButtons();
        }

        private void RenderBadge()
        {
            var (text, brushKey) = PeldedexSettingsPresentation.Badge(_status, _settingUp);
            var brush = (Brush)FindResource(brushKey);
            StateBadgeText.Text = text;
            StateBadgeText.Foreground = brush;
            StateBadge.BorderBrush = brush;
        }

        private void UpdateButtons()
        {
            var confirmed = _status?.Phrase == RestorePhraseStatus.Confirmed;
            // The null-forgiving access holds because confirmed is false when _status is null.
            var ready = confirmed && _status!.Enabled;
            EnabledToggle.IsEnabled = !_busy && _status is not null;
            BackupNowButton.IsEnabled = !_busy && ready;
            RevealPhraseButton.IsEnabled = !_busy && _status?.Phrase == RestorePhraseStatus.Confirmed;
            // Confirm is enabled by typed text alone, independent of _status.
            ConfirmPhraseButton.IsEnabled = !_busy && ConfirmPhraseText.Text.Trim().Length > 0;
            RestoreSettingsButton.IsEnabled = !_busy && _status is not null;
        }

        private async void Toggle_Changed(object sender, RoutedEventArgs e)
        {
            // Programmatic changes from Render and changes made before any status arrives send
            // nothing.
            if (_rendering || _status is null) return;
            bool on = EnabledToggle.IsChecked == true;
            if (_status.Phrase == RestorePhraseStatus.Confirmed)
            {
                await SetEnabledAsync(on);
                return;
            }

            if (on) await BeginSetupAsync();
            else
            {
                // Turning the toggle off during setup cancels it locally with no service call, and
                // rendering the old status unchecks the toggle.
                EndSetup();
                Render(_status);
            }
        }

        private async System.Threading.Tasks.Task BeginSetupAsync()
        {
            _busy = true;
            UpdateButtons();
            try
            {
                RestorePhraseResult result =
                    await _client.SendAsync<RestorePhraseResult>(PipeOperation.CreatePeldedexSettingsBackupPhrase);
                // _settingUp is set only after the phrase arrives, so a failed request leaves the
                // toggle to be unchecked by the render in finally.
                _settingUp = true;
                SetupPhraseText.Text = result.Phrase;
                ConfirmPhraseText.Clear();
                ShowConfirmProblem(null);
                Notify("Write the four words down, then type them back to turn on settings backups.", null);
            }
            catch (Exception ex)
            {
                _settingUp = false;
                Notify("Settings backups were not set up: " + ex.Message, false);
            }
            finally
            {
                _busy = false;
                // Re-rendering the previous status brings the toggle and setup panel in line with
                // the new _settingUp value.
                if (_status is not null) Render(_status);
                if (_settingUp) ConfirmPhraseText.Focus();
            }
        }

        private void EndSetup()
        {
            _settingUp = false;
            SetupPhraseText.Text = string.Empty;
            ConfirmPhraseText.Clear();
            ShowConfirmProblem(null);
        }

        private void ConfirmPhrase_TextChanged(object sender, TextChangedEventArgs e)
        {
            ShowConfirmProblem(null);
            UpdateButtons();
        }

        private async void ConfirmPhrase_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            await ConfirmAsync();
        }

        private async void ConfirmPhrase_Click(object sender, RoutedEventArgs e) => await ConfirmAsync();

        /// <summary>
        /// Shared by the Enter key and the Confirm button; the _busy check stops a second
        /// submission while one is running.
        /// </summary>
        private async System.Threading.Tasks.Task ConfirmAsync()
        {
            if (_busy || ConfirmPhraseText.Text.Trim().Length == 0) return;
            _busy = true;
            UpdateButtons();
            Notify("Checking the four words…", null);
            ConfirmProgress.Show(OperationProgressPresentationRules.Starting(
                "Checking the four words and taking the first settings backup…"));
            try
            {
                ConfirmRestorePhraseResult result =
                    await _client.SendAsync<ConfirmRestorePhrasePayload, ConfirmRestorePhraseResult>(
                        PipeOperation.ConfirmPeldedexSettingsBackupPhrase,
                        new ConfirmRestorePhrasePayload(ConfirmPhraseText.Text));
                // On a problem the setup stays open with the error shown; the status is stored
                // without rendering, and finally still clears progress and _busy.
                if (result.Problem is not null)
                {
                    ShowConfirmProblem(result.Problem);
                    Notify("Settings backups are not on yet: " + result.Problem, false);
                    _status = result.Status;
                    return;
                }

                EndSetup();
                // _busy is cleared before Render so the buttons it updates come out enabled for
                // the new status.
                _busy = false;
                Render(result.Status);
                var (message, succeeded) = PeldedexSettingsPresentation.Confirmed(result.Status);
                Notify(message, succeeded, true);
            }
            catch (Exception ex)
            {
                ShowConfirmProblem(ex.Message);
                Notify("Settings backups are not on yet: " + ex.Message, false);
            }
            finally
            {
                ConfirmProgress.Hide();
                _busy = false;
                UpdateButtons();
            }
        }

        private void ShowConfirmProblem(string? problem)
        {
            ConfirmProblemText.Text = problem ?? string.Empty;
            ConfirmProblemText.Visibility = problem is null ? Visibility.Collapsed : Visibility.Visible;
            // ClearValue drops the local red border so the box returns to its style's brush
            // instead of a fixed color.
            if (problem is null) ConfirmPhraseText.ClearValue(Control.BorderBrushProperty);
            else ConfirmPhraseText.BorderBrush = (Brush)FindResource("BadBrush");
        }

        private async System.Threading.Tasks.Task SetEnabledAsync(bool on)
        {
            _busy = true;
            UpdateButtons();
            try
            {
                PeldedexSettingsBackupStatus status =
                    await _client.SendAsync<SetPeldedexSettingsBackupPayload, PeldedexSettingsBackupStatus>(
                        PipeOperation.SetPeldedexSettingsBackupEnabled,
                        new SetPeldedexSettingsBackupPayload(on));
                _busy = false;
                Render(status);
                Notify(on
                    ? "Peldedex settings backups turned on."
                    : "Peldedex settings backups turned off. Backups already made are kept.", true);
            }
            catch (Exception ex)
            {
                // Rendering the last known status resets the toggle to its previous position;
                // _rendering keeps that reset from firing another request.
                _busy = false;
                if (_status is not null) Render(_status);
                Notify($"Peldedex settings backups were not turned {(on ? "on" : "off")}: " + ex.Message, false);
            }
            finally
            {
                _busy = false;
                UpdateButtons();
            }
        }

        private async void BackupNow_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            _busy = true;
            UpdateButtons();
            Notify("Backing up Peldedex settings…", null);
            try
            {
                PeldedexSettingsBackupStatus status =
                    await BackupProgress.RunRequestAsync<object, PeldedexSettingsBackupStatus>(
                        _client, PipeOperation.BackUpPeldedexSettingsNow, null);
                _busy = false;
                Render(status);
                var (message, succeeded) = PeldedexSettingsPresentation.BackedUp(status);
                Notify(message, succeeded, true);
            }
            catch (Exception ex)
            {
                Notify("The Peldedex settings backup failed: " + ex.Message, false);
            }
            finally
            {
                _busy = false;
                UpdateButtons();
            }
        }

        private async void RevealPhrase_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // A second click hides the phrase locally without asking the service again.
            if (RevealedPhrasePanel.Visibility == Visibility.Visible)
            {
                HideRevealedPhrase();
                return;
            }

            _busy = true;
            UpdateButtons();
            try
            {
                RestorePhraseResult result =
                    await _client.SendAsync<RestorePhraseResult>(PipeOperation.RevealPeldedexSettingsBackupPhrase);
                RevealedPhraseText.Text = result.Phrase;
                RevealedPhrasePanel.Visibility = Visibility.Visible;
                RevealPhraseButton.Content = "Hide restore phrase";
            }
            catch (Exception ex)
            {
                Notify("The restore phrase could not be shown: " + ex.Message, false);
            }
            finally
            {
                _busy = false;
                UpdateButtons();
            }
        }

        private void HideRevealedPhrase()
        {
            RevealedPhraseText.Text = string.Empty;
            RevealedPhrasePanel.Visibility = Visibility.Collapsed;
            RevealPhraseButton.Content = "Show restore phrase";
        }

        private async void RestoreSettings_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            var owner = Window.GetWindow(this);
            // ShowDialog blocks until the restore window closes, and only then is the status
            // refreshed, so any restore shows up in the card.
            new PeldedexSettingsRestoreWindow(_client, false) { Owner = owner }.ShowDialog();
            await RefreshAsync();
        }

        /// <summary>
        /// A null succeeded marks a neutral progress message. When the card is not hosted in
        /// MainWindow the message is dropped.
        /// </summary>
        private void Notify(string message, bool? succeeded, bool addToActivity = false)
        {
            if (Window.GetWindow(this) is MainWindow owner)
                owner.ShowTileFeedback(message, succeeded, addToActivity);
        }
    }
}
