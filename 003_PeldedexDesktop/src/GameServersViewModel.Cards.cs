/*
 * Turns the Service's server list into the tile view models the cards page shows, and keeps their
 * completion notices fading. UpdateServerCards sorts the list and builds a fresh snapshot for each
 * server with CreateServerCard or CreateRetiredServerCard. It copies that snapshot into the
 * existing tile, so the tile instances in _serverCards persist across refreshes. Snapshots read
 * per-profile caches (profiles, installation and firewall statuses, logs, runtime), so a tile only
 * shows what those caches hold at that moment. Each update ends by refreshing completion feedback,
 * which also tells the host whether its fade timer must keep running.
 */
using System.Windows;
using System.Windows.Media;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;

namespace Peldedex.Desktop;

internal sealed partial class GameServersViewModel
{
    /// <summary>
    /// Redraws the cards from the Service's server list: the list is kept as the manual order,
    /// sorted by the tile sort mode, and each server's snapshot is copied into its long-lived tile
    /// (new servers get a tile, servers no longer listed lose theirs and their caches).
    /// </summary>
    public void UpdateServerCards(IReadOnlyList<ServerListItem> servers)
    {
        _manualServerList = servers;
        // The unsorted list is stored first, so the manual order survives any sort mode. A server
        // with no group key sorts under the empty string.
        IReadOnlyList<ServerListItem> ordered = ServerTileSortRules.Order(servers, _serverTileSortMode, item => ServerListGroupKey(item) ?? string.Empty);
        for (int index = 0; index < ordered.Count; index++)
        {
            ServerListItem server = ordered[index];
            ServerCardViewModel snapshot = server.RetiredMessage is { } retired
                ? CreateRetiredServerCard(server, retired)
                : CreateServerCard(server);
            // Searches a fresh copy of the collection for each server, so the cost grows with the
            // square of the server count. The found tile is updated in place instead of being
            // replaced.
            int existing = _serverCards.ToList().FindIndex(card => card.ProfileId == server.ProfileId);
            if (existing < 0)
            {
                // Inserting at index is correct because the slots before index already hold the
                // first index ordered servers. Example: tiles [A, B] and order [C, A]. C is new
                // and goes in at 0, giving [C, A, B]. A is found at 1, updated, and stays. B is
                // trimmed below.
                _serverCards.Insert(index, snapshot);
                continue;
            }
            _serverCards[existing].UpdateFrom(snapshot);
            if (existing != index)
            {
                // Moving the tile, not removing and re-adding it, keeps the same instance in the
                // collection.
                _serverCards.Move(existing, index);
            }
        }
        // Every tile still listed has been moved into the first ordered.Count slots. Anything
        // after them belongs to a server no longer listed, so trimming from the end removes
        // exactly those.
        while (_serverCards.Count > ordered.Count)
        {
            _serverCards.RemoveAt(_serverCards.Count - 1);
        }
        // The set comes from the unsorted list, which holds the same profile ids as ordered.
        ForgetRemovedServers(servers.Select(server => server.ProfileId).ToHashSet());
        ServerGameTabs.Apply(_serverCards);
        OnPropertyChanged(nameof(HasNoServers));
        // Runs after the tiles change, so new tiles get their notices and removed ones no longer
        // count toward pending.
        RefreshSuccessfulInstallationFeedback();
        CardsUpdated?.Invoke();
    }

    /// <summary>
    /// Fades each tile's installation and port-test completion notices; the host's timer keeps
    /// ticking only while a notice is still fading.
    /// </summary>
    public void RefreshSuccessfulInstallationFeedback()
    {
        bool pending = false;
        foreach (ServerCardViewModel card in _serverCards)
        {
            SuccessfulInstallationFeedback installation =
                _successfulInstallationFeedback.Observe(_installationStatuses.GetValueOrDefault(card.ProfileId));
            card.UpdateSuccessfulInstallationFeedback(installation, _installationEthernetSamples.ContainsKey(card.ProfileId));
            SuccessfulInstallationFeedback portTest = _externalPortCompletionFeedback.ObserveCompletion(
                card.ProfileId, "external-port-test", card.ExternalPortTestStartedAtUtc, card.ExternalPortTestCompletedAtUtc);
            card.UpdateExternalPortTestFeedback(portTest);
            // A notice keeps the timer pending only while it is a successful completion that is
            // visible with opacity above zero. Failed or hidden notices never do.
            pending |= installation is { IsSuccessfulCompletion: true, IsVisible: true, Opacity: > 0 }
                || portTest is { IsSuccessfulCompletion: true, IsVisible: true, Opacity: > 0 };
        }
        // The host receives false once every notice has faded to zero or none exists, including
        // when there are no tiles.
        host.SetCompletionFeedbackPending(pending);
    }

