/*
 * Builds one read-only Remote Portal snapshot of this host: its schedule, up to 16 managed
 * servers, recent jobs, backup catalogs, performance and player statistics, port tests and Managed
 * Ports status. BuildAsync reads the portal version and host power status first, then visits each
 * listed server inside its own try block, so one server that fails is logged and skipped instead
 * of failing the whole snapshot. While doing this it records each projected server's secret
 * strings in profileSecretsById. Activity jobs, performance and statistics are built afterwards
 * and use that map both to filter out secrets and to decide which servers may appear. The static
 * helpers strip control characters, cap lengths, drop any text containing a secret and format
 * units. Optional sources that fail are logged by exception type only and left empty or null,
 * while cancellation still propagates.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Power;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.Runtime;
using Peldedex.Core.Networking;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Persistence;

namespace Peldedex.Service;

/// <summary>
/// Gathers snapshot data from several coordinators and stores. It holds no mutable state of its
/// own, so each BuildAsync call works only from fresh reads.
/// </summary>
internal sealed class RemotePortalSnapshotBuilder
{
    /// <summary>
    /// The same reason text is put on each server snapshot and on each projected setting.
    /// </summary>
    private const string RemoteSettingsReadOnlyReason = "Remote Portal settings are display-only. Change settings in Peldedex Desktop.";
    /// <summary>
    /// A completed or failed package job whose terminal time is more than this long before "now" is
    /// no longer projected (see ShouldProjectPackageJob).
    /// </summary>
    internal static readonly TimeSpan PackageJobRetention = TimeSpan.FromDays(7);

    private readonly CoreKeeperSupervisor _supervisor;
    private readonly PerformanceHistoryCoordinator _performanceCoordinator;
    private readonly ServerManagementCoordinator _managementCoordinator;
    private readonly GamePackageInstallationStatusStore _installationStatusStore;
    private readonly CoreKeeperBackupCoordinator _backupCoordinator;
    private readonly HostPowerCoordinator _hostPowerCoordinator;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<RemotePortalSnapshotBuilder> _logger;
    /// <summary>
    /// When this is null, ExternalPortTests stays an empty list.
    /// </summary>
    private readonly RemotePortalCoordinator? _remotePortalCoordinator;
    /// <summary>
    /// When this is null, no save-operation activity jobs are projected.
    /// </summary>
    private readonly PeldedexActivityStore? _activityStore;
    /// <summary>
    /// When this is null, the snapshot's ManagedPorts is null.
    /// </summary>
    private readonly ManagedPortsCoordinator? _managedPorts;
    /// <summary>
    /// When this is null, supportsStoppedRestore stays false, so no backup catalog offers restore.
    /// </summary>
    private readonly RemotePortalStateStore? _portalStateStore;
    /// <summary>
    /// Caps on servers visited and projected, jobs in the final list, and backups per server
    /// catalog.
    /// </summary>
    internal const int MaximumServers = 16;
    internal const int MaximumJobs = 20;
    internal const int MaximumBackupsPerServer = 5;

    public RemotePortalSnapshotBuilder(
        CoreKeeperSupervisor supervisor,
        PerformanceHistoryCoordinator performanceCoordinator,
        ServerManagementCoordinator managementCoordinator,
        GamePackageInstallationStatusStore installationStatusStore,
        CoreKeeperBackupCoordinator backupCoordinator,
        HostPowerCoordinator hostPowerCoordinator,
        TimeProvider timeProvider,
        ILogger<RemotePortalSnapshotBuilder> logger,
        RemotePortalCoordinator? remotePortalCoordinator = null,
        PeldedexActivityStore? activityStore = null,
        ManagedPortsCoordinator? managedPorts = null,
        RemotePortalStateStore? portalStateStore = null)
    {
        _supervisor = supervisor; _performanceCoordinator = performanceCoordinator;
        _managementCoordinator = managementCoordinator; _installationStatusStore = installationStatusStore;
        _backupCoordinator = backupCoordinator; _hostPowerCoordinator = hostPowerCoordinator;
        _timeProvider = timeProvider; _logger = logger; _remotePortalCoordinator = remotePortalCoordinator;
        _activityStore = activityStore; _managedPorts = managedPorts; _portalStateStore = portalStateStore;
    }

    /// <summary>
    /// Produces the snapshot. Only the server listing and cancellation can make this call fail.
    /// Every other source is read inside a try and degrades to a default, null or empty value when
    /// it fails.
    /// </summary>
    public async Task<RemotePortalSnapshot> BuildAsync(CancellationToken cancellationToken)
    {
        // A single timestamp is used for the portal state read, package job retention and
        // GeneratedAt, so all of them refer to the same moment.
        var now = _timeProvider.GetUtcNow();
        // Stays false unless the stored portal version is known and new enough. Restore is then
        // disabled for every catalog.
        bool supportsStoppedRestore = false;
        if (_portalStateStore is not null)
        {
            // The filter excludes OperationCanceledException, so cancellation propagates while any
            // other failure only leaves restore unsupported.
            try
            {
                var state = await _portalStateStore.GetAsync(now, cancellationToken).ConfigureAwait(false);
                supportsStoppedRestore = SupportsStoppedRestore(state.PortalVersion);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                _logger.LogWarning("Remote Portal restore capability metadata is unavailable ({ExceptionType})", error.GetType().Name);
            }
        }
        HostPowerStatus? power = null;
        // A null power status later selects the schedule defaults in the snapshot initializer.
        try { power = await _hostPowerCoordinator.GetStatusAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogWarning("Remote Portal snapshot could not read host schedule state ({ExceptionType})", error.GetType().Name);
        }
        // This call has no try around it, so a listing failure fails the whole build.
        var managedServers = await _supervisor.ListAsync(cancellationToken).ConfigureAwait(false);
        // Capacity is the number of servers actually visited, capped at MaximumServers.
        var servers = new List<RemotePortalServerSnapshot>(Math.Min(managedServers.Count, MaximumServers));
        var jobs = new List<RemotePortalJobSnapshot>();
        // Keyed by the hyphenated GUID string that is also used as the server id in the server,
        // job and performance snapshots.
        var backupsByProfile = new Dictionary<string, RemotePortalBackupCatalogSnapshot>(StringComparer.Ordinal);
        // An entry is filled only for servers that get past profile loading and the schema-2
        // summary check. Later sections treat missing entries as servers that must not appear.
        var profileSecretsById = new Dictionary<Guid, string[]>();
        foreach (var row in managedServers.Take(MaximumServers))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Format "D" gives 32 lowercase hex digits with hyphens, e.g.
            // 0f8fad5b-d9cb-469f-a165-70867728950e.
            string accountId = row.ProfileId.ToString("D", CultureInfo.InvariantCulture);
            // This placeholder is written before the try, so every visited server has a catalog
            // entry with restore off even if every later read fails. It is replaced at the end of
            // the try once the catalog is read.
            backupsByProfile[accountId] = new() { SupportsRestore = false };
            try
            {
                // A failure here goes to the outer catch. The server then gets no server snapshot
                // and no secrets entry, and keeps only the placeholder catalog.
                var profile = await _supervisor.GetProfileAsync(row.ProfileId, cancellationToken).ConfigureAwait(false);
                ServerManagementSummaryResult? summary = null; IReadOnlyList<string>? activeSecrets = null;
                ServerTelemetryResult? telemetry = null;
                GamePackageInstallationStatus? installation = null;
                try
                {
                    (summary, activeSecrets, telemetry) = await _managementCoordinator
                        .GetSummaryForTrustedProjectionAsync(row.ProfileId, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    _logger.LogWarning("Remote Portal snapshot could not read package facts for a managed server ({ExceptionType})", error.GetType().Name);
                    // For schema version 2 profiles a missing summary skips the rest of this
                    // server, so the placeholder catalog is all that remains. Other profiles fall
                    // back to the listing row and supervisor telemetry.
                    if (profile.SchemaVersion == 2) continue;
                }
                // When this fails, installation stays null and no package job is added for the
                // server.
                try { installation = await _installationStatusStore.GetAsync(row.ProfileId, cancellationToken).ConfigureAwait(false); }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    _logger.LogWarning("Remote Portal snapshot could not read durable package activity for a managed server ({ExceptionType})", error.GetType().Name);
                }
                // Telemetry is read separately only when the summary call failed, because a
                // successful summary call already returned it.
                if (summary is null)
                {
                    try
                    {
                        telemetry = await _supervisor.GetTelemetrySnapshotAsync(row.ProfileId, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception error) when (error is not OperationCanceledException)
                    {
                        _logger.LogWarning("Remote Portal snapshot could not read telemetry for a managed server ({ExceptionType})", error.GetType().Name);
                    }
                }
                // Summary fields take precedence over the listing row, e.g. the summary's state,
                // desired state and package facts.
                ServerState state = summary?.Status.State ?? row.State;
                GamePackageManagementSummary? package = summary?.Package;
                bool restarting = summary?.Status.CrashRecoveryRestarting ?? false;
                // Live details count as readable while the server is Online or being restarted by
                // crash recovery.
                bool canRead = state == ServerState.Online || restarting;
                // Uses the coordinator's active secrets when available. Otherwise it takes the
                // non-empty values of profile settings whose key contains "password" in any case,
                // without duplicates. E.g. ServerPassword=abc, AdminPassword=abc, Name=x gives
                // ["abc"].
                string[] secrets = activeSecrets?.ToArray()
                    ?? profile.GameSettings.Where(setting => setting.Key.Contains("password", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrEmpty(setting.Value)).Select(setting => setting.Value).Distinct(StringComparer.Ordinal).ToArray();
                // Recording secrets here, before the server snapshot is built, puts the server in
                // the set that activity, performance and statistics projections accept.
                profileSecretsById[row.ProfileId] = secrets;
                // Each call returns a value only when the profile's identifier kind matches the
                // requested kind, so at most one of these three codes is non-null.
                string? steamInviteCode = ProjectConnectionIdentifier(GameAdapterConnectionIdentifierKind.SharedPasswordCode, profile, telemetry, secrets);
                string? directConnectCode = ProjectConnectionIdentifier(GameAdapterConnectionIdentifierKind.NumericCode, profile, telemetry, secrets);
                string? localNetworkInviteCode = ProjectConnectionIdentifier(GameAdapterConnectionIdentifierKind.ClassifiedIdentity, profile, telemetry, secrets);
                IReadOnlyList<RemotePortalServerSettingSnapshot> settings = ProjectRemoteSettings(summary?.Settings, secrets);
                // Memory is shown in MiB to one decimal, e.g. 157286400 bytes gives 150.0. Online
                // count appears only when player activity is reliable and has a count, and
                // negatives become 0. Maximum players falls back to the max-players setting.
                // Readiness is Unknown unless the server is Online, and an Online server without
                // telemetry readiness reports Starting.
                servers.Add(new(accountId,
                    BoundedWithoutSecrets(profile.DisplayName, 128, secrets),
                    Bounded(package?.PackageVersion ?? profile.Package.PackageVersion, 32),
                    restarting ? "Restarting" : FormatStatus(state), canRead,
                    summary?.Status.ProcessId, FormatUptime(telemetry?.Uptime),
                    Math.Round((telemetry?.WorkingSetBytes ?? 0L) / 1024d / 1024d, 1),
                    telemetry?.PlayerActivity is { IsReliable: true, OnlineCount: { } onlineCount }
                        ? Math.Max(0, onlineCount)
                        : null,
                    telemetry?.MaximumPlayers ?? GetMaximumPlayers(summary?.Settings),
                    ProjectPlayerNames(telemetry?.PlayerActivity, secrets),
                    ProjectWorldDisplay(telemetry?.WorldName, secrets),
                    DesiredState: (summary?.Status.DesiredState ?? row.DesiredState).ToString(),
                    UpdateProvider: Bounded(package?.UpdateProvider ?? profile.Package.Distribution.Provider.ToString(), 64),
                    InstalledSteamBuildId: BoundedOrNull(package?.InstalledSteamBuildId, 64),
                    InstalledGameVersion: BoundedOrNull(package?.GameVersion, 128),
                    LastUpdateCheckUtc: package?.LastUpdateCheckUtc,
                    IsInstallOrUpdateActive: IsMaintenanceActive(state, package?.InstallationState),
                    StatusLabel: FormatMaintenanceStatus(state, package?.InstallationState),
                    StatusMessage: FormatMaintenanceMessage(package?.InstallationState),
                    PackageId: Bounded(profile.Package.PackageId, 64),
                    PackageDisplayName: BoundedWithoutSecrets(summary?.PackageDisplayName ?? profile.Package.DisplayName, 128, secrets),
                    SteamInviteCode: steamInviteCode,
                    DirectConnectCode: directConnectCode,
                    LocalNetworkInviteCode: localNetworkInviteCode,
                    Settings: settings,
                    SettingValueEditingEnabled: false,
                    ReadOnlyReason: RemoteSettingsReadOnlyReason,
                    AccentColor: Peldedex.Core.Packages.TrustedPackageColors.GetProjectedOrNeutral(
                        package?.AccentColor ?? PackageColorProjection.LegacyOrNeutral(profile)).CssHex,
                    Readiness: state != ServerState.Online ? ServerReadinessState.Unknown.ToString()
                        : (telemetry?.Readiness ?? ServerReadinessState.Starting).ToString(),
                    ReadinessDetail: BoundedWithoutSecretsOrNull(telemetry?.ReadinessDetail, 256, secrets),
                    InstalledSizeBytes: package?.InstalledSizeBytes,
                    WorldDisplayLabel: BoundedWithoutSecretsOrNull(telemetry?.WorldDisplayLabel, 32, secrets)));
                // Adds at most one package job per server and stops once MaximumJobs is reached.
                // The combined list is sorted and trimmed again after activity jobs are added.
                if (jobs.Count < MaximumJobs && installation is not null
                    && ShouldProjectPackageJob(installation, now))
                {
                    // The raw display name is passed in. BuildPackageJob bounds the title and
                    // filters it against the same secrets.
                    jobs.Add(BuildPackageJob(accountId, profile.DisplayName, installation, secrets));
                }
                try
                {
                    var backups = await _backupCoordinator.GetCatalogAsync(row.ProfileId, cancellationToken).ConfigureAwait(false);
                    // Restore needs all of these: a supported portal version, a summary whose
                    // capabilities allow restore, no install or update running, and a persisted
                    // status that is authoritatively stopped. Because && short-circuits, the
                    // persisted status is read only when the earlier checks pass.
                    bool restoreAllowed = supportsStoppedRestore && summary is not null
                        && summary.Capabilities.SupportsBackupRestore
                        && !IsMaintenanceActive(state, package?.InstallationState)
                        && CoreKeeperSupervisor.IsAuthoritativelyStopped(
                            await _supervisor.GetPersistedStatusAsync(row.ProfileId, cancellationToken).ConfigureAwait(false));
                    backupsByProfile[accountId] = ProjectBackupCatalog(backups, restoreAllowed);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    // On failure the placeholder catalog with restore off stays in place.
                    _logger.LogWarning("Remote Portal snapshot could not read the backup catalog for a managed server ({ExceptionType})", error.GetType().Name);
                }
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // Anything already added for this server before the failure, such as its secrets,
                // server snapshot or package job, stays in the snapshot.
                _logger.LogWarning("Remote Portal snapshot skipped one managed server ({ExceptionType})", error.GetType().Name);
            }
        }

        if (_activityStore is not null)
        {
            try
            {
                var persisted = await _activityStore.GetRecentAsync(cancellationToken).ConfigureAwait(false);
                foreach (var activity in persisted.Activities)
                {
                    // Activity for a profile that has no secrets entry is dropped, which covers
                    // servers past the first 16 and servers that were skipped. System-wide
                    // activity is the exception and is projected with an empty secret list.
                    if (!profileSecretsById.TryGetValue(activity.ProfileId, out var activitySecrets))
                    {
                        if (activity.ProfileId != PeldedexActivityItem.SystemProfileId) continue;
                        activitySecrets = Array.Empty<string>();
                    }
                    // Jobs may exceed MaximumJobs at this point. The trim happens just below.
                    jobs.Add(BuildOperationJob(activity, activitySecrets));
                }
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                _logger.LogWarning("Remote Portal snapshot could not read durable save-operation activity ({ExceptionType})", error.GetType().Name);
            }
        }
        // Newest UpdatedAt first, with ties ordered by JobId using ordinal comparison, so the 20
        // kept jobs are deterministic. E.g. two jobs updated at the same moment, "activity-…" and
        // "package-…", keep that order.
        var boundedJobs = jobs
            .OrderByDescending(job => job.UpdatedAt)
            .ThenBy(job => job.JobId, StringComparer.Ordinal)
            .Take(MaximumJobs)
            .ToArray();
        // Runs after the loop because both helpers need the completed profileSecretsById map.
        RemotePortalPerformanceSnapshot? performance = await TryBuildPerformanceAsync(power, profileSecretsById, cancellationToken).ConfigureAwait(false);
        RemotePortalStatisticsSnapshot? statistics = await TryBuildStatisticsAsync(profileSecretsById, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<ServerExternalPortTestStatus> portTests = Array.Empty<ServerExternalPortTestStatus>();
        if (_remotePortalCoordinator is not null)
        {
            try { portTests = (await _remotePortalCoordinator.GetStatusAsync(cancellationToken).ConfigureAwait(false)).ExternalPortTests; }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                _logger.LogWarning("Remote Portal snapshot could not project per-server external-port eligibility ({ExceptionType})", error.GetType().Name);
            }
        }
        ManagedPortsStatus? managedPorts = null;
        if (_managedPorts is not null)
        {
            // Reads Managed Ports status without refreshing system state.
            try { managedPorts = await _managedPorts.GetStatusAsync(cancellationToken, refreshSystemState: false).ConfigureAwait(false); }
            catch (Exception error) when (error is not OperationCanceledException)
            { _logger.LogWarning("Remote Portal snapshot could not read Managed Ports ({ExceptionType})", error.GetType().Name); }
        }
        // Without power status the schedule falls back to 1:00 PM to 1:00 AM, all day, wake mode
        // None and no override.
        var snapshot = new RemotePortalSnapshot
        {
            GeneratedAt = now,
            ComputerName = Bounded(Environment.MachineName, 128),
            LanIpv4 = LocalLanIpv4Resolver.TryDiscover(),
            DailyStart = FormatLocalTime(power?.Schedule.ExternalWakeTargetLocalTime ?? new TimeOnly(13, 0)),
            DailyEnd = FormatLocalTime(power?.Schedule.SleepLocalTime ?? new TimeOnly(1, 0)),
            AllDay = power?.Schedule.AllDay ?? true,
            WakeMode = (power?.Schedule.WakeMode ?? HostWakeMode.None).ToString(),
            ManagerVersion = GetManagerVersion(),
            ScheduleOverride = new(
                power?.Override.Enabled ?? false, power?.Override.EnabledAtUtc, power?.Override.ExpiresAtUtc,
                power?.Override.AllNight ?? false, power?.Override.DeferredSleepAtUtc),
            Servers = servers,
            Jobs = boundedJobs,
            Performance = performance,
            Statistics = statistics,
            Backups = backupsByProfile,
            ExternalPortTests = portTests,
            ManagedPorts = managedPorts is null ? null : managedPorts with { AdditionalRules = null }
        };

        return snapshot;
    }

    /// <summary>
    /// Returns null when the dashboard has no current host sample or when any step throws, so the
    /// snapshot simply omits performance.
    /// </summary>
    private async Task<RemotePortalPerformanceSnapshot?> TryBuildPerformanceAsync(
        HostPowerStatus? power, IReadOnlyDictionary<Guid, string[]> profileSecretsById, CancellationToken cancellationToken)
    {
        try
        {
            var result = await _performanceCoordinator.GetDashboardAsync(cancellationToken).ConfigureAwait(false);
            // Host figures come from the current sample only. Every value is rounded, and memory
            // and network use MiB.
            var current = result.Host.Current;
            if (current is null)
                return null;
            return new()
            {
                GeneratedAt = result.GeneratedAtUtc,
                Static = new(Bounded(power?.PowerPlan.ActivePlanName ?? "Unavailable", 128)),
                System = new()
                {
                    TotalCpuPct = Round(current.CpuPercent, 1),
                    HottestCorePct = Round(current.HottestLogicalProcessorPercent, 1),
                    FrequencyMHz = current.CurrentProcessorFrequencyMegahertz,
                    MemoryUsedPct = CalculateUsedPercent(current.TotalPhysicalMemoryBytes, current.AvailablePhysicalMemoryBytes),
                    MemoryAvailableMB = RoundBytesAsMegabytes(current.AvailablePhysicalMemoryBytes),
                    Disk = new(Round(current.DiskQueueLength, 2), Round(current.DiskAverageLatencyMilliseconds, 2)),
                    Network = new(RoundBytesPerSecondAsMegabytes(
                        current.NetworkReceiveBytesPerSecond, current.NetworkSendBytesPerSecond))
                },
                Servers = result.Servers.Where(server => profileSecretsById.ContainsKey(server.ProfileId))
                    .Take(MaximumServers).Select(server =>
                {
                    // A server with no current sample reports Stopped, null CPU, null memory and
                    // null uptime. Players are reported only when the sample marks them reliable.
                    var sample = server.Current;
                    var secrets = profileSecretsById.GetValueOrDefault(server.ProfileId) ?? Array.Empty<string>();
                    return new RemotePortalServerPerformanceSnapshot(
                        server.ProfileId.ToString("D"),
                        BoundedWithoutSecrets(server.DisplayName, 128, secrets),
                        Bounded(server.PackageId, 64),
                        TrustedPackageColors.GetProjectedOrNeutral(server.AccentColor).CssHex,
                        (sample?.State ?? ServerState.Stopped).ToString(), Round(sample?.CpuPercent, 1),
                        RoundBytesAsMegabytes(sample?.WorkingSetBytes), sample?.Uptime is { } uptime ? FormatUptime(uptime) : null,
                        sample?.PlayersReliable == true ? sample.OnlinePlayers : null,
                        sample?.PlayersReliable ?? false
                    );
                }).ToArray()
            };
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogWarning("Remote Portal snapshot omitted performance data ({ExceptionType})", error.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Returns null on failure. The Summary totals add up every server in the report, whereas the
    /// Servers list keeps only servers known to this snapshot, at most 16. Dates keep the report's
    /// first 7 entries.
    /// </summary>
    private async Task<RemotePortalStatisticsSnapshot?> TryBuildStatisticsAsync(
        IReadOnlyDictionary<Guid, string[]> profileSecretsById, CancellationToken cancellationToken)
    {
        try
        {
            var report = await _performanceCoordinator.GetPlayerActivityReportAsync(cancellationToken).ConfigureAwait(false);
            return new()
            {
                GeneratedAt = report.GeneratedAtUtc,
                RetentionDays = report.RetentionDays,
                Summary = new(
                    SaturatingSum(report.Servers.Select(server => server.TodayUniquePlayers)),
                    SaturatingSum(report.Servers.Select(server => server.WeekUniquePlayers)),
                    SaturatingSum(report.Servers.Select(server => server.TodayConnections)),
                    Array.Empty<string>()),
                Dates = report.Dates.Take(7).Select(date => new RemotePortalPlayerActivityDateSnapshot(
                    date.Date, Bounded(date.Label, 32))).ToArray(),
                Servers = report.Servers.Where(server => profileSecretsById.ContainsKey(server.ProfileId))
                    .Take(MaximumServers)
                    .Select(server => ProjectPlayerActivity(server,
                        profileSecretsById.GetValueOrDefault(server.ProfileId) ?? Array.Empty<string>())).ToArray()
            };
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogWarning("Remote Portal snapshot omitted player statistics ({ExceptionType})", error.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Shapes one server's player statistics, removing any names and labels that contain a secret.
    /// </summary>
    private static RemotePortalServerPlayerActivitySnapshot ProjectPlayerActivity(
        ServerPlayerActivityReport server,
        IReadOnlyCollection<string> secrets)
    {
        IReadOnlyList<string> roster = ProjectPlayerNames(server.Current.OnlinePlayerNames, secrets);
        // The count is kept only when it is reliable and not negative. When the roster is not
        // marked unreliable (true or null), the name count must also not exceed the count. E.g.
        // count 2 with 3 names and RosterIsReliable true gives null. With RosterIsReliable false
        // the count is kept but the names are hidden.
        var onlineCount = server.Current.IsReliable && server.Current.OnlineCount is >= 0
            && (server.Current.RosterIsReliable == false ||
                server.Current.OnlinePlayerNames.Count <= server.Current.OnlineCount.Value)
            ? server.Current.OnlineCount
            : null;
        bool count = onlineCount is not null;
        // The message reflects the three outcomes: no confirmed count, count without names, or
        // full log-derived activity.
        var current = new RemotePortalCurrentPlayerActivitySnapshot(
            onlineCount,
            count && server.Current.RosterIsReliable != false ? roster : Array.Empty<string>(),
            count,
            !count ? "Current player activity has not been confirmed."
            : server.Current.RosterIsReliable == false ? "Player count is available; player names and join/leave events are unavailable."
            : "Log-derived player activity is available.")
        { RosterIsReliable = server.Current.RosterIsReliable };

        // Negative totals are clamped to 0. Daily entries are limited to 7, and a negative daily
        // peak becomes null.
        return new(
            server.ProfileId.ToString("D", CultureInfo.InvariantCulture),
            BoundedWithoutSecrets(server.DisplayName, 128, secrets),
            Bounded(server.PackageId, 64),
            TrustedPackageColors.GetProjectedOrNeutral(server.AccentColor).CssHex,
            current,
            Math.Max(0, server.TodayUniquePlayers),
            Math.Max(0, server.TodayConnections),
            ProjectPlayerNames(server.TodayPlayerNames, secrets),
            Math.Max(0, server.WeekUniquePlayers),
            Math.Max(0, server.WeekConnections),
            ProjectPlayerNames(server.WeekPlayerNames, secrets),
            server.Daily.Take(7).Select(day => new RemotePortalPlayerActivityDailySnapshot(
                day.Date,
                Bounded(day.Label, 32),
                Math.Max(0, day.UniquePlayers),
                Math.Max(0, day.Connections),
                day.PeakOnlinePlayers is >= 0 ? day.PeakOnlinePlayers : null,
                ProjectPlayerNames(day.PlayerNames, secrets))).ToArray());
    }

    /// <summary>
    /// Keeps only backup ids that pass IsSafeDirectChildBackupId, newest first with ties by id, at
    /// most 5, numbered from 1. Size is in MiB to two decimals, e.g. 5242880 bytes gives 5.0. Every
    /// other kind is labelled Manual.
    /// </summary>
    private static RemotePortalBackupCatalogSnapshot ProjectBackupCatalog(
        ServerBackupCatalogResult catalog,
        bool supportsStoppedRestore)
    {
        var backups = catalog.Backups
            .Where(backup => IsSafeDirectChildBackupId(backup.BackupId))
            .OrderByDescending(backup => backup.CreatedAtUtc).ThenBy(backup => backup.BackupId, StringComparer.Ordinal)
            .Take(MaximumBackupsPerServer).Select((backup, index) => new RemotePortalBackupSnapshot(index + 1,
                backup.Kind == ServerBackupKind.PreRestoreSafety ? "Pre-restore safety" : "Manual",
                backup.CreatedAtUtc, Math.Round(Math.Max(0, backup.SizeBytes) / 1024d / 1024d, 2), true,
                backup.BackupId))
            .ToArray();
        // The caller decides whether restore is offered. This method only carries the flag.
        return new() { SupportsRestore = supportsStoppedRestore, Backups = backups };
    }

    /// <summary>
    /// Turns durable install status into a job. The id "package-{serverId}" gives each server a
    /// single package job. Failed and Completed map to their own names, and any other state reads
    /// as Running with the phase "Installing".
    /// </summary>
    private static RemotePortalJobSnapshot BuildPackageJob(
        string serverId,
        string displayName,
        GamePackageInstallationStatus installation,
        IReadOnlyCollection<string> secrets)
    {
        bool failed = installation.State == GamePackageInstallationState.Failed;
        bool completed = installation.State == GamePackageInstallationState.Completed;
        var updatedAt = installation.UpdatedAtUtc;
        string fallback = failed
            ? "The package operation failed; review it locally."
            : completed
                ? "The package installation or update completed."
                : "The package installation is in progress.";
        // Progress is 100 for terminal states. Otherwise it is clamped to 0–100 and rounded with
        // midpoints going away from zero, e.g. 42.5 gives 43, or it is null when no progress is
        // known. The start falls back to the update time, and a completion time is set only for
        // terminal states.
        return new(
            $"package-{serverId}",
            "PackageInstall",
            BoundedWithoutSecrets(displayName + " package", 160, secrets),
            failed ? "Failed" : completed ? "Completed" : "Running",
            failed ? "Failed" : completed ? "Completed" : "Installing",
            ProjectPackageJobMessage(installation.Message, fallback, secrets),
            completed || failed ? 100 : installation.ProgressPercent is { } progress
                ? (int)Math.Round(Math.Clamp(progress, 0, 100), MidpointRounding.AwayFromZero) : null,
            serverId,
            installation.StartedAtUtc ?? updatedAt,
            updatedAt,
            completed || failed ? installation.CompletedAtUtc ?? updatedAt : null);
    }

    /// <summary>
    /// Turns a recorded save-data activity into a job. Both title and message get fallbacks, so
    /// neither is ever empty text.
    /// </summary>
    private static RemotePortalJobSnapshot BuildOperationJob(PeldedexActivityItem activity, IReadOnlyCollection<string> secrets)
    {
        var title = BoundedWithoutSecrets(activity.Title, 160, secrets);
        if (title.Length == 0) title = "Managed save-data operation";

        const string fallback = "Peldedex recorded a managed save-data operation. Review it locally for details.";
        var message = BoundedWithoutSecrets(activity.Message, 256, secrets);
        // Messages that look like paths or URLs (any slash, backslash or "://") are replaced by
        // the fixed fallback text.
        if (message.Length == 0 || message.Contains('\\') || message.Contains('/')
            || message.Contains("://", StringComparison.OrdinalIgnoreCase)) message = fallback;

        var origin = FormatActivityOrigin(activity.Origin);
        // The origin prefix is added and the result is bounded and secret-filtered again, e.g.
        // "Remote Portal · …". If the combined text contains a secret, the message becomes empty.
        message = BoundedWithoutSecrets($"{origin} · {message}", 256, secrets);

        // Abandoned and any unlisted status both map to "Unavailable". The same word is used as
        // both status and phase.
        string portalStatus = activity.Status switch
        {
            PeldedexActivityStatus.Running => "Running",
            PeldedexActivityStatus.Completed => "Completed",
            PeldedexActivityStatus.Failed => "Failed",
            PeldedexActivityStatus.Abandoned => "Unavailable",
            _ => "Unavailable"
        };

        return new(
            $"activity-{activity.ActivityId:N}",
            activity.Operation.ToString(),
            title,
            portalStatus,
            portalStatus,
            message,
            activity.Status == PeldedexActivityStatus.Running
                ? Math.Clamp(activity.ProgressPercent, 0, 99)
                : 100,
            activity.ProfileId == PeldedexActivityItem.SystemProfileId
                ? null
                : activity.ProfileId.ToString("D", CultureInfo.InvariantCulture),
            activity.StartedAtUtc,
            activity.UpdatedAtUtc,
            activity.CompletedAtUtc);
    }

    /// <summary>
    /// Any origin value not listed here is labelled "Peldedex Service".
    /// </summary>
    private static string FormatActivityOrigin(PeldedexActivityOrigin origin)
        => origin switch
        {
            PeldedexActivityOrigin.Native => "Native",
            PeldedexActivityOrigin.LocalWeb => "Local Web",
            PeldedexActivityOrigin.RemotePortal => "Remote Portal",
            PeldedexActivityOrigin.Discord => "Discord",
            PeldedexActivityOrigin.Scheduler => "Scheduler",
            PeldedexActivityOrigin.Recovery => "Recovery",
            _ => "Peldedex Service"
        };

    /// <summary>
    /// Installing is always projected. Completed and Failed are projected only with a non-default
    /// terminal time that is at most 5 minutes in the future and no older than PackageJobRetention.
    /// Every other state is hidden.
    /// </summary>
    private static bool ShouldProjectPackageJob(
        GamePackageInstallationStatus installation,
        DateTimeOffset nowUtc)
    {
        if (installation.State == GamePackageInstallationState.Installing)
            return true;

        if (installation.State is not (GamePackageInstallationState.Completed or
            GamePackageInstallationState.Failed))
        {
            return false;
        }

        // E.g. now is day 10 at 12:00 and the job completed on day 3 at 11:00. That is 7 days 1
        // hour ago, so the job is hidden.
        var terminal = installation.CompletedAtUtc ?? installation.UpdatedAtUtc;
        return terminal != default &&
            terminal <= nowUtc + TimeSpan.FromMinutes(5) &&
            nowUtc - terminal <= PackageJobRetention;
    }

    /// <summary>
    /// Uses the fallback when the bounded message is empty (including when it contained a secret),
    /// contains a slash or backslash, or starts with a drive-letter pattern such as "C:x".
    /// </summary>
    private static string ProjectPackageJobMessage(string? message, string fallback, IReadOnlyCollection<string> secrets)
    {
        string projected = BoundedWithoutSecrets(message, 256, secrets);
        if (projected.Length == 0 ||
            projected.Contains('\\', StringComparison.Ordinal) ||
            projected.Contains('/', StringComparison.Ordinal) ||
            (projected.Length >= 3 && char.IsAsciiLetter(projected[0]) && projected[1] == ':'))
        {
            return fallback;
        }
        return projected;
    }

    /// <summary>
    /// Needs a parseable version with major 1 and at least 1.0.34. E.g. "1.0.34" and "1.1" pass,
    /// while "1.0.33", "2.0.0" and null fail.
    /// </summary>
    internal static bool SupportsStoppedRestore(string? portalVersion)
    {
        return Version.TryParse(portalVersion, out var parsed) &&
            parsed.Major == 1 && parsed >= new Version(1, 0, 34);
    }

    // The Portal accepts only inert, direct-child ZIP filenames for restore.
    // Server-owned path text is never interpreted or joined as a location.
    internal static bool IsSafeDirectChildBackupId(string? value)
    {
        // Rejects blank values, ids over 240 characters, non-.zip names, control or invalid
        // file-name characters, rooted paths, colons and either slash. E.g. "world.zip" passes,
        // while "../world.zip" and "C:world.zip" fail.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 240 ||
            !value.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
            value.Any(char.IsControl) || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            Path.IsPathRooted(value) || value.Contains(':', StringComparison.Ordinal) ||
            value.Contains('/', StringComparison.Ordinal) || value.Contains('\\', StringComparison.Ordinal))
        {
            return false;
        }
        // As a final check, the id must equal its own file-name part.
        return string.Equals(Path.GetFileName(value), value, StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads the "max-players" setting with NumberStyles.None, so signs, spaces and separators
    /// fail. E.g. "32" gives 32, while " 32", "+5" and "0" give null. Accepted range is 1–100000.
    /// </summary>
    private static int? GetMaximumPlayers(IReadOnlyList<EditableServerSetting>? settings)
    {
        return int.TryParse(
            settings?.FirstOrDefault(setting => string.Equals(
                setting.Id, "max-players", StringComparison.Ordinal))?.Value,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out int value) && value is >= 1 and <= 100000 ? value : null;
    }

    /// <summary>
    /// Names are shown only when the activity marks its roster reliable. Otherwise an empty list is
    /// returned.
    /// </summary>
    internal static IReadOnlyList<string> ProjectPlayerNames(
        PlayerActivitySnapshot? activity,
        IReadOnlyCollection<string> secrets)
    {
        return activity is null || !activity.HasReliableRoster
            ? Array.Empty<string>()
            : ProjectPlayerNames(activity.OnlinePlayerNames, secrets);
    }

    /// <summary>
    /// Names containing a secret become empty and are dropped. Duplicates are removed without
    /// regard to case, keeping the first, and the rest are sorted and capped at 64 before display
    /// formatting. E.g. ["bob","Alice","BOB"] gives "Alice" and "bob".
    /// </summary>
    private static IReadOnlyList<string> ProjectPlayerNames(
        IReadOnlyList<string> names, IReadOnlyCollection<string> secrets)
    {
        return names.Select(name => BoundedWithoutSecrets(name, 128, secrets))
            .Where(name => name.Length != 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .Take(64).Select(PlayerDisplayNames.Format).ToArray();
    }

    /// <summary>
    /// A package install counts as maintenance even when the server state is not Updating.
    /// </summary>
    private static bool IsMaintenanceActive(
        ServerState state,
        GamePackageInstallationState? installationState)
    {
        return state == ServerState.Updating ||
            installationState == GamePackageInstallationState.Installing;
    }

    /// <summary>
    /// Installation state takes precedence. For Completed or no status, the label depends on
    /// whether the server itself is Updating.
    /// </summary>
    private static string FormatMaintenanceStatus(
        ServerState state,
        GamePackageInstallationState? installationState)
    {
        return installationState switch
        {
            GamePackageInstallationState.Installing => "Installing",
            GamePackageInstallationState.Failed => "Failed",
            _ => state == ServerState.Updating ? "Updating" : "Idle"
        };
    }

    /// <summary>
    /// Any state other than Installing or Failed gives an empty string, not null.
    /// </summary>
    private static string? FormatMaintenanceMessage(GamePackageInstallationState? installationState)
    {
        return installationState switch
        {
            GamePackageInstallationState.Installing => "Package installation is in progress.",
            GamePackageInstallationState.Failed => "Package operation failed; review it locally.",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Only Stopped and Online are renamed. Other states use their enum names.
    /// </summary>
    private static string FormatStatus(ServerState state) => state switch
    {
        ServerState.Stopped => "Offline",
        ServerState.Online => "Online",
        _ => state.ToString()
    };

    /// <summary>
    /// Returns null when total is missing or not positive, or available is missing. E.g. 16 GiB
    /// total and 4 GiB available gives 75.0. Available above total is clamped to 0.
    /// </summary>
    private static double? CalculateUsedPercent(long? totalBytes, long? availableBytes)
    {
        if (totalBytes is not > 0 || availableBytes is null)
        {
            return null;
        }

        return Math.Round(Math.Clamp(
            (totalBytes.Value - availableBytes.Value) * 100d / totalBytes.Value, 0d, 100d), 1);
    }

    /// <summary>
    /// Negative byte counts become 0 MiB, rounded to one decimal.
    /// </summary>
    private static double? RoundBytesAsMegabytes(long? bytes)
    {
        return bytes is null ? null : Math.Round(Math.Max(0, bytes.Value) / 1024d / 1024d, 1);
    }

    /// <summary>
    /// Adds receive and send, treating a missing or negative side as 0, and reports MiB/s to three
    /// decimals. E.g. 1048576 + 524288 gives 1.5. Null is returned only when both sides are
    /// missing.
    /// </summary>
    private static double? RoundBytesPerSecondAsMegabytes(double? receiveBytesPerSecond, double? sendBytesPerSecond)
    {
        if (receiveBytesPerSecond is null && sendBytesPerSecond is null)
        {
            return null;
        }

        double total = Math.Max(0d, receiveBytesPerSecond ?? 0d) + Math.Max(0d, sendBytesPerSecond ?? 0d);
        return Math.Round(total / 1024d / 1024d, 3);
    }

    private static double? Round(double? value, int digits)
    {
        return value is null ? null : Math.Round(value.Value, digits);
    }

    /// <summary>
    /// Negatives count as 0 and the sum is accumulated in a long, so the result tops out at
    /// int.MaxValue instead of overflowing.
    /// </summary>
    private static int SaturatingSum(IEnumerable<int> values)
    {
        long total = values.Aggregate(0L, (current, value) => current + Math.Max(0, value));
        return (int)Math.Min(total, int.MaxValue);
    }

    /// <summary>
    /// Drops any "+metadata" suffix from the informational version, e.g. "1.4.2+abc123" gives
    /// "1.4.2". Without that attribute it uses the three-part assembly version, then "unknown".
    /// </summary>
    private static string GetManagerVersion()
    {
        string? version = typeof(RemotePortalSnapshotBuilder).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            ?.Split('+', 2)[0];
        version ??= typeof(RemotePortalSnapshotBuilder).Assembly.GetName().Version?.ToString(3) ?? "unknown";
        return Bounded(version, 32);
    }

    /// <summary>
    /// Uses a 12-hour invariant format, e.g. 13:00 gives "1:00 PM".
    /// </summary>
    private static string FormatLocalTime(TimeOnly value)
    {
        return value.ToString("h:mm tt", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Negative uptimes count as zero. E.g. 26h03m gives "1d 2h 3m", 90 minutes gives "1h 30m", 45
    /// seconds gives "0m", and null gives "n/a".
    /// </summary>
    private static string FormatUptime(TimeSpan? value)
    {
        if (value is null) return "n/a";
        var uptime = value.Value < TimeSpan.Zero ? TimeSpan.Zero : value.Value;
        if (uptime.TotalDays >= 1)
            return $"{(int)uptime.TotalDays}d {uptime.Hours}h {uptime.Minutes}m";
        if (uptime.TotalHours >= 1) return $"{(int)uptime.TotalHours}h {uptime.Minutes}m";
        return $"{uptime.Minutes}m";
    }

    /// <summary>
    /// Removes control characters first, then trims, then cuts to the maximum length in UTF-16 code
    /// units. Null becomes an empty string.
    /// </summary>
    private static string Bounded(string? value, int maximumLength)
    {
        string safe = new((value ?? string.Empty).Where(character => !char.IsControl(character)).ToArray());
        safe = safe.Trim();
        return safe.Length <= maximumLength ? safe : safe[..maximumLength];
    }

    private static string? BoundedOrNull(string? value, int maximumLength)
    {
        string bounded = Bounded(value, maximumLength);
        return bounded.Length == 0 ? null : bounded;
    }

    /// <summary>
    /// Returns a code only when the profile declares the expected kind and telemetry carries
    /// exactly that kind's label. A null telemetry fails the label check, so telemetry is non-null
    /// past it.
    /// </summary>
    private static string? ProjectConnectionIdentifier(
        GameAdapterConnectionIdentifierKind expectedKind,
        ServerProfile profile,
        ServerTelemetryResult? telemetry,
        IReadOnlyCollection<string> secrets)
    {
        if (profile.Package.ConnectionIdentifierKind != expectedKind ||
            !string.Equals(
                telemetry?.ConnectionIdentifierLabel,
                GameAdapterConnectionIdentifiers.Label(expectedKind),
                StringComparison.Ordinal))
        {
            return null;
        }

        string? value = telemetry.ConnectionIdentifier?.Trim();
        // Shape rules per kind: a shared password code has 1–256 characters and no control
        // characters, a numeric code has exactly 6 ASCII digits, and a classified identity has
        // 6–64 ASCII letters or digits.
        bool valid = expectedKind switch
        {
            GameAdapterConnectionIdentifierKind.SharedPasswordCode =>
                value is { Length: > 0 and <= 256 } && !value.Any(char.IsControl),
            GameAdapterConnectionIdentifierKind.NumericCode =>
                value is { Length: 6 } && value.All(char.IsAsciiDigit),
            GameAdapterConnectionIdentifierKind.ClassifiedIdentity =>
                value is { Length: >= 6 and <= 64 } && value.All(char.IsAsciiLetterOrDigit),
            _ => false
        };
        // A valid code that contains any secret is still withheld.
        return !valid || secrets.Any(secret => value!.Contains(secret, StringComparison.Ordinal)) ? null : value;
    }

    /// <summary>
    /// Applies the classified-identity rules through the shared identifier projection.
    /// </summary>
    internal static string? ProjectWindRoseInviteCode(
        ServerProfile profile,
        ServerTelemetryResult? telemetry,
        IReadOnlyCollection<string> secrets)
    {
        return ProjectConnectionIdentifier(
            GameAdapterConnectionIdentifierKind.ClassifiedIdentity, profile, telemetry, secrets);
    }

    /// <summary>
    /// Returns at most 10 display-only settings. Password settings are kept only if policy allows
    /// them, and ids must have a valid shape. Ids already using the "port." or "setting." prefixes
    /// are kept only for package-declared network ports. Values must be at most 512 characters with
    /// no control characters, and a non-password value containing a secret is dropped. Passwords
    /// sort first, then ports, then the rest.
    /// </summary>
    internal static IReadOnlyList<RemotePortalServerSettingSnapshot> ProjectRemoteSettings(
        IReadOnlyList<EditableServerSetting>? settings,
        IReadOnlyCollection<string> secrets)
    {
        if (settings is null) return Array.Empty<RemotePortalServerSettingSnapshot>();

        return settings
            .Where(setting => !setting.IsPassword || RemotePortalSettingPolicy.IsAllowedPassword(setting.Id))
            .Where(setting => RemotePortalSettingPolicy.IsValidIdShape(setting.Id))
            .Where(setting => !setting.Id.StartsWith("port.", StringComparison.OrdinalIgnoreCase) &&
                !setting.Id.StartsWith("setting.", StringComparison.OrdinalIgnoreCase) ||
                (setting.IsPackageDeclared && setting.IsNetworkPort))
            .Where(setting => setting.Value.Length <= 512 && !setting.Value.Any(char.IsControl))
            .Where(setting => setting.IsPassword || !secrets.Any(secret => setting.Value.Contains(secret, StringComparison.Ordinal)))
            .OrderBy(setting => setting.IsPassword ? 0 : setting.IsNetworkPort ? 1 : 2).Select(setting =>
            {
                // Package-declared network ports get a hashed "port." id. Package-declared
                // game-port, query-port or direct-connection-port entries that are not network
                // ports get a hashed "setting." id. All other ids are kept as they are.
                string portalId = setting.IsPackageDeclared && setting.IsNetworkPort
                    ? RemotePortSettingId(setting.Id)
                    : setting.IsPackageDeclared && setting.Id is "game-port" or "query-port" or "direct-connection-port"
                        ? RemoteNonPortSettingId(setting.Id)
                        : setting.Id;
                return (Setting: setting with { Id = portalId }, portalId);
            })
            .GroupBy(item => item.portalId, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1).Select(group => group.Single()).Select(item => item.Setting with { Id = item.portalId })
            .Take(10).Select(setting =>
            {
            // Each text field is bounded separately: id 64, name 96, help 512 and kind 32
            // characters.
            string id = Bounded(setting.Id, 64);
            string name = Bounded(setting.DisplayName, 96);
            // Remote Settings are intentionally read-only, but documentation and
            // bounded choices remain useful and must use the same secret filters
            // as visible values.
            string? help = BoundedWithoutSecrets(setting.HelpText, 512, secrets);
            string kind = Bounded(setting.Kind.ToString(), 32);
            // A password value that appears in secrets would be blanked by the secret filter, so
            // password values only pass through Bounded.
            string settingValue = setting.IsPassword
                ? Bounded(setting.Value, 512)
                : BoundedWithoutSecrets(setting.Value, 512, secrets);
            int? minimum = setting.Minimum;
            int? maximum = setting.Maximum;
            // The per-setting flag stays false. The server snapshot's SettingValueEditingEnabled
            // is false and carries the same reason.
            bool readOnly = false;
            string readOnlyReason = RemoteSettingsReadOnlyReason;
            bool isPassword = setting.IsPassword;
            // The display value and directory choices are chosen with the same secret list.
            // Options stay null when no choice source is returned.
            string displayValue = ServerSettingChoicePresentation.SelectDisplayValue(setting, secrets);
            bool choicesOnly = setting.ChoicesOnly;
            var optionsSource = ServerSettingChoicePresentation.SelectDirectoryChoices(setting, secrets);
            var options = optionsSource?.Select(choice =>
                new RemotePortalSettingChoiceSnapshot(choice.Value, choice.Label)).ToArray();
            return new RemotePortalServerSettingSnapshot(
                id, name, help, kind, settingValue, minimum, maximum,
                readOnly, readOnlyReason, isPassword, displayValue, choicesOnly, options);
        }).ToArray();
    }

    /// <summary>
    /// The id is the first 32 lowercase hex characters of the SHA-256 hash of the UTF-8 id. The
    /// same original id therefore always maps to the same portal id.
    /// </summary>
    internal static string RemotePortSettingId(string originalId)
    {
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(originalId));
        return "port." + Convert.ToHexStringLower(digest)[..32];
    }

    /// <summary>
    /// Uses the same hashing as RemotePortSettingId, with the "setting." prefix instead.
    /// </summary>
    internal static string RemoteNonPortSettingId(string originalId)
    {
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(originalId));
        return "setting." + Convert.ToHexStringLower(digest)[..32];
    }

    /// <summary>
    /// If the raw value contains any secret (ordinal comparison), the whole value becomes an empty
    /// string instead of being masked. The check runs before control characters are stripped.
    /// </summary>
    private static string BoundedWithoutSecrets(string? value, int maximumLength, IReadOnlyCollection<string> secrets)
    {
        return value is not null && secrets.Any(secret => value.Contains(secret, StringComparison.Ordinal))
            ? string.Empty : Bounded(value, maximumLength);
    }

    /// <summary>
    /// Returns null instead of an empty string when the value is missing or contains a secret.
    /// Otherwise it is bounded to 128 characters.
    /// </summary>
    internal static string? ProjectWorldDisplay(string? value, IReadOnlyCollection<string> secrets)
    {
        return value is null || secrets.Any(secret => value.Contains(secret, StringComparison.Ordinal))
            ? null : Bounded(value, 128);
    }

    /// <summary>
    /// Turns an empty result, whether from a missing value, a secret match or only whitespace and
    /// control characters, into null.
    /// </summary>
    private static string? BoundedWithoutSecretsOrNull(string? value, int maximumLength, IReadOnlyCollection<string> secrets)
    {
        string bounded = BoundedWithoutSecrets(value, maximumLength, secrets);
        return bounded.Length == 0 ? null : bounded;
    }
}
