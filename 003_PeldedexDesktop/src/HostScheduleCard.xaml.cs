/*
 * Drives a WPF card that shows and edits the host's daily sleep and wake schedule, the All Day
 * mode, the Schedule Override, the power plan's AC sleep timeout and the Start with Windows
 * setting. Button and toggle handlers read the controls and pass the values to the
 * HostScheduleViewModel created in Attach. The view model calls back through IHostScheduleView to
 * redraw the card and show progress. Attach must run before any handler fires, because handlers
 * dereference ViewModel and _startupRegistration with the null-forgiving operator. The _populating
 * flags are raised while code writes control values, so change handlers skip programmatic edits
 * instead of saving them or marking them dirty.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Peldedex.Core;
using System.Windows.Media.Effects;
using Peldedex.Core.Power;

namespace Peldedex.Desktop;

public partial class HostScheduleCard : UserControl, IHostScheduleView
{
    /// <summary>
    /// One progress panel per HostScheduleProgressSlot. The constructor places each in its XAML
    /// host, and ShowProgress picks which one to drive.
    /// </summary>
    private readonly OperationProgressPanel _scheduleOverrideProgress = new();
    private readonly OperationProgressPanel _hostScheduleProgress = new();
    private readonly OperationProgressPanel _allDayScheduleProgress = new();
    private readonly OperationProgressPanel _sleepTimeoutProgress = new();
    /// <summary>
    /// Extra duration entry that displays the running override's label. It stays null until
    /// RenderScheduleOverrideDuration first receives an active choice, and is then reused rather
    /// than added again.
    /// </summary>
    private ComboBoxItem? _scheduleOverrideActiveItem;
    private IDesktopShell? _shell;
    private WindowsStartupRegistration? _startupRegistration;
    /// <summary>
    /// Starts as a no-op so that Render and RenderUnavailable can call it safely before Attach
    /// supplies the real callback.
    /// </summary>
    private Action _refreshWindowActions = static () => { };
    /// <summary>
    /// While true, the All Day Checked/Unchecked handlers return early, so Render can set IsChecked
    /// without triggering a save.
    /// </summary>
    private bool _populatingHostSchedule;
    /// <summary>
    /// While true, SleepTimeoutInput_TextChanged ignores text changes, so filling or clearing the
    /// timeout input does not mark it as edited.
    /// </summary>
    private bool _populatingPowerInputs;
    /// <summary>
    /// While true, StartWithWindowsToggleButton_Changed ignores the toggle, so refreshing the
    /// displayed state does not write back to the registration.
    /// </summary>
    private bool _populatingStartWithWindows;
    /// <summary>
    /// Captures the validation text from the markup the first time ShowScheduleValidation runs, so
    /// a later null text restores it.
    /// </summary>
    private string? _scheduleExplanation;
    /// <summary>
    /// Replaced in Attach by the PanelTwoBrush resource. Render uses it to reset the timeout
    /// input's background once the input is no longer dirty.
    /// </summary>
    private Brush _normalInputBrush = Brushes.Transparent;
    /// <summary>
    /// Background applied to the sleep-timeout input after the user edits it.
    /// </summary>
    private readonly Brush _dirtyInputBrush = new SolidColorBrush(Color.FromRgb(0x3A, 0x2D, 0x12));

    public HostScheduleCard()
    {
        InitializeComponent();
        ScheduleOverrideProgressHost.Content = _scheduleOverrideProgress;
        HostScheduleProgressHost.Content = _hostScheduleProgress;
        AllDayScheduleProgressHost.Content = _allDayScheduleProgress;
        SleepTimeoutProgressHost.Content = _sleepTimeoutProgress;
        // Raised on every text change, including those made by Render and RenderUnavailable, not
        // only on user typing.
        NextSleepText.TextChanged += (_, _) => NextSleepTextChanged?.Invoke(NextSleepText.Text);
        // Fills both time lists with 24 whole-hour entries whose Tag is a TimeOnly. For example,
        // hour 13 gets the label "1:00 PM" in invariant culture. SaveHostScheduleAsync reads these
        // tags and SelectScheduleTime matches against them.
        for (var hour = 0; hour < 24; hour++)
        {
            var time = new TimeOnly(hour, 0);
            var wakeItem = new ComboBoxItem
            {
                Content = time.ToString("h:mm tt", CultureInfo.InvariantCulture),
                Tag = time
            };
            WakeTimeComboBox.Items.Add(wakeItem);
            // Each list gets its own ComboBoxItem, because a WPF element can belong to only one
            // items control. Only the label text is shared.
            SleepTimeComboBox.Items.Add(new ComboBoxItem
            {
                Content = wakeItem.Content,
                Tag = time
            });
        }
    }

    internal HostScheduleViewModel? ViewModel { get; private set; }
    internal event Action<string>? NextSleepTextChanged;

    /// <summary>
    /// Wires the card to its shell and creates the view model with this card as its view.
    /// FindResource throws if PanelTwoBrush cannot be resolved. Power status changes raised by
    /// EmptySleepSection are re-rendered through the view model.
    /// </summary>
    internal void Attach(IDesktopShell shell, WindowsStartupRegistration startupRegistration, Action refreshWindowActions)
    {
        _shell = shell;
        _startupRegistration = startupRegistration;
        _refreshWindowActions = refreshWindowActions;
        _normalInputBrush = (Brush)FindResource("PanelTwoBrush");
        ViewModel = new(shell, this);
        EmptySleepSection.Attach(shell);
        EmptySleepSection.HostPowerChanged = status => ViewModel?.Render(status);
    }

    /// <summary>
    /// Reports false when no shell is attached yet.
    /// </summary>
    private bool IsBusy => _shell?.IsBusy == true;

    /// <summary>
    /// Hides the schedule panels at once, before the save finishes. Render later sets their
    /// visibility again from the returned status.
    /// </summary>
    private async void AllDayToggleButton_Checked(object? sender, RoutedEventArgs e)
    {
        if (_populatingHostSchedule) return;
        ScheduledConfigurationPanel.Visibility = Visibility.Collapsed;
        ScheduledStatusPanel.Visibility = Visibility.Collapsed;
        await SaveHostScheduleAsync(fromAllDayToggle: true);
    }

    private async void AllDayToggleButton_Unchecked(object? sender, RoutedEventArgs e)
    {
        if (_populatingHostSchedule) return;
        ScheduledConfigurationPanel.Visibility = Visibility.Visible;
        ScheduledStatusPanel.Visibility = Visibility.Visible;
        await SaveHostScheduleAsync(fromAllDayToggle: true);
    }

    private async void SaveHostScheduleButton_Click(object? sender, RoutedEventArgs e) => await SaveHostScheduleAsync();

    private async void RunMissedScheduleButton_Click(object sender, RoutedEventArgs e) => await ViewModel!.RunMissedScheduleAsync();

    /// <summary>
    /// Reads the current selections, with fallbacks when nothing is selected. Wake mode is
    /// WindowsWakeTimers only when the selected item's tag is "WindowsWakeTimers"; otherwise it is
    /// ExternalWakeOnLan. Wake time falls back to 13:00 and sleep time to 1:00.
    /// </summary>
    private Task SaveHostScheduleAsync(bool fromAllDayToggle = false)
    {
        var wakeMode = WakeModeComboBox.SelectedItem is ComboBoxItem { Tag: "WindowsWakeTimers" }
            ? HostWakeMode.WindowsWakeTimers
            : HostWakeMode.ExternalWakeOnLan;
        var wakeTime = WakeTimeComboBox.SelectedItem is ComboBoxItem wakeSelection && wakeSelection.Tag is TimeOnly wake
            ? wake
            : new TimeOnly(13, 0);
        var sleepTime = SleepTimeComboBox.SelectedItem is ComboBoxItem sleepSelection && sleepSelection.Tag is TimeOnly sleep
            ? sleep
            : new TimeOnly(1, 0);
        return ViewModel!.SaveScheduleAsync(AllDayToggleButton.IsChecked == true, wakeMode, wakeTime, sleepTime, fromAllDayToggle);
    }

    /// <summary>
    /// Passes the selector method instead of a value, so the selection is read only when the view
    /// model invokes it, and its exception reaches the view model.
    /// </summary>
    private async void ScheduleOverrideButton_Click(object sender, RoutedEventArgs e)
        => await ViewModel!.ToggleScheduleOverrideAsync(GetSelectedScheduleOverrideSelection);

    /// <summary>
    /// A tag of "all-night" in any letter case yields (null, true). A numeric tag such as "30" is
    /// parsed with NumberStyles.None, which rejects signs and whitespace, then checked against
    /// ScheduleOverrideDurationPolicy and yields (30, false). Any other tag, including the "active"
    /// entry, throws InvalidOperationException.
    /// </summary>
    private ScheduleOverrideSelection GetSelectedScheduleOverrideSelection()
    {
        var choice = (ScheduleOverrideDurationComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        if (string.Equals(choice, "all-night", StringComparison.OrdinalIgnoreCase))
            return new(null, true);
        if (int.TryParse(choice, NumberStyles.None, CultureInfo.InvariantCulture, out var minutes)
            && ScheduleOverrideDurationPolicy.IsAllowed(minutes))
            return new(minutes, false);
        throw new InvalidOperationException("Select a supported Schedule Override duration.");
    }

    /// <summary>
    /// Shows the running override's label as a selectable entry, hidden when there is none.
    /// Selection follows a fixed precedence: the active label first, then the all-night value, and
    /// otherwise a return to index 0 if the active entry is still selected.
    /// </summary>
    private void RenderScheduleOverrideDuration(bool allNightActive, string? activeChoice)
    {
        if (activeChoice is not null && _scheduleOverrideActiveItem is null)
        {
            _scheduleOverrideActiveItem = new ComboBoxItem { Tag = "active" };
            ScheduleOverrideDurationComboBox.Items.Add(_scheduleOverrideActiveItem);
        }
        if (_scheduleOverrideActiveItem is not null)
        {
            _scheduleOverrideActiveItem.Visibility = activeChoice is null ? Visibility.Collapsed : Visibility.Visible;
            if (activeChoice is not null) _scheduleOverrideActiveItem.Content = activeChoice;
        }

        if (activeChoice is not null) ScheduleOverrideDurationComboBox.SelectedItem = _scheduleOverrideActiveItem;
        else if (allNightActive) ScheduleOverrideDurationComboBox.SelectedValue = "all-night";
        else if (_scheduleOverrideActiveItem is not null && ReferenceEquals(ScheduleOverrideDurationComboBox.SelectedItem, _scheduleOverrideActiveItem))
            ScheduleOverrideDurationComboBox.SelectedIndex = 0;
    }

    private async void OpenPowerSettingsButton_Click(object sender, RoutedEventArgs e) => await ViewModel!.OpenPowerSettingsAsync();

    private async void ApplySleepTimeoutButton_Click(object sender, RoutedEventArgs e)
        => await ViewModel!.ApplySleepTimeoutAsync(AcSleepMinutesInput.Text);

    /// <summary>
    /// Skips population passes, edits before the control has loaded, and edits before Attach.
    /// Otherwise it highlights the input and notifies the view model. The view model's
    /// PowerInputsDirty then stops Render from overwriting the typed value.
    /// </summary>
    private void SleepTimeoutInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_populatingPowerInputs || !IsLoaded || ViewModel is null) return;
        if (sender is TextBox input)
        {
            input.Background = _dirtyInputBrush;
            input.BorderBrush = (Brush)FindResource("WarningBrush");
        }
        ViewModel.SleepTimeoutEdited();
    }

    /// <summary>
    /// Maps each slot to its panel. Any slot not named here, including the sleep-timeout slot,
    /// falls to the sleep-timeout panel. Hidden hides the panel; every other view is shown.
    /// </summary>
    void IHostScheduleView.ShowProgress(HostScheduleProgressSlot slot, OperationProgressView view)
    {
        var target = slot switch
        {
            HostScheduleProgressSlot.AllDay => _allDayScheduleProgress,
            HostScheduleProgressSlot.Schedule => _hostScheduleProgress,
            HostScheduleProgressSlot.ScheduleOverride => _scheduleOverrideProgress,
            _ => _sleepTimeoutProgress
        };
        if (view == OperationProgressView.Hidden)
        {
            target.Hide();
            return;
        }
        target.Show(view);
    }

    /// <summary>
    /// Uses Salmon for failures and the muted resource brush otherwise. A null text restores the
    /// cached explanation.
    /// </summary>
    public void ShowScheduleValidation(string? text, bool failed)
    {
        _scheduleExplanation ??= HostScheduleValidationText.Text;
        HostScheduleValidationText.Foreground = failed ? Brushes.Salmon : (Brush)FindResource("MutedBrush");
        HostScheduleValidationText.Text = text ?? _scheduleExplanation;
    }
    public void DisableRunMissedSchedule() => RunMissedScheduleButton.IsEnabled = false;
    /// <summary>
    /// Replaces every status field with placeholders when the engine returned no status. The input
    /// is cleared under the populating flag so it is not marked as edited.
    /// </summary>
    public void RenderUnavailable(string message)
    {
        HostScheduleStatusText.Text = "Host schedule unavailable";
        HostScheduleStatusText.Foreground = (Brush)FindResource("WarningBrush");
        HostScheduleStatusBullet.Background = (Brush)FindResource("WarningBrush");
        HostScheduleStatusBullet.Effect = null;
        SchedulePlanText.Text = "The local engine did not return host schedule and power-plan status.";
        NextSleepText.Text = "—";
        NextWakeText.Text = "—";
        LastScheduleDecisionText.Text = message;
        ExternalWakeDetailText.Text = "Peldedex has not changed sleep, Wake-on-LAN or Windows power settings.";
        ActivePowerPlanText.Text = "Unavailable";
        PowerPlanDetailText.Text = message;
        SleepCapabilityText.Text = "Windows sleep capability unavailable";
        SleepCapabilityText.Foreground = (Brush)FindResource("WarningBrush");
        WakeTimerStatusText.Text = "Windows wake-timer status unavailable";
        _populatingPowerInputs = true;
        try
        {
            AcSleepMinutesInput.Clear();
        }
        finally
        {
            _populatingPowerInputs = false;
        }
        _refreshWindowActions();
    }

    /// <summary>
    /// Redraws the whole card from one status snapshot, then refreshes the window actions through
    /// the callback given to Attach.
    /// </summary>
    public void Render(HostPowerStatus status)
    {
        EmptySleepSection.AllDay = status.Schedule.AllDay;
        EmptySleepSection.Render(status.EmptySleep);
        // The button is visible whenever the rule allows a missed-schedule run, but enabled only
        // when the service is also online.
        RunMissedScheduleButton.Visibility = NativePresentationRules.CanRunMissedSchedule(status)
            ? Visibility.Visible : Visibility.Collapsed;
        RunMissedScheduleButton.IsEnabled = _shell?.ServiceOnline == true && NativePresentationRules.CanRunMissedSchedule(status);
        var allDay = status.Schedule.AllDay;
        var daily = status.Schedule.Enabled;
        var overrideActive = status.Override.Enabled;
        // Precedence of the status text: All Day, then disabled, then paused by Override, then
        // active.
        HostScheduleStatusText.Text = allDay
            ? "All Day availability"
            : (!daily
                ? "Daily host sleep disabled"
                : (overrideActive ? "Daily host sleep paused by Override" : "Daily host sleep active"));
        // All Day and disabled share one color, and Override and active each get their own. The
        // glow depends only on the daily flag, so it still appears when All Day and daily are both
        // true.
        var lightColor = allDay || !daily ? Color.FromRgb(0xAA, 0xB7, 0xC9)
            : (overrideActive ? Color.FromRgb(0xF0, 0xC8, 0x6C) : Color.FromRgb(0x5D, 0xE0, 0x92));
        var light = new SolidColorBrush(lightColor);
        HostScheduleStatusText.Foreground = light;
        HostScheduleStatusBullet.Background = light;
        HostScheduleStatusBullet.Effect = daily
            ? MainWindow.CreateGlow(lightColor, 13, 0.85)
            : null;

        // Setting IsChecked would otherwise fire the toggle handlers and save the schedule again.
        _populatingHostSchedule = true;
        try
        {
            AllDayToggleButton.IsChecked = allDay;
            // All Day is locked while an override is active, mirroring the lock on the override
            // button while All Day is on.
            AllDayToggleButton.IsEnabled = !overrideActive && !IsBusy;
            AllDayToggleButton.ToolTip = overrideActive
                ? "All Day is unavailable while Schedule Override is active. Turn off Schedule Override first."
                : "All Day keeps the host available continuously. Turn it off to show the daily wake and sleep schedule.";
            ScheduledConfigurationPanel.Visibility = allDay ? Visibility.Collapsed : Visibility.Visible;
            ScheduledStatusPanel.Visibility = allDay ? Visibility.Collapsed : Visibility.Visible;
            // Index 1 is selected for WindowsWakeTimers and index 0 for every other mode.
            WakeModeComboBox.SelectedIndex = status.Schedule.WakeMode == HostWakeMode.WindowsWakeTimers ? 1 : 0;
            // A time that is not a whole hour matches no entry, so the previous selection stays.
            SelectScheduleTime(WakeTimeComboBox, status.Schedule.ExternalWakeTargetLocalTime);
            SelectScheduleTime(SleepTimeComboBox, status.Schedule.SleepLocalTime);
        }
        finally
        {
            _populatingHostSchedule = false;
        }
        // When empty-host sleep is enabled, the fixed sleep time in the plan is replaced by the
        // after-last-player text built from its delay.
        SchedulePlanText.Text = allDay ? "All Day · no Peldedex sleep or wake schedule"
            : status.EmptySleep is { Enabled: true } empty ? $"{HostSleepPlanText.SleepsAfterLastPlayer(empty.DelayMinutes)} · {(status.Schedule.WakeMode == HostWakeMode.WindowsWakeTimers ? "Windows Wake Timer" : "external Wake-on-LAN")} at {status.Schedule.ExternalWakeTargetLocalTime:h:mm tt}"
                : $"Sleep at {status.Schedule.SleepLocalTime:h:mm tt} · {(status.Schedule.WakeMode == HostWakeMode.WindowsWakeTimers ? "Windows Wake Timer" : "external Wake-on-LAN")} at {status.Schedule.ExternalWakeTargetLocalTime:h:mm tt}";
        var compressedByEmptySleep = false;
        // In All Day both inputs are null. The out argument overwrites the initial false.
        var nextSleep = HostSleepPlanText.NextSleep(allDay ? null : status.Schedule.NextSleepLocal, allDay ? null : status.EmptySleep, out compressedByEmptySleep);
        // Cascade of next-sleep texts. For example, with daily sleep enabled, no override,
        // empty-host sleep enabled and no computed time, the text is "When nobody is playing". The
        // " · nobody is playing" suffix is appended only when NextSleep reports the time came from
        // empty-host sleep.
        NextSleepText.Text = nextSleep is not null ? nextSleep.Value.ToLocalTime().ToString("ddd, MMM d · h:mm tt") + (compressedByEmptySleep ? " · nobody is playing" : string.Empty)
            : !allDay && daily && !overrideActive && status.EmptySleep is { Enabled: true } ? "When nobody is playing"
            : allDay ? "Not scheduled"
            : daily ? (overrideActive ? "Paused by Override" : "Not scheduled")
            : "Disabled";
        WakeLabelText.Text = status.Schedule.WakeMode == HostWakeMode.WindowsWakeTimers ? "Windows wake" : "External wake";
        NextWakeText.Text = allDay ? "Not scheduled"
            : status.Schedule.NextExternalWakeTargetLocal.ToLocalTime().ToString("ddd, MMM d · h:mm tt");
        // Appends the decision time in general format when one is recorded. The tooltip also
        // appends the detail text when it is not blank.
        LastScheduleDecisionText.Text = NativePresentationRules.FormatHostSleepDecision(status.Schedule.LastDecision) +
            (status.Schedule.LastDecisionAtUtc is { } decided ? $" · {decided.ToLocalTime():g}" : string.Empty);
        LastScheduleDecisionText.ToolTip = string.IsNullOrWhiteSpace(status.Schedule.LastDecisionDetail)
            ? LastScheduleDecisionText.Text
            : LastScheduleDecisionText.Text + " — " + status.Schedule.LastDecisionDetail;
        ExternalWakeDetailText.Text = status.Schedule.ExternalWakeDetail;
        NextWakeText.ToolTip = string.IsNullOrWhiteSpace(status.Schedule.ExternalWakeDetail) ? null : status.Schedule.ExternalWakeDetail;
        ScheduleOverrideBadgeText.Text = overrideActive ? "Override ON" : "Override OFF";
        ScheduleOverrideButton.IsChecked = overrideActive;
        ScheduleOverrideBadge.Background = new SolidColorBrush(overrideActive
            ? Color.FromRgb(0x5A, 0x47, 0x1B)
            : Color.FromRgb(0x24, 0x37, 0x54));
        ScheduleOverrideBadge.BorderBrush = overrideActive
            ? (Brush)FindResource("WarningBrush")
            : (Brush)FindResource("LineBrush");
        ScheduleOverrideCard.BorderBrush = ScheduleOverrideBadge.BorderBrush;
        // A timed override shows its expiry and the remaining time. An override without expiry
        // shows when it was enabled.
        ScheduleOverrideDetailText.Text = overrideActive
            ? status.Override.ExpiresAtUtc is { } expires
                ? $"Expires {expires.ToLocalTime():g} · {HostScheduleViewModel.FormatScheduleOverrideRemaining(expires)}. " +
                  "The 1:00 AM automatic sleep is skipped while active; external Wake-on-LAN is unchanged."
                : $"Active since {status.Override.EnabledAtUtc?.ToLocalTime():g} · no automatic expiry. " +
                  "The 1:00 AM automatic sleep is skipped; external Wake-on-LAN is unchanged."
            : string.Empty;
        // All-night counts only while the override is active.
        RenderScheduleOverrideDuration(overrideActive && status.Override.AllNight,
            NativePresentationRules.FormatScheduleOverrideActiveChoice(status.Override, TimeZoneInfo.Local));
        ScheduleOverrideDetailText.Visibility = overrideActive ? Visibility.Visible : Visibility.Collapsed;
        ScheduleOverrideBadge.ToolTip = overrideActive
            ? status.Override.ExpiresAtUtc is { } expiresAtUtc
                ? $"The timed override is on until {expiresAtUtc.ToLocalTime():g}. Peldedex skips automatic host sleep while it is active; external Wake-on-LAN is unchanged."
                : "The persistent override is on with no automatic expiry. Peldedex skips automatic host sleep until you disable it; external Wake-on-LAN is unchanged."
            : "The persistent override is off. Disabling it never applies a missed 1:00 AM sleep retroactively.";
        // This can only switch the button off. It keeps the state from SetActionsEnabled and adds
        // the All Day lock.
        ScheduleOverrideButton.IsEnabled = ScheduleOverrideButton.IsEnabled && !allDay;
        ScheduleOverrideButton.ToolTip = allDay
            ? "Schedule Override is unavailable while All Day is active. Turn off All Day first."
            : "Enable or disable Schedule Override for the configured duration.";
        // The duration list is locked while an override runs, so its duration cannot change
        // mid-override.
        ScheduleOverrideDurationComboBox.IsEnabled = ScheduleOverrideButton.IsEnabled && !overrideActive;
        ActivePowerPlanText.Text = status.PowerPlan.IsAvailable
            ? status.PowerPlan.ActivePlanName ?? "Windows power plan"
            : "Unavailable";
        // Leaves an edited, unapplied timeout as typed. Otherwise it refills the input from the
        // plan and resets the edited styling.
        if (!ViewModel!.PowerInputsDirty)
        {
            _populatingPowerInputs = true;
            try
            {
                AcSleepMinutesInput.Text = NativePresentationRules.FormatSleepMinutesInput(status.PowerPlan.AcIdleSleepTimeoutSeconds);
                AcSleepMinutesInput.Background = _normalInputBrush;
                AcSleepMinutesInput.BorderBrush = (Brush)FindResource("LineBrush");
            }
            finally
            {
                _populatingPowerInputs = false;
            }
        }
        PowerPlanDetailText.Text = status.PowerPlan.Detail;
        ActivePowerPlanText.ToolTip = string.IsNullOrWhiteSpace(status.PowerPlan.Detail) ? null : status.PowerPlan.Detail;
        // Three cases: not reported gives the warning brush, supported gives the good brush, and
        // unsupported gives the bad brush.
        SleepCapabilityText.Text = status.SleepCapability is null
            ? "Windows sleep capability not reported"
            : status.SleepCapability.SleepSupported
                ? "Windows reports a supported sleep state"
                : "Windows reports no supported sleep state";
        SleepCapabilityText.Foreground = status.SleepCapability?.SleepSupported == false
            ? (Brush)FindResource("BadBrush")
            : status.SleepCapability?.SleepSupported == true
                ? (Brush)FindResource("GoodBrush")
                : (Brush)FindResource("WarningBrush");
        SleepCapabilityText.ToolTip = status.SleepCapability?.Detail ?? "The local engine did not report Windows sleep capability details.";
        // A null active-timer count is shown as "unknown" in the tooltip.
        WakeTimerStatusText.Text = status.WakeTimers is null
            ? "Wake-timer policy not reported"
            : $"Wake timers — AC {status.WakeTimers.AcPolicy}, battery {status.WakeTimers.DcPolicy}";
        WakeTimerStatusText.ToolTip = status.WakeTimers is null
            ? null
            : $"Wake timers — AC {status.WakeTimers.AcPolicy}, battery {status.WakeTimers.DcPolicy}, active {status.WakeTimers.ActiveTimerCount?.ToString() ?? "unknown"}. {status.WakeTimers.Detail}";
        _refreshWindowActions();
    }

    /// <summary>
    /// Selects the first entry whose TimeOnly tag equals the time. If none matches, the selection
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
    /// Most controls follow serviceActionsEnabled; opening power settings follows enabled and needs
    /// a non-blank URI. A null status disables the override, All Day and sleep-timeout actions. The
    /// timeout input turns read-only, with the No cursor, whenever applying is disabled.
    /// </summary>
    internal void SetActionsEnabled(bool enabled, bool serviceActionsEnabled)
    {
        var status = ViewModel!.Status;
        ScheduleOverrideButton.IsEnabled = serviceActionsEnabled && status is not null && !status.Schedule.AllDay;
        AllDayToggleButton.IsEnabled = serviceActionsEnabled && status is not null && !status.Override.Enabled;
        RunMissedScheduleButton.IsEnabled = serviceActionsEnabled && NativePresentationRules.CanRunMissedSchedule(status);
        ScheduleOverrideDurationComboBox.IsEnabled = ScheduleOverrideButton.IsEnabled && status?.Override.Enabled != true;
        SaveHostScheduleButton.IsEnabled = serviceActionsEnabled;
        WakeModeComboBox.IsEnabled = serviceActionsEnabled;
        WakeTimeComboBox.IsEnabled = serviceActionsEnabled;
        SleepTimeComboBox.IsEnabled = serviceActionsEnabled;
        OpenPowerSettingsButton.IsEnabled = enabled && !string.IsNullOrWhiteSpace(ViewModel.PowerSettingsUri);
        ApplySleepTimeoutButton.IsEnabled = serviceActionsEnabled && status?.PowerPlan.IsAvailable == true;
        AcSleepMinutesInput.IsReadOnly = !ApplySleepTimeoutButton.IsEnabled;
        AcSleepMinutesInput.Cursor = ApplySleepTimeoutButton.IsEnabled ? Cursors.IBeam : Cursors.No;
    }

    /// <summary>
    /// Reads the registration under the populating flag. On success the status text serves as the
    /// toggle's tooltip and stays hidden. On access, I/O or security errors the toggle is disabled
    /// and the error is shown inline.
    /// </summary>
    internal void RefreshStartWithWindowsState()
    {
        _populatingStartWithWindows = true;
        try
        {
            var enabled = _startupRegistration!.IsEnabled();
            StartWithWindowsToggleButton.IsChecked = enabled;
            StartWithWindowsStatusText.Text = enabled
                ? "Peldedex will start after this Windows account signs in. A server that was running before an unexpected restart will be recovered from its saved desired state."
                : "Peldedex will not start automatically. Turn this on to start it after this Windows account signs in.";
            StartWithWindowsToggleButton.ToolTip = StartWithWindowsStatusText.Text;
            StartWithWindowsStatusText.Visibility = Visibility.Collapsed;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or SecurityException)
        {
            StartWithWindowsToggleButton.IsEnabled = false;
            StartWithWindowsStatusText.Text = "Windows startup registration is unavailable: " + exception.Message;
            StartWithWindowsStatusText.Visibility = Visibility.Visible;
        }
        finally
        {
            _populatingStartWithWindows = false;
        }
    }

    /// <summary>
    /// Writes the new state, then re-reads it so the toggle shows what was actually stored. The
    /// feedback message uses the re-read state. On failure it re-reads to restore the real state
    /// and shows a warning dialog.
    /// </summary>
    private void StartWithWindowsToggleButton_Changed(object? sender, RoutedEventArgs e)
    {
        if (_populatingStartWithWindows || _shell is null) return;
        try
        {
            _startupRegistration!.SetEnabled(StartWithWindowsToggleButton.IsChecked == true);
            RefreshStartWithWindowsState();
            _shell.Feedback(StartWithWindowsToggleButton.IsChecked == true
                ? "Peldedex will start automatically after this Windows account signs in."
                : "Peldedex will no longer start automatically.", FeedbackKind.Success);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or SecurityException)
        {
            RefreshStartWithWindowsState();
            _shell.ShowMessage("Start with Windows", "Windows startup registration could not be changed", exception.Message, DsmDialogKind.Warning);
        }
    }
}
