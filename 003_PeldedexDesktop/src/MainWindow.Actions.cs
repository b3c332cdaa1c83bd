/*
 * Supplies the main window's presentation and operation helpers: a start gate that checks package
 * installation state, colour and text mapping for server, readiness and external-port states, and
 * the feedback, activity and alert-dismissal plumbing. User-triggered work goes through
 * RunUiOperationAsync, which uses the shared _busy flag to disable action buttons, reports
 * failures, and may schedule an autosave afterwards. SetFeedback drives the transient toast and
 * can add entries to the activity list, which InsertActivityEntry caps at fifteen. The alert
 * handlers collect dismissal keys from activity entries and server cards and pass them to
 * DismissAlertsAsync. RenderStatus caches the last server state, which later autosave checks read.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Files;
using Peldedex.Core.Ipc;
using Peldedex.Core.Logging;
using Peldedex.Core.Packages;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.Runtime;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace Peldedex.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Returns normally only when the active profile's cached installation status is Installed;
    /// every other case throws InvalidOperationException with a message meant to be shown to the
    /// user.
    /// </summary>
    private void EnsurePackageReadyForStart()
    {
        // A missing active profile and a profile with no cached status are handled the same way,
        // so a status that has not loaded yet blocks the start.
        if (_profileId is not { } activeProfileId
            || !_installationStatuses.TryGetValue(activeProfileId, out var status))
        {
            throw new InvalidOperationException(
                $"Peldedex could not verify the {ActiveDisplayName} package installation state.");
        }

        if (status.State == GamePackageInstallationState.Installed)
        {
            return;
        }

        // Installing and Failed get their own guidance, and Failed appends status.Message
        // verbatim; any other state, such as NotInstalled, gets the install instructions.
        var message = status.State switch
        {
            GamePackageInstallationState.Installing =>
                $"Peldedex is still installing and validating {ActiveDisplayName}. Start Server will be enabled after the trusted executable is ready.",
            GamePackageInstallationState.Failed =>
                $"The {ActiveDisplayName} package installation failed: {status.Message} Choose Retry Install after addressing the message.",
            _ =>
                $"Install {ActiveDisplayName} before starting it. Add normally queues installation automatically through the verified package provider; choose Retry Install only to recover an incomplete installation."
        };
        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Uses an ordinal comparison on the package id; a null active profile gives false.
    /// </summary>
    private bool IsActiveCoreKeeper
        => string.Equals(_activeProfile?.Package.PackageId, "core-keeper", StringComparison.Ordinal);

    /// <summary>
    /// Falls back to "selected server" so messages still read sensibly when no profile is active.
    /// </summary>
    private string ActiveDisplayName
        => _activeProfile?.DisplayName ?? "selected server";

    /// <summary>
    /// The default arm shows any other enum value by its name instead of throwing.
    /// </summary>
    private static string FormatInstallationState(GamePackageInstallationState state) => state switch
    {
        GamePackageInstallationState.NotInstalled => "Not installed",
        GamePackageInstallationState.Installing => "Installing / validating",
        GamePackageInstallationState.Installed => "Installed",
        GamePackageInstallationState.Failed => "Installation failed",
        _ => state.ToString()
    };

    /// <summary>
    /// Checks every cached profile, not just the active one, so the install interval applies while
    /// any installation is running and reverts once none is.
    /// </summary>
    private void UpdateRefreshCadenceForPackageInstallation()
    {
        _refreshTimer.Interval = _installationStatuses.Values.Any(status =>
            status.State == GamePackageInstallationState.Installing)
            ? SteamCmdInstallRefreshInterval
            : NormalRefreshInterval;
    }

    /// <summary>
    /// Uses the same RGB values as SetServerStateVisual: green for Running, amber for the
    /// transitional states, red for Crashed and grey for everything else.
    /// </summary>
    private static Color GetServerStateColor(ServerState state) => state is ServerState.Running
        ? Color.FromRgb(93, 224, 146)
        : state is ServerState.Starting or ServerState.Draining or ServerState.Stopping
            ? Color.FromRgb(240, 200, 108)
            : state is ServerState.Crashed
                ? Color.FromRgb(236, 102, 113)
                : Color.FromRgb(170, 183, 201);

    private static Color GetProjectedAccentColor(string? accentColor)
    {
        var (red, green, blue) = NativePresentationRules.GetProjectedPackageAccentRgb(accentColor);
        return Color.FromRgb(red, green, blue);
    }

    /// <summary>
    /// With an id, the accent comes from the profile plus its management details, which
    /// GetValueOrDefault gives as null when absent; without an id, the package accent for a null
    /// colour is used.
    /// </summary>
    private Color GetProfileAccentColor(Guid? profileId)
    {
        var (red, green, blue) = profileId is { } id
            ? NativePresentationRules.GetProjectedProfileAccentRgb(
                id,
                _serverManagementDetails.GetValueOrDefault(id))
            : NativePresentationRules.GetProjectedPackageAccentRgb(null);
        return Color.FromRgb(red, green, blue);
    }

    private static string FormatMemory(long? bytes)
        => PerformanceUnitFormatter.FormatDataBytes(bytes);

    /// <summary>
    /// The rules are checked in order, and the first match wins: test in progress, package declares
    /// no port, any endpoint failed, all passed, then Pending or Unavailable. So a single failure
    /// outranks other passes, e.g. TCP 27015 Passed plus UDP 27016 Failed gives "External Ports
    /// Failed" naming only "UDP 27016".
    /// </summary>
    private static ExternalPortBadgePresentation PresentExternalPortBadge(
        string gameTitle,
        ServerState serverState,
        ServerExternalPortTestStatus? test)
    {
        // A null test is treated as having no endpoints, and the list text then falls back to a
        // generic phrase.
        var endpoints = test?.Endpoints ?? Array.Empty<ServerExternalPortTestEndpoint>();
        var endpointList = endpoints.Count == 0
            ? "its configured external endpoints"
            : string.Join(", ", endpoints.Select(endpoint => $"{endpoint.Protocol.ToString().ToUpperInvariant()} {endpoint.Port}"));

        if (test?.TestInProgress == true)
        {
            return new ExternalPortBadgePresentation(
                "External Ports Testing",
                ExternalPortBadgeKind.Warning,
                $"Peldedex is testing {gameTitle}'s {endpointList} from the configured Remote Portal.");
        }

        if (test?.Availability == ExternalPortTestAvailability.PackageNotDeclared)
        {
            return new ExternalPortBadgePresentation(
                "External Ports Not Needed",
                ExternalPortBadgeKind.Muted,
                $"{gameTitle}'s current connection mode does not declare a fixed router port, so Peldedex does not send an external socket probe.");
        }

        if (endpoints.Any(endpoint => endpoint.Status is ExternalCheckStatus.Failed))
        {
            var failed = string.Join(", ", endpoints
                .Where(endpoint => endpoint.Status is ExternalCheckStatus.Failed)
                .Select(endpoint => $"{endpoint.Protocol.ToString().ToUpperInvariant()} {endpoint.Port}"));
            return new ExternalPortBadgePresentation(
                "External Ports Failed",
                ExternalPortBadgeKind.Bad,
                $"The Remote Portal did not receive an exact response from {gameTitle} on {failed}. Peldedex will retry automatically; this is router-path evidence and does not by itself prove a gameplay join will fail.");
        }

        // Stopping is excluded, so a stopping server is described as if it no longer holds its
        // ports.
        var gameControlsPorts = serverState
            is ServerState.Starting
            or ServerState.Running
            or ServerState.Draining;
        // An empty endpoint list skips this block and reaches the fallback, which reports Pending.
        if (endpoints.Count > 0)
        {
            if (endpoints.All(endpoint => endpoint.Status == ExternalCheckStatus.Passed))
            {
                if (gameControlsPorts)
                {
                    // Min takes the oldest check time among endpoints that have one; if none has a
                    // time, Min yields null and the time suffix is left off.
                    var latest = endpoints
                        .Select(endpoint => endpoint.CheckedAtUtc)
                        .Where(checkedAt => checkedAt.HasValue)
                        .Min();
                    var checkedLocal = latest is { } time
                        ? $" at {time.ToLocalTime():t}"
                        : string.Empty;
                    return new ExternalPortBadgePresentation(
                        "External Ports OK",
                        ExternalPortBadgeKind.Good,
                        $"The Remote Portal verified {gameTitle}'s {endpointList}{checkedLocal}, before this server started. The exact port test cannot run while {gameTitle} is running because the game owns those ports; Peldedex tests again as soon as it stops or crashes, and when Peldedex starts.");
                }

                // Only endpoints with a timestamp can be stale. For example, a check made 20
                // minutes ago exceeds the 15-minute limit and turns the badge into a Stale
                // warning.
                var endpointStale = endpoints.Any(endpoint => endpoint.CheckedAtUtc is { } checkedAt && DateTimeOffset.UtcNow - checkedAt > TimeSpan.FromMinutes(15));
                return new ExternalPortBadgePresentation(
                    endpointStale ? "External Ports Stale" : "External Ports OK",
                    endpointStale ? ExternalPortBadgeKind.Warning : ExternalPortBadgeKind.Good,
                    endpointStale
                        ? $"The previous Remote Portal result for {gameTitle}'s {endpointList} has expired. A new exact-host Portal test is required; router forwarding does not refresh it."
                        : $"The configured Remote Portal verified {gameTitle}'s {endpointList} on this Peldedex host. This is external reachability evidence, not a gameplay join.");
            }
        }

        // Reached for an empty list or a mix of non-failed statuses; any Unavailable or
        // Unsupported endpoint gives the Unavailable title, otherwise Pending, and the text
        // depends on whether the game holds its ports.
        return new ExternalPortBadgePresentation(
            endpoints.Any(endpoint => endpoint.Status is ExternalCheckStatus.Unavailable or ExternalCheckStatus.Unsupported)
                ? "External Ports Unavailable"
                : "External Ports Pending",
            ExternalPortBadgeKind.Warning,
            gameControlsPorts
                ? $"{gameTitle} is running. Peldedex uses any supported live game-aware probe, but it will not take over {endpointList}; the exact nonce test runs automatically when this server is stopped."
                : $"Peldedex will automatically test {gameTitle}'s {endpointList} as soon as the package, Remote Portal, and stopped-server socket lease are ready.");
    }

    /// <summary>
    /// Sets the tooltip and the automation name to the same label, so the colour swatch has an
    /// accessible name as well as a visual one.
    /// </summary>
    private void ApplySelectedPackageAccent(ServerProfile profile)
    {
        var brush = new SolidColorBrush(GetProfileAccentColor(profile.Id));
        var packageColorName = $"{profile.Package.DisplayName} package color";
        CoreKeeperTile.BorderBrush = brush;
        SelectedPackageColorSwatch.Background = brush;
        SelectedPackageColorSwatch.ToolTip = packageColorName;
        System.Windows.Automation.AutomationProperties.SetName(SelectedPackageColorSwatch, packageColorName);
    }

    /// <summary>
    /// Caches the state in _lastServerState, which RunUiOperationAsync reads when deciding whether
    /// to autosave.
    /// </summary>
    private void RenderStatus(ServerStatus status)
    {
        _lastServerState = status.State;
        ServerStateText.Text = status.State.ToString();
        PidText.Text = status.ProcessId?.ToString() ?? "—";
        var uptime = status.GetUptime(DateTimeOffset.UtcNow);
        // Hours come from TotalHours, so they do not wrap at a day: 26 h 5 min 9 s shows as
        // "26:05:09".
        UptimeText.Text = uptime is null ? "—" : $"{(int)uptime.Value.TotalHours:00}:{uptime.Value.Minutes:00}:{uptime.Value.Seconds:00}";
        // With no game id, Starting and Running show a waiting message (by display name for Core
        // Keeper, invite code otherwise); other states show a dash.
        GameIdText.Text = string.IsNullOrWhiteSpace(status.GameId)
            ? (status.State is ServerState.Starting or ServerState.Running
                ? IsActiveCoreKeeper
                    ? "Waiting for " + ActiveDisplayName + "…"
                    : "Waiting for invite code…"
                : "—")
            : status.GameId;
        LastErrorText.Text = status.LastError ?? string.Empty;
        SetServerStateVisual(status.State);
        // Re-enables the action buttons only when no UI operation is in flight.
        SetActionButtonsEnabled(!_busy);
    }

    // Utility/progress operations are intentionally separate from game-control operations.
    // Background refresh observes status, logs, metrics, and other monitoring data; refresh
    // must never use this wrapper because it would disable Start/Stop while monitoring is active.
    private async Task RunUiOperationAsync(Func<Task> action)
    {
        // A call made while another is running, or after shutdown was requested, is dropped
        // silently rather than queued.
        if (_shutdownRequested || _busy)
        {
            return;
        }

        // Set before the first await so clicks made during the operation hit the guard above.
        _busy = true;
        SetActionButtonsEnabled(false);
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // Failures that arrive after shutdown was requested are swallowed without feedback or
            // a dialog.
            if (_shutdownRequested)
            {
                return;
            }

            SetFeedback(ex.Message, FeedbackKind.Error);
            DsmDialogWindow.ShowMessage(this, "Peldedex", "The requested operation could not complete", ex.Message, DsmDialogKind.Warning);
        }
        finally
        {
            // After shutdown, _busy is left true and the buttons stay disabled, so no new
            // operation can start.
            if (!_shutdownRequested)
            {
                _busy = false;
                SetActionButtonsEnabled(true);
                // Edits left pending while the operation ran are scheduled for saving only if they
                // belong to the current profile, the service is online and the last known server
                // state allows modification.
                if (NativePresentationRules.HasPendingProfileEdits(
                        _dirtyProfileId,
                        _profileId,
                        _editGeneration,
                        _persistedEditGeneration)
                    && _serviceOnline
                    && _profileId is not null
                    && CanModifyGame(_lastServerState))
                {
                    ScheduleAutoSave();
                }
            }
        }
    }

    private void SetServiceState(
        ReadinessState state,
        string text)
    {
        // Any state other than Ready counts as offline for the service and the portal sections.
        _serviceOnline = state == ReadinessState.Ready;
        ServiceStatusText.Text = text;
        // Runs once: the flag is set on the first Ready, so later Ready updates do not reload
        // admin approval, and the call is not awaited.
        if (_serviceOnline && !_adminApprovalLoaded)
        {
            _adminApprovalLoaded = true;
            RefreshAdminApprovalAsync();
        }
        SetReadinessBullet(ServiceStatusBullet, state);
        RemotePortalSection.SetServiceAvailable(_serviceOnline);
        ExternalAccessSection.SetServiceAvailable(_serviceOnline);
    }

    private void SetWebState(ReadinessState state, string text)
    {
        // As with the service, only Ready marks the web interface as usable.
        _webReady = state == ReadinessState.Ready;
        WebStatusText.Text = text;
        SetReadinessBullet(WebStatusBullet, state);
        // Clears any locally set effect on the open-web button, so its effect comes from its style
        // again.
        OpenWebButton.ClearValue(EffectProperty);
    }


    /// <summary>
    /// Ready, Starting and Error get a glow in the bullet's own colour; any other state gets a grey
    /// bullet with no effect.
    /// </summary>
    private static void SetReadinessBullet(System.Windows.Controls.Border bullet, ReadinessState state)
    {
        var color = state switch
        {
            ReadinessState.Ready => Color.FromRgb(93, 224, 146),
            ReadinessState.Starting => Color.FromRgb(240, 200, 108),
            ReadinessState.Error => Color.FromRgb(236, 102, 113),
            _ => Color.FromRgb(170, 183, 201)
        };
        bullet.Background = new SolidColorBrush(color);
        bullet.Effect = state is ReadinessState.Ready or ReadinessState.Starting or ReadinessState.Error
            ? new System.Windows.Media.Effects.DropShadowEffect { Color = color, BlurRadius = 14, ShadowDepth = 0, Opacity = .95 }
            : null;
    }

    /// <summary>
    /// Updates the status bullet, the pill and the package tile together. Glow is on for every
    /// state except the grey default, and the tile border is always redrawn at thickness 4 in the
    /// profile accent.
    /// </summary>
    private void SetServerStateVisual(ServerState state)
    {
        var (color, glow) = state switch
        {
            ServerState.Running => (Color.FromRgb(93, 224, 146), true),
            ServerState.Starting or ServerState.Draining or ServerState.Stopping => (Color.FromRgb(240, 200, 108), true),
            ServerState.Crashed => (Color.FromRgb(236, 102, 113), true),
            _ => (Color.FromRgb(170, 183, 201), false)
        };

        ServerStatusBullet.Background = new SolidColorBrush(color);
        ServerStatusBullet.Effect = glow
            ? new System.Windows.Media.Effects.DropShadowEffect { Color = color, BlurRadius = 14, ShadowDepth = 0, Opacity = .95 }
            : null;

        ServerStatusPill.BorderBrush = new SolidColorBrush(color);
        ServerStatusPill.BorderThickness = new Thickness(1);
        ServerStatusPill.Effect = glow
            ? CreateGlow(color, 18, .48)
            : null;

        var packageColor = GetProfileAccentColor(_activeProfile?.Id);
        CoreKeeperTile.BorderBrush = new SolidColorBrush(packageColor);
        CoreKeeperTile.BorderThickness = new Thickness(4);
        CoreKeeperTile.Effect = glow
            ? CreateGlow(packageColor, 13, .32)
            : null;
    }

    /// <summary>
    /// ShadowDepth 0 keeps the shadow centred under the element, so it reads as a halo and not as
    /// an offset shadow.
    /// </summary>
    private static System.Windows.Media.Effects.DropShadowEffect CreateGlow(Color color, double blurRadius, double opacity = .8)
        => new()
        {
            Color = color,
            BlurRadius = blurRadius,
            ShadowDepth = 0,
            Opacity = opacity
        };

    /// <summary>
    /// The status bar text is updated but collapsed, so the message is seen through the toast and
    /// the feedback border. An activity entry is added only when addToActivity is set and the
    /// message differs from the last one added.
    /// </summary>
    private void SetFeedback(string message, FeedbackKind kind, string? activityTitleOverride = null, string? terminalActivityStatus = null, bool addToActivity = false)
    {
        StatusBarText.Text = message;
        StatusBarText.Visibility = Visibility.Collapsed;

        // Stopping before starting restarts the countdown, so the clearing delay is measured from
        // the latest message.
        _feedbackClearTimer.Stop();
        _feedbackClearTimer.Start();

        var brush = new SolidColorBrush(kind switch
        {
            FeedbackKind.Success => Color.FromRgb(93, 224, 146),
            FeedbackKind.Warning => Color.FromRgb(240, 200, 108),
            FeedbackKind.Error => Color.FromRgb(236, 102, 113),
            _ => Color.FromRgb(101, 168, 255)
        });
        FeedbackBorder.BorderBrush = brush;
        FeedbackBorder.Background = new SolidColorBrush(Color.FromRgb(12, 32, 56));

        // Each feedback kind picks its own icon glyph for the toast, and the default covers
        // informational messages.
        ShowTransientFeedback(message, brush, kind switch
        {
            FeedbackKind.Error => "\uE783",
            FeedbackKind.Warning => "\uE7BA",
            FeedbackKind.Success => "\uE73E",
            _ => "\uE946"
        });

        // Title, status and progress are derived from the message; the override replaces only the
        // title.
        var (title, status, progress) = DescribeActivity(message, kind, terminalActivityStatus);
        var activityTitle = activityTitleOverride ?? title;
        // Only the immediately preceding message is compared, so the sequence A, B, A still adds A
        // a second time.
        if (addToActivity && !string.Equals(_lastActivityMessage, message, StringComparison.Ordinal))
        {
            _lastActivityMessage = message;
            var presentation = NativePresentationRules.PresentActivityMessage(message);
            var entry = new ActivityEntry(
                activityTitle,
                status,
                message,
                presentation.Summary,
                presentation.HasDetails ? Visibility.Visible : Visibility.Collapsed,
                progress,
                brush,
                DateTimeOffset.Now.ToString("h:mm:ss tt"),
                ActivationTime: DateTimeOffset.Now);
            // Restores the expanded state for entries whose expansion key was expanded before, so
            // a re-added entry keeps its details open.
            entry.IsDetailsExpanded = _expandedActivityDetails.Contains(entry.ExpansionKey);
            InsertActivityEntry(entry, replacePendingActivity: true);
        }
    }

    internal void ShowCopyConfirmation(string message)
    {
        // FindResource throws when "GoodBrush" cannot be found, so that resource must be defined
        // for this to work.
        ShowTransientFeedback(message, (System.Windows.Media.Brush)FindResource("GoodBrush"), "\uE73E");
    }

    /// <summary>
    /// Shares one toast with copy confirmations; each call overwrites the previous message and
    /// restarts the hide timer.
    /// </summary>
    private void ShowTransientFeedback(string message, Brush brush, string glyph)
    {
        CopyConfirmationToastText.Text = message;
        CopyConfirmationToast.BorderBrush = brush;
        TransientFeedbackIcon.Foreground = brush;
        TransientFeedbackIcon.Text = glyph;
        CopyConfirmationToast.Visibility = Visibility.Visible;
        _copyConfirmationTimer.Stop();
        _copyConfirmationTimer.Start();
    }

    /// <summary>
    /// Removes at most one earlier entry that ShouldReplaceActiveActivity matches, puts the new
    /// entry first and trims the list to 15. For example, with 15 entries and no match, the insert
    /// makes 16 and the oldest at the bottom is removed.
    /// </summary>
    private void InsertActivityEntry(ActivityEntry entry, bool replacePendingActivity)
    {
        var indexToReplace = -1;
        if (replacePendingActivity)
        {
            for (var index = 0; index < _activities.Count; index++)
            {
                if (NativePresentationRules.ShouldReplaceActiveActivity(
                    _activities[index].Title,
                    _activities[index].Status,
                    entry.Title,
                    entry.Status))
                {
                    indexToReplace = index;
                    break;
                }
            }
        }

        if (indexToReplace >= 0)
        {
            _activities.RemoveAt(indexToReplace);
        }

        _activities.Insert(0, entry);
        // A loop rather than a single removal, so the cap holds even if the list was already over
        // 15.
        while (_activities.Count > 15)
        {
            _activities.RemoveAt(_activities.Count - 1);
        }

        RebuildOperationsCenter();
    }

    /// <summary>
    /// The key combines profile id, package version and adapter version, with an empty string when
    /// no adapter version is known. The indexer throws for an unknown profile, so callers check
    /// ContainsKey first.
    /// </summary>
    private string PackageAlertKey(ServerCardEntry card)
    {
        var profile = _serverProfiles[card.ProfileId];
        var adapterVersion = _availableAdapterPackageVersions.GetValueOrDefault(profile.Package.PackageId) ?? string.Empty;
        return OperationsAlertDismissalStore.PackageKey(
            card.ProfileId,
            profile.Package.PackageVersion,
            adapterVersion);
    }

    /// <summary>
    /// An activity entry in the DataContext takes precedence; a server card is handled only if its
    /// profile still exists.
    /// </summary>
    private async void ClearAlertButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ActivityEntry entry })
        {
            await DismissAlertsAsync([entry.AlertKey]);
            return;
        }

        if (sender is FrameworkElement { DataContext: ServerCardEntry card } && _serverProfiles.ContainsKey(card.ProfileId))
        {
            await DismissAlertsAsync([PackageAlertKey(card)]);
        }
    }

    private async void ClearAllAlertsButton_Click(object sender, RoutedEventArgs e)
    {
        // A null ItemsSource, or one of another type, becomes an empty sequence rather than an
        // error.
        var packageKeys = (PackageUpdateAttentionItemsControl.ItemsSource as IEnumerable<ServerCardEntry> ?? [])
            .Where(card => _serverProfiles.ContainsKey(card.ProfileId))
            .Select(PackageAlertKey);
        var removeScriptsKey = _portalOperationsNotice is { } removeScriptsNotice
            ? new[] { removeScriptsNotice.AlertKey }
            : Array.Empty<string>();
        var steamUpdateKeys = (SteamUpdateAttentionItemsControl.ItemsSource as IEnumerable<ServerCardEntry> ?? [])
            .Select(card => card.SteamUpdateAlertKey)
            .Where(key => key.Length > 0);

        // All collected keys are dismissed in one call, covering attention operations, package
        // updates, the portal notice and Steam updates.
        await DismissAlertsAsync(_attentionOperations
            .Select(entry => entry.AlertKey)
            .Concat(packageKeys)
            .Concat(removeScriptsKey)
            .Concat(steamUpdateKeys)
            .ToArray());
    }

    private async void ClearSteamUpdateAlertButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ServerCardEntry card })
        {
            return;
        }

        var key = card.SteamUpdateAlertKey;
        // A null or empty Steam update key means there is nothing to dismiss, so the click is
        // ignored.
        if (key is { Length: > 0 })
        {
            await DismissAlertsAsync(new[] { card.SteamUpdateAlertKey });
        }
    }
}