    /// <summary>A tile's snapshot from the list item and the caches the status ticks fill.</summary>
    private ServerCardViewModel CreateServerCard(ServerListItem server)
    {
        // Each cache may lack this profile. Every value read from them is nullable and is handled
        // as such below.
        ServerProfile? profile = _serverProfiles.GetValueOrDefault(server.ProfileId);
        GamePackageInstallationStatus? installation = _installationStatuses.GetValueOrDefault(server.ProfileId);
        ServerFirewallStatusResult? firewall = _serverFirewallStatuses.GetValueOrDefault(server.ProfileId);
        // Falls back to the server's display name when no profile is cached.
        string packageName = profile?.Package.DisplayName ?? server.DisplayName;
        (bool canInstall, string installLabel, string installToolTip) = GetTileInstallationPresentation(installation);
        bool installed = installation?.State == GamePackageInstallationState.Installed;
        bool canModify = CanModifyGame(server.State);
        // Read once, so every action flag on this snapshot uses the same online state.
        bool online = _serviceOnline;
        Brush stateBrush = new SolidColorBrush(GetServerStateColor(server.State));
        // Every action flag is gated by online except PauseInstallVisibility and CanOpenFolder. So
        // while offline the pause button can show but stay disabled. CanStart also needs an
        // Installed state and a Stopped or Error server.
        var card = new ServerCardViewModel(server.ProfileId)
        {
            DisplayName = server.DisplayName,
            PackageName = packageName,
            GameName = packageName,
            State = server.State,
            StateLabel = server.State.ToString(),
            DesiredLabel = server.DesiredState.ToString(),
            StatusBrush = stateBrush,
            PackageAccentBrush = new SolidColorBrush(GetProfileAccentColor(server.ProfileId)),
            TileAutomationName = $"{server.DisplayName} server tile, {server.State}",
            PackageColorToolTip = packageName + " package color",
            PackageColorAutomationName = packageName + " package color",
            TileGroupKey = TileGroupKey(server.ProfileId) ?? string.Empty,
            InstallActionText = installLabel,
            InstallToolTip = installToolTip,
            CanInstall = online && canInstall && canModify,
            CanPauseInstall = online && NativePresentationRules.CanPauseInstallation(installation),
            PauseInstallVisibility = NativePresentationRules.CanPauseInstallation(installation) ? Visibility.Visible : Visibility.Collapsed,
            CanStart = online && installed && server.State is ServerState.Stopped or ServerState.Error,
            CanStop = online && server.State is ServerState.Running or ServerState.Starting or ServerState.Degraded,
            CanRestart = online && server.State is ServerState.Running or ServerState.Degraded,
            OpenPortsVisibility = NativePresentationRules.ShouldShowFirewallAction(firewall) ? Visibility.Visible : Visibility.Collapsed,
            CanOpenPorts = online && NativePresentationRules.CanUseFirewallAction(firewall?.AnyRulePresent == true, installation?.State),
            FirewallActionText = NativePresentationRules.FormatFirewallActionText(firewall, installation?.State),
            FirewallToolTip = NativePresentationRules.FormatFirewallToolTip(packageName, firewall, server.State, installation?.State),
            CanBackup = online && NativePresentationRules.CanCreateOrRestoreBackup(server.State),
            CanOpenFolder = profile is not null,
            AutomaticGameUpdates = !_gameUpdatesOff.Contains(server.ProfileId),
            CanSetGameUpdates = online,
            CanRemove = online && canModify,
            RecentLog = NativePresentationRules.FormatRecentLogText(_serverLogs.GetValueOrDefault(server.ProfileId),
                NativePresentationRules.IsGameDownloadActive(installation?.State, server.State)),
            MemoryValue = FormatMemory(_serverCardRuntime.GetValueOrDefault(server.ProfileId)?.WorkingSetBytes),
        };
        return card;
    }
}
