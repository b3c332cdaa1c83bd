/*
 * Holds two profile-tile actions. The first routes a lifecycle action to a paired Satellite over a
 * loopback HTTP request when that Satellite holds the profile; it returns null so the caller
 * handles the action locally otherwise. The second is the update-all button, which confirms with
 * the user and then updates the eligible cards one at a time through RunProfileUiOperationAsync.
 * It stops at the first card that does not finish or is not left Ready.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
namespace Peldedex.Desktop;

public partial class MainWindow
{
    private async Task<string?> ExecuteSatelliteLifecycleTileActionAsync(Guid profileId, string action)
    {
        // Local Host (also the legacy absent-mapping path) keeps its behavior.
        // A Host may delegate an item to its paired Satellite, which is driven
        // through a credentialless loopback request.
        var satelliteStatus = await GetSatelliteRuntimeStatusBestEffortAsync();
        // A null status makes `?.` yield null, which differs from any profile id, so an
        // unavailable Satellite also falls back to local handling.
        if (satelliteStatus?.ActiveProfileId != profileId)
            return null;
        // The profile belongs to the Satellite but cannot be reached, so it must not be started
        // locally either.
        if (!satelliteStatus.IsConnected)
            throw new InvalidOperationException("This game is transferred to a Peldedex Satellite that is currently offline. Return it to the Host before starting it locally.");

        // The action text goes straight into the path, and `:D` formats the id as hyphenated hex
        // digits.
        var endpoint = new Uri(new Uri("http://127.0.0.1:8080"), $"/api/servers/{profileId:D}/{action}");
        using var response = await _webClient.PostAsync(endpoint, null);
        // The body is read before the status check, so a failing response can still supply its own
        // message.
        var body = await response.Content.ReadFromJsonAsync<SatelliteLifecycleResponse>();
        if (!response.IsSuccessStatusCode || body?.Success != true)
            throw new InvalidOperationException(body?.Message ?? "Peldedex Satellite did not complete the requested lifecycle operation.");
        return body.Message;
    }

    private async void UpdateAllSteamUpdates_Click(object sender, RoutedEventArgs e)
    {
        // If the items source is missing or of another type, the list is empty and the guard below
        // returns at once.
        var stating = SteamUpdateAttentionItemsControl.ItemsSource as IEnumerable<ServerCardEntry> ?? [];
        var cards = stating.Where(card => card.CanUpdate).ToArray();
        // The flags prevent re-entry while another operation or update run is active.
        if (_busy || _updateAllRunning || _shutdownRequested || cards.Length == 0) return;
        var names = string.Join(", ", cards.Select(card => card.PackageName));
        if (!DsmDialogWindow.Confirm(
                this,
                "Update all game servers",
                $"Update {cards.Length} game servers one after another?",
                $"{names}. Each server is backed up, stopped if it is running, updated and validated through its provider, then restarted if it was running. A failure stops the sequence and leaves the remaining servers unchanged.",
                "Continue",
                DsmDialogKind.Warning)) return;
        _updateAllRunning = true;
        UpdateAllSteamUpdatesButton.IsEnabled = false;
        try
        {
            for (var i = 0; i < cards.Length; i++)
            {
                var card = cards[i];
                SetFeedback($"Update all: {i + 1} of {cards.Length}, {card.PackageName}…", FeedbackKind.Warning);
                var completed = false;
                // `completed` is written inside the lambda; it stays false if the operation never
                // ran the delegate or the update reported failure.
                await RunProfileUiOperationAsync(card, async () =>
                {
                    completed = await UpdateSteamTileAsync(card);
                }, ServerTileActionErrorKind.Other);
                // A card counts as done only when the update returned true and its installation
                // state is Ready; anything else halts the loop.
                if (!completed || _installationStatuses.GetValueOrDefault(card.ProfileId)?.State != GamePackageInstallationState.Ready)
                {
                    SetFeedback($"Update all stopped at {card.PackageName} ({i + 1} of {cards.Length}); the remaining servers were not updated.", FeedbackKind.Error);
                    return;
                }
            }
            SetFeedback($"Update all: {cards.Length} game servers updated.", FeedbackKind.Success);
        }
        finally
        {
            // Resetting in finally also covers the early return after a failure, so a later run is
            // not blocked.
            _updateAllRunning = false;
            RebuildOperationsCenter();
        }
    }
}
