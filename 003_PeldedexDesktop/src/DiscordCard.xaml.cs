/*
 * Code-behind for the Discord settings card; Attach must run before anything that touches Shell or
 * ViewModel. View-model property changes are copied onto the matching controls. User edits set
 * draft flags and queue autosaves, which run one at a time behind a semaphore. Each queued save
 * carries a revision number, and a save that finds the revision has moved on stops or drops its
 * result. RefreshStatusAsync reloads the form from the service but leaves drafted or pending
 * fields alone. The live-status toggle saves on its own path, separate from the form autosave.
 */
using Peldedex.Core.Discord;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Peldedex.Desktop
{
    public partial class DiscordCard : UserControl
    {
        /// <summary>
        /// Stays null until Attach; the Shell property throws while it is null.
        /// </summary>
        private IDesktopShell? _shell;
        /// <summary>
        /// True while code itself writes control values, so the change handlers raised by those
        /// writes are not taken as user edits.
        /// </summary>
        private bool _renderingPreferences;
        /// <summary>
        /// Lets only one SaveDiscordFormAsync run at a time.
        /// </summary>
        private readonly SemaphoreSlim _settingsSaveGate = new(1, 1);
        /// <summary>
        /// Set by heartbeat and form edits and cleared only after a successful save, so
        /// RefreshStatusAsync will not overwrite unsaved choices.
        /// </summary>
        private bool _heartbeatDraft;
        private bool _formDraft;
        private bool _checksInitialized;
        /// <summary>
        /// Incremented on every edit and every queued save; async work compares it with the value
        /// it captured to find out whether it has been superseded.
        /// </summary>
        private long _heartbeatRevision;
        /// <summary>
        /// Counts queued saves that have not finished; while it is nonzero, refresh leaves the
        /// heartbeat controls untouched.
        /// </summary>
        private int _heartbeatRequests;
        private bool _usersEdited;
        /// <summary>
        /// True while a live-status save is in flight; blocks repeat clicks and status pushes to
        /// the toggle.
        /// </summary>
        private bool _liveStatusSaving;

        public DiscordCard()
        {
            InitializeComponent();
            // Sets the placeholders for the initial empty boxes before any status has loaded.
            UpdateDiscordInputPlaceholders();
        }

        /// <summary>
        /// Assigned in Attach; null until then despite the non-null type.
        /// </summary>
        internal DiscordViewModel ViewModel { get; private set; } = null!;
        internal bool OutboundEnabled => DiscordOutboundCheckBox.IsChecked == true;

        private IDesktopShell Shell =>
            _shell ?? throw new System.InvalidOperationException(
                "The Discord card is not attached to its window.");
        internal void Attach(IDesktopShell shell)
        {
            _shell = shell;
            ViewModel = new DiscordViewModel(shell);
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        /// <summary>
        /// Only the listed properties are mirrored onto controls; any other property name is
        /// ignored.
        /// </summary>
        private void ViewModel_PropertyChanged(
            object? sender, PropertyChangedEventArgs e)
        {
            var vm = ViewModel;
            switch (e.PropertyName)
            {
                case nameof(DiscordViewModel.WebhookPlaceholder):
                    DiscordWebhookPlaceholder.Text = vm.WebhookPlaceholder;
                    return;
                case nameof(DiscordViewModel.BotTokenPlaceholder):
                    DiscordBotTokenPlaceholder.Text = vm.BotTokenPlaceholder;
                    return;
                case nameof(DiscordViewModel.StatusText):
                    DiscordStatusBadge.ToolTip = vm.StatusText;
                    return;
                case nameof(DiscordViewModel.BadgeText):
                    DiscordStatusBadgeText.Text = vm.BadgeText;
                    return;
                case nameof(DiscordViewModel.BadgeTone):
                    PresentBadgeTone(vm.BadgeTone);
                    return;
                case nameof(DiscordViewModel.CanTest):
                    DiscordTestButton.IsEnabled = vm.CanTest;
                    return;
                case nameof(DiscordViewModel.LiveStatusText):
                    DiscordLiveStatusText.Text = vm.LiveStatusText;
                    return;
                case nameof(DiscordViewModel.TestProgress):
                    DiscordTestProgress.Show(vm.TestProgress);
                    return;
            }
        }

        private void PresentBadgeTone(DiscordBadgeTone? tone)
        {
            // A null tone leaves the badge as it is.
            if (tone is not { } value) return;
            var connected = value == DiscordBadgeTone.Connected;
            // Any tone without its own brush, including values added later, falls back to the
            // warning brush.
            var accent = value switch
            {
                DiscordBadgeTone.Connected => (Brush)FindResource("GoodBrush"),
                DiscordBadgeTone.Unavailable => (Brush)FindResource("BadBrush"),
                DiscordBadgeTone.NotConfigured => (Brush)FindResource("MutedBrush"),
                _ => (Brush)FindResource("WarningBrush")
            };
            DiscordStatusBadge.BorderBrush = accent;
            // Only the connected state gets a fixed translucent fill (alpha 52 of 255); every
            // other state uses the panel brush.
            DiscordStatusBadge.Background = connected
                ? new SolidColorBrush(Color.FromArgb(52, 93, 224, 146))
                : (Brush)FindResource("PanelTwoBrush");
            DiscordStatusBadgeText.Foreground = connected
                ? accent
                : (Brush)FindResource("TextBrush");
            DiscordStatusBullet.Background = accent;
        }

        internal async System.Threading.Tasks.Task RefreshStatusAsync()
        {
            // Captured before the await, so an edit or save that happens during the read stops the
            // heartbeat controls from being overwritten with stale values.
            var revision = _heartbeatRevision;
            try
            {
                var status = await ViewModel.ReadStatusAsync();
                // Assigning IsChecked and SelectedItem raises the change handlers; this flag keeps
                // them from marking drafts or queuing saves.
                _renderingPreferences = true;
                try
                {
                    if (!_formDraft)
                    {
                        DiscordOutboundCheckBox.IsChecked = status.Configuration.Enabled;
                        DiscordControlCheckBox.IsChecked =
                            status.Configuration.BotCommandsEnabled;
                    }
                    if (!_heartbeatDraft && _heartbeatRequests == 0 && revision == _heartbeatRevision)
                    {
                        DiscordRunningHeartbeatToggle.IsChecked =
                            status.Configuration.RunningServerHeartbeatEnabled;
                        // Single throws if no item's Tag, or more than one, matches the interval
                        // text. The throw reaches the catch below, which shows the card as
                        // unavailable. An interval of 15 matches Tag "15" because invariant
                        // culture is used.
                        DiscordRunningHeartbeatIntervalComboBox.SelectedItem =
                            DiscordRunningHeartbeatIntervalComboBox.Items
                                .OfType<ComboBoxItem>()
                                .Single(item => item.Tag?.ToString() ==
                                    status.Configuration.RunningServerHeartbeatIntervalMinutes.ToString(
                                        System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
                finally { _renderingPreferences = false; }
                UpdateDiscordModeControls();
                PresentDiscordStatus(status);
                InitializeDiscordSavedChecks(status);
            }
            catch (Exception)
            {
                // Any failure, whether in the read or in rendering, makes the whole card show as
                // unavailable.
                ViewModel.PresentUnavailable();
            }
        }

        private async void TestDiscordButton_Click(object sender, RoutedEventArgs e)
        {
            await ViewModel.TestAsync(RefreshStatusAsync);
        }

        private void PresentDiscordStatus(DiscordStatusResult status)
        {
            ViewModel.Present(status);
            UpdateDiscordHeartbeatControls();
            PresentDiscordLiveStatus(status);
        }

        private void DiscordPasswordInputChanged(object sender, RoutedEventArgs e)
        {
            // Change events can fire while XAML is still loading; this guard skips them until the
            // control is initialized.
            if (!IsInitialized)
                return;
            UpdateDiscordInputPlaceholders();
            MarkDiscordFieldEdited(sender);
        }

        private void DiscordTextInputChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsInitialized)
                return;
            UpdateDiscordInputPlaceholders();
            // Any text change outside rendering counts as a users edit; SaveDiscordFormAsync sends
            // the users list only when this is set.
            if (!_renderingPreferences)
                _usersEdited = true;
            MarkDiscordFieldEdited(sender);
        }

        private void DiscordInputFocusChanged(object sender, RoutedEventArgs e)
        {
            if (!IsInitialized)
                return;
            UpdateDiscordInputPlaceholders();
            // Typing only marks a draft; the save is queued when focus leaves the field, not on
            // each keystroke.
            if (sender is Control control
                && !control.IsKeyboardFocusWithin
                && _formDraft)
            {
                QueueDiscordFormSave();
            }
        }

        private void UpdateDiscordInputPlaceholders()
        {
            // Each placeholder shows only when its box is empty and has no keyboard focus.
            DiscordWebhookPlaceholder.Visibility =
                string.IsNullOrEmpty(DiscordWebhookBox.Password)
                && !DiscordWebhookBox.IsKeyboardFocusWithin
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            DiscordBotTokenPlaceholder.Visibility =
                string.IsNullOrEmpty(DiscordBotTokenBox.Password)
                && !DiscordBotTokenBox.IsKeyboardFocusWithin
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            DiscordUsersPlaceholder.Visibility =
                string.IsNullOrEmpty(DiscordUsersTextBox.Text)
                && !DiscordUsersTextBox.IsKeyboardFocusWithin
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        /// <summary>
        /// For example, "a, ,b" yields ["a","b"], while "" or " , " yields null.
        /// </summary>
        private static IReadOnlyList<string>? ParseDiscordIds(string text) =>
            text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                is { Length: > 0 } ids ? ids : null;

        /// <summary>
        /// An empty or comma-only entry becomes the single value "everyone".
        /// </summary>
        internal static IReadOnlyList<string> ParseDiscordUsers(string text) =>
            ParseDiscordIds(text) ?? ["everyone"];

        private void DiscordModeChanged(object sender, RoutedEventArgs e)
        {
            if (!IsInitialized)
                return;
            UpdateDiscordModeControls();
            if (!_renderingPreferences)
            {
                _formDraft = true;
                QueueDiscordFormSave();
            }
        }

        private void UpdateDiscordModeControls()
        {
            // The webhook box is enabled in either mode; the token, clear-token and users inputs
            // are enabled only in control mode.
            var outbound = DiscordOutboundCheckBox.IsChecked == true;
            var control = DiscordControlCheckBox.IsChecked == true;
            DiscordWebhookBox.IsEnabled = outbound || control;
            DiscordBotTokenBox.IsEnabled = control;
            DiscordClearTokenCheckBox.IsEnabled = control;
            DiscordUsersTextBox.IsEnabled = control;
            UpdateDiscordHeartbeatControls();
            UpdateDiscordInputPlaceholders();
        }

        private void DiscordHeartbeatChanged(object sender, RoutedEventArgs e)
        {
            if (IsInitialized)
                UpdateDiscordHeartbeatControls();
            // This is called even before initialization, because QueueDiscordHeartbeatSave checks
            // IsInitialized itself.
            QueueDiscordHeartbeatSave();
        }

        private void UpdateDiscordHeartbeatControls()
        {
            if (!IsInitialized)
                return;
            var connected = DiscordOutboundCheckBox.IsChecked == true;
            var savedWebhook = ViewModel?.HasSavedWebhook == true;
            var enabled = DiscordHeartbeatPresentation.CanEdit(connected, savedWebhook);
            DiscordRunningHeartbeatToggle.IsEnabled = enabled;
            // The interval box also takes the current toggle state, so its enabled state can
            // differ from the toggle's.
            DiscordRunningHeartbeatIntervalComboBox.IsEnabled =
                DiscordHeartbeatPresentation.CanEditInterval(
                    connected,
                    savedWebhook,
                    DiscordRunningHeartbeatToggle.IsChecked == true);
        }

        private void DiscordHeartbeatIntervalChanged(
            object sender, SelectionChangedEventArgs e) =>
            QueueDiscordHeartbeatSave();
        private void DiscordClearTokenChanged(object sender, RoutedEventArgs e)
        {
            if (!IsInitialized || _renderingPreferences)
                return;
            _formDraft = true;
            QueueDiscordFormSave();
        }

        private void MarkDiscordFieldEdited(object sender)
        {
            // A null shell counts as shutting down, so edits made before Attach are ignored.
            if (_renderingPreferences || (_shell?.ShutdownRequested ?? true))
                return;
            _formDraft = true;
            // Bumping the revision makes any save already in flight stop or discard its result.
            _heartbeatRevision++;
            if (sender is Control control)
                SavedField.SetSavedValue(control, null);
        }

        private void InitializeDiscordSavedChecks(DiscordStatusResult status)
        {
            // Runs once, and not while a draft exists, so saved markers reflect the service state
            // rather than unsaved input.
            if (_checksInitialized || _formDraft || _heartbeatDraft)
                return;
            _checksInitialized = true;
            if (status.ConfiguredWebhookCount > 0)
                SavedField.Acknowledge(DiscordWebhookBox);
            if (status.HasBotToken)
                SavedField.Acknowledge(DiscordBotTokenBox);
            // The users box is acknowledged only when the status reports no mutating users.
            if (status.ConfiguredMutatingUserCount == 0)
                SavedField.Acknowledge(DiscordUsersTextBox);
            SavedField.Acknowledge(DiscordRunningHeartbeatIntervalComboBox);
        }

        private void QueueDiscordHeartbeatSave()
        {
            // A heartbeat change is saved only with an attached, online service, a saved webhook
            // and outbound enabled; otherwise it is neither saved nor marked as a draft.
            if (!IsInitialized || _renderingPreferences
                || _shell is null || _shell.ShutdownRequested || !_shell.ServiceOnline
                || ViewModel?.HasSavedWebhook != true
                || DiscordOutboundCheckBox.IsChecked != true)
            {
                return;
            }
            _heartbeatDraft = true;
            QueueDiscordFormSave();
        }

        private void QueueDiscordFormSave()
        {
            if (!IsInitialized || _renderingPreferences
                || _shell is null || _shell.ShutdownRequested || !_shell.ServiceOnline)
            {
                return;
            }
            // Each queue gets a fresh revision. For example, two quick toggles queue revisions 5
            // and 6; save 5 finds 6 current at its first check and returns, so only 6 writes.
            var revision = ++_heartbeatRevision;
            _heartbeatRequests++;
            // Not awaited; save errors are reported through Shell.Feedback inside the method.
            _ = SaveDiscordFormAsync(revision);
        }

        private async System.Threading.Tasks.Task SaveDiscordFormAsync(long revision)
        {
            await _settingsSaveGate.WaitAsync();
            try
            {
                // Checked before and after the read, so a superseded save never calls SaveAsync.
                if (Shell.ShutdownRequested || revision != _heartbeatRevision)
                    return;
                // A fresh read supplies the base record, so configuration fields the form does not
                // show keep the service's current values.
                var current = await ViewModel.ReadStatusAsync();
                if (Shell.ShutdownRequested || revision != _heartbeatRevision)
                    return;
                // The users list is sent only if the user typed in the box and its saved value was
                // cleared; otherwise it is sent as null.
                var editUsers = SavedField.GetSavedValue(DiscordUsersTextBox) is null
                    && _usersEdited;
                var selectedHeartbeatItem =
                    DiscordRunningHeartbeatIntervalComboBox.SelectedItem as ComboBoxItem;
                var minutes = DiscordHeartbeatPresentation.ReadInterval(
                    selectedHeartbeatItem?.Tag?.ToString());
                var payload = DiscordAutosavePayload.Create(
                    current.Configuration,
                    DiscordOutboundCheckBox.IsChecked == true,
                    DiscordControlCheckBox.IsChecked == true,
                    DiscordRunningHeartbeatToggle.IsChecked == true,
                    minutes,
                    DiscordBotTokenBox.Password,
                    DiscordClearTokenCheckBox.IsChecked == true,
                    DiscordWebhookBox.Password,
                    editUsers ? ParseDiscordUsers(DiscordUsersTextBox.Text) : null);
                var status = await ViewModel.SaveAsync(payload);
                // A superseded save drops its result and leaves the draft flags set for the newer
                // save.
                if (Shell.ShutdownRequested || revision != _heartbeatRevision)
                    return;
                _renderingPreferences = true;
                try
                {
                    // Secret boxes are emptied only for the values that were actually sent; the
                    // flag keeps the resulting change events from starting a new draft.
                    if (payload.BotToken is not null || payload.ClearBotToken)
                        DiscordBotTokenBox.Clear();
                    if (payload.WebhookUrls is not null)
                        DiscordWebhookBox.Clear();
                    DiscordClearTokenCheckBox.IsChecked = false;
                }
                finally { _renderingPreferences = false; }
                // Drafts are cleared only here, after success; a failed save leaves _formDraft
                // set, so the next focus loss queues another save.
                _formDraft = false;
                _heartbeatDraft = false;
                _usersEdited = false;
                if (status.HasBotToken)
                    SavedField.Acknowledge(DiscordBotTokenBox);
                else
                    SavedField.SetSavedValue(DiscordBotTokenBox, null);
                if (status.ConfiguredWebhookCount > 0)
                    SavedField.Acknowledge(DiscordWebhookBox);
                if (editUsers)
                    SavedField.Acknowledge(DiscordUsersTextBox);
                SavedField.Acknowledge(DiscordRunningHeartbeatIntervalComboBox);
                PresentDiscordStatus(status);
                Shell.Feedback(
                    "Discord settings saved automatically.",
                    FeedbackKind.Success,
                    showDialog: false);
            }
            catch (Exception exception)
            {
                // Only the latest revision reports an error, so an older failed save stays silent.
                if (!Shell.ShutdownRequested && revision == _heartbeatRevision)
                {
                    Shell.Feedback(
                        $"Discord settings were not saved: {exception.Message}",
                        FeedbackKind.Error,
                        showDialog: false);
                }
            }
            finally
            {
                // Decremented before the gate is released, so refresh sees the pending count drop
                // once the save has finished.
                _heartbeatRequests--;
                _settingsSaveGate.Release();
            }
        }

        private void PresentDiscordLiveStatus(DiscordStatusResult status)
        {
            // Skipped during a live-status save so a status push cannot reset the toggle
            // mid-request.
            if (_liveStatusSaving)
                return;
            DiscordLiveStatusToggle.IsChecked =
                status.Configuration.LiveStatusEnabled;
            DiscordLiveStatusToggle.IsEnabled = true;
        }

        private async void DiscordLiveStatusToggle_Click(
            object sender, RoutedEventArgs e)
        {
            if (_liveStatusSaving)
                return;
            // The click has already flipped the toggle, so IsChecked is the value the user wants.
            var wanted = DiscordLiveStatusToggle.IsChecked == true;
            _liveStatusSaving = true;
            DiscordLiveStatusToggle.IsEnabled = false;
            var saved = await ViewModel.SaveLiveStatusAsync(wanted);
            // A null result means the save failed, so the toggle is set back to its previous
            // state.
            if (saved is null)
                DiscordLiveStatusToggle.IsChecked = !wanted;
            _liveStatusSaving = false;
            DiscordLiveStatusToggle.IsEnabled = true;
            if (saved is not null)
                PresentDiscordStatus(saved);
        }
    }
}
