/*
 * Builds the read-only snapshot sent to the remote portal. BuildAsync reads host power, the server
 * list and, for each listed server, its management summary, package status, mods, player page,
 * world rollback, firewall and backups, then activity jobs, performance and player statistics, and
 * projects each into portal records. Text is stripped of control characters, trimmed and
 * length-bounded, and a field containing any of a server's redaction values is blanked or dropped
 * whole. Which parts appear depends on the portal version read from the state store. Activity
 * history, translations and package artwork are layered on last, in that order, with history and
 * artwork kept under a serialized byte ceiling.
 */
using Peldedex.Core.RemotePortal;
using System.Text.Json.Nodes;
using Peldedex.Core.Ipc;
using Peldedex.Core.Power;
using Peldedex.Core.Runtime;
using Peldedex.Service.Diagnostics;
using Peldedex.Service.Mods;
using Peldedex.Service.Supervisor;
using System.Globalization;
using System.Text.Json;
using System.Text;

namespace Peldedex.Service.RemotePortal;
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Peldedex.Core.Activity;
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Localization;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Mods;
using Peldedex.Core.Networking;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Peldedex.Core.Presentation;
using Peldedex.Core.Serialization;
using Peldedex.Service.Activity;
using Peldedex.Service.Backups;
using Peldedex.Service.Firewall;
using Peldedex.Service.Games;
using Peldedex.Service.ManagedPorts;
using Peldedex.Service.Notifications;

/// <summary>Builds and enforces the bounded, secret-free Remote Portal read model.</summary>
internal sealed class RemotePortalSnapshotBuilder
{
    /// <summary>
    /// Reason attached to every projected setting. The server record also carries a literal false
    /// beside it, so the portal shows settings without letting them be changed.
    /// </summary>
    private const string RemoteSettingsReadOnlyReason = "Remote Portal settings are display-only. Change settings in Peldedex Desktop.";
    /// <summary>
    /// List caps: at most 16 servers, 20 jobs in the base job list, five backups per server, and 60
    /// entries per mod list.
    /// </summary>
    internal const int MaximumServers = 16;
    internal const int MaximumJobs = 20;
    internal const int MaximumBackupsPerServer = 5;
    internal const int MaximumPortalMods = 60;
    /// <summary>
    /// A single client pack above 24 KiB is dropped. Packs across all servers in one snapshot may
    /// total at most 48 KiB, and BuildAsync tracks the running sum.
    /// </summary>
    internal const int MaximumPortalClientPackBytes = 24 * 1024;
    internal const int MaximumPortalClientPackTotalBytes = 48 * 1024;
    /// <summary>
    /// Limits for WithLanguage: at most 400 translation pairs, 48 KiB of combined UTF-8 source and
    /// translated bytes, and source strings of at most 400 characters.
    /// </summary>
    internal const int MaximumPortalTranslations = 400;
    internal const int MaximumPortalTranslationBytes = 48 * 1024;
    internal const int MaximumPortalTranslationLength = 400;

    /// <summary>
    /// Returns the URL only when it starts, case-sensitively, with one of the fixed prefixes below
    /// and is at most 200 characters long. Otherwise it returns an empty string, which callers read
    /// as no link. ProjectPlayerPage also uses it purely as a test on the collection URL.
    /// </summary>
    internal static string ProjectPlayerPageLink(string url) =>
        PlayerPageLinkPrefixes.Any(prefix => url.StartsWith(prefix, StringComparison.Ordinal)) && url.Length <= 200
            ? url : string.Empty;
    /// <summary>
    /// WorldRollback sends only the 12 newest valid points.
    /// </summary>
    internal const int MaximumPortalRollbackPoints = 12;
    /// <summary>
    /// WithPackageArtwork stops adding pictures once the serialized snapshot would exceed 192 KiB.
    /// </summary>
    internal const int MaximumSnapshotBytesWithArtwork = 192 * 1024;
    internal const int MaximumPortalArtworkBase64Characters = 43_692;
    /// <summary>
    /// With activity history, WithActivityHistory sends between the first 20 and at most this many
    /// ordered jobs, depending on serialized size.
    /// </summary>
    internal const int MaximumPortalHistoryJobs = 116;
    /// <summary>
    /// Size ceiling for the history search: the largest job count whose serialized snapshot stays
    /// within 128 KiB is chosen.
    /// </summary>
    internal const int MaximumSnapshotBytesWithHistory = 128 * 1024;
    /// <summary>
    /// Firewall status per server is reused for 60 seconds after it was observed, including a
    /// failed read that was stored as unknown.
    /// </summary>
    internal static readonly TimeSpan FirewallStatusCacheLifetime = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Installed or failed package jobs stay visible for seven days after completion.
    /// </summary>
    internal static readonly TimeSpan PackageJobRetention = TimeSpan.FromDays(7);
    /// <summary>
    /// Player pages need portal 1.0.39 or later within major version 1.
    /// </summary>
    internal static readonly Version PlayerPagesMinimumPortalVersion = new(1, 0, 39);
    /// <summary>
    /// Link prefixes a player-page mod or collection URL must start with to be sent.
    /// </summary>
    private static readonly string[] PlayerPageLinkPrefixes =
    [
        "https://modrinth.com/",
        "https://steamcommunity.com/sharedfiles/filedetails/?id=",
        "https://www.curseforge.com/"
    ];
    /// <summary>
    /// JSON property names whose values WithLanguage never offers for translation. These include
    /// identifiers, addresses, versions, timestamps, artwork, tokens and links. Properties whose
    /// names end in PlayerNames, Utc or At are skipped as well, by suffix.
    /// </summary>
    private static readonly HashSet<string> UntranslatedPortalProperties = new(StringComparer.Ordinal)
    {
        "Id", "ProfileId", "ServerId", "PackageId", "CheckId", "CommandId", "ComputerName", "LanIpv4",
        "PublicAddress", "ObservedBridgeAddress", "Address", "ManagerVersion", "Value", "GeneratedAt",
        "PackageArtwork", "PlayerPageToken", "Url", "DownloadUrl", "Link", "RequestedBy"
    };

    private readonly GameServerSupervisor _supervisor;
    private readonly PerformanceHistoryCoordinator _performanceCoordinator;
    private readonly ServerManagementCoordinator _managementCoordinator;
    private readonly GamePackageInstallationStatusStore _installationStatusStore;
    private readonly CoreKeeperBackupCoordinator _backupCoordinator;
    private readonly Peldedex.Service.HostPower.HostPowerCoordinator _hostPowerCoordinator;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<RemotePortalSnapshotBuilder> _logger;
    /// <summary>
    /// Optional collaborators. When one is null, its part of the snapshot is skipped and left
    /// empty, null or at its default.
    /// </summary>
    private readonly RemotePortalCoordinator? _remotePortalCoordinator;
    private readonly PeldedexActivityStore? _activityStore;
    private readonly ManagedPortsCoordinator? _managedPorts;
    private readonly RemotePortalStateStore? _portalStateStore;
    private readonly ServerFirewallCoordinator? _serverFirewall;
    /// <summary>
    /// Per-server firewall cache, keyed by profile id. It holds when the value was observed and the
    /// tri-state result.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (DateTimeOffset ObservedAtUtc, bool? Open)> _firewallStatus = new();
    private readonly ServerModCoordinator? _serverMods;
    private readonly ActivityStopRegistry? _stops;
    private readonly WorldRollbackCoordinator? _worldRollback;
    /// <summary>
    /// Start index into the artwork candidates, carried between builds so portals with the artwork
    /// cache receive different pictures over successive snapshots.
    /// </summary>
    private int _artworkRotation;

    /// <summary>
    /// Only stores its collaborators. All reads happen in BuildAsync.
    /// </summary>
    public RemotePortalSnapshotBuilder(
        GameServerSupervisor supervisor,
        PerformanceHistoryCoordinator performanceCoordinator,
        ServerManagementCoordinator managementCoordinator,
        GamePackageInstallationStatusStore installationStatusStore,
        CoreKeeperBackupCoordinator backupCoordinator,
        Peldedex.Service.HostPower.HostPowerCoordinator hostPowerCoordinator,
        TimeProvider timeProvider,
        ILogger<RemotePortalSnapshotBuilder> logger,
        RemotePortalCoordinator? remotePortalCoordinator = null,
        PeldedexActivityStore? activityStore = null,
        ManagedPortsCoordinator? managedPorts = null,
        RemotePortalStateStore? portalStateStore = null,
        ServerFirewallCoordinator? serverFirewall = null,
        ServerModCoordinator? serverMods = null,
        ActivityStopRegistry? stops = null,
        WorldRollbackCoordinator? worldRollback = null)
    {
        _supervisor = supervisor;
        _performanceCoordinator = performanceCoordinator;
        _managementCoordinator = managementCoordinator;
        _installationStatusStore = installationStatusStore;
        _backupCoordinator = backupCoordinator;
        _hostPowerCoordinator = hostPowerCoordinator;
        _timeProvider = timeProvider;
        _logger = logger;
        _remotePortalCoordinator = remotePortalCoordinator;
        _activityStore = activityStore;
        _managedPorts = managedPorts;
        _portalStateStore = portalStateStore;
        _serverFirewall = serverFirewall;
        _serverMods = serverMods;
        _stops = stops;
        _worldRollback = worldRollback;
    }

    /// <summary>
    /// Like every Supports* check here, the version must parse, and its major version must be 1.
    /// For example, "1.0.38" and "1.2.0" pass, while "1.0.37", "2.0.0" and null fail.
    /// </summary>
    internal static bool SupportsStopOperations(string? portalVersion) =>
        Version.TryParse(portalVersion, out var version) && version.Major == 1 && version >= new Version(1, 0, 38);

    /// <summary>
    /// If the server isn't running, the result is NotRunning with telemetry's detail. If it is
    /// running and telemetry reports a stall, it stays Ready, but the detail warns that players may
    /// be affected. Otherwise telemetry's readiness is used, defaulting to Ready when telemetry is
    /// null.
    /// </summary>
    internal static (string Readiness, string? Detail) ToPortalReadiness(
        ServerState state,
        ServerTelemetryResult? telemetry) =>
        state != ServerState.Running
            ? (ServerReadinessState.NotRunning.ToString(), telemetry?.ReadinessDetail)
            : telemetry?.StallWarning is { } stall
                ? (ServerReadinessState.Ready.ToString(),
                   $"Players may be affected: the game log shows {stall.Summary}.")
                : ((telemetry?.Readiness ?? ServerReadinessState.Ready).ToString(),
                   telemetry?.ReadinessDetail);

    /// <summary>
    /// Returns null when the status is missing or firewall rules aren't needed, so the portal shows
    /// no firewall state. Otherwise it reports whether all rules are present.
    /// </summary>
    internal static bool? ToWindowsFirewallOpen(ServerFirewallStatusResult? status) =>
        status is { IsNecessary: true } ? status.AllRulesPresent : null;

