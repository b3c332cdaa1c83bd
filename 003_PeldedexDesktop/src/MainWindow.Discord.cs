/*
 * Keeps the Discord settings panel in step with the Service's Discord status, which comes over the
 * pipe client, and lets the user run a live connection test. RefreshDiscordStatusAsync writes the
 * returned configuration into the checkboxes and heartbeat controls only when the user has no
 * unsaved draft. While it writes, _renderingDiscordPreferences is raised so the input handlers can
 * tell those writes from typing. PresentDiscordStatus and PresentDiscordBadge then turn the status
 * into placeholders, a colour-coded badge, a summary line and the test button's enabled state. The
 * input handlers refresh the placeholders, mark the edited field and queue a form save once focus
 * leaves a drafted form.
 */
using Peldedex.Core;
using Peldedex.Core.Ipc;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Peldedex.Desktop;

public partial class MainWindow
{
    private async Task RefreshDiscordStatusAsync()
    {
        // Snapshot the heartbeat revision before awaiting, so a heartbeat change made while the
        // request is in flight stops this older status from overwriting the toggle.
        var heartbeatRevision = _discordHeartbeatRevision;
        try
        {
            var status = await _client.SendAsync<Peldedex.Core.Discord.DiscordStatusResult>(PipeOperation.DiscordGetStatus);
            // Raised so change handlers fired by these programmatic writes do not count as user
            // edits; the finally lowers it even when a write throws.
            _renderingDiscordPreferences = true;
            try
            {
                // An unsaved local draft wins over the Service's stored values.
                if (!_discordFormDraft)
                {
                    DiscordOutboundCheckBox.IsChecked = status.Configuration.Enabled;
                    DiscordControlCheckBox.IsChecked = status.Configuration.BotCommandsEnabled;
                }
                // All three checks must pass: no heartbeat draft, no heartbeat save pending, and
                // no heartbeat change since the snapshot.
                if (!_discordHeartbeatDraft &&
                    _discordHeartbeatRequests == 0 &&
                    heartbeatRevision == _discordHeartbeatRevision)
                {
                    DiscordRunningHeartbeatToggle.IsChecked = status.Configuration.RunningServerHeartbeatEnabled;
                    // Matches on Tag text formatted with the invariant culture, so an interval of
                    // 15 selects the item tagged "15"; Single throws when no item or more than one
                    // item matches, and that exception reaches the catch below.
                    DiscordRunningHeartbeatIntervalComboBox.SelectedItem = DiscordRunningHeartbeatIntervalComboBox.Items
                        .OfType<ComboBoxItem>()
                        .Single(item => item.Tag?.ToString() ==
                            status.Configuration.RunningServerHeartbeatIntervalMinutes.ToString(CultureInfo.InvariantCulture));
                }
            }
            finally
            {
                _renderingDiscordPreferences = false;
            }
            UpdateDiscordModeControls();
            PresentDiscordStatus(status);
            InitializeDiscordSavedChecks(status);
        }
        catch
        {
            // Any failure lands here, whether from the pipe request or from rendering the status.
            DiscordStatusText.Text = "Discord status is unavailable until Peldedex Service is ready.";
            PresentDiscordBadge(Peldedex.Core.Discord.DiscordConnectionState.Failed);
        }
    }

    private async void TestDiscordButton_Click(object sender, RoutedEventArgs e)
    {
        await RunUiOperationAsync(async () =>
        {
            // Re-enabled only by PresentDiscordStatus, and only when the readiness checks there
            // pass.
            DiscordTestButton.IsEnabled = false;
            DiscordStatusText.Text = "Discord end-to-end test is sending real messages…";
            var tested = await _client.SendAsync<Peldedex.Core.Discord.DiscordStatusResult>(PipeOperation.DiscordTestConnection);
            PresentDiscordStatus(tested);
            // The success text is used only for Connected; every other state shows the Service's
            // own ConnectionDetail as an error.
            SetFeedback(tested.ConnectionState == Peldedex.Core.Discord.DiscordConnectionState.Connected
                ? "Discord end-to-end test passed. Check the configured Discord destination for the Peldedex test message."
                : tested.ConnectionDetail,
                tested.ConnectionState == Peldedex.Core.Discord.DiscordConnectionState.Connected
                    ? FeedbackKind.Success
                    : FeedbackKind.Error);
        });
    }

