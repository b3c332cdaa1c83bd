/*
 * Shows the feedback-link state reported by a background service over a pipe client and sends
 * link, usage, disconnect and forget requests through it. A five-second timer polls status while
 * the control is loaded. Each reply passes through Render, which caches it in _status and derives
 * every text, visibility and enabled state from it. User commands go through RunAsync, whose _busy
 * flag pauses polling and disables the buttons until the request ends. Opt-in and destructive
 * actions first ask for confirmation in a dialog owned by the parent window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Peldedex.Core.Feedback;
using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

public partial class FeedbackCard : UserControl
{
    private readonly PeldedexServiceClient _client = DesktopServiceClients.Create();
    /// <summary>
    /// Started in Card_Loaded and stopped in Card_Unloaded, so polling only runs while the card is
    /// on screen.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Starts as a default result so Render, RunAsync and CopyCode_Click have a value before the
    /// first reply arrives.
    /// </summary>
    private FeedbackStatusResult _status = new();
    /// <summary>
    /// Set only by RunAsync while a user request is in flight; Render reads it to disable the
    /// controls.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Keeps timer ticks from overlapping when one SendAsync call takes longer than the five-second
    /// interval.
    /// </summary>
    private bool _refreshing;

    public FeedbackCard()
    {
        InitializeComponent();
        _timer.Tick += async (_, _) => await RefreshAsync();
    }
    /// <summary>
    /// Refreshes at once so the card does not stay blank until the first tick.
    /// </summary>
    private async void Card_Loaded(object sender, RoutedEventArgs e) { _timer.Start(); await RefreshAsync(); }
    private void Card_Unloaded(object sender, RoutedEventArgs e) => _timer.Stop();
    private async Task RefreshAsync()
    {
        // A poll reply arriving during a user request could overwrite that request's result, so
        // polling yields to _busy. IsLoaded stops a tick that fires after unload.
        if (_busy || _refreshing || !IsLoaded) return;
        _refreshing = true;
        try { Render(await _client.SendAsync<FeedbackStatusResult>(PipeOperation.GetFeedbackStatus)); }
        catch (Exception) { StatusText.Text = "Feedback status is unavailable until the matching Peldedex Service is ready. Game controls are independent."; }
        finally { _refreshing = false; }
    }
    private void Render(FeedbackStatusResult status)
    {
        _status = status;
        DiagnosticsPanel.UpdateLinkStatus(status);
        // For example, no confirmed link while in the Pairing state gives "Awaiting browser
        // approval". A confirmed link in the Unavailable state still shows the cached display
        // name.
        AccountText.Text = status.HasConfirmedLink ? (status.State == FeedbackLinkState.Unavailable ? "Link unavailable (cached): " : "Linked: ") + status.DisplayName : status.State == FeedbackLinkState.Pairing ? "Awaiting browser approval" : "Not linked";
        LinkedBadge.Visibility = status.HasConfirmedLink && status.State == FeedbackLinkState.Linked ? Visibility.Visible : Visibility.Collapsed;
        StatusText.Text = status.Detail;
        PairingPanel.Visibility = status.UserCode is null ? Visibility.Collapsed : Visibility.Visible;
        PairingCodeText.Text = status.UserCode ?? "";
        FingerprintText.Text = "Key fingerprint: " + (status.KeyFingerprint ?? "unavailable") + " · Code expires: " + (status.PairingExpiresAt?.ToLocalTime().ToString("g") ?? "unavailable");
        UsageCheckBox.IsChecked = status.UsageOptIn;
        // Opt-in can change only on an active link with no remote opt-out still pending.
        UsageCheckBox.IsEnabled = !_busy && status.HasConfirmedLink && status.State == FeedbackLinkState.Linked && !status.PendingOptOut;
        UsageHeartbeatText.Text = FeedbackPresentationRules.UsageHeartbeatText(status);
        // FindResource throws if neither brush resource can be resolved from this control.
        UsageHeartbeatText.Foreground = (System.Windows.Media.Brush)FindResource(FeedbackPresentationRules.IsRecentUsageHeartbeat(status.LastHeartbeatAt, DateTimeOffset.UtcNow) ? "GoodBrush" : "TextBrush");
        // For example, 5400 seconds renders as 1.5 hours (5,400 seconds), formatted in the current
        // culture.
        UsageText.Text = $"Last-90-day server-observed usage: {TimeSpan.FromSeconds(status.ObservedUsageSeconds).TotalHours:0.##} hours ({status.ObservedUsageSeconds:N0} seconds)." + (status.PendingOptOut ? " Remote opt-out pending; no usage is queued." : "");
        // A second link attempt is blocked while a link is confirmed, pairing is in progress or
        // the state is ProtectedUnavailable.
        LinkButton.IsEnabled = !_busy && !status.HasConfirmedLink && status.State is not FeedbackLinkState.Pairing and not FeedbackLinkState.ProtectedUnavailable;
        DisconnectButton.IsEnabled = !_busy && status.HasConfirmedLink;
        var recoveryAvailable = FeedbackPresentationRules.ShowLocalRecovery(status);
        LocalRecoveryExpander.Visibility = recoveryAvailable ? Visibility.Visible : Visibility.Collapsed;
        // Collapses the expander when hiding it so that it does not reappear already open.
        if (!recoveryAvailable)
            LocalRecoveryExpander.IsExpanded = false;
        ForgetButton.IsEnabled = !_busy && recoveryAvailable;
    }
    /// <summary>
    /// Renders once with _busy set to disable controls, then renders the reply, which also updates
    /// _status. On failure it keeps the previous status but replaces its Detail. The final render
    /// clears the busy state and re-enables the controls.
    /// </summary>
    private async Task RunAsync(Func<Task<FeedbackStatusResult>> operation)
    {
        if (_busy) return;
        _busy = true;
        Render(_status);
        try { Render(await operation()); }
        catch (Exception) { _status = _status with { Detail = "Feedback could not complete the operation. No game operation was changed. Check the link status or try again." }; }
        finally { _busy = false; Render(_status); }
    }
    private async void Link_Click(object sender, RoutedEventArgs e) => await RunAsync(() => _client.SendAsync<FeedbackStatusResult>(PipeOperation.BeginFeedbackPairing));
    private async void Usage_Click(object sender, RoutedEventArgs e)
    {
        // WPF has already toggled the checkbox before the click handler runs, so IsChecked holds
        // the requested value.
        var desired = UsageCheckBox.IsChecked == true;
        // Only the explicit false-to-true transition is an opt-in; turning it
        // off never prompts and remains immediate and revocable.
        if (desired)
        {
            Window? owner = Window.GetWindow(this);
            // If the user declines, or no owner window exists, rendering the cached status returns
            // the checkbox to the last known opt-in value.
            if (owner is null || !DsmDialogWindow.Confirm(owner,
                "Opt in to usage observations", "Share opt-in usage observations?",
                "Share installation identity, app version, consent and signed heartbeat times with Peldedex.example? No games, player names, host names, logs or passwords are sent. The server retains bounded usage aggregates for 90 days. You can turn this off or revoke the link anytime.",
                "Yes, share usage", DsmDialogKind.Info, "No", true)) { Render(_status); return; }
        }
        await RunAsync(() => _client.SendAsync<SetFeedbackUsagePayload, FeedbackStatusResult>(PipeOperation.SetFeedbackUsage, new SetFeedbackUsagePayload(desired)));
    }
    private async void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        Window? owner = Window.GetWindow(this);
        // Without an owner window no dialog can be shown, so nothing is sent.
        if (owner is not null && DsmDialogWindow.Confirm(owner, "Disconnect Feedback", "Disconnect this installation?", "Revoke this installation link and turn usage sharing off? Your website account and votes remain.",
            "Yes, disconnect", DsmDialogKind.Warning, "No", true))
            await RunAsync(() => _client.SendAsync<FeedbackStatusResult>(PipeOperation.RevokeFeedbackLink));
    }
    private async void Forget_Click(object sender, RoutedEventArgs e)
    {
        // Forget only disposes local credentials; it must not imply the
        // server-side revocation succeeded, which varies by state.
        Window? owner = Window.GetWindow(this);
        if (owner is not null && DsmDialogWindow.Confirm(owner,
            "Forget locally — remote revocation still required",
            "Forget this installation locally?",
            "This removes only local credentials and stops local usage sharing. It does NOT confirm remote revocation. You must also remove the old installation from your Peldedex.example profile, especially after moving to another Windows identity. Continue?",
            "Yes, forget locally", DsmDialogKind.Warning, "No", true))
            await RunAsync(() => _client.SendAsync<ForgetFeedbackPayload, FeedbackStatusResult>(PipeOperation.ForgetFeedbackLink, new ForgetFeedbackPayload(true)));
    }
    /// <summary>
    /// Does nothing when no pairing code is shown. A later poll can replace the clipboard message
    /// with the service detail.
    /// </summary>
    private async void CopyCode_Click(object sender, RoutedEventArgs e) { if (!string.IsNullOrWhiteSpace(_status.UserCode) && !await NativeClipboard.TrySetTextAsync(_status.UserCode)) StatusText.Text = "Clipboard unavailable. Select and copy the displayed code instead."; }
    private void OpenWebsite_Click(object sender, RoutedEventArgs e) { if (sender is Button { Tag: string path }) OpenWebsite(path); }
    private void OpenWebsite(string path)
    {
        // Only the public policy page is externally addressable; no token,
        // code, fingerprint, pending proof or game operation is ever in the URL.
        if (path != "/privacy") return;
        // The guard above leaves "/privacy" as the only possible path, so this address is fixed.
        var uri = "https://peldedex.example" + path;
        // UseShellExecute is required for a URL to open in the default browser; without it,
        // Process.Start would try to run the URL as a program.
        try { Process.Start(new ProcessStartInfo { FileName = uri, UseShellExecute = true }); }
        catch (Exception) { StatusText.Text = "Open " + uri + " in your browser. No code or credentials are included in that address."; }
    }
}
