/*
 * Performs one automatic save of the bot settings from the form and defines small state enums for
 * the window. The save runs under `_discordSettingsSaveGate`, so saves never overlap. It fetches
 * the current status, builds a payload with DiscordAutosavePayload.Create, sends it and then
 * resets the secret boxes and draft flags. After every await it abandons the run if shutdown began
 * or `_discordHeartbeatRevision` moved past the revision it was started with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Peldedex.Core.Configuration;
using Peldedex.Core.Discord;
using Peldedex.Core.Ipc;
using System.Windows;
using System.Windows.Controls;
namespace Peldedex.Desktop;

public partial class MainWindow
{
    private async Task StartDiscordHeartbeat(long revision)
    {
        await _discordSettingsSaveGate.WaitAsync();
        try
        {
            // A newer request bumps the revision, so an older queued run exits here without
            // sending anything.
            if (_shutdownRequested || revision != _discordHeartbeatRevision) return;
            var current = await _client.SendAsync<DiscordStatusResult>(PipeOperation.GetDiscordStatus);
            if (_shutdownRequested || revision != _discordHeartbeatRevision) return;
            // Users are submitted only when the box has no recorded saved value and the user
            // edited it; otherwise null leaves the stored list alone.
            var submitUsers = SavedField.GetSavedValue(DiscordUsersTextBox) is null && _discordUsersEdited;
            var configuration = current.Configuration;
            var minutes = DiscordHeartbeatPresentation.ReadInterval((DiscordRunningHeartbeatIntervalComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString());
            var token = DiscordBotTokenBox.Password;
            var clearToken = DiscordClearTokenCheckBox.IsChecked == true;
            var webhook = DiscordWebhookBox.Password;
            IReadOnlyList<string>? users = submitUsers ? ParseDiscordUsers(DiscordUsersTextBox.Text) : null;
            var payload = DiscordAutosavePayload.Create(
                configuration,
                DiscordOutboundCheckBox.IsChecked == true,
                DiscordControlCheckBox.IsChecked == true,
                DiscordRunningHeartbeatToggle.IsChecked == true,
                minutes, token, clearToken, webhook, users);
            var saved = await _client.SendAsync<SaveDiscordConfigurationPayload, DiscordStatusResult>(
                PipeOperation.SaveDiscordConfiguration, payload);
            // The save has already been sent at this point, but a superseded run still skips all
            // form updates and leaves them to the newer run.
            if (_shutdownRequested || revision != _discordHeartbeatRevision) return;
            // The flag is raised only around the programmatic clears below and is always lowered
            // in the finally block, even if a clear throws.
            _renderingDiscordPreferences = true;
            try
            {
                // The token box is cleared only when the payload actually carried a token or a
                // clear request, so unsent typing is not wiped.
                if (payload.BotToken is not null || payload.ClearBotToken)
                    DiscordBotTokenBox.Clear();
                if (payload.WebhookUrls is not null)
                    DiscordWebhookBox.Clear();
                DiscordClearTokenCheckBox.IsChecked = false;
            }
            finally { _renderingDiscordPreferences = false; }
            _discordFormDraft = false;
            _discordHeartbeatDraft = false;
            _discordUsersEdited = false;
            // Without a stored token, the saved value is reset to null instead of acknowledging
            // what the box now holds.
            if (saved.HasBotToken) SavedField.Acknowledge(DiscordBotTokenBox);
            else SavedField.SetSavedValue(DiscordBotTokenBox, null);
            if (saved.ConfiguredWebhookCount > 0) SavedField.Acknowledge(DiscordWebhookBox);
            if (submitUsers)
                SavedField.Acknowledge(DiscordUsersTextBox);
            SavedField.Acknowledge(DiscordRunningHeartbeatIntervalComboBox);
            PresentDiscordStatus(saved);
            SetFeedback("Discord settings saved automatically.", FeedbackKind.Success);
        }
        catch (Exception ex)
        {
            // A failure in a superseded or shutting-down run is swallowed silently, so it cannot
            // overwrite feedback from the current run.
            if (!_shutdownRequested && revision == _discordHeartbeatRevision)
                SetFeedback($"Discord settings were not saved: {ex.Message}", FeedbackKind.Error);
        }
        finally
        {
            // This runs on every exit, including the early returns, so the request counter and the
            // gate stay balanced.
            _discordHeartbeatRequests--;
            _discordSettingsSaveGate.Release();
        }
    }

    private enum ExternalPortBadgeKind
    {
        Muted = 0,
        Good = 1,
        Warning = 2,
        Bad = 3,
    }

    private enum FeedbackKind
    {
        Info = 0,
        Success = 1,
        Warning = 2,
        Error = 3,
    }

    private enum ReadinessState
    {
        Offline = 0,
        Starting = 1,
        Ready = 2,
        Error = 3,
    }

    private enum WebProbeState
    {
        Unavailable = 0,
        WaitingForEngine = 1,
        Ready = 2,
    }
}
