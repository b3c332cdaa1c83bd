/*
 * Shows and drives the feedback link card. On load it starts a five-second timer that polls the
 * service client for feedback status. Every result passes through Render, which caches it in
 * _status and sets all labels, badges and button states from it. Button handlers ask for
 * confirmation where needed and then go through RunAsync, which sets _busy so that buttons are
 * disabled and polling pauses while the request runs. _busy and _refreshing are plain flags on the
 * UI thread that keep a poll and an operation, or two operations, from overlapping.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Peldedex.Core.Feedback;
using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

public partial class FeedbackCard : UserControl
{
    private readonly PeldedexServiceClient _client = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    private FeedbackStatusResult _status = new();
    private bool _busy;
    private bool _refreshing;

    public FeedbackCard()
    {
        InitializeComponent();
        _timer.Tick += async (_, _) => await RefreshAsync();
    }

    private async void Card_Loaded(object sender, RoutedEventArgs e)
    {
        _timer.Start();
        await RefreshAsync();
    }

    private void Card_Unloaded(object sender, RoutedEventArgs e) => _timer.Stop();

    private async Task RefreshAsync()
    {
        // Skips a tick while an operation runs, while a poll is still awaiting, or after the card
        // is unloaded. A failed poll only replaces the status line and leaves _status unchanged.
        if (_busy || _refreshing || !IsLoaded) return;
        _refreshing = true;
        try { Render(await _client.SendAsync<FeedbackStatusResult>(PipeOperation.GetFeedbackStatus, CancellationToken.None)); }
        catch (Exception) { StatusText.Text = "Feedback status is unavailable until the matching Peldedex Service is ready. Game controls are independent."; }
        finally { _refreshing = false; }
    }

    private void Render(FeedbackStatusResult status)
    {
        _status = status;
        DiagnosticsPanel.UpdateLinkStatus(status);
        // For example, a confirmed link in state CachedUnavailable shows "Link unavailable
        // (cached): " plus the name, and an unconfirmed Pending link shows "Awaiting browser
        // approval".
        AccountText.Text = status.HasConfirmedLink
            ? status.State == FeedbackLinkState.CachedUnavailable ? "Link unavailable (cached): " + status.DisplayName : "Linked: " + status.DisplayName
            : status.State == FeedbackLinkState.Pending ? "Awaiting browser approval" : "Not linked";
        LinkedBadge.Visibility = status.HasConfirmedLink && status.State == FeedbackLinkState.Connected
            ? Visibility.Visible
            : Visibility.Collapsed;
        StatusText.Text = status.Detail;
        PairingPanel.Visibility = status.UserCode is null ? Visibility.Collapsed : Visibility.Visible;
        PairingCodeText.Text = status.UserCode ?? "";
        FingerprintText.Text = "Key fingerprint: " + (status.KeyFingerprint ?? "unavailable") + " · Code expires: " + (status.PairingExpiresAt?.ToLocalTime().ToString("g") ?? "unavailable");
        UsageCheckBox.IsChecked = status.UsageOptIn;
        // The checkbox is usable only with a confirmed, Connected link, no pending opt-out and no
        // operation running.
        UsageCheckBox.IsEnabled = !_busy && status.HasConfirmedLink && status.State == FeedbackLinkState.Connected && !status.PendingOptOut;
        UsageHeartbeatText.Text = FeedbackPresentationRules.UsageHeartbeatText(status);
        UsageHeartbeatText.Foreground = (Brush)FindResource(
            FeedbackPresentationRules.IsRecentUsageHeartbeat(status.LastHeartbeatAt, DateTimeOffset.UtcNow)
                ? "GoodBrush"
                : "TextBrush");
        // For example, 5400 observed seconds shows as 1.5 hours and 5,400 seconds, with the digit
        // separator taken from the current culture.
        UsageText.Text = "Last-90-day server-observed usage: " + TimeSpan.FromSeconds(status.ObservedUsageSeconds).TotalHours.ToString("0.##") + " hours (" + status.ObservedUsageSeconds.ToString("N0") + " seconds)." + (status.PendingOptOut ? " Remote opt-out pending; no usage is queued." : "");
        // Linking is offered only when no link is confirmed and no pairing is pending or expired.
        LinkButton.IsEnabled = !_busy && !status.HasConfirmedLink && status.State is not (FeedbackLinkState.Pending or FeedbackLinkState.Expired);
        DisconnectButton.IsEnabled = !_busy && status.HasConfirmedLink;
        bool showLocal = FeedbackPresentationRules.ShowLocalRecovery(status);
        LocalRecoveryExpander.Visibility = showLocal ? Visibility.Visible : Visibility.Collapsed;
        // Hiding the expander alone would leave it expanded the next time it appears, so it is
        // collapsed as well.
        if (!showLocal) LocalRecoveryExpander.IsExpanded = false;
        ForgetButton.IsEnabled = !_busy && showLocal;
    }

    private async Task RunAsync(Func<Task<FeedbackStatusResult>> operation)
    {
        if (_busy) return;
        _busy = true;
        // Rendering with _busy set disables the action buttons before the request starts. The
        // final Render re-enables them from the latest status; after a failure, that status is the
        // previous one with the error text as its Detail.
        Render(_status);
        try { Render(await operation()); }
        catch (Exception) { _status = _status with { Detail = "Feedback could not complete the operation. No game operation was changed. Check the link status or try again." }; }
        finally { _busy = false; Render(_status); }
    }

    private async void Link_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(() => _client.SendAsync<FeedbackStatusResult>(PipeOperation.StartFeedbackLink, CancellationToken.None));
    }

    private async void Usage_Click(object sender, RoutedEventArgs e)
    {
        bool enabled = UsageCheckBox.IsChecked == true;
        Window? owner = Window.GetWindow(this);
        // The click has already toggled the checkbox. Turning it on needs a confirmation that
        // defaults to No, and it is refused when there is no owner window. Turning it off goes
        // straight to the service.
        if (enabled && (owner is null || !DsmDialogWindow.Confirm(owner, "Opt in to usage observations", "Share opt-in usage observations?", "Share installation identity, app version, consent and signed heartbeat times with Peldedex.ca? No games, player names, host names, logs or passwords are sent. The server retains bounded usage aggregates for 90 days. You can turn this off or revoke the link anytime.", "Yes, share usage", DsmDialogKind.Info, "No", true)))
        {
            // Re-rendering returns the checkbox to the last known opt-in value.
            Render(_status);
            return;
        }
        await RunAsync(() => _client.SendAsync<SetFeedbackUsagePayload, FeedbackStatusResult>(PipeOperation.SetFeedbackUsage, new(enabled), CancellationToken.None));
    }

    private async void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        Window? owner = Window.GetWindow(this);
        if (owner is not null && DsmDialogWindow.Confirm(owner, "Disconnect Feedback", "Disconnect this installation?", "Revoke this installation link and turn usage sharing off? Your website account and votes remain.", "Yes, disconnect", DsmDialogKind.Warning, "No", true))
            await RunAsync(() => _client.SendAsync<FeedbackStatusResult>(PipeOperation.DisconnectFeedbackInstallation, CancellationToken.None));
    }

    private async void Forget_Click(object sender, RoutedEventArgs e)
    {
        Window? owner = Window.GetWindow(this);
        if (owner is not null && DsmDialogWindow.Confirm(owner, "Forget locally — remote revocation still required", "Forget this installation locally?", "This removes only local credentials and stops local usage sharing. It does NOT confirm remote revocation. You must also remove the old installation from your Peldedex.ca profile, especially after moving to another Windows identity. Continue?", "Yes, forget locally", DsmDialogKind.Warning, "No", true))
            await RunAsync(() => _client.SendAsync<ForgetFeedbackPayload, FeedbackStatusResult>(PipeOperation.ForgetFeedbackInstallation, new(true), CancellationToken.None));
    }

    private void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard access can throw; the message then points the user to copying the code by
        // hand.
        try { if (_status.UserCode is not null) Clipboard.SetText(_status.UserCode); }
        catch (Exception) { StatusText.Text = "Clipboard unavailable. Select and copy the displayed code instead."; }
    }

    private void OpenWebsite_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string path }) OpenWebsite(path);
    }

    private void OpenWebsite(string path)
    {
        // Only the privacy path is opened; any other Tag does nothing.
        if (path != "/privacy") return;
        // UseShellExecute hands the address to the default browser. If starting it fails, the
        // status text asks the user to open the address themselves.
        try { Process.Start(new ProcessStartInfo("https://peldedex.ca" + path) { UseShellExecute = true }); }
        catch (Exception) { StatusText.Text = "Open https://peldedex.ca" + path + " in your browser. No code or credentials are included in that address."; }
    }
}
