/*
 * Shows and saves the host's "sleep when nobody is playing" setting, and manages the wake pairing
 * that the Remote Portal relays through. Until Attach supplies a shell, most handlers return
 * without doing anything. Render draws an EmptySleepStatus, and the toggle and delay list feed
 * SaveAsync, which sends the setting over the shell's client and renders the host's reply. While
 * the switch is on, Render also reloads the wake relay status at most once per refresh interval.
 * The pairing buttons run their requests through RunWithProgressAsync, and the _rendering and
 * _saving flags stop control changes made in code from turning into saves.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Peldedex.Core.Ipc;
using Peldedex.Core.Power;
using Microsoft.Win32;

namespace Peldedex.Desktop;

/// <summary>
/// The host settings for "sleep when nobody is playing", and the wake
/// bridge the Remote Portal relays through it.
/// </summary>
public partial class EmptySleepPanel : UserControl
{
    /// <summary>
    /// Created on first use, so the progress host stays empty until a pairing operation actually
    /// runs.
    /// </summary>
    private OperationProgressPanel? _wakeRelayProgressPanel;

    /// <summary>
    /// The assignment expression returns the new panel it puts into the host, so one step both
    /// places it and caches it.
    /// </summary>
    private OperationProgressPanel WakeRelayProgress
        => _wakeRelayProgressPanel ??= (OperationProgressPanel)(WakeRelayProgressHost.Content = new OperationProgressPanel());

    public EmptySleepPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Example: a load at 0s makes a Render at 20s skip reloading, and a Render at 31s reloads
    /// again.
    /// </summary>
    private static readonly TimeSpan WakeRelayRefreshInterval = TimeSpan.FromSeconds(30);

    private IDesktopShell? _shell;
    private EmptySleepStatus? _status;
    private WakeRelayStatus? _wakeRelay;

    private bool _wakeRelayLoading;
    /// <summary>
    /// Starts at MinValue, so the first Render with the switch on always loads the wake relay
    /// status.
    /// </summary>
    private DateTimeOffset _wakeRelayLoadedUtc = DateTimeOffset.MinValue;

    /// <summary>
    /// True while Render sets the delay list, so the SelectionChanged that this causes does not
    /// start a save.
    /// </summary>
    private bool _rendering;
    /// <summary>
    /// True during a save: it blocks a second save from starting, and it stops Render from
    /// overwriting the user's choices with the older status.
    /// </summary>
    private bool _saving;

    internal void Attach(IDesktopShell shell) => _shell = shell;

    /// <summary>
    /// Whether the shown sleep schedule is all day, so the confirmation can
    /// say that turning this switch on ends it.
    /// </summary>
    internal bool AllDay { get; set; }

    /// <summary>
    /// Told the current host power state whenever this section saves it, so
    /// the page can refresh its schedule without a second round trip.
    /// </summary>
    internal Action<HostPowerStatus>? HostPowerChanged { get; set; }

    /// <summary>
    /// Called with the service's status, and again after every save, so it must leave the controls
    /// consistent whether status is null, off or on.
    /// </summary>
    internal void Render(EmptySleepStatus? status)
    {
        _status = status;
        var enabled = status is { Enabled: true };

        _rendering = true;
        try
        {
            // While a save is in flight the controls keep what the user picked rather than
            // snapping back to the status from before the save.
            if (!_saving)
            {
                EmptySleepToggleButton.IsChecked = enabled;

                // Never rebuild the list while it is open: it snaps shut.
                if (!EmptySleepDelayComboBox.IsDropDownOpen)
                {
                    // Items are matched by invariant digit strings: DelayMinutes 15 selects "15",
                    // and a null status selects "10".
                    EmptySleepDelayComboBox.SelectedValue =
                        (status?.DelayMinutes ?? 10)
                            .ToString(System.Globalization.CultureInfo.InvariantCulture);
                    if (enabled)
                    {
                        SavedField.Acknowledge(EmptySleepDelayComboBox);
                    }
                }
            }
        }
        finally
        {
            _rendering = false;
        }

        // The switch can only be clicked when a status is known, the service is online and no save
        // is running.
        EmptySleepToggleButton.IsEnabled = status is not null
            && (_shell?.ServiceOnline ?? false)
            && !_saving;
        EmptySleepOptionsPanel.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;

        EmptySleepSummaryText.Text = EmptySleepPresentation.Summary(status, TimeZoneInfo.Local);

        // A blocker only means something while the switch is on and the host
        // is actually waiting on it.
        var blocker = enabled && status!.Phase == EmptySleepPhase.Waiting
            ? EmptySleepPresentation.Blocker(status)
            : string.Empty;
        EmptySleepBlockerText.Text = blocker;
        EmptySleepBlockerText.Visibility = blocker.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        // The load is not awaited; LoadWakeRelayAsync catches its own errors and shows them in the
        // lines panel.
        if (enabled
            && DateTimeOffset.UtcNow - _wakeRelayLoadedUtc > WakeRelayRefreshInterval)
        {
            _ = LoadWakeRelayAsync();
        }
    }

    /// <summary>
    /// An async void handler, but SaveAsync catches failures from the request, so an error from the
    /// request does not escape here.
    /// </summary>
    private async void EmptySleepToggleButton_Click(object sender, RoutedEventArgs e) => await SaveAsync();

    private async void EmptySleepDelayComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made by Render and any change while the saved switch is off, since a
        // delay is only sent along with the switch.
        if (_rendering || _status is not { Enabled: true }) return;
        await SaveAsync();
    }

    private async Task SaveAsync()
    {
        // Held in a local so the whole save talks to one shell.
        var shell = _shell;
        if (shell is null || _saving) return;

        var enabled = EmptySleepToggleButton.IsChecked == true;
        // If nothing is selected or the value is not a number, the delay falls back to 10 minutes.
        var minutes = int.TryParse(
            EmptySleepDelayComboBox.SelectedValue?.ToString(),
            out var parsed)
            ? parsed
            : 10;

        // Set before the first await, so a second click or selection change returns at the guard
        // above.
        _saving = true;
        EmptySleepToggleButton.IsEnabled = false;
        EmptySleepErrorText.Visibility = Visibility.Collapsed;

        try
        {
            var result = await shell.Client.SendAsync<SetEmptySleepPayload, HostPowerStatus>(
                PipeOperation.SetHostEmptySleep,
                new SetEmptySleepPayload(enabled, minutes));

            // Cleared before Render, so the reply updates the controls and the switch can be
            // enabled again.
            _saving = false;
            // Only true when turning the switch on while the panel was told the schedule is all
            // day, and the reply's schedule no longer is; that case gets its own message.
            var switchedAllDayOff = enabled && AllDay && !result.Schedule.AllDay;
            Render(result.EmptySleep);
            HostPowerChanged?.Invoke(result);
            shell.Feedback(
                switchedAllDayOff
                    ? HostSleepPlanText.EmptySleepSwitchedAllDayOff(result.Schedule.ExternalWakeTargetLocalTime)
                    : enabled
                        ? $"This PC will sleep {minutes} minutes after the last player leaves."
                        : "This PC will stay awake when nobody is playing.",
                FeedbackKind.Success);
        }
        catch (Exception ex)
        {
            // Cleared first so that Render below rewrites the controls.
            _saving = false;
            EmptySleepErrorText.Text = ex.Message;
            EmptySleepErrorText.Visibility = Visibility.Visible;

            // Redraws the last known status, which undoes the click or selection the service did
            // not accept.
            Render(_status);
            shell.Feedback("Sleep when nobody is playing was not saved: " + ex.Message, FeedbackKind.Error);
        }
    }

    private async void SleepNowButton_Click(object sender, RoutedEventArgs e)
    {
        if (_shell is null) return;

        SleepNowButton.IsEnabled = false;
        try
        {
            // The reply carries the host power status, so the empty sleep part is redrawn from it.
            var result = await _shell.Client.SendAsync<HostPowerStatus>(PipeOperation.SleepHostNow);
            Render(result.EmptySleep);
            _shell.Feedback(
                "Servers are being saved, stopped and backed up, then this PC goes to sleep.",
                FeedbackKind.Success);
        }
        catch (Exception ex)
        {
            // A message that already begins "This PC was not put to sleep" is shown unchanged, and
            // any other message goes through SleepNowRefused.
            _shell.Feedback(
                ex.Message.StartsWith("This PC was not put to sleep", StringComparison.Ordinal)
                    ? ex.Message
                    : SleepTimerActivity.SleepNowRefused(ex.Message),
                FeedbackKind.Error);
        }
        finally
        {
            // Re-enabled whether the request succeeded or failed.
            SleepNowButton.IsEnabled = true;
        }
    }

    // --- the wake bridge ---------------------------------------------------

    private async Task LoadWakeRelayAsync()
    {
        // Skips overlapping loads. The time is stamped at the start, so a failed load also waits
        // out the interval before Render tries again.
        if (_shell is null || _wakeRelayLoading) return;
        _wakeRelayLoading = true;
        _wakeRelayLoadedUtc = DateTimeOffset.UtcNow;

        try
        {
            var status = await _shell.Client.SendAsync<WakeRelayStatus>(PipeOperation.GetWakeRelayStatus);
            RenderWakeRelay(status);
        }
        catch (Exception ex)
        {
            // On failure the lines are replaced by a single warning line holding the error
            // message.
            WakeRelayLinesPanel.Children.Clear();
            WakeRelayLinesPanel.Children.Add(Line(EmptySleepPresentation.Tone.Warning, ex.Message));
        }
        finally
        {
            _wakeRelayLoading = false;
        }
    }

    /// <summary>
    /// A null status counts as not paired, with no pairing possible, because every test below falls
    /// back to false.
    /// </summary>
    private void RenderWakeRelay(WakeRelayStatus? status)
    {
        _wakeRelay = status;
        var paired = status?.Paired ?? false;
        // A pairing string can only be made while the portal is connected and supports wake.
        var canPair = status is { PortalConnected: true, PortalSupportsWake: true };

        WakeRelayStateText.Text = paired ? "Set up" : "Not set up";

        WakeRelayLinesPanel.Children.Clear();
        foreach (var (tone, text) in EmptySleepPresentation.WakeRelayLines(status))
        {
            WakeRelayLinesPanel.Children.Add(Line(tone, text));
        }

        WakeRelayCreateButton.Content = paired ? "Make a new pairing string" : "Make a pairing string";
        WakeRelayCreateButton.IsEnabled = canPair;
        WakeRelayRemoveButton.Visibility = paired ? Visibility.Visible : Visibility.Collapsed;

        // Only offered where the Discord wake exists to carry it: a toggle the
        // host cannot act on would only promise something that never happens.
        var discord = status?.DiscordWakeAvailable ?? false;
        WakeRelayDiscordToggleButton.IsEnabled = discord;
        if (!discord)
        {
            // Unchecked as well as disabled, so a check left from before cannot ask for the
            // Discord token once it is unavailable.
            WakeRelayDiscordToggleButton.IsChecked = false;
        }

        WakeRelayDiscordNoteText.Text = discord
            ? "The pairing string then also carries the Discord bot token, so Peldedex Waker can hear !wake while this PC sleeps."
            : "Set up the Discord bot and its command channel to use this.";

    }

    /// <summary>
    /// Good tone uses GoodBrush, and every other tone uses WarningBrush.
    /// </summary>
    private TextBlock Line(EmptySleepPresentation.Tone tone, string text) => new()
    {
        Text = "• " + text,
        TextWrapping = TextWrapping.Wrap,
        // Small is deliberate: it is explanation, not instruction.
        FontSize = 12,
        Margin = new Thickness(0, 2, 0, 0),
        Foreground = (Brush)FindResource(
            tone == EmptySleepPresentation.Tone.Good ? "GoodBrush" : "WarningBrush")
    };

    private async void WakeRelayCreateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_shell is null) return;

        // Asks only when a pairing already exists, because a new string makes the one in Peldedex
        // Waker stop working.
        if (_wakeRelay?.Paired == true
            && !_shell.Confirm(
                "Wake through Peldedex Waker — Peldedex",
                "Make a new pairing string?",
                "The pairing string Peldedex Waker has now stops working until you paste the new one into it.",
                "Make a new one",
                "Cancel",
                DsmDialogKind.Warning,
                false))
        {
            return;
        }

        // Read before the buttons go disabled: a disabled toggle can still be
        // read, but doing it first keeps the intent unambiguous.
        var includeDiscord = WakeRelayDiscordToggleButton.IsChecked == true;

        // Not re-enabled in a finally: both paths below call RenderWakeRelay, which sets the
        // button from whether pairing is possible.
        WakeRelayCreateButton.IsEnabled = false;
        _shell.Feedback("Setting up wake through Peldedex Waker…", FeedbackKind.Info);
        try
        {
            // The operation id that RunWithProgressAsync supplies goes with the request, so
            // progress updates for this operation can be read while it runs.
            var result = await RunWithProgressAsync(operationId =>
                _shell.Client.SendAsync<CreateWakePairingPayload, WakePairingResult>(
                    PipeOperation.CreateWakePairing,
                    new CreateWakePairingPayload(includeDiscord),
                    operationId));
            RenderWakeRelay(result.Status);
            WakeRelayPairingText.Text = result.PairingString;
            WakeRelayPairingPanel.Visibility = Visibility.Visible;
            _shell.Feedback(
                "Pairing string made. Paste it into Peldedex Waker on the PC that stays on.",
                FeedbackKind.Success);
        }
        catch (Exception ex)
        {
            // Redraws the last status that was loaded, which restores the create button.
            RenderWakeRelay(_wakeRelay);
            _shell.Feedback("Wake through Peldedex Waker was not set up: " + ex.Message, FeedbackKind.Error);
        }
    }

    private async void WakeRelayRemoveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_shell is null) return;

        if (!_shell.Confirm(
                "Wake through Peldedex Waker — Peldedex",
                "Turn off wake through Peldedex Waker?",
                "The Remote Portal can then no longer wake this PC.",
                "Turn off",
                "Cancel",
                DsmDialogKind.Warning,
                false))
        {
            return;
        }

        WakeRelayRemoveButton.IsEnabled = false;
        _shell.Feedback("Turning off wake through Peldedex Waker…", FeedbackKind.Info);
        try
        {
            // The removal request does not use the operation id, but it still shows the progress
            // panel.
            var status = await RunWithProgressAsync(_ =>
                _shell.Client.SendAsync<WakeRelayStatus>(PipeOperation.RemoveWakePairing));
            // Clears any shown string first, since the pairing it holds no longer exists.
            HidePairing();
            RenderWakeRelay(status);
            _shell.Feedback("Wake through Peldedex Waker is off.", FeedbackKind.Success);
        }
        catch (Exception ex)
        {
            _shell.Feedback("Wake through Peldedex Waker was not turned off: " + ex.Message, FeedbackKind.Error);
        }
        finally
        {
            WakeRelayRemoveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Throws if no shell is attached. Shows a starting view, folds each progress update into it
    /// through Next, and hides the panel in the finally, even when the change fails.
    /// </summary>
    private async Task<T> RunWithProgressAsync<T>(Func<Guid, Task<T>> change)
    {
        var shell = _shell ?? throw new InvalidOperationException("Peldedex is not ready.");
        var view = OperationProgressPresentationRules.Starting("Starting…");
        WakeRelayProgress.Show(view);

        try
        {
            return await OperationProgressWatcher.RunAsync(
                change,
                shell.Client.ReadOperationProgressAsync,
                update =>
                {
                    // The same captured view is updated each time, so each update builds on the
                    // one before.
                    view = OperationProgressPresentationRules.Next(view, update);
                    WakeRelayProgress.Show(view);
                });
        }
        finally
        {
            WakeRelayProgress.Show(OperationProgressView.Hidden);
        }
    }

    private async void WakeRelayCopyButton_Click(object sender, RoutedEventArgs e)
    {
        var text = WakeRelayPairingText.Text;
        // With no pairing string on show, there is nothing to copy.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // It holds the wake key, so it must not land in the clipboard's
        // cloud or clipboard history.
        if (await NativeClipboard.TrySetTextAsync(text))
        {
            _shell?.Feedback(
                "Pairing string copied. It holds the wake key: paste it only into Peldedex Waker.",
                FeedbackKind.Success);
        }
        else
        {
            _shell?.Feedback("Could not copy. Select the text and copy it yourself.", FeedbackKind.Error);
        }
    }

    private void WakeRelayDoneButton_Click(object sender, RoutedEventArgs e) => HidePairing();

    private void HidePairing()
    {
        // Clear it, not just collapse it: the string holds a key, and it must
        // not sit in a TextBox the page can see.
        WakeRelayPairingText.Text = string.Empty;
        WakeRelayPairingPanel.Visibility = Visibility.Collapsed;
    }

    private void SaveWakerButton_Click(object sender, RoutedEventArgs e)
    {
        if (_shell is null) return;

        // Lets the user pick one folder to save the Waker files into.
        var dialog = new OpenFolderDialog { Multiselect = false };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        // Only IO and access errors are turned into feedback; any other exception is not caught
        // here.
        try
        {
            // Files are saved from the application's own base directory into the chosen folder.
            var saved = PeldedexWakerFiles.Save(AppContext.BaseDirectory, dialog.FolderName);
            _shell.Feedback(PeldedexWakerFiles.Saved(saved), FeedbackKind.Success);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _shell.Feedback("Peldedex could not save it (" + ex.Message + ").", FeedbackKind.Error);
        }
    }
}

/// <summary>
/// A positional record, so its rows compare by value and can be deconstructed into these six
/// fields.
/// </summary>
internal sealed record ExternalPortLine(
    string Name,
    string Target,
    string Checked,
    string StatusLabel,
    ExternalPortTone StatusTone,
    int Port);
