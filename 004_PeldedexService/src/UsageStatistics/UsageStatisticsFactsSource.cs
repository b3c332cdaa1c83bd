/*
 * Builds the usage-report snapshot from several sources: the edition status, the server list, and
 * a set of per-feature flags, each read from its own configuration store or JSON file. These are
 * packed with the app version, OS version, UI language and router method into one
 * UsageStatisticsFacts. Most reads are wrapped so that a broken source yields a fallback (Full
 * edition, no servers, null config or a false flag) rather than failing the report, while a
 * cancelled token still propagates. The server list is fetched once and feeds the count, the names
 * and the mod check.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Edition;
using Peldedex.Core.Localization;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Mods;
using Peldedex.Core.Networking;
using Peldedex.Core.Notifications;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Power;
using Peldedex.Core.Serialization;
using Peldedex.Core.UsageStatistics;
using Peldedex.Service.ManagedPorts;
using Peldedex.Service.RemotePortal;

namespace Peldedex.Service.UsageStatistics;

/// <summary>
/// Collects the facts reported in the opt-in usage report.
/// </summary>
internal sealed class UsageStatisticsFactsSource : IUsageStatisticsFactsSource
{
    private readonly PeldedexPaths _paths;
    /// <summary>
    /// Both delegates are invoked on every ReadAsync call, so each report sees current values
    /// rather than ones captured at construction.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyList<(Guid ProfileId, string Name)>>> _listServers;
    private readonly Version _peldedexVersion;
    private readonly Func<CancellationToken, Task<PeldedexEditionStatus>> _edition;
    /// <summary>
    /// Shared by the sleep-schedule, offsite-backup and weekly-digest reads; every other feature
    /// opens a fresh store object per call.
    /// </summary>
    private readonly AtomicJsonStore _json = new();

    public UsageStatisticsFactsSource(
        PeldedexPaths paths,
        Func<CancellationToken, Task<IReadOnlyList<(Guid ProfileId, string Name)>>> listServers,
        Version peldedexVersion,
        Func<CancellationToken, Task<PeldedexEditionStatus>> edition)
    {
        _paths = paths;
        _listServers = listServers;
        _peldedexVersion = peldedexVersion;
        _edition = edition;
    }

    public async Task<UsageStatisticsFacts> ReadAsync(CancellationToken cancellationToken)
    {
        PeldedexEditionStatus status;
        try
        {
            // Failures other than cancellation fall back to PeldedexEditionStatus.Full rather than
            // aborting the report.
            status = await _edition(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            status = PeldedexEditionStatus.Full;
        }
        IReadOnlyList<(Guid ProfileId, string Name)> servers;
        try
        {
            servers = await _listServers(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // An empty list makes the server count zero, the name list empty and the Mods flag
            // false.
            servers = Array.Empty<(Guid, string)>();
        }
        // These two files are read once up front because sleep feeds two flags; a missing or
        // unreadable file becomes null.
        HostSleepScheduleConfiguration? sleep = await ReadAsync(
            () => _json.ReadAsync<HostSleepScheduleConfiguration>(_paths.HostScheduleConfigurationPath, cancellationToken),
            cancellationToken).ConfigureAwait(false);
        OffsiteBackupConfiguration? offsite = await ReadAsync(
            () => _json.ReadAsync<OffsiteBackupConfiguration>(_paths.OffsiteBackupConfigurationPath, cancellationToken),
            cancellationToken).ConfigureAwait(false);
        var features = new UsageStatisticsFeatures();
        // The && short-circuits: when the edition holds this feature, the store is never opened
        // and the flag is false.
        features.RemotePortal = !status.IsHeld("remote-portal") && await IsOnAsync(
            async () => (await new RemotePortalConfigurationStore(_paths).GetAsync(cancellationToken).ConfigureAwait(false)).Enabled,
            cancellationToken).ConfigureAwait(false);
        features.ManagedPorts = await IsOnAsync(
            async () => (await new ManagedPortsConfigurationStore(_paths).GetAsync(cancellationToken).ConfigureAwait(false)).Enabled,
            cancellationToken).ConfigureAwait(false);
        features.Discord = !status.IsHeld("discord") && await IsOnAsync(
            async () => (await new DiscordConfigurationStore(_paths).GetAsync(cancellationToken).ConfigureAwait(false)).Enabled,
            cancellationToken).ConfigureAwait(false);
        // True only if at least one of the three offsite targets is enabled; a null configuration
        // counts as off.
        features.OffsiteBackups = !status.IsHeld("offsite-backups")
            && offsite is not null
            && (offsite.B2Enabled || offsite.DriveEnabled || offsite.S3Enabled);
        features.EmptySleep = sleep?.SleepWhenEmpty == true;
        // Enabled with AllDay true gives false; sleep.AllDay is only reached when sleep is
        // non-null, because the == true test fails first for null.
        features.HostSchedule = sleep?.Enabled == true && !sleep.AllDay;
        // Gated on the same held-feature key as RemotePortal.
        features.Wake = !status.IsHeld("remote-portal") && await IsOnAsync(
            () => Task.FromResult(WakeRelayCoordinator.PairingFileExists(_paths)),
            cancellationToken).ConfigureAwait(false);
        features.WeeklyDigest = !status.IsHeld("weekly-digest-and-email") && await IsOnAsync(
            async () => (await _json.ReadAsync<WeeklyDigestSettings>(_paths.WeeklyDigestConfigurationPath, cancellationToken).ConfigureAwait(false))?.Enabled == true,
            cancellationToken).ConfigureAwait(false);
        features.DesktopGadgets = await IsOnAsync(
            async () => (await new DesktopGadgetsSettingsStore(_paths).GetAsync(cancellationToken).ConfigureAwait(false)).Enabled,
            cancellationToken).ConfigureAwait(false);
        // On whenever the store returns any non-null value.
        features.LocalWebPassword = await IsOnAsync(
            async () => await new WebAccessPasswordStore(_paths).GetAsync(cancellationToken).ConfigureAwait(false) is not null,
            cancellationToken).ConfigureAwait(false);
        // Any stops at the first server whose modset has entries.
        features.Mods = await IsOnAsync(
            () => Task.FromResult(servers.Any(server => HasMods(server.ProfileId))),
            cancellationToken).ConfigureAwait(false);
        var router = await RouterMethodAsync(cancellationToken).ConfigureAwait(false);
        // The OS version is taken from the running process, not from configuration.
        return new UsageStatisticsFacts(
            _peldedexVersion,
            Environment.OSVersion.Version,
            status.IsDemo,
            UiLanguageSetting.Read(_paths),
            servers.Count,
            servers.Select(server => server.Name).ToArray(),
            features,
            router.RouterMethod,
            router.RouterDriverId);
    }

    /// <summary>自動ポート方法 — ManagedPorts 設定の状態から読む。</summary>
    private async Task<(string RouterMethod, string? RouterDriverId)> RouterMethodAsync(CancellationToken cancellationToken)
    {
        // Reports ("none", null) when mapping is disabled or no driver has matched, ("upnp", null)
        // for upnp-igd, and ("driver", id) for any other id except nat-pmp-pcp, which needs the
        // lease check below.
        try
        {
            ManagedPortsConfiguration mapping = await new ManagedPortsConfigurationStore(_paths).GetAsync(cancellationToken).ConfigureAwait(false);
            string driver = mapping.LastMatchedRouterDriverId ?? string.Empty;
            if (!mapping.Enabled || driver.Length == 0)
            {
                return ("none", null);
            }
            if (driver == "upnp-igd")
            {
                return ("upnp", null);
            }
            if (driver != "nat-pmp-pcp")
            {
                return ("driver", driver);
            }
            // Only leases recorded for the configured router address are inspected; no leases at
            // all yields "pcp".
            IReadOnlyList<PortMappingLease> leases = await new PortMappingLeaseStore(_paths).ForGatewayAsync(mapping.RouterAddress, cancellationToken).ConfigureAwait(false);
            // どのリースもまだ NAT-PMP で取れていない間は遅延した PCP 取得の結果として扱う。
            return (leases.Count > 0 && leases.All(lease => lease.Kind == PortMappingProtocolKind.NatPmp) ? "nat-pmp" : "pcp", null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            // Only file and format errors map to "none"; any other exception, including
            // cancellation, propagates out of ReadAsync.
            return ("none", null);
        }
    }

    private bool HasMods(Guid profileId)
    {
        try
        {
            // The profile id is substituted in hyphenated "D" form into the root-relative
            // template, then modset.json is appended.
            string path = Path.Combine(
                _paths.ResolveRootRelative("Data/Servers/{profile-id}/Peldedex-Mods".Replace("{profile-id}", profileId.ToString("D"), StringComparison.Ordinal)),
                "modset.json");
            if (!File.Exists(path))
            {
                return false;
            }
            // The sharing flags let other writers read, delete or rename the file while it is open
            // here.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            // A null document makes the lifted comparison null > 0, which is false, so it counts
            // as no mods.
            return JsonSerializer.Deserialize<ModSetDocument>(stream, PeldedexJson.Options)?.Mods.Count > 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Turns any failure into false, except an OperationCanceledException while the token is
    /// actually cancelled, which is rethrown. A cancellation exception raised with an uncancelled
    /// token, such as an inner timeout, is treated as off.
    /// </summary>
    private static async Task<bool> IsOnAsync(Func<Task<bool>> read, CancellationToken cancellationToken)
    {
        try
        {
            return await read().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// Same filter as IsOnAsync, but yields null instead of false so callers can use
    /// null-conditional checks.
    /// </summary>
    private static async Task<T?> ReadAsync<T>(Func<Task<T?>> read, CancellationToken cancellationToken)
        where T : class
    {
        try
        {
            return await read().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }
}