    /// <summary>
    /// Returns the firewall state for one server, reading it at most once per 60 seconds per
    /// profile. A failed read is logged and becomes null rather than failing the build.
    /// </summary>
    private async Task<bool?> GetWindowsFirewallOpenAsync(
        Guid profileId,
        bool supported,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        // Nothing is looked up or cached when there is no firewall coordinator or the package
        // doesn't support the firewall.
        if (_serverFirewall is null || !supported) return null;
        // The comparison is strict. A value observed at 12:00:00 is reused at 12:00:59 and re-read
        // at 12:01:00.
        if (_firewallStatus.TryGetValue(profileId, out var cached) &&
            nowUtc - cached.ObservedAtUtc < FirewallStatusCacheLifetime)
        {
            return cached.Open;
        }

        bool? open = null;
        try
        {
            var status = await _serverFirewall
                .GetAsync(profileId, cancellationToken).ConfigureAwait(false);
            open = ToWindowsFirewallOpen(status);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning("Remote Portal snapshot could not read Windows Firewall status for a managed server ({ExceptionType})", exception.GetType().Name);
        }

        // Successes and failures are both stored with the build's time, so an unreadable status
        // isn't retried until the cache expires.
        _firewallStatus[profileId] = (nowUtc, open);
        return open;
    }