    private void PresentDiscordStatus(Peldedex.Core.Discord.DiscordStatusResult status)
    {
        // Stored on the window so other Discord code can tell that a webhook is already saved.
        _discordHasSavedWebhook = status.ConfiguredWebhookCount > 0;
        DiscordWebhookPlaceholder.Text = _discordHasSavedWebhook
            ? "Saved webhook — enter a replacement to change it"
            : "https://discord.com/api/webhooks/000000000000000000/EXAMPLE_WEBHOOK_DO_NOT_USE";
        DiscordBotTokenPlaceholder.Text = status.HasBotToken
            ? "Saved bot token — enter a replacement to change it"
            : "BotToken.EXAMPLE_DO_NOT_USE";
        UpdateDiscordHeartbeatControls();
        // With neither channel enabled, the badge and the status line read "Not configured"
        // whatever the connection state is.
        var anyChannelEnabled = status.Configuration.Enabled || status.Configuration.BotCommandsEnabled;
        PresentDiscordBadge(status.ConnectionState, anyChannelEnabled);
        // A count of 0 means no user-ID restriction; for example, 2 gives "2 explicit user ID(s)".
        var authorization = status.ConfiguredMutatingUserCount == 0
            ? "everyone in the shared webhook channel"
            : $"{status.ConfiguredMutatingUserCount} explicit user ID(s)";
        var stateWord = anyChannelEnabled
            ? status.ConnectionState == Peldedex.Core.Discord.DiscordConnectionState.NotChecked
                ? "Not checked"
                : status.ConnectionState.ToString()
            : "Not configured";
        DiscordStatusText.Text = $"{stateWord}: {status.ConnectionDetail} Token: {(status.HasBotToken ? "configured" : "not configured")}; webhooks: {status.ConfiguredWebhookCount}; command destination: derived from shared webhook; authorization: {authorization}.";
        // Each channel counts as ready if it is disabled, or if its prerequisites are present:
        // outbound needs at least one webhook, and bot commands need a token plus a webhook.
        // Outbound enabled with 0 webhooks therefore leaves the test button disabled.
        var outboundReady = !status.Configuration.Enabled || status.ConfiguredWebhookCount > 0;
        var botReady = !status.Configuration.BotCommandsEnabled ||
            (status.HasBotToken && status.ConfiguredWebhookCount > 0);
        DiscordTestButton.IsEnabled = anyChannelEnabled && outboundReady && botReady;
    }

    /// <summary>
    /// Brush priority is Connected (good), then Failed (bad), then not configured (muted), then
    /// warning. The text puts "Not configured" ahead of Failed, so a failed but unconfigured state
    /// shows the bad brush with "Not configured" text.
    /// </summary>
    private void PresentDiscordBadge(
        Peldedex.Core.Discord.DiscordConnectionState state,
        bool configured = true)
    {
        var connected = state == Peldedex.Core.Discord.DiscordConnectionState.Connected;
        var notConfigured = !configured;
        var brush = connected
            ? (Brush)FindResource("GoodBrush")
            : state == Peldedex.Core.Discord.DiscordConnectionState.Failed
                ? (Brush)FindResource("BadBrush")
                : notConfigured
                    ? (Brush)FindResource("MutedBrush")
                    : (Brush)FindResource("WarningBrush");
        DiscordStatusBadge.BorderBrush = brush;
        DiscordStatusBadge.Background = connected
            ? new SolidColorBrush(Color.FromArgb(52, 0x5D, 0xE0, 0x92))
            : (Brush)FindResource("PanelTwoBrush");
        DiscordStatusBadgeText.Text = connected
            ? "Connected"
            : notConfigured
                ? "Not configured"
                : state == Peldedex.Core.Discord.DiscordConnectionState.NotChecked
                    ? "Not checked"
                    : state.ToString();
        DiscordStatusBadgeText.Foreground = connected ? brush : (Brush)FindResource("TextBrush");
        DiscordStatusBullet.Background = brush;
    }

    /// <summary>
    /// Change events can fire while the window is still loading, before the named controls are
    /// ready, so they are ignored until IsInitialized.
    /// </summary>
    private void DiscordPasswordInputChanged(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized) return;
        UpdateDiscordInputPlaceholders();
        MarkDiscordFieldEdited(sender);
    }

    private void DiscordTextInputChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsInitialized) return;
        UpdateDiscordInputPlaceholders();
        // Only typing marks the user list as edited; text written by RefreshDiscordStatusAsync
        // does not.
        if (!_renderingDiscordPreferences) _discordUsersEdited = true;
        MarkDiscordFieldEdited(sender);
    }

    private void DiscordInputFocusChanged(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized) return;
        UpdateDiscordInputPlaceholders();
        // Saves once keyboard focus has left the control entirely, and only when a draft exists.
        if (sender is Control { IsKeyboardFocusWithin: false } && _discordFormDraft)
        {
            QueueDiscordFormSave();
        }
    }
}
