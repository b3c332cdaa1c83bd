/*
 * Drives the desktop game-server cards. It caches per-profile data keyed by profile id (profiles,
 * installation status, telemetry, management details, firewall status, connection tests and logs)
 * and turns card actions into requests to the local service through the pipe client. Most actions
 * go through RunTileActionAsync or RunProfileUiOperationAsync. These skip the work while the shell
 * is busy or shutting down, run it under the per-profile operation runner, report failures, and
 * then ask the host to refresh the cards. Background refresh goes through
 * RefreshServerCardBestEffortAsync, which fills the caches for one server and decides when its
 * management details need a re-read. Static helpers format installation progress, the network
 * graph and the external-port badges. Page and Operations are assigned from outside and are
 * expected to be set before card actions run.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Peldedex.Core;
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Presentation;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.Runtime;

namespace Peldedex.Desktop;

/// <summary>Presentation state and actions for the installed game-server cards.</summary>
internal sealed partial class GameServersViewModel(IDesktopShell shell, IGameServersHost host) : ViewModelBase
{
    /// <summary>
    /// Per-profile runner that RunProfileUiOperationAsync hands every wrapped action to. It is also
    /// exposed as LifecycleOperations so other views share the same runner.
    /// </summary>
    private readonly NativeProfileOperations _lifecycleOperations = new();
    /// <summary>
    /// Completion tracker for external port tests, kept apart from the installation tracker below;
    /// ClearVisibleCompletions clears both.
    /// </summary>
    private readonly SuccessfulInstallationFeedbackTracker _externalPortCompletionFeedback = new();
    /// <summary>
    /// Profile ids whose own game-server update is switched off for Update All. Each daemon reply
    /// replaces the whole set; this class never edits it in place.
    /// </summary>
    private HashSet<Guid> _gameUpdatesOff = new();
    private readonly PeldedexServiceClient _client = shell.Client;
    private readonly PeldedexPaths _paths = shell.Paths;
    private readonly SuccessfulInstallationFeedbackTracker _successfulInstallationFeedback = new();
    /// <summary>
    /// Only Manual mode lets ReorderAsync move tiles; other modes return before anything is
    /// changed.
    /// </summary>
    private ServerTileSortMode _serverTileSortMode;
    /// <summary>
    /// The server list that card redraws use when no fresh list is fetched, for example after the
    /// game-update switches change. It starts empty.
    /// </summary>
    private IReadOnlyList<ServerListItem> _manualServerList = Array.Empty<ServerListItem>();
    private readonly ObservableCollection<ServerCardViewModel> _serverCards = new();
    /// <summary>
    /// Most per-profile caches from here down are keyed by profile id and are dropped together by
    /// ForgetRemovedServers. RefreshServerCardBestEffortAsync fills them on each refresh tick.
    /// </summary>
    private readonly Dictionary<Guid, ServerProfile> _serverProfiles = new();
    private readonly Dictionary<Guid, GamePackageInstallationStatus> _installationStatuses = new();
    private readonly Dictionary<Guid, ServerTelemetryResult> _serverCardRuntime = new();
    private readonly Dictionary<Guid, ServerManagementDetailsResult> _serverManagementDetails = new();
    /// <summary>
    /// Profiles whose management details must be re-read on the next refresh, whatever their age.
    /// Ids are added after install or pause requests and after a failed details read, and removed
    /// after a successful read.
    /// </summary>
    private readonly HashSet<Guid> _detailsRefreshPending = new();
    /// <summary>
    /// Time of the last successful details read per profile. A missing entry yields
    /// DateTimeOffset's default, so the age check treats the details as long overdue.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> _detailsReadAtUtc = new();
    /// <summary>
    /// Recent host Ethernet receive rates per profile, oldest first, capped at 36 entries for the
    /// installation graph.
    /// </summary>
    private readonly Dictionary<Guid, Queue<double>> _installationEthernetSamples = new();
    /// <summary>
    /// StartedAtUtc of the install attempt the stored samples belong to. When a status arrives with
    /// a different start, the samples are discarded.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset?> _installationEthernetAttemptStarts = new();
    /// <summary>
    /// UpdatedAtUtc of the last accepted sample, so the same status read twice adds only one bar.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> _lastInstallationEthernetSampleAtUtc = new();
    private readonly Dictionary<Guid, ConnectionTestResult> _connectionTests = new();
    private readonly Dictionary<Guid, ServerFirewallStatusResult> _serverFirewallStatuses = new();
    private readonly Dictionary<Guid, string> _serverLogs = new();
    /// <summary>
    /// MinValue makes the very first catalog check due at once.
    /// </summary>
    private DateTimeOffset _lastAdapterPackageCheckUtc = DateTimeOffset.MinValue;
    private bool _adapterPackageCheckBusy;
    /// <summary>
    /// Version map from the package catalog. It is replaced wholesale on each successful check and
    /// emptied by ForgetAdapterPackageVersions.
    /// </summary>
    private IReadOnlyDictionary<string, string> _availableAdapterPackageVersions = new Dictionary<string, string>();

    /// <summary>
    /// Visibility given to the install section of retired (blocked) cards.
    /// </summary>
    private static readonly Visibility RetiredTileHiddenSection = Visibility.Collapsed;
    /// <summary>
    /// Management details older than this are re-read even when nothing else marks them stale.
    /// </summary>
    private static readonly TimeSpan TileDetailsRefreshInterval = TimeSpan.FromMinutes(5);

    public ServerPageViewModel Page { get; set; }
    public OperationsCenterViewModel Operations { get; set; }
    public IGameServersHost Host => host;

    public NativeProfileOperations LifecycleOperations => _lifecycleOperations;

    public SuccessfulInstallationFeedbackTracker ExternalPortCompletionFeedback => _externalPortCompletionFeedback;

    /// <summary>
    /// Read live from the shell each time, so a card built while the service is offline reflects
    /// that moment.
    /// </summary>
    private bool _serviceOnline => shell.ServiceOnline;

    public bool DuplicateHeld { get; set; }

    public event Action? CardsUpdated;

    public ObservableCollection<ServerCardViewModel> Cards => _serverCards;

    public bool HasNoServers => _serverCards.Count == 0;

    public Dictionary<Guid, ServerProfile> Profiles => _serverProfiles;

    public Dictionary<Guid, GamePackageInstallationStatus> InstallationStatuses => _installationStatuses;

    public Dictionary<Guid, ServerTelemetryResult> Runtime => _serverCardRuntime;

    public Dictionary<Guid, ServerManagementDetailsResult> ManagementDetails => _serverManagementDetails;

    public HashSet<Guid> DetailsRefreshPending => _detailsRefreshPending;

    public Dictionary<Guid, ConnectionTestResult> ConnectionTests => _connectionTests;

    public Dictionary<Guid, ServerFirewallStatusResult> FirewallStatuses => _serverFirewallStatuses;

    public Dictionary<Guid, string> Logs => _serverLogs;

    public SuccessfulInstallationFeedbackTracker SuccessfulInstallationFeedback => _successfulInstallationFeedback;

    public IReadOnlyDictionary<string, string> AvailableAdapterPackageVersions => _availableAdapterPackageVersions;

    public IReadOnlyList<ServerListItem> ManualServerList => _manualServerList;

    public ServerTileSortMode SortMode
    {
        get => _serverTileSortMode;
        set => _serverTileSortMode = value;
    }

    /// <summary>
    /// Due when no check is running and at least ten minutes have passed since the last one
    /// started. After a failed check the timestamp is set nine minutes back, so the next check
    /// becomes due about a minute later.
    /// </summary>
    public bool AdapterPackageCheckDue =>
        !_adapterPackageCheckBusy && DateTimeOffset.UtcNow - _lastAdapterPackageCheckUtc >= TimeSpan.FromMinutes(10);

    public void InvalidateAdapterPackageCheck()
    {
        // Resetting to MinValue makes AdapterPackageCheckDue true at once, unless a check is
        // already running.
        _lastAdapterPackageCheckUtc = DateTimeOffset.MinValue;
    }

    public void ForgetAdapterPackageVersions()
    {
        // A fresh empty map, so cards show no newer package version until the next catalog check
        // fills it again.
        _availableAdapterPackageVersions = new Dictionary<string, string>();
    }

    internal static string? SinglePortSettingId(ServerCardViewModel entry)
    {
        // Collects the ids of every port-type setting. The list pattern below matches only when
        // there is exactly one non-null id. For example, one port setting "game-port" yields
        // "game-port"; two port settings, or none, yield null.
        var ports = entry.Settings.Where(setting => setting.IsPort).Select(setting => setting.Id).ToArray();
        return ports is [{ } single] ? single : null;
    }

    internal static bool TrySetTileSettingValue(ServerCardViewModel entry, string settingId, string value)
    {
        // Ids are compared ordinally, so case must match exactly. Read-only or missing settings
        // are refused and the caller stops without any feedback.
        var setting = entry.Settings.FirstOrDefault(candidate => string.Equals(candidate.Id, settingId, StringComparison.Ordinal));
        if (setting is null || setting.IsReadOnly)
        {
            return false;
        }

        setting.Value = value;
        return true;
    }

    /// <summary>
    /// Fixed user text for a removal the service queued behind a running SteamCMD download;
    /// RemoveAsync may append the offsite-deletion note.
    /// </summary>
    internal static string QueuedRemovalFeedback(string displayName) =>
        "Removing " + displayName + " is queued: SteamCMD is downloading another game. Peldedex removes it as soon as that finishes; it waits in the Operations Center.";

    private System.Windows.Media.Brush Brush(string key) => host.FindBrush(key);

    /// <summary>
    /// Feedback goes through the host viewed as IServerPageHost. That path carries the optional
    /// activity title and terminal activity status used by the operations view.
    /// </summary>
    private void Feedback(string message, FeedbackKind kind, string? activityTitle = null, string? terminalActivityStatus = null) =>
        ((IServerPageHost)host).Feedback(message, kind, activityTitle, terminalActivityStatus);

    public async Task EditTileSettingAsync(ServerCardViewModel entry, string label, string text)
    {
        // Edits are ignored while the tile is read-only or the shell is busy. No message is shown,
        // so the typed text simply does not apply.
        if (entry.SettingsReadOnly || shell.IsBusy)
        {
            return;
        }

        try
        {
            // ActivateTileAsync must succeed before any value changes. When it returns false, the
            // edit is dropped without feedback.
            if (!await Page.ActivateTileAsync(entry))
            {
                return;
            }

            // Maps the visible field label to its setting id. "Direct-connect port" resolves only
            // when the card has a single port setting. An unknown label, or a port label on a
            // multi-port card, gives null and the edit is abandoned below.
            string? settingId = label switch
            {
                "World name" => "world-name",
                "Maximum players" => "max-players",
                "Direct-connect port" => SinglePortSettingId(entry),
                "Server name" => "server-name",
                _ => null
            };
            if (settingId is null || !TrySetTileSettingValue(entry, settingId, text))
            {
                return;
            }
            // Syncs the page's backing inputs after the tile value is set, so both views show the
            // same text before the save is recorded.
            Page.SyncBackingInputs(entry);
            string settingName = label ?? "Server setting";
            // Marks the tile dirty without an error flag. The save itself follows from
            // Page.RecordEdit, and ShowTileSaved replaces this text once the save lands.
            entry.MarkDirty(settingName + " changed to " + text + "; saving after you pause typing…", Brush("WarningBrush"), false);
            Feedback($"Server setting — {settingName} changed to {text}; saving after you pause typing…", FeedbackKind.Warning);
            Page.RecordEdit(entry.ProfileId, settingName, text);
        }
        catch (Exception exception)
        {
            // Any failure, including one from tile activation, is shown on the tile and in the
            // feedback as an unsaved setting instead of propagating.
            ReportSettingNotSaved(entry, exception);
        }
    }

    public async Task EditGenericSettingAsync(ServerCardViewModel entry, TileSettingViewModel setting)
    {
        // Same guards as the labelled editor. Here the value has already been bound into the
        // setting, so only the dirty mark and the edit record remain.
        if (setting.IsReadOnly || shell.IsBusy)
        {
            return;
        }

        try
        {
            if (!await Page.ActivateTileAsync(entry))
            {
                return;
            }
            entry.MarkDirty(setting.DisplayName + " changed; saving after you pause typing…", Brush("AccentBrush"), false);
            Feedback("Server setting — " + setting.DisplayName + " changed; saving after you pause typing…", FeedbackKind.Warning);
            // Password settings record the word "updated" instead of their value, so the secret
            // does not appear in the edit record.
            Page.RecordEdit(entry.ProfileId, setting.DisplayName, setting.IsPassword ? "updated" : setting.Value);
        }
        catch (Exception exception)
        {
            ReportSettingNotSaved(entry, exception);
        }
    }

    public async Task ChooseSettingAsync(ServerCardViewModel entry, TileSettingViewModel setting, GameAdapterSettingChoice choice)
    {
        // Choice settings store the choice's value but report its label, so the feedback and edit
        // record read in user terms.
        if (setting.IsReadOnly || shell.IsBusy)
        {
            return;
        }

        try
        {
            if (!await Page.ActivateTileAsync(entry))
            {
                return;
            }
            setting.Value = choice.Value;
            entry.MarkDirty(setting.DisplayName + " changed to " + choice.Label + "; saving…", Brush("AccentBrush"), false);
            Feedback(setting.DisplayName + " changed to " + choice.Label + "; saving…", FeedbackKind.Info);
            Page.RecordEdit(entry.ProfileId, setting.DisplayName, choice.Label);
        }
        catch (Exception exception)
        {
            ReportSettingNotSaved(entry, exception);
        }
    }

    /// <summary>Multi-select setting (such as a list of loaded maps), edited in a checkbox panel.</summary>
    public async Task EditMapListAsync(ServerCardViewModel entry, TileSettingViewModel setting)
    {
        // Unlike the other editors, this path has no try/catch, so an exception from activation or
        // the dialog reaches the caller.
        if (setting.IsReadOnly || shell.IsBusy)
        {
            return;
        }

        if (!await Page.ActivateTileAsync(entry))
        {
            return;
        }

        // The value before the dialog is kept so that cancelling restores it. The window gets the
        // parsed current selection and a getter that reads the live setting value.
        string before = setting.Value;
        var window = new MapListWindow(
            setting.Choices,
            MapListWindow.Parse(before),
            setting.DisplayName,
            entry.PackageName,
            setting.WorkshopMapsAppId,
            () => setting.Value);

        bool? dialogResult = shell.ShowDialog(window);
        // Only an explicit true result from the dialog applies the selection. False or null
        // (closed) both go to the restore branch.
        if (dialogResult == true)
        {
            await SetMapListAsync(entry, setting, window.SelectedValue, window.ChangeSummary);
        }
        else
        {
            // Restores the saved text in case the dialog wrote into the setting while it was open.
            setting.Value = before;
            return;
        }
    }

    private Task SetMapListAsync(ServerCardViewModel entry, TileSettingViewModel setting, string value, string change)
    {
        // Returns without marking anything when the new value equals the current one ordinally, so
        // reopening and confirming an unchanged list records no edit.
        if (setting.IsReadOnly || string.Equals(setting.Value, value, StringComparison.Ordinal))
        {
            return Task.CompletedTask;
        }
        setting.Value = value;
        entry.MarkDirty(setting.DisplayName + ": " + change + "; saving…", Brush("AccentBrush"), false);
        Feedback($"{setting.DisplayName} ({entry.PackageName}): {change}; saving…", FeedbackKind.Info);
        // The edit record carries a summary of the list, not the raw value.
        Page.RecordEdit(entry.ProfileId, setting.DisplayName, NativePresentationRules.MapListSummary(value));
        return Task.CompletedTask;
    }

    public async Task SetBooleanSettingAsync(ServerCardViewModel entry, TileSettingViewModel setting, bool enabled)
    {
        if (setting.IsReadOnly || shell.IsBusy)
        {
            return;
        }
        try
        {
            if (!await Page.ActivateTileAsync(entry))
            {
                return;
            }
            // Booleans are stored as lower-case "true" or "false"; the human label comes from the
            // setting's own BooleanLabel.
            setting.Value = enabled.ToString().ToLowerInvariant();
            string label = setting.BooleanLabel(enabled);
            entry.MarkDirty(setting.DisplayName + " changed to " + label + "; saving after you pause typing…", Brush("WarningBrush"), false);
            Feedback($"Server setting — {setting.DisplayName} changed to {label}; saving after you pause typing…", FeedbackKind.Warning);
            Page.RecordEdit(entry.ProfileId, setting.DisplayName, label);
        }
        catch (Exception exception)
        {
            ReportSettingNotSaved(entry, exception);
        }
    }

    private void ReportSettingNotSaved(ServerCardViewModel entry, Exception exception)
    {
        // The error flag passed as true distinguishes this from the pending-save marks.
        entry.MarkDirty("Setting not saved — " + exception.Message, Brush("BadBrush"), true);
        Feedback("Setting not saved — " + exception.Message, FeedbackKind.Error);
    }

    /// <summary>
    /// One reusable timer per profile that clears the "Saved" text after a delay. Timers are
    /// created lazily and stopped by StopTimers.
    /// </summary>
    private readonly Dictionary<Guid, DispatcherTimer> _tileSavedTimers = new();

    public void ShowTileSaved(Guid profileId, string settingName, string settingValue)
    {
        // Saves can complete after a card is removed. In that case no card matches and nothing is
        // shown.
        ServerCardViewModel? entry =
            _serverCards.FirstOrDefault(card => card.ProfileId == profileId);
        if (entry is null)
        {
            return;
        }

        entry.MarkSaved("Saved · " + settingName + " = " + settingValue, Brush("GoodBrush"));
        // A timer already exists for this profile, so it is reused instead of adding another.
        if (!_tileSavedTimers.TryGetValue(profileId, out DispatcherTimer? timer))
        {
            // This DispatcherTimer constructor starts the timer immediately. It is stopped right
            // after creation and restarted below so the first run follows the same path as later
            // ones.
            timer = new DispatcherTimer(TimeSpan.FromSeconds(2.5), DispatcherPriority.Background,
                (_, _) =>
                {
                    // The callback looks the card up again by id, because the card object may have
                    // been replaced by a redraw during the 2.5 seconds.
                    _serverCards.FirstOrDefault(card => card.ProfileId == profileId)?.ClearFeedback();
                    if (_tileSavedTimers.TryGetValue(profileId, out DispatcherTimer? fired))
                    {
                        // Stopping inside the tick makes the timer one-shot: each save shows its
                        // text for one interval and is then cleared.
                        fired.Stop();
                    }
                },
                Dispatcher.CurrentDispatcher);
            timer.Stop();
            _tileSavedTimers[profileId] = timer;
        }
        // Stop then Start restarts the 2.5 second countdown, so quick successive saves keep the
        // newest text up for the full interval.
        timer.Stop();
        timer.Start();
    }

    public void StopTimers()
    {
        // Only stops the timers; the dictionary keeps them, so a later ShowTileSaved can restart
        // the same instances.
        foreach (System.Windows.Threading.DispatcherTimer timer in _tileSavedTimers.Values)
        {
            timer.Stop();
        }
    }

    public async Task CopyPasswordAsync(ServerCardViewModel entry, TileSettingViewModel setting)
    {
        // Only password settings with a non-empty value are copied; anything else returns
        // silently.
        if (!setting.IsPassword || string.IsNullOrEmpty(setting.Value))
        {
            return;
        }
        // A false result means the clipboard could not be written; the user is asked to try again
        // and nothing else changes.
        if (await NativeClipboard.TrySetTextAsync(setting.Value))
        {
            string message = setting.DisplayName + " copied to the Windows clipboard.";
            entry.ReportFeedback(message, Brush("GoodBrush"));
            Feedback(message, FeedbackKind.Success);
            Host.ShowCopyConfirmation(setting.DisplayName + " copied to clipboard.");
        }
        else
        {
            entry.ReportFeedback("The Windows clipboard is busy. Try Copy again.", Brush("WarningBrush"));
            Feedback("The Windows clipboard is busy. Try Copy again.", FeedbackKind.Warning);
        }
    }

    /// <summary>The external or LAN port table's copy button (Copy WEB / Copy LAN): the exact
    /// "address:port" someone outside this machine or on this LAN uses to reach the game.
    /// Falls back to the bare port when its IP is unknown, which says so rather than silently
    /// copying something half-finished.</summary>
    public async Task CopyPortAddressToClipboardAsync(string port, string displayName, ServerCardViewModel? entry, string destination)
    {
        // "WEB" in any case selects the external address; any other destination text selects the
        // LAN address.
        bool external = string.Equals(destination, "WEB", StringComparison.OrdinalIgnoreCase);
        string? address = external ? Host.ExternalIpAddress : Host.LanIpAddress;
        string addressKind = external ? "external" : "LAN";
        // Without a known address, only the port is copied and the warning says which address kind
        // was missing.
        if (string.IsNullOrWhiteSpace(address))
        {
            if (await NativeClipboard.TrySetTextAsync(port))
            {
                string message = $"The {addressKind} IP is unavailable; {displayName} port {port} was copied instead.";
                entry?.ReportFeedback(message, Brush("WarningBrush"));
                Feedback(message, FeedbackKind.Warning);
                Host.ShowCopyConfirmation(displayName + " port copied to clipboard.");
            }
            else
            {
                entry?.ReportFeedback("The Windows clipboard is busy. Try Copy again.", Brush("WarningBrush"));
                Feedback("The Windows clipboard is busy. Try Copy again.", FeedbackKind.Warning);
            }
            return;
        }
        // The copied text is the address, a colon, then the port, exactly as a client enters it.
        if (await NativeClipboard.TrySetTextAsync($"{address}:{port}"))
        {
            string message = $"{addressKind} address for {displayName} copied to the Windows clipboard.";
            entry?.ReportFeedback(message, Brush("GoodBrush"));
            Feedback(message, FeedbackKind.Success);
            Host.ShowCopyConfirmation(addressKind + " address copied to clipboard.");
        }
        else
        {
            entry?.ReportFeedback("The Windows clipboard is busy. Try Copy again.", Brush("WarningBrush"));
            Feedback("The Windows clipboard is busy. Try Copy again.", FeedbackKind.Warning);
        }
    }

    public async Task CopyGameIdAsync(ServerCardViewModel entry)
    {
        // Cards that cannot expose a game id return without feedback.
        if (!entry.CanCopyGameId)
        {
            return;
        }

        if (await NativeClipboard.TrySetTextAsync(entry.GameIdValue))
        {
            string message = $"Copied {entry.PackageName} {entry.GameIdLabel} to the clipboard.";
            // Fixed WPF brushes are used here instead of the theme brushes the other copy actions
            // look up through the host.
            entry.ReportFeedback(message, Brushes.LightGreen);
            Feedback(message, FeedbackKind.Success);
            Host.ShowCopyConfirmation(entry.GameIdLabel + " copied to clipboard.");
        }
        else
        {
            entry.ReportFeedback(
                "The Windows clipboard is busy. Try Copy to Clipboard again.",
                Brushes.Gold);
            Feedback(
                "The Windows clipboard is busy. Try Copy to Clipboard again.",
                FeedbackKind.Warning);
        }
    }

    public async Task RunTileActionAsync(ServerCardViewModel entry, Func<ServerCardViewModel, Task> operation)
    {
        // A busy shell drops the action without feedback; RunProfileUiOperationAsync repeats this
        // check.
        if (shell.IsBusy)
        {
            return;
        }

        // Captured from inside the lambda so the error can be shown after the wrapper has finished
        // its own reporting and card refresh.
        Exception? failure = null;
        await RunProfileUiOperationAsync(
            entry,
            async () =>
            {
                try
                {
                    // Cancellation is not captured here, so a cancelled operation produces no
                    // dialog.
                    await operation(entry);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // The exception is stored and rethrown. The rethrow lets the wrapper see the
                    // failure, so its succeeded flag stays false and it does not resolve the
                    // card's error.
                    failure = exception;
                    throw;
                }
            },
            ServerTileActionErrorKind.Other);

        // Runs after the wrapper's refresh, so the error badge and warning dialog appear on the
        // refreshed card.
        if (failure is not null)
        {
            entry.ReportActionError(failure.Message, ServerTileActionErrorKind.Other);
            shell.ShowMessage(
                "Peldedex",
                "The requested operation could not complete",
                failure.Message,
                DsmDialogKind.Warning);
        }
    }

    /// <summary>
    /// Shared wrapper for per-tile actions: guard, run under the per-profile runner, report
    /// failures, then refresh the cards. Callers pass Lifecycle as the error kind when failures
    /// should leave a lifecycle error on the tile.
    /// </summary>
    public async Task RunProfileUiOperationAsync(
        ServerCardViewModel entry,
        Func<Task> operation,
        ServerTileActionErrorKind errorKind = ServerTileActionErrorKind.Other)
    {
        // Shutdown or a busy shell skips the action entirely, including the final refresh.
        if (shell.ShutdownRequested || shell.IsBusy)
        {
            return;
        }
        // Set only after the operation finishes without throwing, and used to decide whether the
        // card's standing error of this kind is resolved.
        bool succeeded = false;

        try
        {
            // The first callback is the action. The second redraws cards from the last manual list
            // and refreshes the host's action buttons, and is skipped once shutdown has been
            // requested.
            await _lifecycleOperations.RunAsync(
                entry.ProfileId,
                async () =>
                {
                    await operation();
                    succeeded = true;
                },
                () =>
                {
                    if (!shell.ShutdownRequested)
                    {
                        UpdateServerCards(ManualServerList);
                        Host.RefreshActionButtons();
                    }
                });
        }
        catch (Exception exception)
        {
            // During shutdown, errors are swallowed so no UI is touched while the window closes.
            if (!shell.ShutdownRequested)
            {
                // For the Other kind, only the feedback line is written here; RunTileActionAsync
                // adds its own card error and dialog.
                if (errorKind != ServerTileActionErrorKind.Other)
                {
                    entry.ReportActionError(exception.Message, errorKind);
                }
                Feedback(entry.PackageName + ": " + exception.Message, FeedbackKind.Error);
            }
        }

        // A tile's action changes shared server state, so every per-tile action refreshes the
        // server cards here.
        if (!shell.ShutdownRequested && shell.ServiceOnline)
        {
            try
            {
                await Host.RefreshServerCardsAsync();
                // A failed action keeps its error on the card even after the refresh.
                if (succeeded)
                {
                    // The card now shows the truth, so any standing error about this exact
                    // action is over.
                    entry.ResolveActionError(errorKind);
                }
            }
            catch (Exception refreshException)
            {
                // A refresh failure is only a warning. The action result was already reported, and
                // the standing error is left as it was.
                Feedback(entry.PackageName + " status refresh: " + refreshException.Message, FeedbackKind.Warning);
            }
        }
    }

    /// <summary>
    /// Throws when the profile left the cache, for example after removal or before the first load.
    /// Inside a tile action, that becomes the reported failure.
    /// </summary>
    private ServerProfile GetTileProfile(ServerCardViewModel entry) =>
        _serverProfiles.GetValueOrDefault(entry.ProfileId)
        ?? throw new InvalidOperationException("The selected game profile is no longer available.");

    /// <summary>
    /// Install and Update send the same install request; the service decides whether it is a fresh
    /// install or an update.
    /// </summary>
    public Task InstallAsync(ServerCardViewModel entry) =>
        RunTileActionAsync(entry, InstallTilePackageAsync);

    /// <summary>
    /// Shares the install sequence and its one-second activity polling with InstallAsync.
    /// </summary>
    public Task UpdateAsync(ServerCardViewModel entry) =>
        RunTileActionAsync(entry, InstallTilePackageAsync);

    private async Task InstallTilePackageAsync(ServerCardViewModel entry)
    {
        Guid profileId = entry.ProfileId;
        // Pending tile edits are written first so the install works with the latest settings.
        await Page.FlushTileSettingsAsync(entry);
        Feedback(entry.PackageName + ": installing or updating the verified game package…", FeedbackKind.Info);
        Task<GamePackageInstallationResult> installTask = _client.SendAsync<InstallGamePackagePayload, GamePackageInstallationResult>(
            PipeOperation.InstallGamePackage, new(profileId));
        // Polls while the install request is outstanding. Each pass waits for the request or one
        // second, whichever comes first, then refreshes the durable activity list so progress
        // stays visible. WhenAny does not throw, so request failures surface only at the await
        // below.
        while (!installTask.IsCompleted)
        {
            await Task.WhenAny(installTask, Task.Delay(TimeSpan.FromSeconds(1)));
            await Host.RefreshDurableActivityAsync();
        }
        GamePackageInstallationResult result = await installTask;
        // The returned status replaces the cached one at once, so the card does not show the old
        // state until the next refresh tick.
        _installationStatuses[profileId] = result.Status;
        // Marking this profile pending lets the next status tick refetch its management details
        // promptly instead of waiting out the details-refresh interval.
        _detailsRefreshPending.Add(profileId);
        // A Failed state is reported as an error; any other returned state counts as success.
        Page.RenderInstallationStatus(result.Status);
        Feedback(entry.PackageName + ": " + result.Status.Message,
            result.Status.State == GamePackageInstallationState.Failed ? FeedbackKind.Error : FeedbackKind.Success);
    }

    public Task PauseInstallAsync(ServerCardViewModel entry) =>
        RunTileActionAsync(entry, PauseTilePackageAsync);

    private async Task PauseTilePackageAsync(ServerCardViewModel entry)
    {
        Guid profileId = entry.ProfileId;
        // The pause reply also carries the installation status, which is cached and rendered just
        // as after an install.
        GamePackageInstallationResult result =
            await _client.SendAsync<ServerIdPayload, GamePackageInstallationResult>(
                PipeOperation.PauseGamePackageInstallation, new(profileId));
        _installationStatuses[profileId] = result.Status;
        _detailsRefreshPending.Add(profileId);
        Page.RenderInstallationStatus(result.Status);
        // The message always says the install is pausing, whatever state was returned.
        Feedback(entry.PackageName + ": pausing the install. Choose Resume Install to continue the download.", FeedbackKind.Warning);
    }

    public Task ImportWorldAsync(ServerCardViewModel entry)
    {
        return RunTileActionAsync(entry, async card =>
        {
            // The profile is taken from the cache before any request, so a missing profile fails
            // the action before the service is called.
            ServerProfile profile = GetTileProfile(card);
            ServerManagementDetailsResult details = await _client.SendAsync<ServerIdPayload, ServerManagementDetailsResult>(PipeOperation.GetServerManagementDetails, new(card.ProfileId));
            // Details are read fresh instead of from the cache. A null capabilities block counts
            // as unsupported.
            if (details.Capabilities?.SupportsWorldImport != true)
            {
                throw new NotSupportedException($"World import is unavailable for {card.PackageName}.");
            }

            // World data may change only while the server is Stopped or Blocked; any other state
            // stops the action with an instruction.
            if (!CanModifyGame(details.Status.State))
            {
                throw new InvalidOperationException($"Stop {card.PackageName} before importing world data.");
            }

            var window = new WorldImportWindow(
                card.ProfileId,
                _client,
                _paths,
                profile.Package.PackageId,
                card.PackageName,
                details.SavePresentation);
            shell.ShowDialog(window);
            // The window's own result message is shown when it set one; otherwise a neutral
            // "closed" line.
            Feedback(card.PackageName + ": " + (window.ResultMessage ?? "world import closed."), FeedbackKind.Info);
        });
    }

    /// <summary>Starts the shared world-import wizard with one already-supplied backup archive
    /// preloaded.</summary>
    public Task ImportTransferZipAsync(Guid profileId, string importZip)
    {
        // The card must still exist before the wrapper runs. Otherwise the method throws straight
        // to the caller instead of reporting on a tile.
        ServerCardViewModel card = _serverCards.FirstOrDefault(candidate => candidate.ProfileId == profileId)
            ?? throw new InvalidOperationException("That server is no longer in Peldedex.");
        // Same checks and window as ImportWorldAsync; the only difference is the archive path
        // preset on the window.
        return RunTileActionAsync(card, async entry =>
        {
            ServerProfile profile = GetTileProfile(entry);
            ServerManagementDetailsResult details = await _client.SendAsync<ServerIdPayload, ServerManagementDetailsResult>(
                PipeOperation.GetServerManagementDetails, new(entry.ProfileId));
            if (details.Capabilities?.SupportsWorldImport != true)
            {
                throw new NotSupportedException($"World import is unavailable for {entry.PackageName}.");
            }
            if (!CanModifyGame(details.Status.State))
            {
                throw new InvalidOperationException($"Stop {entry.PackageName} before importing world data.");
            }
            var window = new WorldImportWindow(
                entry.ProfileId,
                _client,
                _paths,
                profile.Package.PackageId,
                entry.PackageName,
                details.SavePresentation)
            {
                PreloadArchivePath = importZip,
            };
            shell.ShowDialog(window);
            Feedback(entry.PackageName + ": " + (window.ResultMessage ?? "world import closed."), FeedbackKind.Info);
        });
    }

    /// <summary>Backs up a blocked entry's own saves and settings.</summary>
    public async Task BackupBlockedServerSavesAsync(
        ServerCardViewModel entry,
        Func<Task<BlockedServerBackupResult>>? request = null)
    {
        // Returns silently when the card cannot back up saves or shutdown is in progress. This
        // method does not go through the tile-action wrapper.
        if (!entry.CanBackupSaves || shell.ShutdownRequested)
        {
            return;
        }
        // The running flag is cleared in the finally block, so the card's backup control comes
        // back even after a failed request.
        entry.SetBackupSavesRunning(true);
        Feedback("Backing up the saves of " + entry.DisplayName + "…", FeedbackKind.Info);
        try
        {
            // A supplied request factory, such as the progress-panel route, replaces the plain
            // pipe request.
            Task<BlockedServerBackupResult> backupRequest = request?.Invoke()
                ?? _client.SendAsync<ServerIdPayload, BlockedServerBackupResult>(
                    PipeOperation.BackupBlockedServer, new(entry.ProfileId));
            BlockedServerBackupResult result = await backupRequest;
            // The toast shows the archive path returned by the service.
            Feedback(BlockedBackupToast(entry.DisplayName, result.ArchivePath), FeedbackKind.Success);
        }
        catch (Exception exception)
        {
            Feedback("The saves of " + entry.DisplayName + " were not backed up: " + exception.Message, FeedbackKind.Error);
        }
        finally
        {
            entry.SetBackupSavesRunning(false);
        }
    }

    // A blocked entry's backup runs through the shared progress panel when one is available,
    // creating it inside the given content control when that holds none yet.
    internal Task BackupBlockedServerSavesWithProgressAsync(ServerCardViewModel entry, object? progressTarget)
    {
        // Uses the target itself when it is a progress panel. Otherwise it looks inside a content
        // control, creating a collapsed panel there when it holds none, so later backups reuse the
        // same panel. Any other target leaves panel null and the plain request runs.
        OperationProgressPanel? panel = progressTarget as OperationProgressPanel;
        if (panel is null && progressTarget is System.Windows.Controls.ContentControl content)
        {
            panel = content.Content as OperationProgressPanel;
            if (panel is null)
            {
                panel = new OperationProgressPanel
                {
                    Margin = new System.Windows.Thickness(0, 8, 0, 0),
                    Visibility = System.Windows.Visibility.Collapsed,
                };
                content.Content = panel;
            }
        }
        // With a panel, the request goes through the panel's RunRequestAsync so it can display
        // progress; without one, the default request is used.
        return BackupBlockedServerSavesAsync(entry, panel is null
            ? null
            : () => panel.RunRequestAsync<ServerIdPayload, BlockedServerBackupResult>(
                _client, PipeOperation.BackupBlockedServer, new(entry.ProfileId)));
    }

    /// <summary>
    /// The toast also states that the archive holds passwords and stays local.
    /// </summary>
    internal static string BlockedBackupToast(string displayName, string archivePath) =>
        $"Backed up the saves and settings of {displayName} to {archivePath}. The zip contains the server's passwords; it stays on this PC and is never sent offsite.";

    public Task ModsAsync(ServerCardViewModel entry)
    {
        return RunTileActionAsync(entry, async card =>
        {
            ServerManagementDetailsResult details = await _client.SendAsync<ServerIdPayload, ServerManagementDetailsResult>(PipeOperation.GetServerManagementDetails, new(card.ProfileId));
            // Details are read fresh; when the service reports no mod support, the action fails
            // with a message naming the package.
            if (!details.SupportsMods)
            {
                throw new NotSupportedException($"Mods are unavailable for {card.PackageName}.");
            }

            var window = new ModsWindow(card.ProfileId, _client, details.DisplayName);
            shell.ShowDialog(window);
            Feedback(card.PackageName + ": " + (window.ResultMessage ?? "mods closed."), FeedbackKind.Info);
        });
    }

    public Task RollbackAsync(ServerCardViewModel entry)
    {
        return RunTileActionAsync(entry, async card =>
        {
            ServerManagementDetailsResult details = await _client.SendAsync<ServerIdPayload, ServerManagementDetailsResult>(PipeOperation.GetServerManagementDetails, new(card.ProfileId));
            // Rollback availability also comes from freshly read details, not from cached
            // capabilities.
            if (!details.SupportsWorldRollback)
            {
                throw new NotSupportedException($"World rollback is unavailable for {card.PackageName}.");
            }

            var window = new WorldRollbackWindow(card.ProfileId, details.DisplayName);
            shell.ShowDialog(window);
        });
    }

    /// <summary>The tile menu's Open Folder entry: the folder the server's launch file lives in,
    /// in Windows Explorer.</summary>
    public Task OpenFolderAsync(ServerCardViewModel entry)
    {
        return RunTileActionAsync(entry, card =>
        {
            ServerProfile profile = GetTileProfile(card);
            // The folder is the directory of the launch executable resolved against the Peldedex
            // root. A null result or a missing folder stops the action with an error.
            string? folder = Path.GetDirectoryName(_paths.ResolveRootRelative(profile.Launch.ExecutableRelativePath));
            if (folder is null || !Directory.Exists(folder))
            {
                throw new DirectoryNotFoundException($"{card.PackageName}'s server folder is unavailable.");
            }
            // Explorer receives the folder as a separate argument through ArgumentList.
            Process.Start(new ProcessStartInfo { FileName = "explorer.exe", UseShellExecute = true, ArgumentList = { folder } });
            return Task.CompletedTask;
        });
    }

    public Task RemoveAsync(ServerCardViewModel entry)
    {
        return RunTileActionAsync(entry, async card =>
        {
            // Blocked cards take their own removal path, which needs no profile or details.
            if (card.IsBlocked)
            {
                await RemoveBlockedAsync(card);
                return;
            }

            // The cached profile and freshly read details both go to PermanentRemoval, which
            // decides whether removal is possible and supplies the explanation either way.
            ServerProfile profile = GetTileProfile(card);
            ServerManagementDetailsResult details = await _client.SendAsync<ServerIdPayload, ServerManagementDetailsResult>(PipeOperation.GetServerManagementDetails, new(card.ProfileId));
            (bool Allowed, string Message) permanent = NativePresentationRules.PermanentRemoval(profile, details);
            if (!permanent.Allowed)
            {
                throw new NotSupportedException(permanent.Message);
            }
            // A running or transitional server must be stopped first; only Stopped and Blocked
            // pass.
            if (!CanModifyGame(details.Status.State))
            {
                throw new InvalidOperationException($"Stop {card.PackageName} before removing the game.");
            }

            // Derived from the cached firewall status: true when rules are needed, any rule
            // exists, or any program is listed. A missing status gives false. The value goes into
            // the confirmation window's third argument.
            ServerFirewallStatusResult? firewallStatus = _serverFirewallStatuses.GetValueOrDefault(card.ProfileId);
            bool deleteOffsiteCopies = firewallStatus?.IsNecessary == true
                || firewallStatus?.AnyRulePresent == true
                || firewallStatus?.Programs is { Count: > 0 };
            var confirmation = new RemoveGameWindow(
                card.PackageName,
                profile.Package.DisplayName,
                deleteOffsiteCopies,
                permanent.Allowed,
                permanent.Message);
            // Anything but an explicit confirm ends the action quietly; it counts as success for
            // the wrapper.
            if (shell.ShowDialog(confirmation) != true)
            {
                return;
            }

            // The typed confirmation text and the offsite-deletion choice from the window are sent
            // with the request.
            RemoveGameResult result = await _client.SendAsync<RemoveGamePayload, RemoveGameResult>(PipeOperation.RemoveGame, new(card.ProfileId, confirmation.ConfirmationText, confirmation.DeleteOffsiteCopies));
            // A queued removal leaves every cache in place, because the profile still exists until
            // SteamCMD frees up.
            if (result.Queued)
            {
                Feedback(QueuedRemovalFeedback(result.DisplayName)
                    + (confirmation.DeleteOffsiteCopies ? " " + RemovalRules.QueuedDeleteFeedback(result.DisplayName) : string.Empty),
                    FeedbackKind.Info);
                return;
            }
            // Profile and details are dropped at once; the other caches are cleared by
            // ForgetRemovedServers once the server list no longer has this id.
            _serverProfiles.Remove(card.ProfileId);
            _serverManagementDetails.Remove(card.ProfileId);
            // When the removed server is the one open on the page, the selection is cleared and
            // the host reloads the page's profile.
            if (Page.ProfileId == card.ProfileId)
            {
                Page.ClearSelection();
                await host.LoadProfileAsync();
            }
            Feedback($"{result.DisplayName} was removed ({result.DeletedPathCount:N0} managed paths).", FeedbackKind.Success);
            if (confirmation.DeleteOffsiteCopies)
            {
                // Offsite copies are deleted only after local removal has completed, using the
                // name the service returned.
                OffsiteCopiesRemoval.Delete(shell, _client, card.ProfileId, result.DisplayName);
            }
        });
    }

    private async Task RemoveBlockedAsync(ServerCardViewModel card)
    {
        // The window is built in blocked mode, with the display name in both name slots and no
        // firewall note.
        var confirmation = new RemoveGameWindow(
            card.DisplayName, card.DisplayName, removesFirewallRules: false, supportsPermanentRemoval: true, unavailableReason: null, blockedServer: true);
        if (shell.ShowDialog(confirmation) != true)
        {
            Feedback(card.DisplayName + " was not removed.", FeedbackKind.Info);
            return;
        }
        Feedback("Removing " + card.DisplayName + "…", FeedbackKind.Info);
        RemoveBlockedServerResult result = await _client.SendAsync<RemoveBlockedServerPayload, RemoveBlockedServerResult>(
            PipeOperation.RemoveBlockedServer, new(card.ProfileId, confirmation.ConfirmationText, confirmation.DeleteGameFolder));
        if (Page.ProfileId == card.ProfileId)
        {
            Page.ClearSelection();
            await host.LoadProfileAsync();
        }
        // A full host refresh follows, so the removed card disappears without waiting for the next
        // tick.
        await host.RefreshAsync();
        Feedback(RemovalRules.RemovedBlockedFeedback(result), FeedbackKind.Success);
        if (confirmation.DeleteOffsiteCopies)
        {
            OffsiteCopiesRemoval.Delete(shell, _client, card.ProfileId, result.DisplayName);
        }
    }

    /// <summary>Returns true when nothing remains to save under another name — the name did not
    /// change, or the rename was confirmed — so the tile may leave edit mode.
    /// A problem found here is shown immediately.</summary>
    public async Task<bool> RenameAsync(ServerCardViewModel card, string label)
    {
        // A null label is treated as empty text, and surrounding spaces are ignored before
        // comparing.
        string name = label?.Trim() ?? string.Empty;
        // An unchanged name ends edit mode and reports success without calling the service.
        if (ServerLabels.IsUnchanged(card.DisplayName, card.GameName, name))
        {
            card.EndRename();
            return true;
        }
        // Local validation runs before any request. A problem keeps the tile in edit mode by
        // returning false.
        string? problem = ServerLabels.FindProblem(name, card.GameName);
        if (problem is not null)
        {
            Feedback(card.DisplayName + " was not renamed: " + problem, FeedbackKind.Error);
            return false;
        }
        try
        {
            // Edit mode ends only after the service accepts the rename. The cached profile is then
            // re-read so later actions use the new name.
            RenameServerResult result = await _client.SendAsync<RenameServerPayload, RenameServerResult>(
                PipeOperation.RenameServer, new(card.ProfileId, name));
            card.EndRename();
            _serverProfiles[card.ProfileId] = await _client.SendAsync<ServerIdPayload, ServerProfile>(
                PipeOperation.GetServerProfile, new(card.ProfileId));
            await Host.RefreshAsync();
            Feedback("Renamed to " + result.DisplayName + ".", FeedbackKind.Success);
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is not caught here and reaches the caller; every other failure keeps
            // the tile in rename mode.
            Feedback(card.DisplayName + " was not renamed: " + exception.Message, FeedbackKind.Error);
            return false;
        }
    }

    public Task DuplicateAsync(ServerCardViewModel entry)
    {
        return RunTileActionAsync(entry, async card =>
        {
            // The dialog receives the cached profile and freshly read details; it creates the new
            // profile itself through the client.
            ServerProfile profile = GetTileProfile(card);
            ServerManagementDetailsResult details = await _client.SendAsync<ServerIdPayload, ServerManagementDetailsResult>(PipeOperation.GetServerManagementDetails, new(card.ProfileId));
            Feedback("Duplicating " + profile.DisplayName + "…", FeedbackKind.Info);
            var dialog = new DuplicateServerWindow(_client, profile, profile.Package.DisplayName, details);
            if (shell.ShowDialog(dialog) != true || dialog.CreatedProfile is null)
            {
                if (dialog.CreatedProfile is null)
                {
                    Feedback(profile.DisplayName + " was not duplicated.", FeedbackKind.Info);
                }
                return;
            }
            // The new profile is cached under its own id before the host reloads, so its card can
            // be built without another profile request.
            _serverProfiles[dialog.CreatedProfile.Id] = dialog.CreatedProfile;
            // A brand-new profile has never been checked against the package catalog —
            // make the check due now, not at the next cadence.
            InvalidateAdapterPackageCheck();
            // The page profile is reloaded before the full refresh.
            await Host.LoadProfileAsync();
            await Host.RefreshAsync();
            // The dialog's result message is preferred; otherwise a default line says the copy
            // starts stopped.
            Feedback(dialog.ResultMessage ?? dialog.CreatedProfile.DisplayName + " is ready. It is stopped until you start it.", FeedbackKind.Success);
        });
    }

    public async Task UpdateAdapterPackageAsync(ServerCardViewModel entry)
    {
        // Checked here as well as in the wrapper, so a busy shell skips even the settings flush.
        if (shell.IsBusy)
        {
            return;
        }
        Guid profileId = entry.ProfileId;
        string name = entry.PackageName;

        await RunProfileUiOperationAsync(entry, async () =>
        {
            // Pending tile edits are flushed before the confirmation, so declining still leaves
            // them saved.
            await Page.FlushTileSettingsAsync(entry);
            if (!shell.Confirm(
                "Signed package update",
                "Update the " + name + " package?",
                "This updates the signed adapter, not game server files. Legacy servers must be stopped first; Peldedex preserves their settings, ports, world locations and original profile while converting to the verified signed adapter. Compatible signed profiles can be updated while running. Changes to the live process, ports or launch require a stopped server. Native game-configuration changes apply on the next start.",
                "Continue",
                "Cancel",
                DsmDialogKind.Warning,
                closeAfterConfirm: false))
            {
                // Declining returns normally, so the wrapper treats it as success and refreshes
                // the cards.
                return;
            }
            Feedback("Checking the signed package for " + name + "…", FeedbackKind.Info);
            ServerAdapterPackageUpdateResult result = await UpdateAdapterPackageCoreAsync(profileId);
            Feedback(name + ": " + result.Message, FeedbackKind.Success);
        });
    }

    /// <summary>The install/apply work itself, without the tile-action wrapper, so Update All
    /// can drive the identical sequence from its own already-held operation lock.</summary>
    private async Task<ServerAdapterPackageUpdateResult> UpdateAdapterPackageCoreAsync(Guid profileId)
    {
        // The update reply is returned unchanged, and its message is shown by the caller.
        ServerAdapterPackageUpdateResult result = await _client.SendAsync<ServerIdPayload, ServerAdapterPackageUpdateResult>(
            PipeOperation.UpdateServerAdapterPackage, new(profileId));
        // The cached profile and details for this id are dropped, because the update can change
        // both.
        _serverProfiles.Remove(profileId);
        _serverManagementDetails.Remove(profileId);
        // Invalidating the check and clearing the versions makes the cards stop offering this
        // update until the catalog is read again.
        InvalidateAdapterPackageCheck();
        ForgetAdapterPackageVersions();
        // The profile is re-read straight away; the cards are then refreshed so the tile shows the
        // updated adapter.
        _serverProfiles[profileId] = await _client.SendAsync<ServerIdPayload, ServerProfile>(
            PipeOperation.GetServerProfile, new(profileId));
        await Host.RefreshServerCardsAsync();
        return result;
    }

    public Task StartAsync(ServerCardViewModel entry) => RunLifecycleAsync(entry, "start");

    public Task StopAsync(ServerCardViewModel entry) => RunLifecycleAsync(entry, "stop");

    public Task RestartAsync(ServerCardViewModel entry) => RunLifecycleAsync(entry, "restart");

    /// <summary>
    /// Shared body of Start, Stop and Restart; the action string both chooses the request and
    /// builds the messages.
    /// </summary>
    private async Task RunLifecycleAsync(ServerCardViewModel entry, string action)
    {
        // Duplicates the wrapper's guard, so nothing, not even the settings flush, happens during
        // shutdown or while busy.
        if (shell.ShutdownRequested || shell.IsBusy)
        {
            return;
        }
        Guid profileId = entry.ProfileId;
        string displayName = entry.PackageName;

        await RunProfileUiOperationAsync(
            entry,
            async () =>
            {
                // Pending edits are flushed first, so a start or restart uses them.
                await Page.FlushTileSettingsAsync(entry);

                // Read before the action-specific checks, so a profile missing from the cache
                // fails even a stop.
                ServerProfile profile = GetTileProfile(entry);

                // Start and restart need a completed installation and, where supported, firewall
                // rules; stop needs neither.
                if (action != "stop")
                {
                    // The cached status must be Installed. A missing status also fails this check.
                    if (_installationStatuses.GetValueOrDefault(profileId)?.State != GamePackageInstallationState.Installed)
                    {
                        throw new InvalidOperationException($"Wait for {displayName}'s verified package installation to complete.");
                    }

                    ServerManagementDetailsResult details = await _client.SendAsync<ServerIdPayload, ServerManagementDetailsResult>(PipeOperation.GetServerManagementDetails, new(profileId));
                    bool offerLocalFirewallRules = details.Capabilities?.SupportsWindowsFirewall == true;
                    // The page may prompt for firewall rules. A false result ends the action
                    // quietly, without starting anything.
                    if (offerLocalFirewallRules && !await Page.EnsureFirewallRulesBeforeLifecycleAsync(profile, details.Status.State))
                    {
                        return;
                    }
                }

                entry.ReportFeedback(displayName + ": " + action + " in progress…", Brush("AccentBrush"));
                Feedback(displayName + ": " + action + " in progress…", FeedbackKind.Info);
                // Any action other than "start" or "restart" sends a stop request.
                if (action == "start")
                {
                    await _client.SendAsync<StartServerPayload, ServerStatus>(PipeOperation.StartServer, new(profileId, null));
                }
                else if (action == "restart")
                {
                    await _client.SendAsync<RestartServerPayload, ServerStatus>(PipeOperation.RestartServer, new(profileId, null));
                }
                else
                {
                    await _client.SendAsync<ServerIdPayload, ServerStatus>(PipeOperation.StopServer, new(profileId));
                }

                // Completion is reported when the request returns; the service's returned status
                // is not examined here.
                string completionMessage = displayName + ": " + action + " completed.";
                entry.ReportFeedback(completionMessage, Brush("GoodBrush"));
                Feedback(completionMessage, FeedbackKind.Success);
            },
            ServerTileActionErrorKind.Lifecycle);
    }

    public async Task ToggleWindowsAccessAsync(ServerCardViewModel entry)
    {
        if (shell.IsBusy)
        {
            return;
        }

        // The same activity title is used on every feedback line of this toggle, so they group
        // under one activity.
        string activityTitle = entry.PackageName + " Windows Firewall";
        ServerFirewallStatusResult? status = _serverFirewallStatuses.GetValueOrDefault(entry.ProfileId);
        // With any managed rule present, the toggle closes access; otherwise it opens it. The
        // decision uses the cached status, and no cached status counts as no rules.
        if (status is not null && status.AnyRulePresent)
        {
            // Confirmation is asked only when the cached status says the server is running;
            // closing access on a stopped server needs none.
            if (status.ServerRunning
                && !shell.Confirm(
                    "Close " + entry.PackageName + " Windows access — Peldedex",
                    "Remove the managed Windows Firewall rules while the server is running?",
                    "Direct clients may disconnect immediately and new direct connections will fail until the rules are opened again. This removes only Peldedex's exact declared rules; it does not stop the server or change router forwarding.",
                    "Close Windows Access",
                    "Cancel",
                    DsmDialogKind.Warning,
                    closeAfterConfirm: false))
            {
                return;
            }

            await RunProfileUiOperationAsync(entry, async () =>
            {
                Feedback("Closing the managed Windows access for " + entry.PackageName + "…", FeedbackKind.Warning, activityTitle);
                ServerFirewallStatusResult result = await _client.SendAsync<ServerIdPayload, ServerFirewallStatusResult>(
                    PipeOperation.RemoveServerFirewallRules,
                    new(entry.ProfileId));
                // The reply becomes the new cached status, and the server list is fetched and used
                // to redraw the cards so the toggle shows the change.
                _serverFirewallStatuses[entry.ProfileId] = result;
                IReadOnlyList<ServerListItem> serverList =
                    await _client.SendAsync<IReadOnlyList<ServerListItem>>(
                        PipeOperation.ListServers);
                UpdateServerCards(serverList);
                Feedback(result.Summary, FeedbackKind.Success, activityTitle);
            });
            return;
        }

        // Opening access needs an installation state that the rules allow; otherwise the user is
        // told to wait.
        if (!NativePresentationRules.CanApplyFirewallRules(_installationStatuses.GetValueOrDefault(entry.ProfileId)?.State))
        {
            entry.ReportFeedback("Wait for the package tile to report Installed before changing Windows Access.", Brush("WarningBrush"));
            Feedback("Wait for the package tile to report Installed before changing Windows Access.", FeedbackKind.Warning, activityTitle);
            return;
        }

        await RunProfileUiOperationAsync(entry, async () =>
        {
            Feedback("Preparing " + entry.PackageName + "'s exact Windows Firewall rules…", FeedbackKind.Warning, activityTitle);
            // A null answer means the user backed out of the profile-scope prompt, and nothing is
            // applied. True or false chooses whether conflicting rules are replaced.
            bool? replaceConflictingRules = Page.ConfirmFirewallProfileScope(entry.PackageName);
            if (replaceConflictingRules is null)
            {
                return;
            }
            // The consent is cached on the page before the request, together with the replacement
            // choice.
            Page.CacheFirewallConsent(entry.ProfileId, replaceConflictingRules.Value);

            Feedback("The Windows profile scope is confirmed. Waiting for Windows authorization to apply " + entry.PackageName + "'s exact fixed-port and/or application-access rules…", FeedbackKind.Warning, activityTitle);
            ServerFirewallStatusResult result = await _client.SendAsync<ApplyServerFirewallRulesPayload, ServerFirewallStatusResult>(
                PipeOperation.ApplyServerFirewallRules,
                new(entry.ProfileId, replaceConflictingRules.Value));
            _serverFirewallStatuses[entry.ProfileId] = result;
            IReadOnlyList<ServerListItem> serverList =
                await _client.SendAsync<IReadOnlyList<ServerListItem>>(
                    PipeOperation.ListServers);
            UpdateServerCards(serverList);
            // Success only when every rule is present afterwards; a partial result is a warning.
            Feedback(result.Summary, result.AllRulesPresent ? FeedbackKind.Success : FeedbackKind.Warning, activityTitle);
        });
    }

    public async Task TestExternalPortsAsync(ServerCardViewModel entry)
    {
        if (shell.IsBusy)
        {
            return;
        }
        ServerExternalPortTestStatus? status = Host.GetExternalPortTestStatus(entry.ProfileId);
        // Testing needs a status that allows it. With no status at all, a generic reason about the
        // Remote Portal and endpoint policy is shown.
        if (status?.CanTest != true)
        {
            string explanation = status?.DisabledReason
                ?? "External port testing is unavailable until the Remote Portal is connected and this game's exact endpoint policy is loaded.";
            entry.ReportFeedback(explanation, Brush("WarningBrush"));
            Feedback(explanation, FeedbackKind.Warning, activityTitle: null, terminalActivityStatus: "Unavailable");
            return;
        }

        await RunProfileUiOperationAsync(entry, async () =>
        {
            // A started state is shown on the card before the request so the user sees the test
            // running.
            entry.ReportExternalPortTest(NativePresentationRules.ExternalPortTestStarted(entry.PackageName), Brush("WarningBrush"));
            entry.ReportFeedback("Testing every declared external endpoint for " + entry.PackageName + " from outside your network…", Brush("WarningBrush"));
            // Every failure inside is caught and shown as an unavailable result. The wrapper
            // therefore sees success, refreshes the cards and resolves the tile's standing error.
            try
            {
                ServerExternalPortTestResult result = await _client.SendAsync<TestServerExternalPortPayload, ServerExternalPortTestResult>(
                    PipeOperation.TestExternalAccess,
                    new(entry.ProfileId));
                // Refresh immediately rather than waiting for the next background cadence.
                await Host.RefreshRemotePortalAsync();
                NativeExternalPortTestProgressPresentation progress = NativePresentationRules
                    .ExternalPortTestCompleted(entry.PackageName, result.Test.Endpoints);
                // The outcome sets the colours: Succeeded gives good, Failed gives bad, and
                // anything else, such as Unavailable, gives warning.
                bool verified = progress.Outcome == NativeExternalPortTestOutcome.Succeeded;
                Brush outcomeBrush = progress.Outcome == NativeExternalPortTestOutcome.Failed
                    ? Brush("BadBrush")
                    : Brush(verified ? "GoodBrush" : "WarningBrush");
                entry.ReportExternalPortTest(progress, outcomeBrush);
                entry.ReportFeedback(progress.Detail, outcomeBrush);
                // Completion feedback is refreshed after the card shows the result, so the
                // completion tracker can pick up this test.
                RefreshSuccessfulInstallationFeedback();
                Feedback(progress.Detail, verified
                        ? FeedbackKind.Success
                        : progress.Outcome == NativeExternalPortTestOutcome.Failed
                            ? FeedbackKind.Error
                            : FeedbackKind.Warning,
                    terminalActivityStatus: progress.Outcome == NativeExternalPortTestOutcome.Unavailable ? "Unavailable" : null);
                // The server list is fetched again so the cards redraw with the test result.
                IReadOnlyList<ServerListItem> serverList =
                    await _client.SendAsync<IReadOnlyList<ServerListItem>>(PipeOperation.ListServers);
                UpdateServerCards(serverList);
            }
            catch (Exception exception)
            {
                // Exceptions are not shown in detail; the user sees the standard unavailable text
                // for this package.
                NativeExternalPortTestProgressPresentation progress =
                    NativePresentationRules.ExternalPortTestUnavailable(entry.PackageName);
                entry.ReportExternalPortTest(progress, Brush("WarningBrush"));
                entry.ReportFeedback(progress.Detail, Brush("WarningBrush"));
                RefreshSuccessfulInstallationFeedback();
                Feedback(
                    progress.Detail,
                    FeedbackKind.Warning,
                    terminalActivityStatus: "Unavailable");
            }
        });
    }

    /// <summary>Clears the shown completions of both feedback trackers and refreshes the
    /// feedback when either of them changed.</summary>
    public void ClearVisibleCompletions()
    {
        // The single | evaluates both sides, so both trackers are always cleared; feedback
        // refreshes if either changed.
        if (_successfulInstallationFeedback.ClearVisibleCompletions()
            | _externalPortCompletionFeedback.ClearVisibleCompletions())
        {
            RefreshSuccessfulInstallationFeedback();
        }
    }

    /// <summary>
    /// The package id of the cached profile serves as the group key for ordering; without a cached
    /// profile there is no key.
    /// </summary>
    internal string? TileGroupKey(Guid profileId) =>
        _serverProfiles.TryGetValue(profileId, out ServerProfile? profile) ? profile.Package.PackageId : null;

    public async Task ReorderAsync(Guid sourceId, Guid targetId)
    {
        // Only manual ordering, a non-busy shell and two different ids go further.
        if (shell.IsBusy || SortMode != ServerTileSortMode.Manual || sourceId == targetId)
        {
            return;
        }
        // Both ids must still belong to shown cards; otherwise the drop is ignored.
        if (_serverCards.All(card => card.ProfileId != sourceId) || _serverCards.All(card => card.ProfileId != targetId))
        {
            return;
        }

        // ServerGroupOrder returns the complete new id order, grouped by package id through
        // TileGroupKey.
        IReadOnlyList<Guid> moved = ServerGroupOrder.Move(_serverCards.Select(card => card.ProfileId), sourceId, targetId, TileGroupKey);
        // Places each id in turn at its target index. Earlier indexes are already settled, so each
        // item moves at most once. For example, cards A,B,C with target order C,A,B: index 0 moves
        // C from 2 to 0, giving C,A,B, and the remaining indexes already match.
        for (int index = 0; index < moved.Count; index++)
        {
            int previous = _serverCards.ToList().FindIndex(card => card.ProfileId == moved[index]);
            if (previous != index)
            {
                _serverCards.Move(previous, index);
            }
        }

        // The visible tabs and slots follow the dragged order immediately.
        ServerGameTabs.Apply(_serverCards);
        try
        {
            // The full visible order is sent, not only the moved pair, so the saved order matches
            // the screen exactly.
            Guid[] singleOrder = _serverCards.Select(card => card.ProfileId).ToArray();
            await _client.SendAsync<ReorderServersPayload, ReorderServersResult>(
                PipeOperation.ReorderServers, new(singleOrder));
            Feedback("Server tile order saved. Peldedex Desktop and Local Web will use the same order.", FeedbackKind.Success);
        }
        catch (Exception exception)
        {
            // On failure, the cards are refreshed from the host so the screen goes back to the
            // order the service still holds.
            Feedback("Server tile order was not saved — " + exception.Message, FeedbackKind.Error);
            await Host.RefreshServerCardsAsync();
        }
    }

    /// <summary>Update All: one confirmation, then every planned item in order; the run stops
    /// at the first failure.</summary>
    public async Task UpdateAllAsync(
        PortalOperationsUpdateNotice? portal,
        IReadOnlyList<ServerCardViewModel> packages,
        IReadOnlyList<ServerCardViewModel> servers)
    {
        // The guard also refuses a second run while one is running.
        if (shell.IsBusy || Operations.UpdateAllRunning || shell.ShutdownRequested)
        {
            return;
        }
        // The plan covers the portal notice, packages and servers. Items that cannot update are
        // kept apart so the messages can list them as skipped.
        IReadOnlyList<UpdateAllItem> items = UpdateAllRules.Plan(portal, packages, servers);
        UpdateAllItem[] runnable = items.Where(item => item.CanUpdate).ToArray();
        UpdateAllItem[] skipped = items.Where(item => !item.CanUpdate).ToArray();
        // With nothing runnable, a warning appears only when something was skipped; an empty plan
        // returns silently.
        if (runnable.Length == 0)
        {
            if (skipped.Length != 0)
            {
                Feedback(UpdateAllRules.NothingToUpdateToast(skipped), FeedbackKind.Warning);
            }
            return;
        }
        // One confirmation covers the whole run, and the single items are not confirmed again.
        if (!shell.Confirm(
            "Update all",
            UpdateAllRules.ConfirmQuestion(runnable.Length),
            UpdateAllRules.ConfirmDetail(runnable, skipped),
            "Continue",
            "Cancel",
            DsmDialogKind.Warning,
            closeAfterConfirm: false))
        {
            return;
        }

        // The running flag and disabled button are reset in the finally block, including after the
        // early return on failure.
        Operations.UpdateAllRunning = true;
        Host.UpdateAllView.SetUpdateAllEnabled(false);
        Feedback(UpdateAllRules.StartedToast(runnable.Length), FeedbackKind.Info);
        try
        {
            for (int index = 0; index < runnable.Length; index++)
            {
                UpdateAllItem item = runnable[index];
                // Progress is shown before each item, using the whole runnable list and the
                // current index.
                Host.UpdateAllView.ShowUpdateAllProgress(UpdateAllRules.View(runnable, index));
                string? failure = await RunUpdateAllItemAsync(item);
                // One failure ends the run; the remainder is not attempted.
                if (failure is not null)
                {
                    // The failure report gives the 1-based position, such as item 2 of 5, and the
                    // reason.
                    Feedback(UpdateAllRules.StoppedToast(item, index + 1, runnable.Length, failure), FeedbackKind.Error);
                    return;
                }
            }
            Feedback(UpdateAllRules.DoneToast(runnable.Length, skipped), FeedbackKind.Success);
        }
        finally
        {
            // The operations center is rebuilt after the progress view is hidden.
            Operations.UpdateAllRunning = false;
            Host.UpdateAllView.HideUpdateAllProgress();
            Host.RebuildOperationsCenter();
        }
    }

    /// <summary>One item's real work — the identical sequences its own button uses, minus any
    /// second confirmation. Returns null on success, otherwise the reason the run stops with.</summary>
    private async Task<string?> RunUpdateAllItemAsync(UpdateAllItem item)
    {
        // The portal item uses the host's confirmed install and reports the host's detail when the
        // portal was not updated.
        if (item.Kind is UpdateAllKind.RemotePortal)
        {
            PortalUpdateOutcome outcome = await Host.InstallConfirmedPortalUpdateAsync();
            return outcome.Updated ? null : outcome.Detail;
        }

        // Every other kind needs a card; an item without one throws to UpdateAllAsync.
        ServerCardViewModel card = item.Card ?? throw new InvalidOperationException("A game update needs its server.");
        // Starts as a failure text, so if the wrapper skips the lambda (busy or shutdown) the item
        // still counts as failed.
        string? failure = "it did not run.";
        await RunProfileUiOperationAsync(
            card,
            async () =>
            {
                try
                {
                    // Package items take the adapter-package sequence; all others take the install
                    // sequence, which also polls activity.
                    if (item.Kind is UpdateAllKind.GamePackage)
                    {
                        await Page.FlushTileSettingsAsync(card);
                        await UpdateAdapterPackageCoreAsync(card.ProfileId);
                    }
                    else
                    {
                        await InstallTilePackageAsync(card);
                    }
                    failure = null;
                }
                catch (Exception exception)
                {
                    failure = exception.Message;
                    // Rethrown so the wrapper reports the failure; its message is already in
                    // failure for the caller.
                    throw;
                }
            });
        // A server install reports its failure through the tile's installation status rather
        // than by throwing, so that status is read as well.
        if (failure is null && item.Kind == UpdateAllKind.GameServer
            && _installationStatuses.GetValueOrDefault(card.ProfileId) is { State: GamePackageInstallationState.Failed } status)
        {
            // A Failed status with no message is given a generic reason, so the run stops with
            // something readable.
            failure = string.IsNullOrWhiteSpace(status.Message) ? "the update failed." : status.Message;
        }
        return failure;
    }

    /// <summary>Loads the per-profile switches for whether Update All takes a server's own
    /// game-server update. A failed read leaves the switches as they were.</summary>
    public async Task LoadGameUpdateSwitchesAsync()
    {
        // Only the exception types listed below are swallowed; others reach the caller.
        try
        {
            GameUpdateSwitchesResult result = await _client.SendAsync<GameUpdateSwitchesResult>(
                PipeOperation.GetGameUpdateSwitches);
            // The daemon's list replaces the whole set.
            _gameUpdatesOff = result.Off.ToHashSet();
            // The cards are redrawn only when some switch is off; an empty set needs no redraw.
            if (_gameUpdatesOff.Count != 0)
            {
                UpdateServerCards(_manualServerList);
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or TimeoutException or InvalidDataException)
        {
        }
    }

    /// <summary>Writes the per-profile game-server update switch through the daemon, then
    /// redraws the cards from the switch map, so a failed write shows the switch as it was.</summary>
    public async Task SetGameUpdatesAsync(ServerCardViewModel entry, bool enabled)
    {
        try
        {
            // The daemon reply is the full switch set after the change, and it replaces the local
            // one.
            GameUpdateSwitchesResult result = await _client.SendAsync<SetGameUpdateSwitchPayload, GameUpdateSwitchesResult>(
                PipeOperation.SetGameUpdateSwitch, new(entry.ProfileId, enabled));
            _gameUpdatesOff = result.Off.ToHashSet();
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or TimeoutException or InvalidDataException)
        {
            // On a failed write, the old set stays, so the redraw below shows the switch in its
            // previous position.
            Feedback(entry.DisplayName + ": the game server update setting was not saved. " + exception.Message, FeedbackKind.Error);
        }
        // Redraws even after an error, so a checkbox the user clicked goes back to the stored
        // state.
        UpdateServerCards(_manualServerList);
    }

    private ServerCardViewModel CreateRetiredServerCard(ServerListItem server, string message)
    {
        // A retired server gets a blocked card with its display name in every name field and its
        // install, import, port and backup sections collapsed. Its message appears both as tile
        // feedback and as the runtime error.
        var card = new ServerCardViewModel(server.ProfileId)
        {
            DisplayName = server.DisplayName,
            PackageName = server.DisplayName,
            GameName = server.DisplayName,
            State = ServerState.Blocked,
            StateLabel = ServerState.Blocked.ToString(),
            DesiredLabel = server.DesiredState.ToString(),
            StatusBrush = Host.FindBrush("BadBrush"),
            TileAutomationName = $"{server.DisplayName} server tile, {ServerState.Blocked}",
            PackageColorToolTip = server.DisplayName + " package color",
            PackageColorAutomationName = server.DisplayName + " package color",
            BackupVisibility = Visibility.Collapsed,
            CoreKeeperVisibility = Visibility.Collapsed,
            WindRoseVisibility = Visibility.Collapsed,
            ImportVisibility = Visibility.Collapsed,
            InstallVisibility = RetiredTileHiddenSection,
            OpenPortsVisibility = Visibility.Collapsed,
            TileFeedback = message,
            TileFeedbackBrush = Host.FindBrush("BadBrush"),
            IsBlocked = true
        };
        // Retired settings are copied into display rows; a null list gives an empty array.
        card.RetiredSettings = (server.RetiredSettings ?? Array.Empty<RetiredServerSetting>())
            .Select(RetiredSettingRow.From).ToArray();
        // Removal is offered only while the service is online at the time the card is built.
        card.CanRemove = _serviceOnline;
        card.RemovalToolTip = BlockedRemovalToolTip;
        card.UpdateRuntimeError(message, isErrorState: true, lifecycleSucceeded: false);
        return card;
    }

    internal const string BlockedRemovalToolTip =
        "Removes Peldedex's record of this server. Its game folder, with any saves inside it, is kept unless you choose to delete it.";

    /// <summary>
    /// Returns whether install progress shows, the progress label and the tooltip text. Nothing is
    /// shown for a missing status or for an Installed status with no start time.
    /// </summary>
    internal static (bool CanInstall, string Label, string Tooltip) GetTileInstallationPresentation(GamePackageInstallationStatus? status)
    {
        if (status is not null
            && (status.State != GamePackageInstallationState.Installed || status.StartedAtUtc is not null))
        {
            // The service message is trimmed, control characters (newlines included) are removed
            // and it is cut to 600 characters. An empty message gets a default line.
            string message = string.IsNullOrWhiteSpace(status.Message)
                ? "Peldedex is preparing this game package…"
                : new string(status.Message.Trim().Where(character => !char.IsControl(character)).Take(600).ToArray());
            // A phase wins, with the percent added when known. Example: percent 42.35 gives "·
            // 42.4%" after the phase name. Without a phase, a message containing "Downloading"
            // gives a download label, with the rate suffix when a percent exists; otherwise
            // "Installing".
            string progress = status.Phase switch
            {
                { } phase => phase + (status.ProgressPercent is { } percent ? $" · {percent:0.0}%" : string.Empty),
                _ when message.Contains("Downloading", StringComparison.OrdinalIgnoreCase)
                    && status.ProgressPercent is { } downloadPercent => $"Downloading · {downloadPercent:0.0}%{GetTileDownloadRateSuffix(message)}",
                _ when message.Contains("Downloading", StringComparison.OrdinalIgnoreCase) => "Downloading",
                _ => "Installing"
            };
            // With a start time, the elapsed time is added: the total when finished, or time so
            // far from now when still running. Durations of an hour or more show hours and
            // minutes, for example 1h 5m; shorter ones show minutes and seconds.
            if (status.StartedAtUtc is { } started)
            {
                DateTimeOffset finish = status.CompletedAtUtc ?? DateTimeOffset.UtcNow;
                TimeSpan elapsed = finish - started;
                // A finish before the start is shown as zero instead of a negative duration.
                if (elapsed < TimeSpan.Zero)
                {
                    elapsed = TimeSpan.Zero;
                }
                message += status.CompletedAtUtc is { } done
                    ? $"\nTook {FormatTileDuration(elapsed)} (finished {FormatTileClock(done)})"
                    : $"\n{FormatTileDuration(elapsed)} so far (started {FormatTileClock(started)})";
            }
            // A next-step hint is chosen by state. A paused install wins, then Failed,
            // NotInstalled, and a finished Installed run; other states add nothing.
            message += NativePresentationRules.IsInstallationPaused(status)
                ? "\nNext: choose Resume Install when you want the download to continue."
                : status.State == GamePackageInstallationState.Failed
                    ? "\nNext: review Diagnostics and the installation log, then choose Retry Install. Other servers remain available."
                    : status.State == GamePackageInstallationState.NotInstalled
                        ? "\nNext: choose Retry Install to recover the unfinished installation."
                        : status.State == GamePackageInstallationState.Installed
                            && status.StartedAtUtc is not null
                            ? "\nInstallation finished; the game server has not been started by this operation."
                            : string.Empty;
            // The first item and the label are set only while Installing. The tooltip message is
            // returned for every status that passed the check above.
            return (
                status.State == GamePackageInstallationState.Installing,
                status.State == GamePackageInstallationState.Installing ? progress : string.Empty,
                message);
        }

        return (false, string.Empty, string.Empty);
    }

    /// <summary>Durations of an hour or more show hours and minutes; shorter ones show minutes and seconds.</summary>
    internal static string FormatTileDuration(TimeSpan elapsed) =>
        elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours}h {elapsed.Minutes}m"
            : $"{elapsed.Minutes}m {elapsed.Seconds}s";

    /// <summary>Same-day finishes show just the time — a date carries nothing today. Anything older carries it, since a
    /// log line of yesterday's finish minutes is otherwise indistinguishable from an hour ago.</summary>
    internal static string FormatTileClock(DateTimeOffset value)
    {
        // Compares the local date with today: same day gives the short time ("t"), any other day
        // gives short date and time ("g"), both in the current culture.
        DateTimeOffset local = value.ToLocalTime();
        return local.Date == DateTime.Today
            ? local.ToString("t")
            : local.ToString("g");
    }

    private static string GetTileDownloadRateSuffix(string message)
    {
        // The rate is whatever follows the last " · " in the message. Without that separator there
        // is no suffix.
        int separator = message.LastIndexOf(" · ", StringComparison.Ordinal);
        if (separator < 0)
        {
            return string.Empty;
        }

        // Skips the three-character separator. The rest is accepted only if it ends with "/s" and
        // is at most 32 characters. Example: "Downloading 40% · 12.5 MB/s" gives " · 12.5 MB/s".
        string rate = message[(separator + 3)..].Trim();
        return rate.EndsWith("/s", StringComparison.OrdinalIgnoreCase) && rate.Length <= 32
            ? " · " + rate
            : string.Empty;
    }

    internal void RecordInstallationEthernetSample(GamePackageInstallationStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        // A new profile, or a start time different from the stored one, means a new attempt: the
        // stored start is replaced and the old samples and last-sample time are dropped.
        if (!_installationEthernetAttemptStarts.TryGetValue(status.ProfileId, out DateTimeOffset? priorStart) || priorStart != status.StartedAtUtc)
        {
            _installationEthernetAttemptStarts[status.ProfileId] = status.StartedAtUtc;
            _installationEthernetSamples.Remove(status.ProfileId);
            _lastInstallationEthernetSampleAtUtc.Remove(status.ProfileId);
        }

        // Samples are taken only while Installing and only when the status reports a receive rate.
        if (status.State != GamePackageInstallationState.Installing
            || status.EthernetReceiveMegabitsPerSecond is not { } receiveMegabitsPerSecond)
        {
            return;
        }
        // A status no newer than the last accepted one is skipped, so repeated reads of the same
        // status add no duplicates.
        if (_lastInstallationEthernetSampleAtUtc.TryGetValue(status.ProfileId, out var priorSample)
            && status.UpdatedAtUtc <= priorSample)
        {
            return;
        }

        _lastInstallationEthernetSampleAtUtc[status.ProfileId] = status.UpdatedAtUtc;
        if (!_installationEthernetSamples.TryGetValue(status.ProfileId, out Queue<double>? samples))
        {
            samples = new Queue<double>();
            _installationEthernetSamples[status.ProfileId] = samples;
        }
        samples.Enqueue(receiveMegabitsPerSecond);
        // Keeps the newest 36 samples by dropping from the front.
        while (samples.Count > 36)
        {
            samples.Dequeue();
        }
    }

    internal IReadOnlyList<InstallationNetworkGraphBar> CreateInstallationNetworkGraph(
        Guid profileId,
        GamePackageInstallationStatus? status)
    {
        // No status, or no samples for this profile, gives an empty graph.
        if (status is null
            || !_installationEthernetSamples.TryGetValue(profileId, out Queue<double>? samples)
            || samples.Count == 0)
        {
            return Array.Empty<InstallationNetworkGraphBar>();
        }

        // Bars scale against the larger of the reported peak and the largest stored sample, with a
        // floor of 0.1 so an all-zero history does not divide by zero.
        double maximum = Math.Max(status.PeakEthernetReceiveMegabitsPerSecond ?? 0, samples.Max());
        maximum = Math.Max(maximum, 0.1);
        // Each bar is 4 plus up to 26 units high, clamped to the 4 to 30 range. Example: samples 5
        // and 10 with a peak of 20 give heights 10.5 and 17.
        return samples
            .Select(sample => new InstallationNetworkGraphBar(
                4d + 26d * Math.Clamp(sample / maximum, 0, 1)))
            .ToArray();
    }

    internal static string FormatInstallationNetworkSummary(GamePackageInstallationStatus? status)
    {
        // The current rate wins, with the peak added when known; the peak alone is shown when
        // there is no current rate.
        if (status?.EthernetReceiveMegabitsPerSecond is { } current)
        {
            return status.PeakEthernetReceiveMegabitsPerSecond is { } peak
                ? $"Host Ethernet {current:0.0} Mb/s · peak {peak:0.0} Mb/s"
                : $"Host Ethernet {current:0.0} Mb/s";
        }
        if (status?.PeakEthernetReceiveMegabitsPerSecond is { } peakOnly)
        {
            return $"Host Ethernet peak {peakOnly:0.0} Mb/s";
        }
        // An install in its download phase with no rate at all is shown as waiting behind another
        // game's download.
        if (status?.State == GamePackageInstallationState.Installing
            && status.Phase == GamePackageInstallationPhase.Downloading)
        {
            return "Waiting — another game is downloading. One game downloads at a time; this meter starts when its download does.";
        }
        // Any other install without rates gets a plain "unavailable" line; states other than
        // Installing give empty text.
        return status?.State == GamePackageInstallationState.Installing
            ? "Host Ethernet rate unavailable; no speed is estimated."
            : string.Empty;
    }

    /// <summary>
    /// Blank or whitespace values display as a dash.
    /// </summary>
    internal static string EmptyAsDash(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "—" : value;

    /// <summary>Joined for display, in the order given by
    /// <see cref="ServerTilePresentation.PlayerNames"/>; empty when there are no names.</summary>
    internal static string FormatActivePlayerNames(
        IReadOnlyList<string>? playerNames,
        IReadOnlyDictionary<string, DateTimeOffset>? onlineSinceUtc = null,
        DateTimeOffset? now = null)
    {
        // Null or empty input returns empty text without calling the ordering helper, which gets
        // the current time only when no time is given.
        if (playerNames is null || playerNames.Count == 0)
        {
            return string.Empty;
        }
        IReadOnlyList<string> ordered =
            ServerTilePresentation.PlayerNames(playerNames, onlineSinceUtc, now ?? DateTimeOffset.UtcNow);
        return ordered.Count == 0 ? string.Empty : string.Join(", ", ordered);
    }

    internal static string GetLiteralFollowing(ServerProfile profile, string switchName)
    {
        // Scans adjacent argument pairs and returns the literal after the first literal equal to
        // the switch. Example: literal "-port" then literal "7777" gives "7777". A switch that is
        // last, or followed by a non-literal, does not match, and no match gives empty text.
        for (int index = 0; index < profile.Launch.Arguments.Count - 1; index++)
        {
            LaunchArgument current = profile.Launch.Arguments[index];
            LaunchArgument next = profile.Launch.Arguments[index + 1];
            if (current.Kind == LaunchArgumentKind.Literal && current.Value == switchName && next.Kind == LaunchArgumentKind.Literal)
            {
                return next.Value;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// The states in which saves, files or the package may be changed; import, removal and world
    /// changes all check this.
    /// </summary>
    internal static bool CanModifyGame(ServerState state) =>
        state is ServerState.Stopped or ServerState.Blocked;

    /// <summary>
    /// Splits a translated health label into its translated "Running" prefix and the rest, so the
    /// two can be styled apart. Example, when translation leaves the text as is: "Running ·
    /// Healthy" in state Running gives ("Running", " · Healthy"). Any other state, or a label not
    /// starting with the prefix, gives an empty prefix and the whole label.
    /// </summary>
    internal static (string, string) SplitRunningHealthLabel(string label, ServerState state)
    {
        string translated = DesktopLanguage.Translate(label);
        string running = DesktopLanguage.Translate("Running");
        if (state != ServerState.Running || !translated.StartsWith(running, StringComparison.Ordinal))
        {
            return (string.Empty, translated);
        }
        return (running, translated[running.Length..]);
    }

    /// <summary>
    /// An unknown profile id counts as no active download.
    /// </summary>
    public bool IsGameDownloadActive(Guid profileId)
    {
        ServerCardViewModel? tile = _serverCards.FirstOrDefault(card => card.ProfileId == profileId);
        return tile is not null && IsGameDownloadActive(tile);
    }

    private bool IsGameDownloadActive(ServerCardViewModel tile) =>
        NativePresentationRules.IsGameDownloadActive(_installationStatuses.GetValueOrDefault(tile.ProfileId)?.State, tile.State);

    public async Task RefreshTileLogBestEffortAsync(Guid profileId)
    {
        ServerCardViewModel? tile = _serverCards.FirstOrDefault(card => card.ProfileId == profileId);
        // Logs are fetched only for a card whose details are expanded.
        if (tile is null || !tile.IsDetailsExpanded)
        {
            return;
        }
        try
        {
            ServerLogResult log = await _client.SendAsync<ServerIdPayload, ServerLogResult>(
                PipeOperation.GetServerLog, new(profileId));
            // Checked again after the request, because the card may have been collapsed while it
            // was running; a collapsed card keeps its old text.
            if (tile.IsDetailsExpanded)
            {
                string text = string.Join(Environment.NewLine, log.Lines);
                _serverLogs[profileId] = text;
                // The joined lines are cached and then formatted together with the card's download
                // state.
                host.ShowTileRecentLog(tile, NativePresentationRules.FormatRecentLogText(text, IsGameDownloadActive(tile)));
            }
        }
        catch (Exception exception)
        {
            // A failure replaces the log with an explanation, on an expanded card only; the text
            // is cached like a real log.
            if (tile.IsDetailsExpanded)
            {
                string message = "Recent log is temporarily unavailable. " + exception.Message;
                _serverLogs[profileId] = message;
                host.ShowTileRecentLog(tile, message);
            }
        }
    }

    public void ForgetRemovedServers(IReadOnlySet<Guid> currentIds)
    {
        // The keys are copied to an array first so entries can be removed while iterating. Only
        // ids found in the profile cache are cleared here.
        foreach (Guid id in _serverProfiles.Keys.Where(id => !currentIds.Contains(id)).ToArray())
        {
            _serverProfiles.Remove(id);
            _installationStatuses.Remove(id);
            _serverCardRuntime.Remove(id);
            _serverManagementDetails.Remove(id);
            _installationEthernetSamples.Remove(id);
            _installationEthernetAttemptStarts.Remove(id);
            _lastInstallationEthernetSampleAtUtc.Remove(id);
            _connectionTests.Remove(id);
            _serverFirewallStatuses.Remove(id);
            _serverLogs.Remove(id);
        }
    }

    public async Task CheckAdapterPackageVersionsAsync()
    {
        // The busy flag and the start time are both set before the request, so
        // AdapterPackageCheckDue stays false while the request runs.
        _adapterPackageCheckBusy = true;
        _lastAdapterPackageCheckUtc = DateTimeOffset.UtcNow;
        try
        {
            GamePackageCatalogResult catalog = await _client.SendAsync<GamePackageCatalogResult>(
                PipeOperation.ListGamePackages);
            // On success the catalog's version map replaces the current one.
            _availableAdapterPackageVersions = catalog.AvailablePackageVersions;
        }
        catch
        {
            // Retry about a minute later instead of waiting a whole check interval.
            _lastAdapterPackageCheckUtc = DateTimeOffset.UtcNow - TimeSpan.FromMinutes(9);
        }
        finally
        {
            // The busy flag is cleared on success and failure alike, so a failed check cannot
            // block future checks.
            _adapterPackageCheckBusy = false;
        }
    }

    public async Task RefreshServerCardBestEffortAsync(ServerListItem server, bool refreshConnectionTests)
    {
        // Retired servers have no live data to read; their cards come from
        // CreateRetiredServerCard.
        if (server.RetiredMessage is not null)
        {
            return;
        }

        // The profile is re-read when the cache says it is missing or outdated for this list item;
        // a failed read abandons this server's refresh for this tick.
        if (ServerProfileCache.NeedsReload(_serverProfiles, server))
        {
            try
            {
                _serverProfiles[server.ProfileId] = await _client.SendAsync<ServerIdPayload, ServerProfile>(
                    PipeOperation.GetServerProfile, new(server.ProfileId));
            }
            catch
            {
                return;
            }
        }

        // The previous status is kept to detect changes: both the details trigger and the
        // completion report compare against it.
        GamePackageInstallationStatus? prior = _installationStatuses.GetValueOrDefault(server.ProfileId);
        GamePackageInstallationResult result;
        try
        {
            result = await _client.SendAsync<ServerIdPayload, GamePackageInstallationResult>(
                PipeOperation.GetGamePackageInstallation, new(server.ProfileId));
        }
        catch
        {
            // Without an installation status, the rest of this refresh is skipped and the earlier
            // caches stay as they were.
            return;
        }
        _installationStatuses[server.ProfileId] = result.Status;
        // Every status read is offered to the Ethernet sampler, which keeps only new Installing
        // samples.
        RecordInstallationEthernetSample(result.Status);

        try
        {
            _serverCardRuntime[server.ProfileId] = await _client.SendAsync<ServerIdPayload, ServerTelemetryResult>(
                PipeOperation.GetServerTelemetry, new(server.ProfileId));
        }
        catch
        {
            // Failed telemetry is removed, not kept stale, so the card shows no runtime data.
            _serverCardRuntime.Remove(server.ProfileId);
        }

        // Details are re-read when none are cached, a re-read is pending, the last read is older
        // than five minutes, the installation status changed, or the cached state differs from the
        // list's state. The first test short-circuits, so the final indexer only runs when details
        // exist. On the first pass the previous status is null, so the status test is true.
        bool refreshDetails = !_serverManagementDetails.ContainsKey(server.ProfileId)
            || _detailsRefreshPending.Contains(server.ProfileId)
            || DateTimeOffset.UtcNow - _detailsReadAtUtc.GetValueOrDefault(server.ProfileId) > TileDetailsRefreshInterval
            || prior?.UpdatedAtUtc != result.Status.UpdatedAtUtc
            || _serverManagementDetails[server.ProfileId].Status.State != server.State;
        if (refreshDetails)
        {
            try
            {
                ServerManagementDetailsResult details = await _client.SendAsync<ServerIdPayload, ServerManagementDetailsResult>(
                    PipeOperation.GetServerManagementDetails, new(server.ProfileId));
                _serverManagementDetails[server.ProfileId] = details;
                // New details can show that the cached profile is outdated, in which case it is
                // re-read as well.
                if (ServerProfileCache.NeedsReload(_serverProfiles, details))
                {
                    _serverProfiles[server.ProfileId] = await _client.SendAsync<ServerIdPayload, ServerProfile>(
                        PipeOperation.GetServerProfile, new(server.ProfileId));
                }
                // The pending mark and read time are updated only after a fully successful read,
                // including any profile reload.
                _detailsRefreshPending.Remove(server.ProfileId);
                _detailsReadAtUtc[server.ProfileId] = DateTimeOffset.UtcNow;
                ServerPageViewModel? page = Page;
                // The open page is re-rendered only when it shows this same server.
                if (page is not null && page.ProfileId == server.ProfileId)
                {
                    page.RenderSelectedManagementDetails(details);
                }
            }
            catch
            {
                // A failed read marks the profile pending, so the next tick tries again whatever
                // the age.
                _detailsRefreshPending.Add(server.ProfileId);
            }
        }

        ServerCardViewModel? tile = _serverCards.FirstOrDefault(card => card.ProfileId == server.ProfileId);
        if (tile is not null && tile.IsDetailsExpanded)
        {
            // The recent log is refreshed on every tick while the card is expanded.
            await RefreshTileLogBestEffortAsync(server.ProfileId);
        }

        // Capabilities combine the cached profile with the details, when there are any; they
        // decide below whether a connection test is run.
        GamePackageCapabilities capabilities = NativePresentationRules.ResolveCapabilities(
            _serverProfiles[server.ProfileId],
            _serverManagementDetails.GetValueOrDefault(server.ProfileId));
        // Firewall status and connection tests are read only when the caller asks for them; a
        // failed read removes the cached value.
        if (refreshConnectionTests)
        {
            try
            {
                _serverFirewallStatuses[server.ProfileId] = await _client.SendAsync<ServerIdPayload, ServerFirewallStatusResult>(
                    PipeOperation.GetServerFirewallStatus, new(server.ProfileId));
            }
            catch
            {
                _serverFirewallStatuses.Remove(server.ProfileId);
            }
        }
        if (refreshConnectionTests && capabilities.SupportsConnectionTest)
        {
            try
            {
                _connectionTests[server.ProfileId] = await _client.SendAsync<ServerIdPayload, ConnectionTestResult>(
                    PipeOperation.TestServerConnection, new(server.ProfileId));
            }
            catch
            {
                _connectionTests.Remove(server.ProfileId);
            }
        }

        string displayName = _serverProfiles[server.ProfileId].DisplayName;
        // Looks for an activity about this package's installation that still needs a final status;
        // when found, the completion is reported even if the state did not change.
        bool reconcileActivity = host.Activities.Any(activity =>
            NativePresentationRules.ShouldReconcilePackageInstallationActivity(activity.Title, activity.Status, displayName, result.Status.State));
        // On a reported change, the card's feedback is cleared and the result (Installed, paused
        // or failed) goes to the activity titled after the package.
        if (NativePresentationRules.ShouldReportPackageInstallationResult(prior?.State, result.Status.State, reconcileActivity))
        {
            _serverCards.FirstOrDefault(card => card.ProfileId == server.ProfileId)?.ClearFeedback();
            bool paused = NativePresentationRules.IsInstallationPaused(result.Status);
            Feedback(
                result.Status.State == GamePackageInstallationState.Installed
                    ? "Package installation and validation completed for " + displayName + ". Start Server is now available."
                    : paused
                        ? "Install paused for " + displayName + ". Choose Resume Install to continue the download."
                        : "Package installation failed for " + displayName + ": " + result.Status.Message,
                result.Status.State == GamePackageInstallationState.Installed
                    ? FeedbackKind.Success
                    : paused ? FeedbackKind.Warning : FeedbackKind.Error,
                displayName + " package");
        }
    }

    /// <summary>
    /// Display text for each installation state; unknown values fall back to the enum name.
    /// </summary>
    internal static string FormatInstallationState(GamePackageInstallationState state) => state switch
    {
        GamePackageInstallationState.NotInstalled => "Not installed",
        GamePackageInstallationState.Installing => "Installing / validating",
        GamePackageInstallationState.Installed => "Installed",
        GamePackageInstallationState.Failed => "Installation failed",
        _ => state.ToString()
    };

    /// <summary>
    /// Fixed colours per state: Running has one, Starting, Degraded and Stopping share one, Blocked
    /// has one, and every other state gets the default.
    /// </summary>
    internal static Color GetServerStateColor(ServerState state) => state switch
    {
        ServerState.Running => Color.FromRgb(93, 224, 146),
        ServerState.Starting or ServerState.Degraded or ServerState.Stopping => Color.FromRgb(240, 200, 108),
        ServerState.Blocked => Color.FromRgb(236, 102, 113),
        _ => Color.FromRgb(170, 183, 201)
    };

    /// <summary>
    /// Turns the RGB triple projected from a package accent string into a WPF colour; the
    /// projection rules handle null or unusable input.
    /// </summary>
    internal static Color GetProjectedAccentColor(string? accentColor)
    {
        (byte red, byte green, byte blue) = NativePresentationRules.GetProjectedPackageAccentRgb(accentColor);
        return Color.FromRgb(red, green, blue);
    }

    /// <summary>
    /// With a profile id, the projection also takes that profile's cached details; without one, it
    /// uses the package projection of a null accent.
    /// </summary>
    internal Color GetProfileAccentColor(Guid? profileId)
    {
        (byte red, byte green, byte blue) = profileId is { } id
            ? NativePresentationRules.GetProjectedProfileAccentRgb(id, _serverManagementDetails.GetValueOrDefault(id))
            : NativePresentationRules.GetProjectedPackageAccentRgb(null);
        return Color.FromRgb(red, green, blue);
    }

    /// <summary>
    /// Byte counts are formatted by the shared performance formatter; null is passed through to it.
    /// </summary>
    internal static string FormatMemory(long? bytes) =>
        PerformanceUnitFormatter.FormatDataBytes(bytes);

    /// <summary>
    /// Adapts TileGroupKey to list items, giving the package id of the cached profile or null.
    /// </summary>
    private string? ServerListGroupKey(ServerListItem item) => TileGroupKey(item.ProfileId);

    /// <summary>
    /// Badge text, colour class and help text for one card's external port state.
    /// </summary>
    internal sealed record ExternalPortBadgePresentation(
        string Text,
        ExternalPortBadgeKind Kind,
        string HelpText);

    internal static ExternalPortBadgePresentation PresentExternalPortBadge(
        string gameTitle,
        ServerState serverState,
        ServerExternalPortTestStatus? test)
    {
        // A missing test or endpoint list is treated as no endpoints, and the help text then
        // speaks of the configured endpoints in general.
        IReadOnlyList<ServerExternalPortTestEndpoint> endpoints = test?.Endpoints ?? Array.Empty<ServerExternalPortTestEndpoint>();
        string ports = endpoints.Count == 0
            ? "its configured external endpoints"
            : string.Join(", ", endpoints.Select(endpoint => $"{endpoint.Protocol.ToString().ToUpperInvariant()} {endpoint.Port}"));
        // Checked in order: a running test, no fixed external ports, any failed endpoint, all
        // endpoints open, then unavailable or pending.
        if (test?.TestInProgress == true)
        {
            return new ExternalPortBadgePresentation(
                "External Ports Testing",
                ExternalPortBadgeKind.Warning,
                $"Peldedex is testing {gameTitle}'s {ports} from the configured Remote Portal.");
        }
        // Games with no fixed router port get a muted "not needed" badge, and no external probe is
        // described.
        if (test?.Availability == ExternalPortTestAvailability.NoFixedExternalPorts)
        {
            return new ExternalPortBadgePresentation(
                "External Ports Not Needed",
                ExternalPortBadgeKind.Muted,
                $"{gameTitle}'s current connection mode does not declare a fixed router port, so Peldedex does not send an external socket probe.");
        }

        // One failed endpoint is enough for the Failed badge, whatever the others show; the help
        // text lists only the failed ones.
        bool failed = endpoints.Any(endpoint => endpoint.Status == ExternalCheckStatus.Failed);
        // Starting, Running and Degraded count as running, because the game may hold the ports
        // then.
        bool serverRunning = serverState is ServerState.Starting or ServerState.Running or ServerState.Degraded;
        if (failed)
        {
            return new ExternalPortBadgePresentation(
                "External Ports Failed",
                ExternalPortBadgeKind.Bad,
                $"The Remote Portal did not receive an exact response from {gameTitle} on {string.Join(", ", endpoints.Where(endpoint => endpoint.Status == ExternalCheckStatus.Failed).Select(endpoint => $"{endpoint.Protocol.ToString().ToUpperInvariant()} {endpoint.Port}"))}. Peldedex will retry automatically; this is router-path evidence and does not by itself prove a gameplay join will fail.");
        }
        // All-open results need at least one endpoint. An empty list is never treated as OK.
        if (endpoints.Count > 0 && endpoints.All(endpoint => endpoint.Status == ExternalCheckStatus.Open))
        {
            if (serverRunning)
            {
                // While running, the OK text gives the earliest check time among the endpoints;
                // endpoints without a time are ignored, and none gives no time.
                DateTimeOffset? tested = endpoints
                    .Select(endpoint => endpoint.CheckedAtUtc)
                    .Where(checkedAt => checkedAt is not null)
                    .Min();
                string when = tested is { } at ? $" at {at.ToLocalTime():t}" : string.Empty;
                return new ExternalPortBadgePresentation(
                    "External Ports OK",
                    ExternalPortBadgeKind.Good,
                    $"The Remote Portal verified {gameTitle}'s {ports}{when}, before this server started. The exact port test cannot run while {gameTitle} is running because the game owns those ports; Peldedex tests again as soon as it stops or crashes, and when Peldedex starts.");
            }
            // When stopped, a result counts as stale if any endpoint was checked more than 15
            // minutes ago. For example, a check from 20 minutes ago makes the badge "External
            // Ports Stale".
            bool stale = endpoints.Any(endpoint =>
                endpoint.CheckedAtUtc is { } checkedAt && DateTimeOffset.UtcNow - checkedAt > TimeSpan.FromMinutes(15));
            return new ExternalPortBadgePresentation(
                stale ? "External Ports Stale" : "External Ports OK",
                stale ? ExternalPortBadgeKind.Warning : ExternalPortBadgeKind.Good,
                stale
                    ? $"The previous Remote Portal result for {gameTitle}'s {ports} has expired. A new exact-host Portal test is required; router forwarding does not refresh it."
                    : $"The configured Remote Portal verified {gameTitle}'s {ports} on this Peldedex host. This is external reachability evidence, not a gameplay join.");
        }

        // Any remaining case is a warning: "Unavailable" when some endpoint reports Unavailable or
        // Failed, otherwise "Pending". The help text depends on whether the server is running.
        return new ExternalPortBadgePresentation(
            endpoints.Any(endpoint => endpoint.Status is ExternalCheckStatus.Unavailable or ExternalCheckStatus.Failed)
                ? "External Ports Unavailable"
                : "External Ports Pending",
            ExternalPortBadgeKind.Warning,
            serverRunning
                ? $"{gameTitle} is running. Peldedex uses any supported live game-aware probe, but it will not take over {ports}; the exact nonce test runs automatically when this server is stopped."
                : $"Peldedex will automatically test {gameTitle}'s {ports} as soon as the package, Remote Portal, and stopped-server socket lease are ready.");
    }

    /// <summary>
    /// Visual class of a badge, which the view maps to a style.
    /// </summary>
    internal enum ExternalPortBadgeKind
    {
        Muted,
        Good,
        Warning,
        Bad,
    }
}
