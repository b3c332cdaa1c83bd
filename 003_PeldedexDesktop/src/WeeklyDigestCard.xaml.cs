/*
 * Shows and edits the weekly digest schedule and SMTP email settings held by the Peldedex Service,
 * talking to it through PeldedexServiceClient. A 60-second timer runs only while the card is
 * loaded and re-reads status each tick. The first successful status fills every field; later ones
 * only sync schedule fields the user is not editing. Edits save on their own: schedule choices
 * through SaveDigestAsync and email fields through SaveEmailAsync, both serialized by one
 * semaphore and muted during programmatic updates by the _rendering flag. Preview, send-now and
 * test-email actions run one at a time under _actionRunning, and each messaging action re-reads
 * status when it ends.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Peldedex.Core.Ipc;
using Peldedex.Core.Notifications;

namespace Peldedex.Desktop;

/// <summary>
/// Switches are saved the moment they change. The time saves after a valid edit;
/// the SMTP fields save after a valid complete email configuration.
/// </summary>
public partial class WeeklyDigestCard : UserControl
{
    /// <summary>
    /// One client per card, used for status reads, saves and the messaging actions.
    /// </summary>
    private readonly PeldedexServiceClient _client = DesktopServiceClients.Create();
    /// <summary>
    /// Drives the periodic status refresh; Card_Loaded starts it and Card_Unloaded stops it, so no
    /// ticks run while the card is off screen.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Single-slot gate shared by SaveDigestAsync and SaveEmailAsync so only one save is in flight;
    /// Render also reads CurrentCount == 1 to mean that no save holds it.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// Last status rendered; SetEnabled uses it to decide whether send-now and test-email are
    /// available, and SaveEmailAsync does nothing while it is null.
    /// </summary>
    private WeeklyDigestStatusResult? _status;
    /// <summary>
    /// Stays false until the first status fills the fields; every save handler returns early before
    /// then.
    /// </summary>
    private bool _fieldsLoaded;
    /// <summary>
    /// True while code writes control values, so change handlers fired by those writes skip saving.
    /// </summary>
    private bool _rendering;
    /// <summary>
    /// Set by preview and the messaging actions so a second click is ignored and the action buttons
    /// stay disabled until the first one finishes.
    /// </summary>
    private bool _actionRunning;

    public WeeklyDigestCard()
    {
        InitializeComponent();
        // Attached once here rather than in Card_Loaded, so repeated load and unload cycles do not
        // stack handlers.
        _timer.Tick += async (_, _) => await RefreshAsync();
    }

    /// <summary>Only the explicit choices have saved field controls.</summary>
    private Control[] DigestControls => [DigestDayComboBox, DigestTimeTextBox];

    /// <summary>
    /// The saved email text and choice fields, compared against their saved values to detect edits;
    /// the password box and clear toggle are tracked separately.
    /// </summary>
    private Control[] EmailControls =>
        [SmtpHostTextBox, SmtpPortTextBox, SmtpSecurityComboBox, SmtpUsernameTextBox, SmtpFromTextBox, SmtpRecipientsTextBox];

    private async void Card_Loaded(object sender, RoutedEventArgs e)
    {
        _timer.Start();
        await RefreshAsync();
    }

    private void Card_Unloaded(object sender, RoutedEventArgs e) => _timer.Stop();

    private async Task RefreshAsync()
    {
        // Timer ticks and the refresh at the end of a messaging action can arrive after the card
        // is unloaded; this skips the call then.
        if (!IsLoaded) return;
        try
        {
            // Any failure here, including a service that is not running, lands in the catch below.
            var status = await _client.SendAsync<WeeklyDigestStatusResult>(PipeOperation.GetWeeklyDigestStatus);
            Render(status);
        }
        catch (Exception)
        {
            // On failure the card disables its controls but keeps the previous _status and field
            // values, so the next successful refresh re-enables them without refilling the fields.
            DigestLastSentText.Text = "Weekly digest status is unavailable until the matching Peldedex Service is ready. Game controls are independent.";
            DigestLastSentText.ToolTip = null;
            ShowNext(string.Empty);
            DigestStateText.Text = "Unavailable";
            DigestStateChip.BorderBrush = (Brush)FindResource("LineBrush");
            SetEnabled(false);
        }
    }

    private void Render(WeeklyDigestStatusResult status)
    {
        // Stored before anything else so SetEnabled at the end sees the new schedule and email
        // state.
        _status = status;
        // The first status fills every field under _rendering so no save is triggered; later
        // statuses must not overwrite what the user may be typing.
        if (!_fieldsLoaded)
        {
            _rendering = true;
            try
            {
                var schedule = status.Settings;
                DigestEnabledToggle.IsChecked = schedule.Enabled;
                // The combo box lists Monday first, so the DayOfWeek value is mapped through
                // DigestDayIndex.
                DigestDayComboBox.SelectedIndex = DigestDayIndex(schedule.Day);
                DigestTimeTextBox.Text = schedule.LocalTime;
                DigestDiscordToggle.IsChecked = schedule.SendToDiscord;
                DigestEmailToggle.IsChecked = schedule.SendByEmail;

                var email = status.Email.Settings;
                SmtpHostTextBox.Text = email.Host;
                // With no email configured yet the port box starts at 587 rather than whatever the
                // unconfigured settings carry.
                SmtpPortTextBox.Text = status.Email.Configured ? email.Port.ToString(CultureInfo.InvariantCulture) : "587";
                // Index 1 is implicit TLS; every other mode shows as index 0.
                SmtpSecurityComboBox.SelectedIndex = email.Security == SmtpSecurityMode.ImplicitTls ? 1 : 0;
                SmtpUsernameTextBox.Text = email.Username;
                SmtpFromTextBox.Text = email.FromAddress;
                SmtpRecipientsTextBox.Text = string.Join(", ", email.Recipients);
                // The saved password is never shown; the box starts empty and AcknowledgePassword
                // below decides what empty means.
                SmtpPasswordBox.Clear();
                SmtpClearPasswordToggle.IsChecked = false;
            }
            finally { _rendering = false; }
            // Schedule fields always start as matching what is saved, so an unchanged field does
            // not count as an edit.
            foreach (var control in DigestControls) SavedField.Acknowledge(control);
            // Email fields are only acknowledged when a configuration exists; otherwise they are
            // left unacknowledged.
            foreach (var control in EmailControls) if (status.Email.Configured) SavedField.Acknowledge(control);
            AcknowledgePassword(status.Email.HasPassword);
            _fieldsLoaded = true;
        }
        else if (_saveGate.CurrentCount == 1)
        {
            // Skipped while a save holds the gate, which includes the Render call made from inside
            // each save, so an in-flight save's values are not replaced by a status read before it
            // finished.
            SyncSchedule(status.Settings);
        }

        RenderState(status);
        SmtpPasswordStateText.Text = status.Email.HasPassword
            ? "A password is saved. Leave the box empty to keep it."
            : "No password is saved.";
        EmailStatusText.Text = status.Email.Detail;
        SetEnabled(true);
    }

    private void RenderState(WeeklyDigestStatusResult status)
    {
        var now = DateTimeOffset.Now;
        // State chip, next-run line and channel warnings all follow the service's saved settings,
        // not the unsaved toggles.
        DigestStateText.Text = status.Settings.Enabled ? "On" : "Off";
        DigestStateChip.BorderBrush = (Brush)FindResource(status.Settings.Enabled ? "GoodBrush" : "LineBrush");
        ShowNext(status.Settings.Enabled ? WeeklyDigestPresentation.NextLine(status, now) : string.Empty);

        DigestLastSentText.Text = WeeklyDigestPresentation.LastSentLine(status);
        var result = WeeklyDigestPresentation.LastResult(status);
        DigestLastSentText.ToolTip = string.IsNullOrEmpty(result) ? null : result;

        // Warns when Discord delivery is chosen but the status reports Discord outbound as
        // disabled.
        DigestDiscordWarningText.Visibility = status.Settings.SendToDiscord && !status.DiscordOutboundEnabled
            ? Visibility.Visible : Visibility.Collapsed;
        DigestEmailWarningText.Visibility = status.Settings.SendByEmail && !status.Email.Configured
            ? Visibility.Visible : Visibility.Collapsed;
        if (!string.IsNullOrEmpty(status.LastDigestText))
        {
            LastDigestExpander.Header = WeeklyDigestPresentation.LastDigestHeader(status);

            // Reassigned only on change so the minute-by-minute refresh does not replace the same
            // text while someone is reading it.
            if (LastDigestTextBox.Text != status.LastDigestText)
                LastDigestTextBox.Text = status.LastDigestText;

            LastDigestExpander.Visibility = Visibility.Visible;
        }
        else
        {
            LastDigestExpander.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowNext(string next)
    {
        DigestNextText.Text = next;
        // An empty next line hides both the text and its separator.
        var visibility = next.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        DigestNextText.Visibility = visibility;
        DigestStatusSeparatorText.Visibility = visibility;
    }

    private void DigestEnabledToggle_Changed(object sender, RoutedEventArgs e)
    {
        // Unlike the save handlers this runs during rendering too, so panel visibility follows
        // programmatic changes to the toggle.
        var visibility = WeeklyDigestPresentation.EmailSettingsVisibility(DigestEnabledToggle.IsChecked);
        DigestOptionsPanel.Visibility = visibility;
        DigestNotesPanel.Visibility = visibility;
        PreviewDigestButton.Visibility = visibility;
    }

    private async void PreviewDigest_Click(object sender, RoutedEventArgs e)
    {
        // Shares the _actionRunning flag with the messaging actions, so preview cannot overlap a
        // send.
        if (_actionRunning) return;
        _actionRunning = true;
        // With _actionRunning now true this disables the action buttons while leaving the fields
        // usable if a status exists.
        SetEnabled(_status is not null);
        try
        {
            var preview = await _client.SendAsync<WeeklyDigestPreviewResult>(PipeOperation.PreviewWeeklyDigest);
            ShowPreview(preview.Text);
        }
        catch (Exception exception)
        {
            Notify("The digest preview could not be built: " + Reason(exception), false);
        }
        finally
        {
            _actionRunning = false;
            SetEnabled(_status is not null);
        }
    }

    private void ShowPreview(string text)
    {
        var body = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(12),
        };
        AutomationProperties.SetName(body, "Weekly digest preview");
        // A modeless window owned by the card's window, so the user can keep editing while the
        // preview stays open.
        var dialog = new Window
        {
            Title = "Weekly digest preview (not sent)",
            Content = body,
            Width = 720,
            Height = 640,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this),
            Background = (Brush)FindResource("PanelBrush"),
        };
        PeldedexWindowChrome.Apply(dialog);
        dialog.Show();
    }

    private void SyncSchedule(WeeklyDigestSettings settings)
    {
        // Each setter below runs under _rendering so the change events it raises do not save the
        // values back.
        _rendering = true;
        try
        {
            // Toggles are always synced to the service, even during editing, since a toggle change
            // saves immediately.
            if (DigestEnabledToggle.IsChecked != settings.Enabled)
                DigestEnabledToggle.IsChecked = settings.Enabled;
            if (DigestDiscordToggle.IsChecked != settings.SendToDiscord)
                DigestDiscordToggle.IsChecked = settings.SendToDiscord;
            if (DigestEmailToggle.IsChecked != settings.SendByEmail)
                DigestEmailToggle.IsChecked = settings.SendByEmail;
            // Day and time are only overwritten when quiet, so a pending invalid time or a focused
            // box is left as the user has it.
            if (IsQuiet(DigestDayComboBox) && DigestDayComboBox.SelectedIndex != DigestDayIndex(settings.Day))
            {
                DigestDayComboBox.SelectedIndex = DigestDayIndex(settings.Day);
                SavedField.Acknowledge(DigestDayComboBox);
            }
            if (IsQuiet(DigestTimeTextBox) && DigestTimeTextBox.Text != settings.LocalTime)
            {
                DigestTimeTextBox.Text = settings.LocalTime;
                SavedField.Acknowledge(DigestTimeTextBox);
            }
        }
        finally { _rendering = false; }

        // Quiet means not focused and the shown value equals the saved value, so there is no
        // unsaved edit.
        static bool IsQuiet(Control control) =>
            !control.IsKeyboardFocusWithin && SavedField.GetSavedValue(control) == SavedField.Read(control);
    }

    private void AcknowledgePassword(bool hasPassword)
    {
        // An empty box with a saved password counts as unchanged; a typed password or no saved
        // password clears the saved value so it never matches.
        if (hasPassword && SmtpPasswordBox.Password.Length == 0)
            SavedField.Acknowledge(SmtpPasswordBox);
        else
            SavedField.SetSavedValue(SmtpPasswordBox, null);
    }

    private void SetEnabled(bool ready)
    {
        var toggles = new Control[]
        {
            DigestEnabledToggle, DigestDayComboBox, DigestTimeTextBox,
            DigestDiscordToggle, DigestEmailToggle,
            SmtpHostTextBox, SmtpPortTextBox, SmtpSecurityComboBox,
            SmtpUsernameTextBox, SmtpPasswordBox, SmtpFromTextBox, SmtpRecipientsTextBox,
            SmtpClearPasswordToggle,
        };
        // The same flag enables every field; the three action buttons get their own rules below.
        foreach (var control in toggles) control.IsEnabled = ready;
        var schedule = _status?.Settings;
        // Send-now needs at least one channel in the last rendered status, e.g. Discord off and
        // email off keeps it disabled even with the service ready.
        SendDigestNowButton.IsEnabled = ready && !_actionRunning && schedule is not null &&
                                        (schedule.SendToDiscord || schedule.SendByEmail);
        PreviewDigestButton.IsEnabled = ready && !_actionRunning;
        // Test email needs a saved email configuration, not just filled-in fields.
        TestEmailButton.IsEnabled = ready && !_actionRunning && _status?.Email.Configured == true;
    }

    // ---- Instant-applied digest choices ----

    private async void DigestSetting_Changed(object sender, RoutedEventArgs e)
        => await SaveDigestAsync();

    private async void DigestDay_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged also fires when rendering sets the index, so those calls are skipped.
        if (_rendering || !_fieldsLoaded) return;
        await SaveDigestAsync();
    }

    private async void DigestTime_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Leaving the box without changing it does not save; after an invalid time the saved value
        // is null, so leaving the box tries again.
        if (_rendering || !_fieldsLoaded || SavedField.GetSavedValue(DigestTimeTextBox) == DigestTimeTextBox.Text) return;
        await SaveDigestAsync();
    }

    private async void DigestTime_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || _rendering || !_fieldsLoaded) return;
        // Enter saves without leaving the box; Handled stops further handling of the key.
        e.Handled = true;
        await SaveDigestAsync();
    }

    /// <summary>
    /// The switches, the day, and the time save through one path once their value is valid.
    /// An invalid time is shown inline and is neither saved nor applied from the service.
    /// </summary>
    private async Task SaveDigestAsync()
    {
        // Also guards the toggle handler above, which has no checks of its own.
        if (_rendering || !_fieldsLoaded) return;
        if (!WeeklyDigestSettingsValidator.TryParseTime(DigestTimeTextBox.Text, out var digestTime))
        {
            ShowInline(DigestValidationText,
                "Enter the digest time as HH:mm, for example 09:00. It is saved once it is valid.", error: true);
            // Clearing the saved value marks the time box as edited, which keeps SyncSchedule from
            // replacing the invalid text with the service's time.
            SavedField.SetSavedValue(DigestTimeTextBox, null);
            return;
        }

        // Waiting here means a save queued behind another reads the controls only after the
        // earlier save finished.
        await _saveGate.WaitAsync();
        try
        {
            // The saved time is the parsed value rewritten as HH:mm, so the service always gets
            // one format whatever spelling the parser accepted.
            var normalizedTime = digestTime.ToString("HH:mm", CultureInfo.InvariantCulture);
            var selectedDay = DigestDayComboBox.SelectedIndex;
            var settings = new WeeklyDigestSettings
            {
                Enabled = DigestEnabledToggle.IsChecked ?? false,
                Day = DigestDayFromIndex(selectedDay),
                LocalTime = normalizedTime,
                SendToDiscord = DigestDiscordToggle.IsChecked ?? false,
                SendByEmail = DigestEmailToggle.IsChecked ?? false,
            };
            var status = await _client.SendAsync<WeeklyDigestSettings, WeeklyDigestStatusResult>(
                PipeOperation.SaveWeeklyDigestSettings, settings);
            ShowInline(DigestValidationText, null);
            // The box is only rewritten to the normalized form once the user has left it, so
            // typing is not interrupted.
            if (!DigestTimeTextBox.IsKeyboardFocusWithin && DigestTimeTextBox.Text != normalizedTime)
            {
                _rendering = true;
                try { DigestTimeTextBox.Text = normalizedTime; }
                finally { _rendering = false; }
            }
            // If the user changed the time or day while the save was in flight, those controls are
            // not marked saved and stay pending.
            if (DigestTimeTextBox.Text == normalizedTime)
                SavedField.SetSavedValue(DigestTimeTextBox, normalizedTime);
            if (DigestDayComboBox.SelectedIndex == selectedDay)
                SavedField.Acknowledge(DigestDayComboBox);
            // The gate is still held, so this Render skips SyncSchedule and only refreshes state
            // and enablement.
            Render(status);
            Notify("Weekly digest settings saved automatically.", true);
        }
        catch (Exception exception)
        {
            var reason = Reason(exception);
            ShowInline(DigestValidationText, "Not saved: " + reason, error: true);
            Notify("Weekly digest settings were not saved: " + reason, false);
        }
        finally { _saveGate.Release(); }
    }

    // ---- SMTP ----

    private async void EmailField_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        => await SaveEmailAsync();

    private async void EmailField_Changed(object sender, RoutedEventArgs e) => await SaveEmailAsync();

    private async void SmtpSecurity_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards against the event firing before the port box exists.
        if (_rendering || !_fieldsLoaded || SmtpPortTextBox is null) return;
        // Switching to the implicit-TLS default moves a still-standard port along.
        var port = SmtpPortTextBox.Text.Trim();
        // Only the two standard ports are swapped, e.g. 587 becomes 465 on switching to implicit
        // TLS, while a custom port such as 2525 is kept.
        if (SmtpSecurityComboBox.SelectedIndex == 1 && port == "587") SmtpPortTextBox.Text = "465";
        else if (SmtpSecurityComboBox.SelectedIndex == 0 && port == "465") SmtpPortTextBox.Text = "587";
        await SaveEmailAsync();
    }

    /// <summary>
    /// Saves the SMTP configuration once it is complete and valid. Fields that are filled
    /// but incomplete or malformed are not saved and say exactly what to fix.
    /// </summary>
    private async Task SaveEmailAsync()
    {
        // Before any status arrives there is no saved baseline to compare against, so nothing is
        // saved.
        if (_rendering || !_fieldsLoaded || _status is null) return;
        var password = SmtpPasswordBox.Password;
        var clear = SmtpClearPasswordToggle.IsChecked == true;
        // A typed password or the clear request counts as an edit even when the text fields all
        // match their saved values.
        var edited = password.Length > 0 || clear
            || EmailControls.Any(control => SavedField.GetSavedValue(control) != SavedField.Read(control));
        if (!edited) return;

        var draft = WeeklyDigestPresentation.EmailDraft(
            SmtpHostTextBox.Text, SmtpPortTextBox.Text, SmtpSecurityComboBox.SelectedIndex == 1,
            SmtpUsernameTextBox.Text, SmtpFromTextBox.Text, SmtpRecipientsTextBox.Text,
            password, clear);
        // A null payload means the draft was rejected; an incomplete draft shows its message in
        // the muted style, a malformed one as an error.
        if (draft.Payload is null)
        {
            ShowInline(EmailValidationText, draft.Message, !draft.Incomplete);
            return;
        }

        // Snapshot what is being sent before waiting for the gate, so a field edited during the
        // wait or the save still differs from its saved value and saves again later.
        var sent = EmailControls.ToDictionary(control => control, SavedField.Read);
        await _saveGate.WaitAsync();
        try
        {
            await _client.SendAsync<SaveEmailSettingsPayload, EmailStatusResult>(
                PipeOperation.SaveEmailSettings, draft.Payload);
            _rendering = true;
            try
            {
                // A password the user typed while the save was in flight stays in the box.
                if (draft.Payload.Password is not null && SmtpPasswordBox.Password == draft.Payload.Password)
                    SmtpPasswordBox.Clear();
                if (draft.Payload.ClearPassword)
                    SmtpClearPasswordToggle.IsChecked = false;
            }
            finally { _rendering = false; }
            // Fields are marked saved with the snapshot, not their current text, so a field
            // changed during the save still counts as edited.
            foreach (var (control, id) in sent) SavedField.SetSavedValue(control, id);

            // The email save's own result is not rendered; the full status is read again so the
            // schedule warnings and email detail match.
            var status = await _client.SendAsync<WeeklyDigestStatusResult>(PipeOperation.GetWeeklyDigestStatus);
            Render(status);
            // Called again after Render, which only calls AcknowledgePassword on the first fill,
            // so the now empty box counts as unchanged when a password is stored.
            AcknowledgePassword(status.Email.HasPassword);
            ShowInline(EmailValidationText, null);
            Notify("Email settings saved automatically.", true);
        }
        catch (Exception exception)
        {
            var reason = Reason(exception);
            ShowInline(EmailValidationText, "Not saved: " + reason, error: true);
            Notify("Email settings were not saved: " + reason, false);
        }
        finally { _saveGate.Release(); }
    }

    private void DigestEmailToggle_Changed(object sender, RoutedEventArgs e)
        => EmailSettingsPanel.Visibility = WeeklyDigestPresentation.EmailSettingsVisibility(DigestEmailToggle.IsChecked);

    private async void SendDigestNow_Click(object sender, RoutedEventArgs e)
        => await RunMessagingActionAsync<WeeklyDigestSendResult>(
            PipeOperation.SendWeeklyDigestNow, SendDigestProgress,
            "Sending the weekly digest…", result => "Digest sent. " + result.Detail,
            "The weekly digest was not sent: ");

    private async void TestEmail_Click(object sender, RoutedEventArgs e)
        => await RunMessagingActionAsync<EmailStatusResult>(
            PipeOperation.SendTestEmail, TestEmailProgress, "Sending a test email…", _ =>
                "The test email was accepted by the mail server. Check the recipients' inboxes (and spam folders).");

    /// <summary>
    /// Runs one messaging operation behind the Progress contract. When the action completes
    /// the card re-reads the authoritative status. No progress watcher deadline applies here.
    /// </summary>
    private async Task RunMessagingActionAsync<TResult>(PipeOperation operation, OperationProgressPanel progress,
        string startMessage, Func<TResult, string> completedMessage, string failurePrefix = "")
    {
        // Returns silently if preview or another action is running; the buttons are usually
        // disabled already.
        if (_actionRunning) return;
        _actionRunning = true;
        SetEnabled(_status is not null);
        Notify(startMessage, true);
        progress.Show(OperationProgressPresentationRules.Starting("Starting…"));
        try
        {
            // The watcher calls the send delegate with an operation id, reads progress for that
            // id, and passes each update to the panel, which merges it with what it already shows.
            var result = await OperationProgressWatcher.RunAsync<TResult>(
                operationId => _client.SendAsync<object?, TResult>(operation, null, operationId),
                _client.ReadOperationProgressAsync,
                update => progress.Show(OperationProgressPresentationRules.Next(progress.View, update)));
            Notify(completedMessage(result), true);
        }
        catch (Exception exception)
        {
            Notify(failurePrefix + Reason(exception), false);
        }
        finally
        {
            // Runs on success and failure alike, so the panel never stays visible and the buttons
            // come back.
            progress.Hide();
            _actionRunning = false;
            SetEnabled(_status is not null);
            // Re-reads status so the last-sent line and last digest show the outcome of the
            // action.
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Only InvalidOperationException messages reach the user; any other failure gets one fixed
    /// hint about the service.
    /// </summary>
    private static string Reason(Exception exception) => exception is InvalidOperationException
        ? exception.Message
        : "Peldedex could not complete this. Check that Peldedex Service is running and try again.";

    private void Notify(string message, bool succeeded)
    {
        // Falls back to the application's main window when the card's host is not a MainWindow;
        // with neither, the message is dropped.
        var main = Window.GetWindow(this) as MainWindow ?? Application.Current?.MainWindow as MainWindow;
        main?.ReportCardResult(message, succeeded);
    }

    private void ShowInline(TextBlock target, string? message, bool error = false)
    {
        // Null and empty messages both clear and collapse the target.
        target.Text = message ?? string.Empty;
        target.Foreground = (Brush)FindResource(error ? "BadBrush" : "MutedBrush");
        target.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>The display order starts on Monday; DayOfWeek starts on Sunday.</summary>
    private static int DigestDayIndex(DayOfWeek day) => ((int)day + 6) % 7;

    /// <summary>
    /// Negative indexes, such as -1 for no selection, fall back to Monday; index 6 wraps to 0,
    /// which is Sunday.
    /// </summary>
    private static DayOfWeek DigestDayFromIndex(int index) => (DayOfWeek)((Math.Max(0, index) + 1) % 7);
}