    /// <summary>
    /// Produces one snapshot using a single current time taken at the start, so firewall cache
    /// ages, package-job retention and GeneratedAt all agree. Most sources are read inside try
    /// blocks that log the exception type and omit that part. Cancellation is never swallowed.
    /// </summary>
    public async Task<RemotePortalSnapshot> BuildAsync(CancellationToken cancellationToken)
    {
        var nowUtc = _timeProvider.GetUtcNow();
        // All capability flags start false, so a missing store or unreadable portal version yields
        // the oldest snapshot shape.
        var supportsStoppedRestore = false;
        var supportsMods = false;
        var supportsStop = false;
        var supportsPlayerPages = false;
        var supportsServerGroups = false;
        var supportsWorldRollback = false;
        var supportsLanguage = false;
        var supportsArtworkCache = false;
        var supportsActivityHistory = false;
        if (_portalStateStore is not null)
        {
            try
            {
                // Each flag is its own version threshold. For example, portal 1.0.44 enables
                // stopped restore (1.0.34), mods (1.0.36), stop (1.0.38), player pages (1.0.39),
                // server groups (1.0.43) and world rollback (1.0.44). It does not enable language
                // (1.0.45), artwork cache (1.0.46) or activity history (1.0.47).
                var persisted = await _portalStateStore.GetAsync(nowUtc, cancellationToken).ConfigureAwait(false);
                supportsStoppedRestore = SupportsStoppedRestore(persisted.PortalVersion);
                supportsMods = SupportsMods(persisted.PortalVersion);
                supportsStop = SupportsStopOperations(persisted.PortalVersion);
                supportsPlayerPages = SupportsPlayerPages(persisted.PortalVersion);
                supportsServerGroups = SupportsServerGroups(persisted.PortalVersion);
                supportsWorldRollback = SupportsWorldRollback(persisted.PortalVersion);
                supportsLanguage = SupportsLanguage(persisted.PortalVersion);
                supportsArtworkCache = SupportsArtworkCache(persisted.PortalVersion);
                supportsActivityHistory = SupportsActivityHistory(persisted.PortalVersion);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogWarning("Remote Portal restore capability metadata is unavailable ({ExceptionType})", exception.GetType().Name);
            }
        }
        // Host power status is optional. When it can't be read, the schedule fields fall back to
        // fixed defaults when the snapshot is assembled.
        HostPowerStatus? powerStatus = null;
        try
        {
            powerStatus = await _hostPowerCoordinator.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning("Remote Portal snapshot could not read host schedule state ({ExceptionType})", exception.GetType().Name);
        }
        // The server list is read outside any try block, so a failure here fails the whole build.
        var servers = await _supervisor.ListAsync(cancellationToken).ConfigureAwait(false);
        var projectedServers = new List<RemotePortalServerSnapshot>(Math.Min(servers.Count, MaximumServers));
        var observedJobs = new List<RemotePortalJobSnapshot>();
        var backups = new Dictionary<string, RemotePortalBackupCatalogSnapshot>(StringComparer.Ordinal);
        // Redaction lists per server, filled only for servers whose management summary was read.
        // Performance and statistics later use this map both for redaction and as the filter
        // deciding which servers they include.
        var profileSecretsById = new Dictionary<Guid, string[]>();
        // Password lists read on demand for activity entries of servers the loop didn't record. A
        // null value marks a failed read, so that profile isn't read again in this build.
        var artworkProfileSecretsById = new Dictionary<Guid, string[]?>();
        // Artwork candidates as package id and base64 picture pairs, in server order, with at most
        // one per package.
        var artwork = new List<KeyValuePair<string, string>>();

        // Running byte total of client packs already placed on player pages in this snapshot.
        var projectedPlayerPageBytes = 0;
        // Servers beyond the first 16 aren't projected as servers, but their activity entries can
        // still become jobs, because activity membership is tested against the full list.
        foreach (var server in servers.Take(MaximumServers))
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                var profileId = server.ProfileId.ToString("D", CultureInfo.InvariantCulture);
                // An empty, non-restorable catalog is registered first. A server therefore keeps a
                // backups entry even if later steps fail or it is skipped, and a successful
                // catalog read replaces it.
                backups[profileId] = new RemotePortalBackupCatalogSnapshot { SupportsRestore = false };

                var profile = await _supervisor.GetProfileAsync(server.ProfileId, cancellationToken).ConfigureAwait(false);
                ServerManagementSummaryResult? management = null;
                IReadOnlyList<string>? portAttempts = null;
                ServerTelemetryResult? telemetry = null;
                GamePackageInstallationStatus? installation = null;
                // The management summary supplies state, package facts, settings, capabilities,
                // telemetry and the port-attempt list. If it throws, the server is skipped
                // entirely, keeping only its placeholder backup entry.
                try
                {
                    (management, portAttempts, telemetry) = await _managementCoordinator
                        .GetSummaryForTrustedProjectionAsync(server.ProfileId, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _logger.LogWarning("Remote Portal snapshot could not read package facts for a managed server ({ExceptionType})", exception.GetType().Name);
                    continue;
                }

                try
                {
                    // Durable installation status is optional. Without it, no package job is
                    // produced for this server.
                    installation = await _installationStatusStore.GetAsync(server.ProfileId, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _logger.LogWarning("Remote Portal snapshot could not read durable package activity for a managed server ({ExceptionType})", exception.GetType().Name);
                }

                // Telemetry is fetched directly only when the summary came back null. A non-null
                // summary's telemetry is used as returned.
                if (management is null)
                {
                    try
                    {
                        telemetry = await _supervisor.GetTelemetryAsync(server.ProfileId, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        _logger.LogWarning("Remote Portal snapshot could not read telemetry for a managed server ({ExceptionType})", exception.GetType().Name);
                    }
                }

                // The live state prefers the management summary and falls back to the supervisor's
                // listed state.
                var state = management?.Status.State ?? server.State;
                var package = management?.Package;
                // A detected crash recovery makes the server report Restarting and count as
                // runtime-ready, whatever its current state.
                var crashRecoveryRestarting = management?.Status.CrashRecoveryDetectedAtUtc is not null;
                var runtimeReady = state == ServerState.Running || crashRecoveryRestarting;
                // Builds this server's redaction list. It uses the port-attempt list when the
                // summary returned one. Otherwise it takes the distinct non-empty values of game
                // settings whose key contains "password" in any case. For example,
                // ServerPassword=abc and AdminPassword=abc give ["abc"]. Any projected text
                // containing one of these values is blanked.
                var projectionSecrets = portAttempts?.ToArray()
                    ?? profile.GameSettings
                        .Where(setting => setting.Key.Contains("password", StringComparison.OrdinalIgnoreCase) &&
                            !string.IsNullOrEmpty(setting.Value))
                        .Select(setting => setting.Value)
                        .Distinct(StringComparer.Ordinal)
                        .ToArray();
                profileSecretsById[server.ProfileId] = projectionSecrets;
                var joinIdentifier = ProjectJoinIdentifier(profile, telemetry, projectionSecrets);
                var remoteSettings = ProjectRemoteSettings(management?.Settings, projectionSecrets);
                RemotePortalModsSnapshot? mods = null;
                RemotePortalPlayerPageSnapshot? playerPage = null;
                // Mods are read only when the portal version, the mod coordinator and the package
                // all support them. A failure here, including during the player-page read, leaves
                // mods and the player page null.
                if (supportsMods && _serverMods is not null && management?.SupportsMods == true)
                {
                    try
                    {
                        var modsResult = await _serverMods.GetAsync(server.ProfileId, cancellationToken).ConfigureAwait(false);
                        mods = ProjectMods(modsResult, projectionSecrets);
                        if (supportsPlayerPages)
                        {
                            var page = await _serverMods.GetPlayerPageAsync(server.ProfileId, cancellationToken).ConfigureAwait(false);
                            if (page is { } found)
                            {
                                var (token, pageMods) = found;
                                // A client pack is requested only when the player data says it can
                                // be saved. Otherwise the pack stays null.
                                var pack = pageMods.Players?.CanSaveClientPack == true
                                    ? _serverMods.CachedClientPackOrStartBuild(server.ProfileId, pageMods.Generation, false)
                                    : null;
                                // The pack is dropped when it alone exceeds 24 KiB or would push
                                // this snapshot's total past 48 KiB. The page is still projected
                                // without it. For example, if 30 KiB is already used, a 20 KiB
                                // pack would make 50 KiB, so it is omitted.
                                if (pack is not null &&
                                    (pack.Content.Length > MaximumPortalClientPackBytes ||
                                     projectedPlayerPageBytes + pack.Content.Length > MaximumPortalClientPackTotalBytes))
                                {
                                    pack = null;
                                }
                                playerPage = ProjectPlayerPage(
                                    token, profile.DisplayName, pageMods, pack, projectionSecrets);
                                // Only bytes actually included count toward the total.
                                projectedPlayerPageBytes += pack?.Content.Length ?? 0;
                            }
                        }
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        _logger.LogWarning("Remote Portal snapshot could not read the mod list for a managed server ({ExceptionType})", exception.GetType().Name);
                    }
                }

                RemotePortalWorldRollbackSnapshot? worldRollbackSnapshot = null;
                // World rollback needs the portal version, the coordinator and package support. If
                // the read fails, the server simply has no rollback section.
                if (supportsWorldRollback && _worldRollback is not null && management?.SupportsWorldRollback == true)
                {
                    try
                    {
                        var rollback = await _worldRollback.GetStatusAsync(server.ProfileId, cancellationToken).ConfigureAwait(false);
                        worldRollbackSnapshot = ProjectWorldRollback(rollback, projectionSecrets);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        _logger.LogWarning("Remote Portal snapshot could not read world rollback for a managed server ({ExceptionType})", exception.GetType().Name);
                    }
                }

                // The package id is bounded to 64 characters. It keys the server record, the
                // artwork candidates and the artwork dictionary.
                var packageId = Bounded(profile.Package.PackageId, 64);
                // Artwork is collected only for server-group portals, for a non-empty package id,
                // and once per package. The first listed server of a package supplies the picture.
                if (supportsServerGroups &&
                    management?.ArtworkPngBase64 is { } artworkPng &&
                    packageId.Length > 0 &&
                    artwork.All(candidate => !string.Equals(candidate.Key, packageId, StringComparison.Ordinal)))
                {
                    artwork.Add(new(packageId, artworkPng));
                }
                // The firewall is consulted only when the package reports firewall support.
                // Otherwise the value is null and nothing is cached.
                bool? firewallOpen = await GetWindowsFirewallOpenAsync(
                    server.ProfileId,
                    management?.Capabilities.SupportsWindowsFirewall == true,
                    nowUtc,
                    cancellationToken).ConfigureAwait(false);
                // Positional record, so argument order must match the record's constructor. Memory
                // is in MiB with one decimal: 157286400 bytes becomes 150.0. The online count
                // appears only when telemetry marks it reliable, and is clamped at zero. Maximum
                // players prefers telemetry over the max-players setting. Readiness detail is
                // redacted and limited to 256 characters.
                projectedServers.Add(new RemotePortalServerSnapshot(
                    profileId,
                    BoundedWithoutSecrets(profile.DisplayName, 128, projectionSecrets),
                    Bounded(package?.PackageVersion ?? profile.Package.PackageVersion, 32),
                    crashRecoveryRestarting ? "Restarting" : FormatStatus(state),
                    runtimeReady,
                    management?.Status.ProcessId,
                    FormatUptime(telemetry?.Uptime),
                    Math.Round((telemetry?.WorkingSetBytes ?? 0) / 1024d / 1024d, 1),
                    telemetry?.PlayerActivity is { IsReliable: true, OnlineCount: { } onlineCount }
                        ? Math.Max(0, onlineCount)
                        : null,
                    telemetry?.MaximumPlayers ?? GetMaximumPlayers(management?.Settings),
                    ProjectPlayerNames(telemetry?.PlayerActivity, projectionSecrets),
                    ProjectWorldDisplay(telemetry?.WorldName, projectionSecrets),
                    (management?.Status.DesiredState ?? server.DesiredState).ToString(),
                    Bounded(package?.UpdateProvider ?? profile.Package.Distribution.Provider.ToString(), 64),
                    BoundedOrNull(package?.InstalledSteamBuildId, 64),
                    BoundedOrNull(package?.GameVersion, 128),
                    package?.LastUpdateCheckUtc,
                    IsMaintenanceActive(state, package?.InstallationState),
                    FormatMaintenanceStatus(state, package?.InstallationState),
                    FormatMaintenanceMessage(package?.InstallationState),
                    packageId,
                    BoundedWithoutSecrets(management?.PackageDisplayName ?? profile.Package.DisplayName, 128, projectionSecrets),
                    joinIdentifier,
                    remoteSettings,
                    false,
                    RemoteSettingsReadOnlyReason,
                    AccentColor: TrustedPackageColors.GetProjectedOrNeutral(package?.AccentColor).CssHex,
                    Readiness: ToPortalReadiness(state, telemetry).Readiness,
                    ReadinessDetail: BoundedWithoutSecretsOrNull(ToPortalReadiness(state, telemetry).Detail, 256, projectionSecrets),
                    InstalledSizeBytes: package?.InstalledSizeBytes,
                    WorldDisplayLabel: BoundedWithoutSecretsOrNull(telemetry?.WorldDisplayLabel, 32, projectionSecrets),
                    WindowsFirewallOpen: firewallOpen,
                    Mods: mods,
                    PlayerPage: playerPage,
                    WorldRollback: worldRollbackSnapshot));

                // With activity history supported, only in-progress installs become jobs here, and
                // finished ones are left out. The 20-job check counts only package jobs gathered
                // so far. Activity jobs are added later without it, and all jobs are trimmed after
                // sorting.
                if (observedJobs.Count < MaximumJobs &&
                    installation is not null &&
                    (!supportsActivityHistory || installation.State == GamePackageInstallationState.Installing) &&
                    ShouldProjectPackageJob(installation, nowUtc))
                {
                    observedJobs.Add(BuildPackageJob(profileId, profile.DisplayName, installation, projectionSecrets));
                }

                // Backup metadata is supplementary. A post-install folder, archive, or
                // manifest problem should not hide a freshly installed server.
                try
                {
                    var catalog = await _backupCoordinator.GetCatalogAsync(server.ProfileId, cancellationToken).ConfigureAwait(false);
                    // Restore is offered only when the portal supports stopped restore, the
                    // summary exists, the package supports restore, no maintenance is running, and
                    // the persisted status says the server is stopped. Because && short-circuits,
                    // the persisted status is read only when the earlier conditions hold.
                    var restoreSupported = supportsStoppedRestore && management is not null && management.Capabilities.SupportsBackupRestore;
                    var maintenanceActive = IsMaintenanceActive(state, package?.InstallationState);
                    var packageRestores = restoreSupported && !maintenanceActive;
                    var supportsStoppedProjection = packageRestores && GameServerSupervisor.IsAuthoritativelyStopped(
                        await _supervisor.GetPersistedStatusAsync(server.ProfileId, cancellationToken).ConfigureAwait(false));
                    // The blocked reason uses the redacted display name. It is null when restore
                    // is available or when the package can't restore at all.
                    backups[profileId] = ProjectBackupCatalog(
                        catalog,
                        supportsStoppedProjection,
                        RestoreBlockedReason(restoreSupported, supportsStoppedProjection, maintenanceActive, BoundedWithoutSecrets(profile.DisplayName, 128, projectionSecrets)));
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _logger.LogWarning("Remote Portal snapshot could not read the backup catalog for a managed server ({ExceptionType})", exception.GetType().Name);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Any other failure for this server, such as reading its profile, skips it while
                // leaving its placeholder backup entry.
                _logger.LogWarning("Remote Portal snapshot skipped one managed server ({ExceptionType})", exception.GetType().Name);
            }
        }


        // Turns durable activity records into jobs. Each entry is redacted with its own server's
        // list, and entries that can't be redacted are dropped.
        if (_activityStore is not null)
        {
            try
            {
                var report = await _activityStore.GetRecentAsync(cancellationToken).ConfigureAwait(false);
                // Membership covers every listed server, including those beyond the first 16 or
                // skipped by the loop.
                var managedServerIds = servers.Select(server => server.ProfileId).ToHashSet();
                foreach (var activity in report.Activities)
                {
                    // Redaction source, in order of preference: the loop's list for the server; an
                    // empty list for system-wide entries; nothing for servers no longer listed,
                    // whose entry is skipped; otherwise the profile's password settings, read
                    // once.
                    if (!profileSecretsById.TryGetValue(activity.ProfileId, out var secrets))
                    {
                        if (activity.ProfileId == PeldedexActivityItem.SystemProfileId)
                        {
                            secrets = [];
                        }
                        else
                        {
                            if (!managedServerIds.Contains(activity.ProfileId)) continue;
                            if (!artworkProfileSecretsById.TryGetValue(activity.ProfileId, out secrets))
                            {
                                secrets = await TryReadProfilePasswordsAsync(activity.ProfileId, cancellationToken).ConfigureAwait(false);
                                artworkProfileSecretsById[activity.ProfileId] = secrets;
                            }
                            // A failed profile read leaves nothing to redact with, so the entry is
                            // skipped rather than sent unredacted.
                            if (secrets is null) continue;
                        }
                    }
                    // With activity history, the origin goes into its own field. Older portals get
                    // it prefixed to the message instead.
                    var job = BuildOperationJob(activity, secrets, supportsActivityHistory);
                    // Stop details are added only for running entries, and only when the portal
                    // supports stop operations and a stop registry exists.
                    if (supportsStop && _stops is not null && activity.Status == PeldedexActivityStatus.Running)
                    {
                        var stop = _stops.Describe(activity);
                        // The activity id is formatted as 32 hex digits without hyphens, matching
                        // the job id's format. The stop detail is redacted and limited to 200
                        // characters.
                        job = job with
                        {
                            ActivityId = activity.ActivityId.ToString("N", CultureInfo.InvariantCulture),
                            CanStop = stop.CanStop,
                            StopDetail = BoundedWithoutSecrets(stop.Detail, 200, secrets)
                        };
                    }
                    observedJobs.Add(job);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogWarning("Remote Portal snapshot could not read durable save-operation activity ({ExceptionType})", exception.GetType().Name);
            }
        }

        // Newest UpdatedAt first, with ties broken by ordinal JobId, so the order is stable
        // between builds.
        var orderedJobs = observedJobs
            .OrderByDescending(job => job.UpdatedAt)
            .ThenBy(job => job.JobId, StringComparer.Ordinal)
            .ToArray();
        // Base job list for every portal. History-capable portals may have it replaced later by a
        // longer, size-limited list.
        var projectedJobs = orderedJobs.Take(MaximumJobs).ToArray();

        // These run after the loop because they filter and redact with the per-server lists the
        // loop recorded.
        var performance = await TryBuildPerformanceAsync(powerStatus, profileSecretsById, cancellationToken).ConfigureAwait(false);
        var statistics = await TryBuildStatisticsAsync(profileSecretsById, cancellationToken).ConfigureAwait(false);

        // External port test results default to an empty list when the coordinator is missing or
        // fails.
        IReadOnlyList<ServerExternalPortTestStatus> externalPortTests = [];
        if (_remotePortalCoordinator is not null)
        {
            try
            {
                externalPortTests = (await _remotePortalCoordinator.GetStatusAsync(
                    cancellationToken).ConfigureAwait(false)).ExternalPortTests;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogWarning(
                    "Remote Portal snapshot could not project per-server external-port eligibility ({ExceptionType})",
                    exception.GetType().Name);
            }
        }

        // Managed ports default to null when the coordinator is missing or fails.
        ManagedPortsStatus? managedPortsStatus = null;
        if (_managedPorts is not null)
        {
            try
            {
                managedPortsStatus = await _managedPorts.GetStatusAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogWarning("Remote Portal snapshot could not read Managed Ports ({ExceptionType})", exception.GetType().Name);
            }
        }

        // Schedule defaults apply when power status is missing: 13:00 becomes "1:00 PM", 1:00
        // becomes "1:00 AM", all-day is true, and wake timers are the wake mode. Managed ports are
        // copied with AdditionalRules and HostReservation cleared.
        var snapshot = new RemotePortalSnapshot
        {
            GeneratedAt = nowUtc,
            ComputerName = Bounded(HostPcName.Current, 128),
            LanIpv4 = LocalLanIpv4Resolver.TryDiscover(),
            ManagerVersion = GetManagerVersion(),
            DailyStart = FormatLocalTime(powerStatus?.Schedule.ExternalWakeTargetLocalTime ?? new TimeOnly(13, 0)),
            DailyEnd = FormatLocalTime(powerStatus?.Schedule.SleepLocalTime ?? new TimeOnly(1, 0)),
            AllDay = powerStatus?.Schedule.AllDay ?? true,
            WakeMode = (powerStatus?.Schedule.WakeMode ?? HostWakeMode.WindowsWakeTimers).ToString(),
            ScheduleOverride = new RemotePortalScheduleOverrideSnapshot(
                powerStatus?.Override.Enabled ?? false,
                powerStatus?.Override.EnabledAtUtc,
                powerStatus?.Override.ExpiresAtUtc,
                powerStatus?.Override.AllNight ?? false,
                powerStatus?.Override.DeferredSleepAtUtc),
            EmptySleep = ProjectEmptySleep(powerStatus?.EmptySleep),
            Servers = projectedServers,
            Jobs = projectedJobs,
            Performance = performance,
            Statistics = statistics,
            Backups = backups,
            ExternalPortTests = externalPortTests,
            ManagedPorts = managedPortsStatus is null
                ? null
                : managedPortsStatus with { AdditionalRules = null, HostReservation = null },
        };

        // History comes first, so translations cover the final job list. Its size check runs
        // before translations and artwork are added, so those can push the final snapshot beyond
        // the 128 KiB ceiling.
        if (supportsActivityHistory)
        {
            snapshot = WithActivityHistory(snapshot, orderedJobs);
        }
        if (supportsLanguage)
        {
            var language = DiscordLanguage.CurrentLanguage();
            // Only Spanish has a catalog. Any other language gets its tag and no translations. The
            // redaction list merges every per-server list, including lists read for activity
            // entries, and failed reads contribute nothing.
            snapshot = WithLanguage(
                snapshot,
                language,
                language == "es" ? DiscordLanguage.SpanishCatalog : null,
                profileSecretsById.Values.SelectMany(values => values).Concat(
                    artworkProfileSecretsById.Values.SelectMany(values => values ?? [])).ToArray());
        }
        // Portals older than server groups get no artwork at all.
        if (!supportsServerGroups)
        {
            return snapshot;
        }

        // Portals without the artwork cache get candidates in server order every time, so the same
        // pictures fit each build.
        if (!supportsArtworkCache)
        {
            return WithPackageArtwork(snapshot, artwork);
        }

        // The artwork step comes last, so its size check includes jobs and translations.
        snapshot = WithRotatedPackageArtwork(
            snapshot,
            artwork,
            Volatile.Read(ref _artworkRotation),
            out var nextRotation);
        // The next start index is stored for the following build. It is read and written as
        // separate volatile operations.
        Volatile.Write(ref _artworkRotation, nextRotation);
        return snapshot;
    }

    /// <summary>
    /// Returns null when the dashboard fails or has no current host sample. Per-server rows are
    /// kept only for servers with a recorded redaction list, at most 16, in dashboard order.
    /// </summary>
    private async Task<RemotePortalPerformanceSnapshot?> TryBuildPerformanceAsync(
        HostPowerStatus? power,
        IReadOnlyDictionary<Guid, string[]> profileSecretsById,
        CancellationToken cancellationToken)
    {
        try
        {
            var dashboard = await _performanceCoordinator.GetDashboardAsync(cancellationToken).ConfigureAwait(false);
            var host = dashboard.Host.Current;
            if (host is null) return null;
            var servers = new List<RemotePortalServerPerformanceSnapshot>();
            foreach (var item in dashboard.Servers.Where(item => profileSecretsById.ContainsKey(item.ProfileId)).Take(MaximumServers))
            {
                var snapshot = item.Current;
                var itemSecrets = profileSecretsById.GetValueOrDefault(item.ProfileId) ?? [];
                // CPU is rounded to one decimal, and memory is in MiB. A missing current sample
                // shows Stopped with null metrics. Online players appear only when the sample
                // marks them reliable.
                servers.Add(new RemotePortalServerPerformanceSnapshot(
                    item.ProfileId.ToString("D"),
                    BoundedWithoutSecrets(item.DisplayName, 128, itemSecrets),
                    Bounded(item.PackageId, 64),
                    TrustedPackageColors.GetProjectedOrNeutral(item.AccentColor).CssHex,
                    (snapshot?.State ?? ServerState.Stopped).ToString(),
                    snapshot is null ? null : Round(snapshot.CpuPercent, 1),
                    snapshot?.WorkingSetBytes is { } workingSet ? RoundBytesAsMegabytes(workingSet) : null,
                    snapshot?.Uptime is { } uptime ? FormatUptime(uptime) : null,
                    snapshot?.PlayersReliable == true ? snapshot.OnlinePlayers : null,
                    snapshot?.PlayersReliable ?? false));
            }

            // The power plan name falls back to "Unavailable" without power status. Memory used
            // percent, network MiB per second and disk figures are derived by the helpers below.
            return new RemotePortalPerformanceSnapshot
            {
                GeneratedAt = dashboard.GeneratedAtUtc,
                Static = new RemotePortalPerformanceStaticSnapshot(Bounded(power?.PowerPlan.ActivePlanName ?? "Unavailable", 128)),
                System = new RemotePortalPerformanceSystemSnapshot
                {
                    TotalCpuPct = Round(host.CpuPercent, 1),
                    HottestCorePct = Round(host.HottestLogicalProcessorPercent, 1),
                    FrequencyMHz = host.CurrentProcessorFrequencyMegahertz,
                    MemoryUsedPct = CalculateUsedPercent(host.TotalPhysicalMemoryBytes, host.AvailablePhysicalMemoryBytes),
                    MemoryAvailableMB = RoundBytesAsMegabytes(host.AvailablePhysicalMemoryBytes),
                    Disk = new RemotePortalPerformanceDiskSnapshot(
                        Round(host.DiskQueueLength, 2),
                        Round(host.DiskAverageLatencyMilliseconds, 2)),
                    Network = new RemotePortalPerformanceNetworkSnapshot(
                        RoundBytesPerSecondAsMegabytes(
                            host.NetworkReceiveBytesPerSecond,
                            host.NetworkSendBytesPerSecond))
                },
                Servers = servers.ToArray()
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning("Remote Portal snapshot omitted performance data ({ExceptionType})", exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Returns null when the player activity report fails.
    /// </summary>
    private async Task<RemotePortalStatisticsSnapshot?> TryBuildStatisticsAsync(
        IReadOnlyDictionary<Guid, string[]> profileSecretsById,
        CancellationToken cancellationToken)
    {
        try
        {
            var report = await _performanceCoordinator.GetPlayerActivityReportAsync(cancellationToken).ConfigureAwait(false);
            // Summary totals are saturating sums over every server in the report, with negatives
            // counted as zero. The per-server list keeps only servers with a recorded redaction
            // list, at most 16. At most seven dates are sent, with labels of 32 characters.
            return new RemotePortalStatisticsSnapshot
            {
                GeneratedAt = report.GeneratedAtUtc,
                RetentionDays = report.RetentionDays,
                Summary = new RemotePortalStatisticsSummarySnapshot(
                    SaturatingSum(report.Servers.Select(server => server.TodayUniquePlayers)),
                    SaturatingSum(report.Servers.Select(server => server.WeekUniquePlayers)),
                    SaturatingSum(report.Servers.Select(server => server.TodayConnections)),
                    []),
                Dates = report.Dates.Take(7).Select(date => new RemotePortalPlayerActivityDateSnapshot(
                    date.Date,
                    Bounded(date.Label, 32)))
                    .ToArray(),
                Servers = [.. report.Servers.Where(server => profileSecretsById.ContainsKey(server.ProfileId))
                    .Take(MaximumServers)
                    .Select(server => ProjectPlayerActivity(
                        server, profileSecretsById.GetValueOrDefault(server.ProfileId) ?? []))]
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning("Remote Portal snapshot omitted player statistics ({ExceptionType})", exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Projects one server's player statistics, clamping every count at zero and redacting names
    /// and the display name with that server's list.
    /// </summary>
    private static RemotePortalServerPlayerActivitySnapshot ProjectPlayerActivity(
        ServerPlayerActivityReport server, IReadOnlyCollection<string> secrets)
    {
        // Online-since suffixes are computed against the wall clock at projection time.
        var currentPlayers = ProjectCurrentPlayerNames(
            server.Current.OnlinePlayerNames,
            server.Current.OnlineSinceUtc,
            secrets,
            DateTimeOffset.UtcNow);
        // The current state is trusted only when it is reliable and the count is non-negative.
        // Unless the roster is known unreliable, the names must also not outnumber the count. For
        // example, a count of 2 with 3 names and a roster not marked unreliable is rejected.
        var joinStateValid = server.Current.IsReliable &&
            server.Current.OnlineCount is { } onlineCount && onlineCount >= 0 &&
            (server.Current.RosterIsReliable == false ||
             server.Current.OnlinePlayerNames.Count <= server.Current.OnlineCount.Value);
        var onlineCountForMessage = joinStateValid
            ? server.Current.OnlineCount
            : null;
        // Names are shown only for a valid state whose roster isn't marked unreliable; a null
        // roster flag counts as reliable here.
        var currentPlayerNames = joinStateValid && server.Current.RosterIsReliable != false
            ? currentPlayers
            : Array.Empty<string>();
        // The message explains which of the three cases applied. A negative daily peak becomes
        // null, and at most seven days are sent.
        return new RemotePortalServerPlayerActivitySnapshot(
            server.ProfileId.ToString("D", CultureInfo.InvariantCulture),
            BoundedWithoutSecrets(server.DisplayName, 128, secrets),
            Bounded(server.PackageId, 64),
            TrustedPackageColors.GetProjectedOrNeutral(server.AccentColor).CssHex,
            new RemotePortalCurrentPlayerActivitySnapshot(
                onlineCountForMessage,
                currentPlayerNames,
                joinStateValid,
                !joinStateValid
                    ? "Current player activity has not been confirmed."
                    : server.Current.RosterIsReliable == false
                        ? "Player count is available; player names and join/leave events are unavailable."
                        : "Log-derived player activity is available.")
            {
                RosterIsReliable = server.Current.RosterIsReliable
            },
            TodayUniquePlayers: Math.Max(0, server.TodayUniquePlayers),
            TodayConnections: Math.Max(0, server.TodayConnections),
            ProjectPlayerNames(server.TodayPlayerNames, secrets),
            WeekUniquePlayers: Math.Max(0, server.WeekUniquePlayers),
            WeekConnections: Math.Max(0, server.WeekConnections),
            ProjectPlayerNames(server.WeekPlayerNames, secrets),
            server.Daily.Take(7).Select(day => new RemotePortalPlayerActivityDailySnapshot(
                day.Date,
                Bounded(day.Label, 32),
                Math.Max(0, day.UniquePlayers),
                Math.Max(0, day.Connections),
                day.PeakOnlinePlayers is < 0 ? null : day.PeakOnlinePlayers,
                ProjectPlayerNames(day.PlayerNames, secrets))).ToArray());
    }

    /// <summary>
    /// Returns null when the package can't restore or the server is already stopped. Otherwise it
    /// tells the user what to wait for. For example, with name "Alpha" and maintenance running, the
    /// result is "Wait for Alpha's update to finish to restore a backup." A blank name becomes "the
    /// server".
    /// </summary>
    internal static string? RestoreBlockedReason(bool packageRestores, bool stopped, bool maintenance, string? serverName)
    {
        if (!packageRestores || stopped) return null;
        var name = string.IsNullOrWhiteSpace(serverName) ? "the server" : serverName;
        return maintenance
            ? $"Wait for {name}'s update to finish to restore a backup."
            : $"Stop {name} to restore a backup.";
    }

    /// <summary>
    /// Keeps only backup ids that are plain zip file names, sorts them newest first with ordinal id
    /// as the tie-break, and takes five. They are numbered from 1 and sized in MiB with two
    /// decimals: 1572864 bytes becomes 1.5, and negative sizes become 0.
    /// </summary>
    internal static RemotePortalBackupCatalogSnapshot ProjectBackupCatalog(
        ServerBackupCatalogResult catalog,
        bool supportsStoppedRestore,
        string? restoreBlockedReason = null) =>
        new()
        {
            SupportsRestore = supportsStoppedRestore,
            RestoreBlockedReason = restoreBlockedReason,
            Backups = catalog.Backups
                .Where(backup => IsSafeDirectChildBackupId(backup.BackupId))
                .OrderByDescending(backup => backup.CreatedAtUtc)
                .ThenBy(backup => backup.BackupId, StringComparer.Ordinal)
                .Take(MaximumBackupsPerServer)
                .Select((backup, index) => new RemotePortalBackupSnapshot(
                    index + 1,
                    backup.Kind == ServerBackupKind.PreRestoreSafety ? "Pre-restore safety" : string.Empty,
                    backup.CreatedAtUtc,
                    Math.Round(Math.Max(0L, backup.SizeBytes) / 1024d / 1024d, 2),
                    true,
                    backup.BackupId))
                .ToArray()
        };

    /// <summary>
    /// One job per server with id "package-" plus the server id, so repeated builds update the same
    /// entry. Failed and Installed states are terminal, and every other state is shown as running.
    /// </summary>
    private static RemotePortalJobSnapshot BuildPackageJob(
        string serverId,
        string displayName,
        GamePackageInstallationStatus installation,
        IReadOnlyCollection<string> secrets)
    {
        var isFailed = installation.State == GamePackageInstallationState.Failed;
        var isCompleted = installation.State == GamePackageInstallationState.Installed;
        var updatedAt = installation.UpdatedAtUtc;
        var fallbackMessage = isFailed
            ? "The package operation failed; review it locally."
            : isCompleted
                ? "The package installation or update completed."
                : "The package installation is in progress.";
        // A stored message is used only if it survives redaction and the path checks. Otherwise
        // the state's fixed text is used.
        var message = ProjectPackageJobMessage(installation.Message, fallbackMessage, secrets);
        // Terminal states report 100 percent progress. Running progress is clamped to 0–100 and
        // rounded away from zero, so 42.5 becomes 43. Without a percentage it is null. CreatedAt
        // falls back to UpdatedAt, and CompletedAt is set only for terminal states.
        return new RemotePortalJobSnapshot(
            JobId: $"package-{serverId}",
            Type: "PackageInstall",
            Title: BoundedWithoutSecrets(displayName + " package", 160, secrets),
            Status: isFailed ? "Failed" : isCompleted ? "Completed" : "Running",
            Phase: isFailed ? "Failed" : isCompleted ? "Completed" : "Installing",
            Message: message,
            Progress: isCompleted || isFailed
                ? 100
                : installation.ProgressPercent is { } progress
                    ? (int)Math.Round(Math.Clamp(progress, 0, 100), MidpointRounding.AwayFromZero)
                    : null,
            ServerId: serverId,
            CreatedAt: installation.StartedAtUtc ?? updatedAt,
            UpdatedAt: updatedAt,
            CompletedAt: !isCompleted && !isFailed ? null : installation.CompletedAtUtc ?? updatedAt);
    }

    /// <summary>
    /// Same password filter as the redaction list in BuildAsync. It returns null, not an empty
    /// list, on failure, so callers can tell a failed read from a profile without passwords.
    /// </summary>
    private async Task<string[]?> TryReadProfilePasswordsAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        try
        {
            var profile = await _supervisor.GetProfileAsync(profileId, cancellationToken)
                .ConfigureAwait(false);
            return profile.GameSettings
                .Where(setting => setting.Key.Contains("password", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrEmpty(setting.Value))
                .Select(setting => setting.Value)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning("Remote Portal snapshot could not read a server for its Operations Center entries ({ExceptionType})", exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Builds a job from an activity record. The title falls back to a fixed text when redaction or
    /// bounding leaves it empty.
    /// </summary>
    private static RemotePortalJobSnapshot BuildOperationJob(
        PeldedexActivityItem activity,
        IReadOnlyCollection<string> secrets,
        bool separateOrigin = false)
    {
        var title = BoundedWithoutSecrets(activity.Title, 160, secrets);
        if (title.Length == 0) title = "Managed save-data operation";
        var message = BoundedWithoutSecrets(activity.Message, 256, secrets);
        // Empty messages, and any containing a slash, backslash or "://", are replaced with a
        // fixed notice, so nothing resembling a path or link is sent.
        if (message.Length == 0 || message.Contains('\\') || message.Contains('/') ||
            message.Contains("://", StringComparison.OrdinalIgnoreCase))
        {
            message = "Peldedex recorded a managed save-data operation. Review it locally for details.";
        }
        // For portals without a separate origin field, the origin is prefixed, as in "Scheduler ·
        // Backup created". The result is bounded to 256 again, so a long message loses its end.
        if (!separateOrigin)
        {
            message = BoundedWithoutSecrets(
                $"{FormatActivityOrigin(activity.Origin)} · {message}", 256, secrets);
        }
        // Status and phase share one label. Unknown statuses show as Unavailable.
        var status = activity.Status switch
        {
            PeldedexActivityStatus.Running => "Running",
            PeldedexActivityStatus.Succeeded => "Completed",
            PeldedexActivityStatus.Failed => "Failed",
            PeldedexActivityStatus.Unavailable => "Unavailable",
            PeldedexActivityStatus.Stopped => "Stopped",
            _ => "Unavailable"
        };
        // Running progress is clamped to 0–99, so a running job never shows complete, and finished
        // jobs show 100. System-wide entries carry no server id.
        return new RemotePortalJobSnapshot(
            JobId: $"activity-{activity.ActivityId:N}",
            Type: activity.Operation.ToString(),
            Title: title,
            Status: status,
            Phase: status,
            Message: message,
            Progress: activity.Status == PeldedexActivityStatus.Running
                ? Math.Clamp(activity.ProgressPercent, 0, 99)
                : 100,
            ServerId: activity.ProfileId == PeldedexActivityItem.SystemProfileId
                ? null
                : activity.ProfileId.ToString("D", CultureInfo.InvariantCulture),
            CreatedAt: activity.StartedAtUtc,
            UpdatedAt: activity.UpdatedAtUtc,
            CompletedAt: activity.CompletedAtUtc)
        {
            Origin = separateOrigin ? FormatActivityOrigin(activity.Origin) : null
        };
    }

    /// <summary>
    /// Display label per origin. Unknown origins show as the service itself.
    /// </summary>
    private static string FormatActivityOrigin(PeldedexActivityOrigin origin) =>
        origin switch
        {
            PeldedexActivityOrigin.Desktop => "Desktop",
            PeldedexActivityOrigin.LocalWeb => "Local Web",
            PeldedexActivityOrigin.RemotePortal => "Remote Portal",
            PeldedexActivityOrigin.Discord => "Discord",
            PeldedexActivityOrigin.Scheduler => "Scheduler",
            PeldedexActivityOrigin.Recovery => "Recovery",
            _ => "Peldedex Service"
        };

    /// <summary>
    /// Installs in progress always qualify. Installed or failed ones qualify when their completion
    /// time, or else their update time, is set, no more than five minutes in the future, and no
    /// older than seven days. For example, one completed eight days ago is dropped.
    /// </summary>
    private static bool ShouldProjectPackageJob(
        GamePackageInstallationStatus installation,
        DateTimeOffset nowUtc)
    {
        if (installation.State == GamePackageInstallationState.Installing) return true;
        if (installation.State is not (GamePackageInstallationState.Installed or GamePackageInstallationState.Failed))
            return false;
        var updatedAt = installation.CompletedAtUtc ?? installation.UpdatedAtUtc;
        return updatedAt != default &&
            updatedAt <= nowUtc + TimeSpan.FromMinutes(5) &&
            nowUtc - updatedAt <= PackageJobRetention;
    }

    /// <summary>
    /// Falls back when the redacted message is empty or looks like a file path, meaning it contains
    /// a slash or backslash or begins with a letter and a colon. "D:data" triggers the last test.
    /// </summary>
    private static string ProjectPackageJobMessage(
        string? message,
        string fallback,
        IReadOnlyCollection<string> secrets)
    {
        var bounded = BoundedWithoutSecrets(message, 256, secrets);
        return bounded.Length == 0 ||
            bounded.Contains('\\', StringComparison.Ordinal) ||
            bounded.Contains('/', StringComparison.Ordinal) ||
            (bounded.Length >= 3 && char.IsAsciiLetter(bounded[0]) && bounded[1] == ':')
            ? fallback
            : bounded;
    }
    /// <summary>
    /// Mods need portal 1.0.36 or later within major version 1.
    /// </summary>
    internal static bool SupportsMods(string? portalVersion) =>
        Version.TryParse(portalVersion, out var version) &&
        version.Major == 1 && version >= new Version(1, 0, 36);

    internal static bool SupportsPlayerPages(string? portalVersion) =>
        Version.TryParse(portalVersion, out var version) &&
        version.Major == 1 && version >= PlayerPagesMinimumPortalVersion;

    /// <summary>
    /// Returns null when mods are unsupported, there is no player data, or the token fails the
    /// coordinator's token check. Each mod list is capped at 60 entries, and mod links go through
    /// ProjectPlayerPageLink.
    /// </summary>
    internal static RemotePortalPlayerPageSnapshot? ProjectPlayerPage(
        string token, string serverName, ServerModsResult result, ServerModClientPackResult? pack,
        IReadOnlyCollection<string> secrets)
    {
        if (!result.IsSupported || result.Players is not { } players || !ServerModCoordinator.IsPlayerPageToken(token)) return null;
        string Project(string value, int maximum) => BoundedWithoutSecrets(value, maximum, secrets);
        RemotePortalPlayerModSnapshot ProjectPublic(ServerModItem mod) => new(
            Project(mod.Title, 100), Project(mod.VersionNumber, 64), ProjectPlayerPageLink(mod.ProjectUrl));
        var requiredMods = players.Required.Take(MaximumPortalMods).Select(ProjectPublic).ToArray();
        var optionalMods = players.Optional.Take(MaximumPortalMods).Select(ProjectPublic).ToArray();
        var serverOnly = players.ServerOnly.Take(MaximumPortalMods).Select(title => Project(title, 100)).ToArray();
        var collection = players.CollectionUrl;
        // The collection URL is sent unchanged when it passes the prefix and length test, and
        // dropped otherwise.
        var collectionLink = collection is not null && ProjectPlayerPageLink(collection).Length > 0 ? collection : null;
        // The pack name and base64 content are set together, only for content between one byte and
        // 24 KiB.
        var packName = pack is { Content.Length: > 0 and <= MaximumPortalClientPackBytes } ? pack.FileName : null;
        var packBytes = pack is { Content.Length: > 0 and <= MaximumPortalClientPackBytes }
            ? Convert.ToBase64String(pack.Content) : null;
        return new RemotePortalPlayerPageSnapshot(
            token, Project(serverName, 128), Project(players.Summary, 400),
            requiredMods, optionalMods, serverOnly, collectionLink, packName, packBytes);
    }

    /// <summary>
    /// Returns null when mods are unsupported. The staged list is shown instead of the installed
    /// list when one exists, capped at 60.
    /// </summary>
    internal static RemotePortalModsSnapshot? ProjectMods(
        ServerModsResult result,
        IReadOnlyCollection<string> secrets)
    {
        if (!result.IsSupported) return null;
        string Project(string value, int maximum) => BoundedWithoutSecrets(value, maximum, secrets);
        // A mod's link is kept only for one fixed project-page prefix, bounded to 120 characters.
        // Otherwise it is empty.
        RemotePortalModSnapshot ProjectMod(ServerModItem mod) => new(
            Project(mod.Title, 100),
            Project(mod.VersionNumber, 64),
            mod.Enabled,
            mod.ClientSide == ModSideRequirement.Required,
            BoundedWithoutSecretsOrNull(mod.UpdateVersionNumber, 64, secrets),
            mod.ProjectUrl.StartsWith("https://modrinth.com/mod/", StringComparison.Ordinal)
                ? Bounded(mod.ProjectUrl, 120)
                : string.Empty);
        // Pending work is described only when a pending apply exists, including whether it is a
        // rollback.
        RemotePortalModWaitingSnapshot? waiting = result.PendingApply is { } pending
            ? new RemotePortalModWaitingSnapshot(
                pending.Timing.ToString(),
                pending.IsRollback,
                Project(pending.WaitingFor, 160))
            : null;
        // File problems are sent as counts only: unknown files, plus changed and missing files
        // added together. Lists are capped: 20 pending changes, five problems, ten restore points
        // with ten titles each, and five history items with five changes each.
        return new RemotePortalModsSnapshot(
            Project(result.LoaderDisplayName, MaximumPortalMods),
            Project(result.GameVersion, 32),
            result.Generation,
            (result.Staged ?? result.Mods).Take(MaximumPortalMods).Select(ProjectMod).ToArray(),
            result.PendingChanges.Take(MaximumJobs).Select(change => Project(change, 160)).ToArray(),
            result.Problems.Take(5).Select(problem => Project(problem, 200)).ToArray(),
            result.UnknownFiles.Count,
            result.ChangedFiles.Count + result.MissingFiles.Count,
            waiting,
            BoundedWithoutSecretsOrNull(result.ProgressMessage, 160, secrets),
            BoundedOrNull(result.RecoveryRestorePointId, 64),
            result.RestorePoints.Take(10).Select(point => new RemotePortalModRestorePointSnapshot(
                Bounded(point.Id, 64),
                point.CreatedAtUtc,
                Project(point.Label, MaximumPortalMods),
                point.ModTitles.Take(10).Select(title => Project(title, 100)).ToArray(),
                point.HasWorldBackup)).ToArray(),
            result.History.Take(5).Select(item => new RemotePortalModHistorySnapshot(
                item.StartedAtUtc,
                Project(item.RequestedBy, 32),
                item.IsRollback,
                item.Outcome.ToString(),
                item.Changes.Take(5).Select(change => Project(change, 160)).ToArray(),
                BoundedWithoutSecretsOrNull(item.Detail, 300, secrets))).ToArray());
    }
    /// <summary>
    /// World rollback needs portal 1.0.44 or later within major version 1.
    /// </summary>
    internal static bool SupportsWorldRollback(string? portalVersion) =>
        Version.TryParse(portalVersion, out var version) && version.Major == 1 && version >= new Version(1, 0, 44);

    /// <summary>
    /// Language support needs portal 1.0.45 or later within major version 1.
    /// </summary>
    internal static bool SupportsLanguage(string? portalVersion) =>
        Version.TryParse(portalVersion, out var version) && version.Major == 1 && version >= new Version(1, 0, 45);

    /// <summary>
    /// Adds a translation dictionary from English text found in the snapshot to Spanish. The portal
    /// can swap strings without receiving a translated copy of every field.
    /// </summary>
    internal static RemotePortalSnapshot WithLanguage(
        RemotePortalSnapshot snapshot,
        string? language,
        CatalogTranslator? spanish,
        IReadOnlyCollection<string> secrets)
    {
        // After normalization, any language other than Spanish, or a missing catalog, just sets
        // the language tag and clears translations.
        language = UiLanguageSetting.Normalize(language);
        if (language != "es" || spanish is null)
        {
            return snapshot with { UiLanguage = language, Translations = null };
        }

        // Serializes the snapshot without its language fields and artwork, so base64 pictures are
        // never walked and earlier translations aren't fed back in.
        var json = JsonSerializer.SerializeToNode(
            snapshot with { UiLanguage = null, Translations = null, PackageArtwork = null },
            PeldedexJson.Options)!;
        var pairs = new Dictionary<string, string>(StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var bytes = 0;
        var full = false;
        // Depth-first walk over the JSON tree. It stops everywhere once the pair or byte limit is
        // reached.
        void Visit(JsonNode? current, string? property)
        {
            if (full || current is null) return;
            switch (current)
            {
                case JsonObject map:
                    // An object flagged IsPassword is skipped whole, so a password value is never
                    // sent for translation.
                    if (map["IsPassword"] is JsonValue passwordValue &&
                        passwordValue.TryGetValue<bool>(out var isPassword) && isPassword)
                    {
                        return;
                    }
                    foreach (var (childProperty, node) in map)
                    {
                        if (UntranslatedPortalProperties.Contains(childProperty) ||
                            childProperty.EndsWith("PlayerNames", StringComparison.Ordinal) ||
                            childProperty.EndsWith("Utc", StringComparison.Ordinal) ||
                            childProperty.EndsWith("At", StringComparison.Ordinal))
                        {
                            continue;
                        }
                        Visit(node, childProperty);
                    }
                    break;
                case JsonArray values:
                    // Array items are visited with the parent property name.
                    foreach (var value in values) Visit(value, property);
                    break;
                // Only string values are considered. Numbers, booleans and nulls fall through the
                // switch.
                case JsonValue value when value.TryGetValue<string>(out var text):
                    // Strings are skipped when blank, longer than 400 characters, letter-free,
                    // already seen, or containing a redaction value. They are marked seen before
                    // translation, so each distinct string is tried once.
                    if (string.IsNullOrWhiteSpace(text) || text.Length > MaximumPortalTranslationLength ||
                        !text.Any(char.IsLetter) || !seen.Add(text) ||
                        secrets.Any(secret => !string.IsNullOrEmpty(secret) && text.Contains(secret, StringComparison.Ordinal)))
                    {
                        break;
                    }
                    var suggestion = spanish.Translate(text);
                    // Unchanged or very long translations aren't sent. The portal keeps the
                    // original text.
                    if (string.Equals(suggestion, text, StringComparison.Ordinal) || suggestion.Length > 800) break;
                    var pairBytes = Encoding.UTF8.GetByteCount(text) + Encoding.UTF8.GetByteCount(suggestion);
                    // Hitting either limit sets full, and the walk stops, so later strings aren't
                    // tried even if they would fit.
                    if (pairs.Count >= MaximumPortalTranslations ||
                        bytes + pairBytes > MaximumPortalTranslationBytes)
                    {
                        full = true;
                        break;
                    }
                    pairs[text] = suggestion;
                    bytes += pairBytes;
                    break;
            }
        }
        Visit(json, null);
        // Translations are null rather than empty when nothing was translated.
        return snapshot with
        {
            UiLanguage = language,
            Translations = pairs.Count == 0 ? null : pairs
        };
    }

    /// <summary>
    /// Returns null when rollback is unsupported. When it is enabled, valid point ids are kept, the
    /// 12 newest are taken and returned oldest first: 15 points give the newest 12 in ascending
    /// time. When it is disabled, the list is empty.
    /// </summary>
    internal static RemotePortalWorldRollbackSnapshot? ProjectWorldRollback(
        WorldRollbackStatusResult status,
        IReadOnlyCollection<string> secrets)
    {
        if (!status.Supported) return null;
        return new RemotePortalWorldRollbackSnapshot(
            status.Enabled,
            BoundedWithoutSecrets(status.Detail, 256, secrets),
            status.Enabled
                ? status.Points
                    .Where(point => WorldRollbackPointStore.IsPointId(point.PointId))
                    .OrderByDescending(point => point.CapturedAtUtc)
                    .Take(MaximumPortalRollbackPoints)
                    .OrderBy(point => point.CapturedAtUtc)
                    .Select(point => new RemotePortalWorldRollbackPointSnapshot(point.PointId, point.CapturedAtUtc))
                    .ToArray()
                : []);
    }

    /// <summary>
    /// Server groups, and with them artwork, need portal 1.0.43 or later within major version 1.
    /// </summary>
    internal static bool SupportsServerGroups(string? portalVersion) =>
        Version.TryParse(portalVersion, out var version) && version.Major == 1 && version >= new Version(1, 0, 43);

    /// <summary>
    /// Adds pictures in candidate order, skipping invalid ones and repeated package ids. The whole
    /// snapshot is re-serialized after each addition. The first picture that takes it past the
    /// limit is removed and adding stops, so later, smaller pictures aren't tried.
    /// </summary>
    internal static RemotePortalSnapshot WithPackageArtwork(
        RemotePortalSnapshot snapshot,
        IReadOnlyList<KeyValuePair<string, string>> candidates,
        int maximumSnapshotBytes = MaximumSnapshotBytesWithArtwork)
    {
        if (candidates.Count == 0) return snapshot;
        var pictures = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (packageId, pictureBase64) in candidates)
        {
            if (!IsBoundedPngBase64(pictureBase64) || pictures.ContainsKey(packageId)) continue;
            pictures[packageId] = pictureBase64;
            if (JsonSerializer.SerializeToUtf8Bytes(
                snapshot with { PackageArtwork = pictures }, PeldedexJson.Options).Length > maximumSnapshotBytes)
            {
                pictures.Remove(packageId);
                break;
            }
        }
        return pictures.Count == 0 ? snapshot : snapshot with { PackageArtwork = pictures };
    }

    /// <summary>
    /// The artwork cache needs portal 1.0.46 or later within major version 1.
    /// </summary>
    internal static bool SupportsArtworkCache(string? portalVersion) =>
        Version.TryParse(portalVersion, out var version) && version.Major == 1 && version >= new Version(1, 0, 46);

    /// <summary>
    /// Starts the candidate list at the rotation offset, wrapping around, and reports where the
    /// next build should start. With three candidates and rotation −1, the offset is 2 and the
    /// order is c2, c0, c1. If c2 and c0 fit, the next start is (2+2)%3 = 1.
    /// </summary>
    internal static RemotePortalSnapshot WithRotatedPackageArtwork(
        RemotePortalSnapshot snapshot,
        IReadOnlyList<KeyValuePair<string, string>> candidates,
        int rotation,
        out int nextRotation,
        int maximumSnapshotBytes = MaximumSnapshotBytesWithArtwork)
    {
        // With no candidates, the rotation resets to zero.
        if (candidates.Count == 0)
        {
            nextRotation = 0;
            return snapshot;
        }
        // Normalizes any int, including a negative one, to 0..Count−1.
        var offset = ((rotation % candidates.Count) + candidates.Count) % candidates.Count;
        var ordered = candidates.Skip(offset).Concat(candidates.Take(offset)).ToList();
        var projected = WithPackageArtwork(snapshot, ordered, maximumSnapshotBytes);
        // Counts pictures up to the last candidate that fit. It is zero when none fit.
        var picturedCount = projected.PackageArtwork is { } pictures
            ? ordered.FindLastIndex(candidate => pictures.ContainsKey(candidate.Key)) + 1
            : 0;
        // Advances by at least one, so a picture too large to fit doesn't block the rotation
        // forever.
        nextRotation = (offset + Math.Max(1, picturedCount)) % candidates.Count;
        return projected;
    }

    /// <summary>
    /// Accepts only non-empty base64 within the character limit whose length is a multiple of four.
    /// The decoded size must be between 33 and 32768 bytes, and the first eight bytes must match a
    /// fixed header.
    /// </summary>
    internal static bool IsBoundedPngBase64(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > MaximumPortalArtworkBase64Characters ||
            value.Length % 4 != 0) return false;
        // Four base64 characters decode to at most three bytes, so this buffer holds the full
        // result.
        Span<byte> bytes = stackalloc byte[value.Length / 4 * 3];
        return Convert.TryFromBase64String(value, bytes, out var written) &&
            written is >= 33 and <= 32_768 &&
            bytes[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
    }

    /// <summary>
    /// Returns null unless empty-host sleep is enabled. An empty blocker subject becomes null.
    /// </summary>
    internal static RemotePortalEmptySleepSnapshot? ProjectEmptySleep(EmptySleepStatus? status) =>
        status is { Enabled: true }
            ? new RemotePortalEmptySleepSnapshot(
                status.Phase.ToString(),
                status.DelayMinutes,
                status.SleepAtUtc,
                status.CountdownStartedUtc,
                status.Blocker.ToString(),
                Bounded(status.BlockerSubject, 80) is { Length: > 0 } subject ? subject : null,
                status.LastPlayerLeftUtc,
                status.WaitingForFirstPlayer)
            : null;

    /// <summary>
    /// Activity history needs portal 1.0.47 or later within major version 1.
    /// </summary>
    internal static bool SupportsActivityHistory(string? portalVersion) =>
        Version.TryParse(portalVersion, out var version) && version.Major == 1 && version >= new Version(1, 0, 47);

    /// <summary>
    /// Chooses how many ordered jobs to send. The first 20 are always kept, even when they alone
    /// exceed the ceiling. Beyond that, it binary-searches for the largest count, up to 116, whose
    /// serialized snapshot fits.
    /// </summary>
    internal static RemotePortalSnapshot WithActivityHistory(
        RemotePortalSnapshot snapshot,
        IReadOnlyList<RemotePortalJobSnapshot> orderedJobs,
        int maximumSnapshotBytes = MaximumSnapshotBytesWithHistory)
    {
        RemotePortalSnapshot With(int count) => snapshot with
        {
            Jobs = orderedJobs.Take(count).ToArray()
        };
        bool Fits(int count) =>
            JsonSerializer.SerializeToUtf8Bytes(With(count), PeldedexJson.Options).Length <= maximumSnapshotBytes;

        var minimum = orderedJobs.Take(MaximumJobs).ToList();
        // With 20 or fewer jobs, all are sent without measuring.
        if (orderedJobs.Count <= minimum.Count) return snapshot with { Jobs = minimum };

        var low = minimum.Count;
        var high = Math.Min(orderedJobs.Count, MaximumPortalHistoryJobs);
        while (low < high)
        {
            // The midpoint rounds up, so low always moves and the loop ends. For example, with 50
            // jobs it tries 35, then 43 if 35 fits, and so on.
            var midpoint = low + ((high - low + 1) / 2);
            if (Fits(midpoint)) low = midpoint; else high = midpoint - 1;
        }
        return With(low);
    }

    /// <summary>
    /// Stopped-server restore needs portal 1.0.34 or later within major version 1.
    /// </summary>
    internal static bool SupportsStoppedRestore(string? portalVersion) =>
        Version.TryParse(portalVersion, out var version) && version.Major == 1 && version >= new Version(1, 0, 34);

    /// <summary>
    /// Accepts a bare zip file name of at most 240 characters with no control or invalid file-name
    /// characters, no colon or slash of either kind, and no root. It must also equal its own file
    /// name. "world.zip" passes, while "a/b.zip" and "C:x.zip" fail.
    /// </summary>
    internal static bool IsSafeDirectChildBackupId(string value) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.Length <= 240 &&
        value.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) &&
        !value.Any(char.IsControl) &&
        value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
        !Path.IsPathRooted(value) &&
        !value.Contains(':', StringComparison.Ordinal) &&
        !value.Contains('/', StringComparison.Ordinal) &&
        !value.Contains('\\', StringComparison.Ordinal) &&
        string.Equals(Path.GetFileName(value), value, StringComparison.Ordinal);

    /// <summary>
    /// Reads the max-players setting as plain digits, with no sign or whitespace, and accepts 1 to
    /// 100000. "+5" or "0" give null.
    /// </summary>
    private static int? GetMaximumPlayers(IReadOnlyList<EditableServerSetting>? settings) =>
        int.TryParse(settings?.FirstOrDefault(setting => string.Equals(
            setting.Id, "max-players", StringComparison.Ordinal))?.Value,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var value) && value is >= 1 and <= 100000 ? value : null;

    /// <summary>
    /// Names are sent only when the roster is marked reliable. Otherwise the list is empty.
    /// </summary>
    internal static IReadOnlyList<string> ProjectPlayerNames(
        PlayerActivitySnapshot? activity,
        IReadOnlyCollection<string> secrets) =>
        activity is { HasReliableRoster: true }
            ? ProjectCurrentPlayerNames(
                activity.OnlinePlayerNames, activity.OnlineSinceUtc, secrets, DateTimeOffset.UtcNow)
            : [];

    /// <summary>
    /// Redacts and bounds each name, drops empty results and case-insensitive duplicates, sorts,
    /// takes 64 and formats them. An online-since time is looked up by the unredacted name and
    /// added as a duration only when it isn't in the future.
    /// </summary>
    internal static IReadOnlyList<string> ProjectCurrentPlayerNames(
        IReadOnlyList<string> names,
        IReadOnlyDictionary<string, DateTimeOffset> onlineSinceUtc,
        IReadOnlyCollection<string> secrets,
        DateTimeOffset now) =>
        names.Select(name => new
            {
                Original = name,
                Bounded = BoundedWithoutSecrets(name, MaximumPortalHistoryJobs, secrets)
            })
            .Where(name => name.Bounded.Length > 0)
            .DistinctBy(name => name.Bounded, StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name.Bounded, StringComparer.OrdinalIgnoreCase)
            .Take(64)
            .Select(name => PlayerDisplayNames.Format(name.Bounded) +
                (onlineSinceUtc is not null &&
                 onlineSinceUtc.TryGetValue(name.Original, out var cachedSince) && cachedSince <= now
                    ? " · " + ServerTilePresentation.TimeOn(now - cachedSince)
                    : ""))
            .ToArray();

    /// <summary>
    /// Like the current-name projection but without durations, bounding each name to 128
    /// characters.
    /// </summary>
    private static IReadOnlyList<string> ProjectPlayerNames(
        IReadOnlyList<string> names,
        IReadOnlyCollection<string> secrets) =>
        names.Select(name => BoundedWithoutSecrets(name, 128, secrets))
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Take(64)
            .Select(PlayerDisplayNames.Format)
            .ToArray();

    /// <summary>
    /// Maintenance means the server is stopping or a package install is in progress.
    /// </summary>
    private static bool IsMaintenanceActive(
        ServerState state,
        GamePackageInstallationState? installationState) =>
        state == ServerState.Stopping ||
        installationState == GamePackageInstallationState.Installing;

    /// <summary>
    /// Installing and Failed take precedence. A stopping server otherwise shows Updating. For
    /// example, state Stopping with status Failed gives "Failed".
    /// </summary>
    private static string FormatMaintenanceStatus(
        ServerState state,
        GamePackageInstallationState? installationState) =>
        installationState switch
        {
            GamePackageInstallationState.Installing => "Installing",
            GamePackageInstallationState.Failed => "Failed",
            _ when state == ServerState.Stopping => "Updating",
            _ => "Idle"
        };
    private static string FormatMaintenanceMessage(GamePackageInstallationState? installationState) =>
        installationState switch
        {
            GamePackageInstallationState.Installing => "Package installation is in progress.",
            GamePackageInstallationState.Failed => "Package operation failed; review it locally.",
            _ => string.Empty
        };
    /// <summary>
    /// Stopped and Running get portal wording. Other states use their enum names.
    /// </summary>
    private static string FormatStatus(ServerState state) =>
        state switch
        {
            ServerState.Stopped => "Offline",
            ServerState.Running => "Online",
            _ => state.ToString()
        };

    /// <summary>
    /// Null when the total is missing or non-positive. For example, 16 GiB total with 4 GiB
    /// available gives 75.0. The result is clamped to 0–100.
    /// </summary>
    private static double? CalculateUsedPercent(long? totalBytes, long? availableBytes) =>
        totalBytes is > 0 && availableBytes is { } available
            ? Math.Round(Math.Clamp((totalBytes.Value - available) * 100d / totalBytes.Value, 0d, 100d), 1)
            : null;

    /// <summary>
    /// Negative byte counts become zero before conversion to MiB with one decimal.
    /// </summary>
    private static double? RoundBytesAsMegabytes(long? bytes) =>
        bytes is { } value ? Math.Round(Math.Max(0L, value) / 1024d / 1024d, 1) : null;

    /// <summary>
    /// Receive and send are combined into one MiB-per-second figure with three decimals. A missing
    /// side counts as zero, and negatives are clamped. For example, 1048576 received and null sent
    /// gives 1.0. It is null only when both are missing.
    /// </summary>
    private static double? RoundBytesPerSecondAsMegabytes(
        double? receiveBytesPerSecond,
        double? sendBytesPerSecond) =>
        receiveBytesPerSecond is null && sendBytesPerSecond is null
            ? null
            : Math.Round(
                (Math.Max(0d, receiveBytesPerSecond ?? 0d) + Math.Max(0d, sendBytesPerSecond ?? 0d)) /
                    1024d / 1024d,
                3);

    private static double? Round(double? value, int digits) => value is { } number ? Math.Round(number, digits) : null;

    /// <summary>
    /// Sums as long with negatives treated as zero, then caps at int.MaxValue, so many large counts
    /// can't overflow.
    /// </summary>
    private static int SaturatingSum(IEnumerable<int> values) => (int)Math.Min(values.Aggregate(
        0L, (current, value) => current + Math.Max(0, value)), int.MaxValue);

    /// <summary>
    /// Uses the informational version without its "+" suffix, so "1.2.3+abc" becomes "1.2.3". It
    /// falls back to the assembly's three-part version, then "unknown".
    /// </summary>
    private static string GetManagerVersion()
    {
        var version = typeof(RemotePortalSnapshotBuilder).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+', 2)[0]
            ?? typeof(RemotePortalSnapshotBuilder).Assembly.GetName().Version?.ToString(3)
            ?? "unknown";
        return Bounded(version, 32);
    }

    /// <summary>
    /// Invariant 12-hour format: 13:00 becomes "1:00 PM".
    /// </summary>
    private static string FormatLocalTime(TimeOnly value) => value.ToString("h:mm tt", CultureInfo.InvariantCulture);
    /// <summary>
    /// Null gives "n/a", and negative values show as "0m". Otherwise: 1 day 2 hours 3 minutes gives
    /// "1d 2h 3m", 90 minutes gives "1h 30m", and 45 minutes gives "45m".
    /// </summary>
    private static string FormatUptime(TimeSpan? value)
    {
        if (value is null) return "n/a";
        var uptime = value.Value < TimeSpan.Zero ? TimeSpan.Zero : value.Value;
        return uptime.TotalDays >= 1
            ? $"{(int)uptime.TotalDays}d {uptime.Hours}h {uptime.Minutes}m"
            : uptime.TotalHours >= 1
                ? $"{(int)uptime.TotalHours}h {uptime.Minutes}m"
                : $"{uptime.Minutes}m";
    }

    /// <summary>
    /// Removes control characters, trims, then truncates. "  ab\ncd  " becomes "abcd". Null becomes
    /// an empty string.
    /// </summary>
    private static string Bounded(string? value, int maximumLength)
    {
        var text = new string((value ?? string.Empty).Where(character => !char.IsControl(character)).ToArray()).Trim();
        return text.Length <= maximumLength ? text : text[..maximumLength];
    }

    private static string? BoundedOrNull(string? value, int maximumLength)
    {
        var result = Bounded(value, maximumLength);
        return result.Length == 0 ? null : result;
    }

    /// <summary>
    /// Uses the game adapter's projection when it finds an identifier. Otherwise it falls back to
    /// the package's declared identifier kind and label with an empty value. It is null when the
    /// package declares none.
    /// </summary>
    internal static RemotePortalJoinIdentifier? ProjectJoinIdentifier(
        ServerProfile profile, ServerTelemetryResult? telemetry,
        IReadOnlyCollection<string> secrets)
    {
        var id = Peldedex.Service.GameAdapters.JoinIdentifierProjection.Project(profile, telemetry, secrets);
        if (id is not null)
            return new RemotePortalJoinIdentifier(id.Kind.ToString(), id.Label, id.Value);
        if (profile.Package.ConnectionIdentifierKind is not { } fallback) return null;
        return new RemotePortalJoinIdentifier(
            fallback.ToString(), GameAdapterConnectionIdentifiers.Label(fallback), string.Empty);
    }

    /// <summary>
    /// Null settings give an empty list.
    /// </summary>
    internal static IReadOnlyList<RemotePortalServerSettingSnapshot> ProjectRemoteSettings(
        IReadOnlyList<EditableServerSetting>? settings,
        IReadOnlyCollection<string> secrets)
    {
        if (settings is null) return [];
        // The pipeline applies these steps in order. It keeps passwords only when the policy
        // allows them, and only well-shaped ids. Ids already starting with "port." or "setting."
        // are kept only for package-declared network ports, which get rehashed. Values over 512
        // characters, with control characters, or (for non-passwords) containing a redaction value
        // are dropped. Settings are ordered passwords, then ports, then the rest. Package-declared
        // ports and three named package ports get hashed ids. Any id shared case-insensitively is
        // dropped entirely, and ten are taken.
        return settings
            .Where(setting => !setting.IsPassword || RemotePortalSettingPolicy.IsAllowedPassword(setting.Id))
            .Where(setting => RemotePortalSettingPolicy.IsValidIdShape(setting.Id))
            .Where(setting => (!setting.Id.StartsWith("port.", StringComparison.OrdinalIgnoreCase) &&
                !setting.Id.StartsWith("setting.", StringComparison.OrdinalIgnoreCase)) ||
                (setting.IsPackageDeclared && setting.IsNetworkPort))
            .Where(setting => setting.Value.Length <= 512 && !setting.Value.Any(char.IsControl))
            .Where(setting => setting.IsPassword || !secrets.Any(secret => setting.Value.Contains(secret, StringComparison.Ordinal)))
            .OrderBy(setting => setting.IsPassword ? 0 : setting.IsNetworkPort ? 1 : 2)
            .Select(setting => (Setting: setting, Id: (setting.IsPackageDeclared && setting.IsNetworkPort)
                ? RemotePortSettingId(setting.Id)
                : (setting.IsPackageDeclared &&
                      setting.Id is "game-port" or
                                   "query-port" or
                                   "direct-connection-port")
                    ? RemoteNonPortSettingId(setting.Id)
                    : setting.Id))
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1)
            .Select(group => group.Single())
            .Take(10)
            .Select(item => item.Setting with { Id = item.Id })
            .Select(setting =>
            {
                var id = Bounded(setting.Id, 64);
                var label = Bounded(setting.DisplayName, 96);
                var detail = BoundedWithoutSecrets(setting.HelpText, 512, secrets);
                var kind = Bounded(setting.Kind.ToString(), 32);
                // Password values are bounded without the redaction check, so an allowed password
                // keeps its value.
                var value = setting.IsPassword ? Bounded(setting.Value, 512) : BoundedWithoutSecrets(setting.Value, 512, secrets);
                var minimum = setting.Minimum;
                var maximum = setting.Maximum;
                // Every setting is sent as not finite and with the fixed read-only reason.
                var finite = false;
                var readOnlyReason = RemoteSettingsReadOnlyReason;
                var isPassword = setting.IsPassword;
                // The display value and directory choices come from the shared presentation
                // helpers, which receive the redaction list.
                var selectedValue = ServerSettingChoicePresentation.SelectDisplayValue(setting, secrets);
                var choicesOnly = setting.ChoicesOnly;
                var choices = ServerSettingChoicePresentation.SelectDirectoryChoices(setting, secrets)?
                    .Select(choice => new RemotePortalSettingChoiceSnapshot(choice.Value, choice.Label))
                    .ToArray();
                return new RemotePortalServerSettingSnapshot(
                    id,
                    label,
                    detail,
                    kind,
                    value,
                    minimum,
                    maximum,
                    finite,
                    readOnlyReason,
                    isPassword,
                    selectedValue,
                    choicesOnly,
                    choices);
            })
            .ToArray();
    }

    /// <summary>
    /// Replaces a port setting id with "port." plus the first 32 lowercase hex digits of the
    /// SHA-256 of its UTF-8 text. The same id always maps to the same value.
    /// </summary>
    internal static string RemotePortSettingId(string originalId) =>
        "port." + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(originalId)))[..32];

    /// <summary>
    /// Same hashing as port ids, with the "setting." prefix.
    /// </summary>
    internal static string RemoteNonPortSettingId(string originalId) =>
        "setting." + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(originalId)))[..32];

    private static string BoundedWithoutSecrets(string? value, int maximumLength, IReadOnlyCollection<string> secrets)
    {
        // Redaction removes the complete field value rather than trying to scrub a phrase.
        if (value is not null && secrets.Any(secret => value.Contains(secret, StringComparison.Ordinal))) return string.Empty;
        return Bounded(value, maximumLength);
    }

    /// <summary>
    /// Unlike BoundedWithoutSecrets, this returns null rather than an empty string when the name
    /// contains a redaction value.
    /// </summary>
    internal static string? ProjectWorldDisplay(string? value, IReadOnlyCollection<string> secrets) =>
        value is null || secrets.Any(secret => value.Contains(secret, StringComparison.Ordinal))
            ? null
            : Bounded(value, 128);

    /// <summary>
    /// Null replaces the empty result, so both a redacted value and an empty one become null.
    /// </summary>
    private static string? BoundedWithoutSecretsOrNull(string? value, int maximumLength, IReadOnlyCollection<string> secrets)
    {
        var bounded = BoundedWithoutSecrets(value, maximumLength, secrets);
        return bounded.Length == 0 ? null : bounded;
    }
}
