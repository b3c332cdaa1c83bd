/*
 * Serves the server-management screens and settings saves for one server profile at a time. Reads
 * resolve the profile's package through ResolveSchemaV2Async, then build editable settings,
 * package and installation facts, telemetry and removal support into a detail or summary result.
 * The summary also scrubs password values out of every text it exposes. Saves materialize the
 * supplied values against the package manifest, check newly claimed ports against other profiles
 * and persist through GameServerSupervisor, often inside its stopped-lifecycle wrapper. Packages
 * with a WindRoseRocksDb save root take a separate transactional path that edits
 * ServerDescription.json, renames the world and saves the profile, and recovers to an exact
 * original or intended state on failure.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Service.ConsoleOwnerGame;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;
using Peldedex.Service.Firewall;
using Peldedex.Service.Packages;
using Peldedex.Service.RemotePortal;
using Peldedex.Service.SteamCmd;

namespace Peldedex.Service.Supervisor;

/// <summary>
/// Every field is readonly and set once in a constructor, so ordering between concurrent calls
/// comes from the supervisor, stores and transaction coordinators this class calls, not from the
/// class itself.
/// </summary>
internal sealed class ServerManagementCoordinator : IImportedWorldSettingsApplier
{
    /// <summary>
    /// SaveWindRoseAsync reads these setting ids from the materialized profile and copies their
    /// values into the native document. The world-name id is also the key that
    /// ApplyImportedValheimWorldNameWhileStoppedAsync supplies.
    /// </summary>
    internal const string WindRoseServerNameSettingId = "server-name";
    internal const string WindRoseWorldNameSettingId = "world-name";
    internal const string WindRoseMaxPlayersSettingId = "max-players";
    internal const string PasswordSettingId = "password";
    internal const string WindRoseUseDirectConnectionSettingId = "use-direct-connection";
    internal const string WindRoseDirectConnectionPortSettingId = "direct-connection-port";
    internal const string AdminPasswordSettingId = "admin-password";
    internal const string JoinPasswordSettingId = "join-password";
    /// <summary>
    /// ReadWindRoseDocumentAsync enforces this upper bound of 1,048,576 bytes on
    /// ServerDescription.json before parsing it, and it refuses a zero-length file as well.
    /// </summary>
    private const int MaximumWindRoseSettingsBytes = 1024 * 1024;
    /// <summary>
    /// Appended after a space to the help text of a saved value that FindRefusedSettings reports
    /// and that IsChoiceRefusal does not classify as a choice refusal. RefusedChoiceHelpText covers
    /// the choice case.
    /// </summary>
    internal const string RefusedSavedValueHelpText = "This saved value is no longer accepted because the game could read part of it as a command or switch. Enter a new value before starting the server.";
    internal const string RefusedChoiceHelpText = "This saved value is not one of the choices. Pick one before starting the server.";

    private readonly PeldedexPaths _paths;
    private readonly ServerProfileStore _profileStore;
    private readonly GamePackageInstallationStatusStore _installationStore;
    private readonly GameServerSupervisor _supervisor;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// These nullable collaborators come from optional constructor parameters. Each use falls back
    /// (installation store, new WindRose coordinators, SystemWindRoseProcessQuery), skips its step
    /// (endpoint handle, Steam update checks) or, for the resolver, throws.
    /// </summary>
    private readonly SteamCmdInstallationCoordinator? _installationCoordinator;
    private readonly RemotePortal.TemporaryExternalEndpointManager? _temporaryEndpointManager;
    private readonly WindRoseWorldDocumentCoordinator? _windRoseWorldCoordinator;
    private readonly WindRoseSettingsTransactionCoordinator? _windRoseSettingsTransactionCoordinator;
    private readonly IWindRoseProcessQuery? _windRoseProcessQuery;
    private readonly GameAdapterRuntimeProfileResolver? _runtimeProfileResolver;
    private readonly SteamUpdateCheckStore? _steamUpdateChecks;
    /// <summary>
    /// Performs the single settings-document write in SaveWindRoseAsync, which then reads the file
    /// back to verify it.
    /// </summary>
    private readonly AtomicJsonStore _json = new();
    private readonly Edition.PeldedexEditionCoordinator? _edition;

    public ServerManagementCoordinator(
        PeldedexPaths paths,
        ServerProfileStore profileStore,
        GamePackageInstallationStatusStore installationStore,
        GameServerSupervisor supervisor,
        TimeProvider timeProvider,
        SteamCmdInstallationCoordinator? installationCoordinator = null,
        RemotePortal.TemporaryExternalEndpointManager? temporaryEndpointManager = null,
        WindRoseWorldDocumentCoordinator? windRoseWorldCoordinator = null,
        WindRoseSettingsTransactionCoordinator? windRoseSettingsTransactionCoordinator = null,
        IWindRoseProcessQuery? windRoseProcessQuery = null,
        GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null,
        SteamUpdateCheckStore? steamUpdateChecks = null,
        Edition.PeldedexEditionCoordinator? edition = null)
    {
        _paths = paths;
        _profileStore = profileStore;
        _installationStore = installationStore;
        _supervisor = supervisor;
        _timeProvider = timeProvider;
        _installationCoordinator = installationCoordinator;
        _temporaryEndpointManager = temporaryEndpointManager;
        _windRoseWorldCoordinator = windRoseWorldCoordinator;
        _windRoseSettingsTransactionCoordinator = windRoseSettingsTransactionCoordinator;
        _windRoseProcessQuery = windRoseProcessQuery;
        _runtimeProfileResolver = runtimeProfileResolver;
        _steamUpdateChecks = steamUpdateChecks;
        _edition = edition;
    }

    /// <summary>
    /// Builds its own ServerProfileStore from paths and passes null for every other optional
    /// collaborator, including the runtime resolver. Any call that reaches ResolveSchemaV2Async
    /// therefore throws InvalidDataException.
    /// </summary>
    internal ServerManagementCoordinator(
        PeldedexPaths paths,
        GamePackageInstallationStatusStore installationStore,
        GameServerSupervisor supervisor,
        TimeProvider timeProvider,
        IWindRoseProcessQuery? windRoseProcessQuery = null)
        : this(paths, new ServerProfileStore(paths), installationStore, supervisor, timeProvider, null, null, null, null, windRoseProcessQuery, null, null)
    {
    }

    /// <summary>
    /// Builds the detail view from the profile, the presentation status, the resolved package, the
    /// installation state, the settings and the package facts. Unlike the summary method, it
    /// returns the settings list unfiltered and adds instance limits and shared-game-files flags.
    /// </summary>
    public async Task<ServerManagementDetailsResult> GetAsync(Guid profileId, CancellationToken cancellationToken)
    {
        var profile = await _supervisor.GetProfileAsync(profileId, cancellationToken).ConfigureAwait(false);
        var status = await _supervisor.GetStatusForPresentationAsync(profileId, cancellationToken).ConfigureAwait(false);
        // Later steps use resolved.Profile rather than the copy the supervisor loaded. The `!`
        // uses below require the resolver to supply CompiledPackageV2.
        var resolved = await ResolveSchemaV2Async(profile, cancellationToken).ConfigureAwait(false);
        profile = resolved.Profile;
        // When the installation coordinator is present, its status wins; otherwise the stored
        // record is used. If no record exists at all, the next line falls back to checking the
        // executable on disk.
        var installation = _installationCoordinator is null
            ? await _installationStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
            : (await _installationCoordinator.GetAsync(profileId, cancellationToken).ConfigureAwait(false)).Status;
        installation ??= CreatePhysicalInstallationStatus(profile, resolved.CompiledPackageV2?.Manifest.Presentation.EstimatedRequiredDiskBytes);
        var settings = await CreateSchemaV2SettingsAsync(profile, status, resolved.CompiledPackageV2!, cancellationToken).ConfigureAwait(false);
        // ConsoleOwnerPermanentRemovalPolicy decides, for this resolved profile, both whether
        // removal is supported and the reason shown when it is not.
        var removal = Peldedex.Service.ConsoleOwner.ConsoleOwnerPermanentRemovalPolicy.Project(profile, resolved);
        return new ServerManagementDetailsResult(
            profile.Id,
            profile.DisplayName,
            status,
            settings,
            await WithSteamUpdateCheckAsync(CreatePackageFacts(profile, status, installation, resolved), profile.Id, cancellationToken).ConfigureAwait(false),
            resolved.CompiledPackageV2!.Capabilities,
            CreateSavePresentation(resolved.CompiledPackageV2))
        {
            ArtworkPngBase64 = GameAdapterArtworkProjection.FromInstalledProfile(profile, resolved.ArtworkPngBase64),
            Prerequisites = GameAdapterV2PrerequisiteInstaller.Project(_paths, resolved),
            SupportsPermanentRemoval = removal.IsSupported,
            SupportsMods = resolved.CompiledPackageV2?.Manifest.Mods is not null,
            SupportsWorldRollback = Backups.WorldRollbackCoordinator.PackageSupports(resolved.CompiledPackageV2?.Manifest),
            MaximumInstances = resolved.CompiledPackageV2?.Manifest.Presentation.MaximumInstances ?? 1,
            SharesGameFiles = new SharedGameFilesStore(_paths).IsShared(profile.Id),
            AllowsSharedGameFiles = resolved.CompiledPackageV2?.Manifest.Distribution.SharedFiles is not null,
            PermanentRemovalUnavailableReason = removal.UnavailableReason
        };
    }

    /// <summary>
    /// Returns only the summary and drops the password values and telemetry carried in the tuple.
    /// </summary>
    public async Task<ServerManagementSummaryResult> GetSummaryAsync(Guid profileId, CancellationToken cancellationToken)
        => (await GetSummaryForTrustedProjectionAsync(profileId, cancellationToken).ConfigureAwait(false)).Item1;

    /// <summary>
    /// Returns the browser-facing summary together with the distinct non-empty password values and
    /// the raw telemetry, so a caller can redact further output with the same values. It reads the
    /// persisted status, whereas GetAsync reads the presentation status.
    /// </summary>
    internal async Task<(ServerManagementSummaryResult, IReadOnlyList<string> PasswordValues, ServerTelemetryResult TrustedTelemetry)> GetSummaryForTrustedProjectionAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        var profile = await _supervisor.GetProfileAsync(profileId, cancellationToken).ConfigureAwait(false);
        var observedStatus = await _supervisor.GetPersistedStatusAsync(profileId, cancellationToken).ConfigureAwait(false);
        var resolved = await ResolveSchemaV2Async(profile, cancellationToken).ConfigureAwait(false);
        profile = resolved.Profile;
        var storedInstallation = await _installationStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
        var installation = _installationCoordinator is null
            ? storedInstallation
            : (await _installationCoordinator.GetAsync(profileId, cancellationToken).ConfigureAwait(false)).Status;
        // When a coordinator supplied the installation, the stored record is read again after that
        // call. The summary's timestamps and phase then come from a read taken after the
        // coordinator ran; without a coordinator, the first read serves both roles.
        if (_installationCoordinator is not null)
        {
            storedInstallation = await _installationStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
        }

        installation ??= CreatePhysicalInstallationStatus(profile, resolved.CompiledPackageV2?.Manifest.Presentation.EstimatedRequiredDiskBytes);
        var settings = await CreateSchemaV2SettingsAsync(profile, observedStatus, resolved.CompiledPackageV2!, cancellationToken).ConfigureAwait(false);
        var gameFacts = await WithSteamUpdateCheckAsync(CreatePackageFacts(profile, observedStatus, installation, resolved), profileId, cancellationToken).ConfigureAwait(false);
        var telemetry = await _supervisor.GetTelemetrySnapshotAsync(profileId, cancellationToken).ConfigureAwait(false);
        // The crash-recovery projection supplies every field of the status summary, including the
        // crash-detection time.
        var crashRecovery = _supervisor.PresentCrashRecovery(observedStatus);
        // Collects the distinct non-empty values of all password settings. For example, two
        // password settings that both hold 'abc1' yield ['abc1']. These values drive every
        // redaction below.
        var passwordValues = settings
            .Where(static setting => setting.IsPassword && !string.IsNullOrEmpty(setting.Value))
            .Select(static setting => setting.Value)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var installationActivityMessage = ProjectInstallationActivityMessage(storedInstallation?.Message, passwordValues);
        // The join identifier is projected with the password values as well, so it can be redacted
        // the same way.
        var joinIdentifier = JoinIdentifierProjection.Project(profile, telemetry, passwordValues);
        var removal = Peldedex.Service.ConsoleOwner.ConsoleOwnerPermanentRemovalPolicy.Project(profile, resolved);
        // Any LastError becomes a fixed message. The roster and online-since time are blanked only
        // when RosterIsReliable is false. Settings pass three filters. Password settings survive
        // only if RemotePortalSettingPolicy allows their id. Other settings are dropped when the
        // value contains any password value; with password 'abc1', a server name 'abc1 hub' is
        // dropped. Any value over 512 characters or holding a control character is dropped.
        return (new ServerManagementSummaryResult(
            profile.Id,
            profile.DisplayName,
            profile.Package.PackageId,
            profile.Package.DisplayName,
            new Dictionary<string, int>(profile.Network.Ports, StringComparer.OrdinalIgnoreCase),
            new ServerManagementStatusSummary(
                crashRecovery.ProfileId,
                crashRecovery.State,
                crashRecovery.DesiredState,
                crashRecovery.UpdatedAtUtc,
                crashRecovery.LastError is null ? null : "The server reported an error. Review Peldedex Activity or Download Logs for local details.",
                crashRecovery.ProcessId,
                crashRecovery.CrashRecoveryDetectedAtUtc),
            new ServerTelemetrySummary(
                telemetry.WorkingSetBytes,
                telemetry.Uptime,
                new ServerPlayerActivitySummary(
                    telemetry.PlayerActivity.OnlineCount,
                    telemetry.PlayerActivity.RosterIsReliable == false ? [] : telemetry.PlayerActivity.OnlinePlayerNames,
                    telemetry.PlayerActivity.IsReliable,
                    telemetry.PlayerActivity.Detail)
                {
                    RosterIsReliable = telemetry.PlayerActivity.RosterIsReliable,
                    OnlineSinceUtc = telemetry.PlayerActivity.RosterIsReliable == false
                        ? null
                        : telemetry.PlayerActivity.OnlineSinceUtc
                },
                joinIdentifier,
                telemetry.MaximumPlayers,
                telemetry.Readiness,
                telemetry.ReadinessDetail,
                ProjectBrowserWorldDisplay(telemetry.WorldName, passwordValues),
                profile.Package.ConnectionIdentifierKind,
                telemetry.WorldDisplayLabel,
                telemetry.StallWarning?.Summary),
            settings.Where(static setting => !setting.IsPassword || RemotePortalSettingPolicy.IsAllowedPassword(setting.Id))
                .Where(setting => setting.IsPassword || !passwordValues.Any(secret => setting.Value.Contains(secret, StringComparison.Ordinal)))
                .Where(setting => setting.Value.Length <= 512 && !setting.Value.Any(char.IsControl))
                .ToArray(),
            new GamePackageManagementSummary(
                gameFacts.PackageId,
                gameFacts.AdapterVersion,
                gameFacts.PackageVersion,
                gameFacts.UpdateProvider,
                gameFacts.SteamAppId,
                gameFacts.InstallationState,
                gameFacts.InstalledSteamBuildId,
                gameFacts.GameVersion,
                gameFacts.LastUpdateCheckUtc,
                gameFacts.MaintenanceState,
                ProjectBrowserMaintenanceDetail(installation.State, installationActivityMessage),
                gameFacts.InstalledPackageVersion,
                gameFacts.AvailablePackageVersion,
                gameFacts.PackageUpdateProvider,
                gameFacts.PackageSchemaVersion,
                gameFacts.PackageRemoteUpdatesEnabled,
                gameFacts.InstallationProgressPercent,
                storedInstallation?.StartedAtUtc,
                storedInstallation?.UpdatedAtUtc,
                storedInstallation?.CompletedAtUtc,
                installationActivityMessage,
                gameFacts.InstalledSizeBytes,
                storedInstallation?.Phase,
                storedInstallation?.PhaseStartedAtUtc,
                storedInstallation?.SteamCmdStartedAtUtc,
                storedInstallation?.DownloadStartedAtUtc,
                storedInstallation?.EthernetReceiveMegabitsPerSecond,
                storedInstallation?.PeakEthernetReceiveMegabitsPerSecond)
            {
                AccentColor = gameFacts.AccentColor,
                LatestSteamBuildId = gameFacts.LatestSteamBuildId,
                SteamUpdateCheckedAtUtc = gameFacts.SteamUpdateCheckedAtUtc
            },
            resolved.CompiledPackageV2!.Capabilities,
            CreateSavePresentation(resolved.CompiledPackageV2))
            {
                ArtworkPngBase64 = GameAdapterArtworkProjection.FromInstalledProfile(profile, resolved.ArtworkPngBase64),
                Prerequisites = GameAdapterV2PrerequisiteInstaller.Project(_paths, resolved),
                SupportsPermanentRemoval = removal.IsSupported,
                SupportsMods = resolved.CompiledPackageV2?.Manifest.Mods is not null,
                SupportsWorldRollback = Backups.WorldRollbackCoordinator.PackageSupports(resolved.CompiledPackageV2?.Manifest),
                PermanentRemovalUnavailableReason = removal.UnavailableReason
            }, passwordValues, telemetry);
    }

    internal static SaveProviderPresentation CreateSavePresentation(CompiledGameAdapterPackageV2 compiled)
        => Backups.SaveProviderPresentationFactory.Create(compiled);

    /// <summary>
    /// Adds latest-build facts from the stored Steam update check. The facts come back unchanged
    /// when no check store is configured, the edition holds 'game-update-checks', the profile's
    /// update switch is off, the stored check hits an I/O, data or JSON error, or no check exists.
    /// </summary>
    private async Task<GamePackageManagementFacts> WithSteamUpdateCheckAsync(GamePackageManagementFacts facts, Guid profileId, CancellationToken cancellationToken)
    {
        if (_steamUpdateChecks is null || _edition?.Current.IsHeld("game-update-checks") == true)
        {
            return facts;
        }

        if (!await new GameUpdateSwitchStore(_paths).IsOnAsync(profileId, cancellationToken).ConfigureAwait(false))
        {
            return facts;
        }

        SteamUpdateCheck? check;
        try
        {
            check = await _steamUpdateChecks.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException)
        {
            return facts;
        }

        if (check is null)
        {
            return facts;
        }

        // Facts with no build id adopt the check's installed id, so the comparison below passes.
        // Otherwise the check applies only to the build it was taken against. Facts '123' with a
        // check installed at '123' and latest '130' gain latest '130'; facts '125' with that same
        // check come back unchanged.
        var installedBuildId = string.IsNullOrWhiteSpace(facts.InstalledSteamBuildId)
            ? check.InstalledBuildId
            : facts.InstalledSteamBuildId;
        if (!string.Equals(check.InstalledBuildId, installedBuildId, StringComparison.Ordinal))
        {
            return facts;
        }

        return facts with
        {
            InstalledSteamBuildId = installedBuildId,
            LatestSteamBuildId = check.LatestBuildId,
            SteamUpdateCheckedAtUtc = check.CheckedAtUtc
        };
    }

    /// <summary>
    /// Returns the trimmed world name only when it is 1-128 characters, holds no control character
    /// and contains no password value; otherwise it returns null.
    /// </summary>
    private static string? ProjectBrowserWorldDisplay(string? value, IReadOnlyCollection<string> passwordValues)
    {
        var candidate = value?.Trim();
        return candidate is null ||
               candidate.Length is 0 or > 128 ||
               candidate.Any(char.IsControl) ||
               passwordValues.Any(secret => candidate.Contains(secret, StringComparison.Ordinal))
            ? null
            : candidate;
    }

    /// <summary>
    /// Loads and resolves the profile, then saves with lifecycleAlreadyHeld false, so
    /// SaveSchemaV2Async chooses its own lifecycle and endpoint handling.
    /// </summary>
    public async Task<SaveServerSettingsResult> SaveAsync(SaveServerSettingsPayload payload, CancellationToken cancellationToken)
    {
        var profile = await _supervisor.GetProfileAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
        var resolved = await ResolveSchemaV2Async(profile, cancellationToken).ConfigureAwait(false);
        return await SaveSchemaV2Async(resolved.Profile, resolved.CompiledPackageV2!, payload.Settings, false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Every read and save depends on the runtime resolver. Without one, this throws
    /// InvalidDataException before any file is touched.
    /// </summary>
    private async Task<ResolvedGameAdapterRuntimeProfile> ResolveSchemaV2Async(ServerProfile profile, CancellationToken cancellationToken)
        => await (_runtimeProfileResolver ?? throw new InvalidDataException("Signed Game Gallery server management requires the active package resolver."))
            .ResolveAsync(profile, cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Builds an updated profile from a partial request without writing it. Settings and ports that
    /// are not supplied keep their saved values. Callers also call this method just for its
    /// validation and discard the result.
    /// </summary>
    internal static ServerProfile MaterializeSchemaV2SettingsUpdate(
        ServerProfile profile,
        CompiledGameAdapterPackageV2 compiledPackage,
        IReadOnlyDictionary<string, string> supplied)
    {
        // The allowed keys are every manifest setting id, every manifest port id and the
        // pseudo-setting allow-public-firewall.
        var allowed = compiledPackage.Manifest.Settings.Select(static item => item.Id)
            .Concat(compiledPackage.Manifest.Ports.Select(static item => item.Id))
            .Append("allow-public-firewall").ToHashSet(StringComparer.Ordinal);
        RejectUnexpectedSettings(supplied, allowed);
        var settings = new Dictionary<string, string>(profile.GameSettings, StringComparer.Ordinal);
        foreach (var definition in compiledPackage.Manifest.Settings)
        {
            // A Boolean value that bool.TryParse accepts is stored in lowercase, so 'True' becomes
            // 'true'. Any other value is stored exactly as given.
            if (supplied.TryGetValue(definition.Id, out var value)) settings[definition.Id] = definition.Kind is GameAdapterSettingKind.Boolean && bool.TryParse(value, out var booleanValue) ? booleanValue.ToString().ToLowerInvariant() : value;
        }
        var ports = new Dictionary<string, int>(profile.Network.Ports, StringComparer.Ordinal);
        foreach (var port in compiledPackage.Manifest.Ports)
        {
            // A port is active when it has no When condition, or when the updated settings,
            // including values supplied in this same request, hold exactly EqualsValue for the
            // condition's setting. Switching a condition off in one request therefore deactivates
            // the port in that same request.
            var active = port.When is null || settings.TryGetValue(port.When.SettingId, out var current) && current == port.When.EqualsValue;
            if (!active)
            {
                // Supplying a port that is inactive after this update throws. Otherwise the stored
                // number is removed, so the profile keeps no entry for an inactive port.
                if (supplied.ContainsKey(port.Id)) throw new ArgumentException($"Inactive adapter port '{port.Id}' must not be supplied.", nameof(supplied));
                ports.Remove(port.Id);
            }
            else if (port.ValueSettingId is { } valueSettingId)
            {
                // For a port whose number is owned by a setting, a supplied port value must equal
                // that setting's string exactly, so '07777' against '7777' throws. The port number
                // is then always derived from the setting through ParseInteger's range check.
                if (supplied.TryGetValue(port.Id, out var suppliedPort) && suppliedPort != settings[valueSettingId]) throw new ArgumentException($"Adapter port '{port.Id}' disagrees with its authoritative setting.", nameof(supplied));
                ports[port.Id] = ParseInteger(settings[valueSettingId], port.MinimumPort, port.MaximumPort, port.DisplayName);
            }
            else if (supplied.TryGetValue(port.Id, out var value)) ports[port.Id] = ParseInteger(value, port.MinimumPort, port.MaximumPort, port.DisplayName);
        }
        // The firewall pseudo-setting is parsed strictly by ParseBoolean. When it is absent, the
        // profile's current AllowPublicFirewallProfile carries over.
        var publicFirewall = supplied.TryGetValue("allow-public-firewall", out var firewall) ? ParseBoolean(firewall, "allow-public-firewall") : profile.AllowPublicFirewallProfile;
        // Materialize runs with AcceptValuesSavedBeforeCurrentRules set, so the rebuild starts
        // from values stored under earlier rules.
        var updated = GameAdapterProfileV2Materializer.Materialize(compiledPackage, new GameAdapterProfileSetupV2
        {
            AcceptValuesSavedBeforeCurrentRules = true,
            ProfileId = profile.Id,
            ServerName = GameAdapterProfileSetupV2.ServerNameOf(profile),
            RouterNameBasis = profile.RouterNameBasis,
            Settings = settings,
            Ports = ports,
            ManageWindowsFirewall = profile.ManageWindowsFirewall,
            AllowPublicFirewallProfile = publicFirewall
        });
        // RequireCurrentSettingRules is then applied to the rebuilt GameSettings before the
        // profile is returned.
        GameAdapterProfileV2Materializer.RequireCurrentSettingRules(compiledPackage.Manifest, updated.GameSettings);
        return updated;
    }

    /// <summary>
    /// Compares setup port ranges before and after the change and checks only the ranges that are
    /// new. An unchanged port that already overlaps another profile does not block an unrelated
    /// save. A save that claims no new range returns without listing any profiles.
    /// </summary>
    private async Task RequireChangedPortsFreeOfOtherServersAsync(
        ServerProfile current,
        ServerProfile updated,
        CompiledGameAdapterPackageV2 compiledPackage,
        CancellationToken cancellationToken)
    {
        var before = BuiltInGamePackageRegistry.ProfileSetupPortRanges(current, compiledPackage);
        var changed = BuiltInGamePackageRegistry.ProfileSetupPortRanges(updated, compiledPackage)
            .Where(range => !before.Contains(range))
            .ToArray();
        if (changed.Length == 0)
        {
            return;
        }

        var profiles = await _profileStore.ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var other in profiles)
        {
            // The profile being saved is skipped, because its old ranges were already excluded
            // above.
            if (other.Id == updated.Id)
            {
                continue;
            }

            IReadOnlyList<Core.ManagedPorts.GameSetupPortRange> reserved;
            try
            {
                var resolved = await ResolveSchemaV2Async(other, cancellationToken).ConfigureAwait(false);
                reserved = BuiltInGamePackageRegistry.ProfileSetupPortRanges(resolved.Profile, resolved.CompiledPackageV2!);
            }
            catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or IOException
                or UnauthorizedAccessException or ArgumentException or System.Security.Cryptography.CryptographicException)
            {
                // Another profile that fails to resolve with any of the listed exception types is
                // skipped rather than failing this save, so its ports go unchecked.
                continue;
            }

            // Throws on the first other profile with an overlap, as judged by
            // GameSetupPortPolicy.Overlaps. The check runs before any save, which makes the
            // message's "Nothing was saved" hold.
            if (changed.Any(range => reserved.Any(taken => Core.ManagedPorts.GameSetupPortPolicy.Overlaps(range, taken))))
            {
                throw new InvalidOperationException(
                    $"{other.DisplayName} already uses that port number. Choose a different port. Nothing was saved.");
            }
        }
    }

    private async Task<SaveServerSettingsResult> SaveSchemaV2Async(
        ServerProfile profile, CompiledGameAdapterPackageV2 compiledPackage,
        IReadOnlyDictionary<string, string> supplied, bool lifecycleAlreadyHeld, CancellationToken cancellationToken)
    {
        // Packages with an imported-subdirectory save root must be saved inside
        // ExecuteImportWhileStoppedAsync. The method re-enters itself with lifecycleAlreadyHeld
        // true and resolves the profile the supervisor passes in, not the one loaded here.
        if (!lifecycleAlreadyHeld && compiledPackage.Manifest.SaveData.Roots.Any(root => root.SelectImportedSubdirectory))
        {
            return await _supervisor.ExecuteImportWhileStoppedAsync(profile.Id, async (current, token) =>
            {
                var resolved = await ResolveSchemaV2Async(current, token).ConfigureAwait(false)
                    ?? throw new InvalidDataException("The native folder setting requires its exact signed profile.");
                return await SaveSchemaV2Async(resolved.Profile, resolved.CompiledPackageV2!, supplied, true, token).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
        }
        // Save roots that use the WindRoseRocksDb provider go to the native-document transaction.
        // Inside a held lifecycle, the save is called directly. Otherwise the endpoint mutation
        // handle is taken first and stays held, through await using, for the whole
        // stopped-lifecycle call.
        if (compiledPackage.Manifest.SaveData.Roots.Any(static root => root.Provider == GameAdapterSaveProviderKind.WindRoseRocksDb))
        {
            if (lifecycleAlreadyHeld)
            {
                return await SaveSignedWindRoseDeclaredSettingsAsync(profile, supplied, cancellationToken).ConfigureAwait(false);
            }

            await using var endpointMutation = _temporaryEndpointManager is null
                ? null
                : await _temporaryEndpointManager.AcquireForProfileMutationAsync(profile.Id, cancellationToken).ConfigureAwait(false);
            return await _supervisor.ExecuteImportWhileStoppedAsync(
                    profile.Id,
                    (current, token) => SaveSignedWindRoseDeclaredSettingsAsync(current, supplied, token),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        // The generic path materializes and validates the request, then checks newly claimed ports
        // against other profiles, all before anything is written.
        var updated = MaterializeSchemaV2SettingsUpdate(profile, compiledPackage, supplied);
        await RequireChangedPortsFreeOfOtherServersAsync(profile, updated, compiledPackage, cancellationToken).ConfigureAwait(false);
        foreach (var root in compiledPackage.Manifest.SaveData.Roots.Where(static root => root.SelectImportedSubdirectory))
        {
            var id = root.ImportSubdirectorySettingId!;
            // A changed imported-subdirectory choice must name a folder that
            // PortableSaveDirectoryChoices.RequireExisting accepts; an unchanged value skips that
            // check. Both indexers require the id in both GameSettings maps and throw
            // KeyNotFoundException if it is missing.
            if (updated.GameSettings[id] != profile.GameSettings[id])
            {
                var resolved = await ResolveSchemaV2Async(profile, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidDataException("Native folder choices require their exact signed profile.");
                Backups.PortableSaveDirectoryChoices.RequireExisting(_paths, resolved, id, updated.GameSettings[id], cancellationToken);
            }
        }
        // Uses the while-stopped save when the caller already holds the lifecycle, and plain
        // SaveProfileAsync otherwise.
        if (lifecycleAlreadyHeld) await _supervisor.SaveProfileWhileStoppedAsync(updated, cancellationToken).ConfigureAwait(false);
        else await _supervisor.SaveProfileAsync(updated, cancellationToken).ConfigureAwait(false);
        var nowUtc = _timeProvider.GetUtcNow();
        // The returned settings are projected against ServerStatus.Stopped stamped now, not a
        // fresh status read. The same timestamp is reported as the save time.
        var status = ServerStatus.Stopped(profile.Id, nowUtc);
        return new SaveServerSettingsResult(profile.Id, await CreateSchemaV2SettingsAsync(updated, status, compiledPackage, cancellationToken).ConfigureAwait(false), nowUtc);
    }

    /// <summary>
    /// Saves declared settings for a WindRoseRocksDb package once the lifecycle is held. A request
    /// that includes world-name goes to SaveWindRoseAsync, which can rename the world and edit the
    /// native document. Any other request recovers earlier transactions, reloads the profile and
    /// saves only the profile.
    /// </summary>
    private async Task<SaveServerSettingsResult> SaveSignedWindRoseDeclaredSettingsAsync(
        ServerProfile profile,
        IReadOnlyDictionary<string, string> supplied,
        CancellationToken token)
    {
        var resolved = await ResolveSchemaV2Async(profile, token).ConfigureAwait(false)
            ?? throw new InvalidDataException("Signed WindRose settings require their exact runtime package.");
        // The binding's return value is unused here, so this call matters only for any exception
        // Create raises for this resolved profile.
        WindRoseSignedDocumentBinding.Create(resolved);
        if (supplied.ContainsKey(WindRoseWorldNameSettingId))
        {
            // The result is discarded. Materializing first rejects unknown keys, inactive or
            // mismatched ports and out-of-range port numbers before SaveWindRoseAsync touches any
            // file.
            MaterializeSchemaV2SettingsUpdate(resolved.Profile, resolved.CompiledPackageV2!, supplied);
            return await SaveWindRoseAsync(resolved.Profile, supplied, token).ConfigureAwait(false);
        }

        // The order matters. The installation must not be in progress, then any interrupted
        // settings transaction is recovered or the call throws. No process may be running, and any
        // pending world rename is recovered before the profile is read back.
        await EnsureWindRosePackageIsStableAsync(profile.Id, token).ConfigureAwait(false);
        var worldCoordinator = (_windRoseWorldCoordinator
                ?? new WindRoseWorldDocumentCoordinator(_paths))
            .BindToSignedProfile(resolved);
        var settingsTransaction = (_windRoseSettingsTransactionCoordinator
                ?? new WindRoseSettingsTransactionCoordinator(_paths, _profileStore, _windRoseProcessQuery ?? new SystemWindRoseProcessQuery(), worldCoordinator))
            .BindToSignedProfile(resolved);
        await settingsTransaction.RecoverOrThrowAsync(profile.Id, token).ConfigureAwait(false);
        settingsTransaction.EnsureNoWindRoseProcessRunning();
        await worldCoordinator.RecoverPendingRenameAsync(profile.Id, token).ConfigureAwait(false);
        // Reloading and resolving again means the save builds on what the store holds after
        // recovery, not on the profile passed in. The binding check is then repeated on the new
        // resolution.
        profile = await _profileStore.GetAsync(profile.Id, token).ConfigureAwait(false)
            ?? throw new InvalidDataException("The signed WindRose profile disappeared during recovery.");
        resolved = await ResolveSchemaV2Async(profile, token).ConfigureAwait(false)
            ?? throw new InvalidDataException("The signed WindRose profile identity changed during recovery.");
        WindRoseSignedDocumentBinding.Create(resolved);
        var updated = MaterializeSchemaV2SettingsUpdate(resolved.Profile, resolved.CompiledPackageV2!, supplied);
        await _supervisor.SaveProfileWhileStoppedAsync(updated, token).ConfigureAwait(false);
        var nowUtc = _timeProvider.GetUtcNow();
        var status = ServerStatus.Stopped(updated.Id, nowUtc);
        return new SaveServerSettingsResult(
            updated.Id,
            await CreateSchemaV2SettingsAsync(updated, status, resolved.CompiledPackageV2!, token).ConfigureAwait(false),
            nowUtc);
    }

    /// <summary>
    /// Applies settings taken from an imported world. The package must declare both save-data
    /// import and world-import capability, and the endpoint mutation handle stays held through the
    /// whole SaveWindRoseAsync call.
    /// </summary>
    public async Task<SaveServerSettingsResult> ApplyImportedWindRoseSettingsWhileStoppedAsync(
        ServerProfile profile,
        IReadOnlyDictionary<string, string> settings,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveSchemaV2Async(profile, cancellationToken).ConfigureAwait(false);
        WindRoseSignedDocumentBinding.Create(resolved);
        if (!resolved.CompiledPackageV2!.Manifest.SaveData.SupportsImport ||
            !resolved.CompiledPackageV2.Manifest.Capabilities.SupportsWorldImport)
        {
            throw new NotSupportedException("The exact signed WindRose package does not enable world import.");
        }
        profile = resolved.Profile;
        // One to six values are accepted. Six is the number of WindRose setting ids that
        // SaveWindRoseAsync reads.
        if (settings.Count is < 1 or > 6)
        {
            throw new ArgumentException("Applying imported WindRose settings requires one to six reviewed values.", nameof(settings));
        }
        await using var endpointMutation = _temporaryEndpointManager is null
            ? null
            : await _temporaryEndpointManager.AcquireForProfileMutationAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        return await SaveWindRoseAsync(profile, settings, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Saves a single 'world-name' value with lifecycleAlreadyHeld true. SaveSchemaV2Async
    /// therefore skips its own stopped-lifecycle wrapper and endpoint handle, leaving the stopped
    /// state to the caller, as the method name says.
    /// </summary>
    public async Task<SaveServerSettingsResult> ApplyImportedValheimWorldNameWhileStoppedAsync(ServerProfile profile, string worldName, CancellationToken cancellationToken)
    {
        var resolved = await ResolveSchemaV2Async(profile, cancellationToken).ConfigureAwait(false);
        return await SaveSchemaV2Async(
            resolved.Profile, resolved.CompiledPackageV2!,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [WindRoseWorldNameSettingId] = worldName
            }, true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs a transactional save across three stores: the selected world (by renaming it), the
    /// native ServerDescription.json and the server profile. Each completed step is marked on the
    /// settings transaction, so that after a failure RecoverOrThrowAsync reports which durable
    /// state holds.
    /// </summary>
    private async Task<SaveServerSettingsResult> SaveWindRoseAsync(
        ServerProfile profile,
        IReadOnlyDictionary<string, string> settings,
        CancellationToken cancellationToken)
    {
        var signed = await ResolveSchemaV2Async(profile, cancellationToken).ConfigureAwait(false);
        var signedBinding = WindRoseSignedDocumentBinding.Create(signed);
        // The request is materialized once early to reject bad input before any recovery work. It
        // is materialized again after the profile is reloaded, and only that second result is
        // saved.
        var signedIntended = MaterializeSchemaV2SettingsUpdate(signed.Profile, signed.CompiledPackageV2!, settings);
        profile = signed.Profile;
        await EnsureWindRosePackageIsStableAsync(profile.Id, cancellationToken).ConfigureAwait(false);

        var worldCoordinator = (_windRoseWorldCoordinator
                ?? new WindRoseWorldDocumentCoordinator(_paths))
            .BindToSignedProfile(signed);
        var settingsTransaction = (_windRoseSettingsTransactionCoordinator
                ?? new WindRoseSettingsTransactionCoordinator(_paths, _profileStore, _windRoseProcessQuery ?? new SystemWindRoseProcessQuery(), worldCoordinator))
            .BindToSignedProfile(signed);
        // This is the same recovery sequence as the declared-settings path. It runs before the
        // native document is read, so the read sees the state after recovery.
        await settingsTransaction.RecoverOrThrowAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        settingsTransaction.EnsureNoWindRoseProcessRunning();
        await worldCoordinator.RecoverPendingRenameAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        profile = await _profileStore.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("WindRose's server profile disappeared before its settings save began.");
        // RequireProfile checks the reloaded profile against the binding made from the resolved
        // package before any settings file is touched.
        signedBinding.RequireProfile(profile);
        signedIntended = MaterializeSchemaV2SettingsUpdate(profile, signed.CompiledPackageV2!, settings);
        var settingsPath = worldCoordinator.ServerDescriptionPath;
        // Both the settings file and its backup path are checked with
        // EnsureNoReparsePointTraversal under the data root before either is read, deleted or
        // written.
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, settingsPath);
        // A missing ServerDescription.json stops the save with an instruction; this path never
        // creates the file.
        if (!File.Exists(settingsPath))
        {
            throw new InvalidOperationException("Start WindRose once so it can generate its server identity and first world before saving settings.");
        }

        var backupPath = settingsPath + ".peldedex.bak";
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, backupPath);
        // File.Delete does nothing when the file is absent. The existence check that follows turns
        // a backup that survives deletion into an IOException before any write.
        File.Delete(backupPath);
        if (File.Exists(backupPath))
        {
            throw new IOException("Peldedex could not remove the obsolete WindRose settings backup before saving.");
        }

        var document = await ReadWindRoseDocumentAsync(settingsPath, cancellationToken).ConfigureAwait(false);
        // A deep clone of the unedited document is kept, because BeginAsync receives both the
        // original document and the edited one.
        var originalDocument = document.DeepClone().AsObject();
        // The fields below are set on the object this validator returns, while the write
        // serializes document. The read-back then confirms that five of those fields actually
        // reached the file.
        var persistent = PackageSettingsMaterializer.ValidateNativeWindRoseDocument(document);
        var currentWorld = (await worldCoordinator.ReadSelectedTransactionDocumentAsync(cancellationToken).ConfigureAwait(false)).Snapshot;
        // A world name missing from the request falls back to the name of the currently selected
        // world, so a rename happens only when a different name is supplied.
        var worldName = settings.TryGetValue(WindRoseWorldNameSettingId, out var requestedWorldName)
            ? requestedWorldName
            : currentWorld.WorldName;
        // The world name is limited to at most 128 characters, none of them control characters.
        // The comparison before renaming uses the trimmed value.
        if (worldName.Length > 128 || worldName.Any(char.IsControl))
        {
            throw new ArgumentException("WindRose world name must contain at most 128 non-control characters.");
        }

        // Server name, maximum players, password, the direct-connection flag and the
        // direct-connection port all come from the materialized profile. Values the request did
        // not supply keep their saved values.
        var serverName = signedIntended.GameSettings[WindRoseServerNameSettingId];
        if (string.IsNullOrWhiteSpace(serverName) || serverName.Length > 128 || serverName.Any(char.IsControl))
        {
            throw new ArgumentException("WindRose server name must contain 1-128 non-control characters.");
        }

        // NumberStyles.None accepts digits only. '8' passes, while '+8', ' 8' and '1,000' fail;
        // the accepted range is 1 through 100.
        if (!int.TryParse(signedIntended.GameSettings[WindRoseMaxPlayersSettingId], NumberStyles.None, CultureInfo.InvariantCulture, out var maximumPlayers) ||
            maximumPlayers is < 1 or > 100)
        {
            throw new ArgumentException("WindRose maximum players must be between 1 and 100.");
        }

        var password = signedIntended.GameSettings[PasswordSettingId];
        var useDirect = ParseBoolean(signedIntended.GameSettings[WindRoseUseDirectConnectionSettingId], WindRoseUseDirectConnectionSettingId);
        var directPort = ParseInteger(signedIntended.GameSettings[WindRoseDirectConnectionPortSettingId], 1, 65535, WindRoseDirectConnectionPortSettingId);
        // Only the server name is trimmed before it is written. IsPasswordProtected is derived: an
        // empty password writes false and any non-empty password writes true.
        persistent["ServerName"] = serverName.Trim();
        persistent["MaxPlayerCount"] = maximumPlayers;
        persistent["Password"] = password;
        persistent["IsPasswordProtected"] = password.Length > 0;
        persistent["UseDirectConnection"] = useDirect;
        persistent["DirectConnectionServerPort"] = directPort;
        var nowUtc = _timeProvider.GetUtcNow();
        var updated = signedIntended;
        // transaction stays null until BeginAsync returns, which tells the catch block whether any
        // durable step began. intendedAuthoritiesVerified becomes true only after the profile
        // publication is marked, just before ClearAsync.
        WindRoseSettingsTransactionHandle? transaction = null;
        var intendedAuthoritiesVerified = false;
        try
        {
            // Installation state and process state are checked again right before the transaction
            // begins, and again before each later write.
            await EnsureWindRosePackageIsStableAsync(profile.Id, cancellationToken).ConfigureAwait(false);
            transaction = await settingsTransaction.BeginAsync(
                profile, updated, originalDocument, document, worldName, cancellationToken).ConfigureAwait(false);
            // The world is renamed only when the trimmed requested name differs from the current
            // world name, and only while no process is running.
            if (!string.Equals(currentWorld.WorldName, worldName.Trim(), StringComparison.Ordinal))
            {
                settingsTransaction.EnsureNoWindRoseProcessRunning();
                await worldCoordinator.RenameSelectedAsync(profile.Id, worldName, cancellationToken).ConfigureAwait(false);
            }
            // Publication marks follow the write order: world, then native document, then profile.
            // The transaction is cleared only after all three are marked.
            await settingsTransaction.MarkWorldPublishedAsync(transaction, cancellationToken).ConfigureAwait(false);
            await EnsureWindRosePackageIsStableAsync(profile.Id, cancellationToken).ConfigureAwait(false);
            settingsTransaction.EnsureNoWindRoseProcessRunning();
            // The document is written through AtomicJsonStore, then read back through the same
            // size and JSON checks used for the first read.
            await _json.WriteAsync(settingsPath, document, cancellationToken).ConfigureAwait(false);
            var verifiedDocument = await ReadWindRoseDocumentAsync(settingsPath, cancellationToken).ConfigureAwait(false);
            var persistedObject = PackageSettingsMaterializer.ValidateNativeWindRoseDocument(verifiedDocument);
            // The read-back must match the server name, maximum players, password,
            // direct-connection flag and port exactly. Any mismatch throws IOException, which
            // sends the save into recovery.
            if (!string.Equals(persistedObject["ServerName"]?.GetValue<string>(), serverName.Trim(), StringComparison.Ordinal) ||
                persistedObject["MaxPlayerCount"]?.GetValue<int>() != maximumPlayers ||
                !string.Equals(persistedObject["Password"]?.GetValue<string>(), password, StringComparison.Ordinal) ||
                persistedObject["UseDirectConnection"]?.GetValue<bool>() != useDirect ||
                persistedObject["DirectConnectionServerPort"]?.GetValue<int>() != directPort)
            {
                throw new IOException("WindRose settings could not be verified after the atomic save.");
            }

            await settingsTransaction.MarkNativePublishedAsync(transaction, cancellationToken).ConfigureAwait(false);
            settingsTransaction.EnsureNoWindRoseProcessRunning();
            // The profile is saved only after the native document has been verified and marked,
            // with one more process check in between.
            await _profileStore.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
            await settingsTransaction.MarkProfilePublishedAsync(transaction, cancellationToken).ConfigureAwait(false);
            intendedAuthoritiesVerified = true;
            await settingsTransaction.ClearAsync(transaction, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception saveFailure)
        {
            // A failure before BeginAsync returns leaves no transaction, so the original exception
            // is rethrown unchanged.
            if (transaction is null)
            {
                throw;
            }
            WindRoseSettingsRecoveryOutcome outcome;
            try
            {
                // Recovery runs with CancellationToken.None, so a cancelled save still settles its
                // durable transaction. Any recovery failure, including a recovery-required one, is
                // wrapped in a new WindRoseSettingsRecoveryRequiredException that carries both
                // exceptions.
                outcome = await settingsTransaction.RecoverOrThrowAsync(profile.Id, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception recoveryFailure) when (recoveryFailure is not WindRoseSettingsRecoveryRequiredException)
            {
                throw new WindRoseSettingsRecoveryRequiredException(
                    "Saving WindRose settings failed and its durable transaction could not confirm whether all selected settings were published. WindRose remains fail-closed until recovery succeeds.",
                    new AggregateException(saveFailure, recoveryFailure));
            }
            catch (WindRoseSettingsRecoveryRequiredException recoveryRequired)
            {
                throw new WindRoseSettingsRecoveryRequiredException(
                    "Saving WindRose settings failed and its durable transaction could not confirm whether all selected settings were published. WindRose remains fail-closed until recovery succeeds.",
                    new AggregateException(saveFailure, recoveryRequired));
            }

            // OriginalState means recovery put everything back as it was before the save, so the
            // original failure is rethrown.
            if (outcome == WindRoseSettingsRecoveryOutcome.OriginalState)
            {
                throw;
            }

            // IntendedState counts as success, and so does NoTransaction with
            // intendedAuthoritiesVerified set, which means the failure came from ClearAsync. In
            // both cases the catch exits and the intended settings are returned; any other outcome
            // throws.
            if (outcome != WindRoseSettingsRecoveryOutcome.IntendedState &&
                !(outcome == WindRoseSettingsRecoveryOutcome.NoTransaction && intendedAuthoritiesVerified))
            {
                throw new WindRoseSettingsRecoveryRequiredException(
                    "Saving WindRose settings ended without an exact original or intended durable state.",
                    saveFailure);
            }
        }
        // Reached on success or after recovery to the intended state. Settings are projected from
        // updated against a Stopped status.
        return new SaveServerSettingsResult(profile.Id, await CreateSchemaV2SettingsAsync(updated, ServerStatus.Stopped(profile.Id, nowUtc), signed.CompiledPackageV2!, cancellationToken).ConfigureAwait(false), nowUtc);
    }

    /// <summary>
    /// Only an Installing record blocks the save. A missing record or any other state lets it
    /// continue.
    /// </summary>
    private async Task EnsureWindRosePackageIsStableAsync(Guid profileId, CancellationToken cancellationToken)
    {
        var installation = await _installationStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
        if (installation?.State == GamePackageInstallationState.Installing)
        {
            throw new InvalidOperationException(
                "Wait for the WindRose package installation or update to finish before saving server or world settings.");
        }
    }

    private static EditableServerSetting Setting(
        string id,
        string name,
        string help,
        GamePackageSetupFieldKind kind,
        string value,
        int? min,
        int? max,
        bool canEdit,
        string? reason,
        bool password = false)
    {
        return new EditableServerSetting(id, name, help, kind, value, min, max, canEdit, reason, password);
    }

    /// <summary>
    /// Builds the manifest-driven settings, then adjusts them in three passes.
    /// Imported-subdirectory settings get folder choices or are dropped. Settings with refused
    /// saved values get extra help text. Packages whose process needs console inspection may have
    /// every setting disabled.
    /// </summary>
    private async Task<IReadOnlyList<EditableServerSetting>> CreateSchemaV2SettingsAsync(
        ServerProfile profile,
        ServerStatus status,
        CompiledGameAdapterPackageV2 compiledPackage,
        CancellationToken token)
    {
        var settings = CreateSchemaV2Settings(profile, status, compiledPackage);
        // Folder discovery inspects a runtime profile rebuilt from the profile being projected,
        // with null as the third argument. A profile that was just updated is therefore inspected
        // as updated.
        var selected = ResolvedGameAdapterRuntimeProfile.PackageV2(
            profile,
            compiledPackage,
            null);
        settings = settings
            .Select(setting =>
            {
                if (!compiledPackage.Manifest.SaveData.Roots.Any(root =>
                        root.SelectImportedSubdirectory &&
                        root.ImportSubdirectorySettingId == setting.Id))
                {
                    return setting;
                }

                try
                {
                    // No folders found drops the setting. One folder 'A' with 'A' saved also drops
                    // it. One folder 'A' with 'B' saved shows the setting with the
                    // missing-selection note. Folders 'A' and 'B' with 'A' saved show both as
                    // choices. Dropped settings become null, and OfType removes them below.
                    var choices = Backups.PortableSaveDirectoryChoices.Discover(_paths, selected, setting.Id, token);
                    var selectedValueMissing = choices.Count > 0 &&
                        !choices.Any(choice => choice.Value == setting.Value);
                    if (choices.Count == 0 ||
                        (choices.Count == 1 && !selectedValueMissing))
                    {
                        // A lone world folder is already the selection.
                        return null;
                    }

                    return setting with
                    {
                        ChoicesOnly = true,
                        Choices = choices,
                        HelpText = selectedValueMissing
                            ? setting.HelpText +
                                " The saved selection is not currently present; choose an existing folder or import a world."
                            : setting.HelpText
                    };
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    // If the folders cannot be inspected, the setting stays visible but locked,
                    // with no choices and a reason pointing to the logs.
                    return setting with
                    {
                        ChoicesOnly = true,
                        Choices = [],
                        CanEdit = false,
                        DisabledReason = "Existing world save folders could not be safely inspected. Review the local logs before selecting a world."
                    };
                }
            })
            .OfType<EditableServerSetting>()
            .ToArray();
        // Refused settings are found from the saved GameSettings, not from any request, and are
        // keyed by id with ordinal comparison. ToDictionary throws on a duplicate id.
        var refused = GameAdapterProfileV2Materializer.FindRefusedSettings(
                compiledPackage.Manifest,
                profile.GameSettings)
            .ToDictionary(static definition => definition.Id, StringComparer.Ordinal);
        if (refused.Count > 0)
        {
            settings = settings
                .Select(setting => refused.TryGetValue(setting.Id, out var refusedDefinition)
                    ? setting with
                    {
                        HelpText = setting.HelpText + " " +
                            (GameAdapterSettingValueRefusedException.IsChoiceRefusal(refusedDefinition)
                                ? RefusedChoiceHelpText
                                : RefusedSavedValueHelpText)
                    }
                    : setting)
                .ToArray();
        }

        // Only packages whose process requires console inspection ask the supervisor for an
        // unavailable reason. A non-null reason disables every setting.
        if (!ConsoleOwnerGameProfileHoldGuard.RequiresConsoleInspection(compiledPackage.Manifest.Process))
        {
            return settings;
        }

        var unavailableReason = await _supervisor.GetConsoleOwnerSettingsUnavailableReasonAsync(profile, token)
            .ConfigureAwait(false);
        return ApplySettingsAvailability(settings, unavailableReason);
    }

    /// <summary>
    /// A null reason returns the same list. Otherwise every setting is copied with CanEdit false
    /// and the reason attached.
    /// </summary>
    internal static IReadOnlyList<EditableServerSetting> ApplySettingsAvailability(
        IReadOnlyList<EditableServerSetting> settings,
        string? unavailableReason)
        => unavailableReason is null
            ? settings
            : settings
                .Select(setting => setting with { CanEdit = false, DisabledReason = unavailableReason })
                .ToArray();

    /// <summary>
    /// Produces one entry per visible manifest setting, one per active port without an owning
    /// setting that has a stored number, and the firewall flag when the package supports Windows
    /// Firewall. While the server is not stopped, every entry is read-only with the same reason.
    /// </summary>
    private static IReadOnlyList<EditableServerSetting> CreateSchemaV2Settings(ServerProfile profile, ServerStatus status, CompiledGameAdapterPackageV2 compiledPackage)
    {
        var stopped = IsStopped(status);
        var reason = stopped ? (string?)null : "Stop the server before editing settings.";
        var result = new List<EditableServerSetting>();
        foreach (var definition in compiledPackage.Manifest.Settings)
        {
            // SingleOrDefault throws if two ports name the same value setting, so the manifest
            // must give each setting at most one owning port.
            var port = compiledPackage.Manifest.Ports.SingleOrDefault(port => port.ValueSettingId == definition.Id);
            var condition = port?.When;
            // A port-owned setting is hidden while its port's condition is not met, including when
            // the condition's setting is missing. This matches the active-port rule in
            // MaterializeSchemaV2SettingsUpdate.
            if (condition is not null && (!profile.GameSettings.TryGetValue(condition.SettingId, out var current) || current != condition.EqualsValue))
            {
                continue;
            }

            // Limits depend on the kind. Integer settings use the definition's Minimum and
            // Maximum. Other kinds get a minimum of 1 when Required and 0 otherwise. Text and
            // Password settings use MaximumLength as the maximum, while Boolean settings get none.
            // A missing saved value shows as an empty string.
            result.Add(Setting(definition.Id, definition.DisplayName, definition.HelpText,
                definition.Kind switch
                {
                    GameAdapterSettingKind.Integer => GamePackageSetupFieldKind.Integer,
                    GameAdapterSettingKind.Boolean => GamePackageSetupFieldKind.Boolean,
                    _ => GamePackageSetupFieldKind.Text
                },
                profile.GameSettings.GetValueOrDefault(definition.Id, string.Empty),
                definition.Kind == GameAdapterSettingKind.Integer ? definition.Minimum : definition.Required ? 1 : 0,
                definition.Kind == GameAdapterSettingKind.Integer ? definition.Maximum : definition.Kind is GameAdapterSettingKind.Text or GameAdapterSettingKind.Password ? definition.MaximumLength : null,
                stopped, reason, definition.Kind == GameAdapterSettingKind.Password) with
            {
                Choices = definition.Choices,
                IsPackageDeclared = true,
                IsNetworkPort = port is not null,
                IsMapList = definition.CharacterPolicy == GameAdapterCharacterPolicy.MapList,
                WorkshopMapsAppId = definition.WorkshopMapsAppId,
                TrueLabel = definition.TrueLabel,
                FalseLabel = definition.FalseLabel
            });
        }

        // Ports with no owning setting are listed only when active and present in
        // profile.Network.Ports, so an active port with no stored number is left out.
        foreach (var port in compiledPackage.Manifest.Ports.Where(static port => port.ValueSettingId is null))
        {
            var condition = port.When;
            if (condition is not null && (!profile.GameSettings.TryGetValue(condition.SettingId, out var current) || current != condition.EqualsValue))
            {
                continue;
            }
            if (profile.Network.Ports.TryGetValue(port.Id, out var value))
            {
                result.Add(Setting(
                    port.Id,
                    port.DisplayName,
                    $"{port.DisplayName} used by this game server.",
                    GamePackageSetupFieldKind.Integer,
                    value.ToString(CultureInfo.InvariantCulture),
                    port.MinimumPort,
                    port.MaximumPort,
                    stopped,
                    reason,
                    false) with { IsPackageDeclared = true, IsNetworkPort = true });
            }
        }

        // The value comes from bool.ToString, so it reads 'True' or 'False'. ParseBoolean accepts
        // either letter case when the value comes back in a request.
        if (compiledPackage.Manifest.Capabilities.SupportsWindowsFirewall)
        {
            result.Add(Setting(
                "allow-public-firewall",
                "Allow public firewall profile",
                "Also allow this server through the Windows Public firewall profile.",
                GamePackageSetupFieldKind.Boolean,
                profile.AllowPublicFirewallProfile.ToString(),
                null,
                null,
                stopped,
                reason));
        }
        return result;
    }

    /// <summary>
    /// Parses with NumberStyles.None against an inclusive range. For ports 1-65535, '80' passes and
    /// '080' gives 80, while '-1', ' 80' and '70000' throw an ArgumentException that names the
    /// field.
    /// </summary>
    private static int ParseInteger(string value, int minimum, int maximum, string name)
    {
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ||
            parsed < minimum || parsed > maximum)
        {
            throw new ArgumentException($"{name} must be from {minimum} through {maximum}.");
        }

        return parsed;
    }

    /// <summary>
    /// bool.TryParse accepts 'true' or 'false' in any letter case and ignores surrounding white
    /// space. Values such as '1' or 'yes' throw ArgumentException.
    /// </summary>
    private static bool ParseBoolean(string value, string name)
    {
        if (!bool.TryParse(value, out var parsed))
        {
            throw new ArgumentException($"{name} must be true or false.");
        }

        return parsed;
    }

    /// <summary>
    /// Combines profile package metadata, the installation record and the version read from the
    /// installed files. While Installing, the presentation reads 'Updating' and the record's
    /// message becomes the detail. When Installed, the detail is empty. Any other state keeps the
    /// message and presents the server state's name.
    /// </summary>
    private GamePackageManagementFacts CreatePackageFacts(
        ServerProfile profile,
        ServerStatus status,
        GamePackageInstallationStatus installation,
        ResolvedGameAdapterRuntimeProfile resolved)
    {
        var gameVersion = ReadInstalledGameVersion(resolved, _paths);
        var presentation = installation.State == GamePackageInstallationState.Installing
            ? "Updating"
            : status.State.ToString();
        var maintenanceDetail = installation.State == GamePackageInstallationState.Installing
            ? installation.Message
            : installation.State == GamePackageInstallationState.Installed
                ? string.Empty
                : installation.Message;
        return new GamePackageManagementFacts(
            profile.Package.PackageId,
            profile.Package.PackageVersion,
            profile.Package.PackageVersion,
            profile.Package.Distribution.Provider.ToString(),
            profile.Package.Distribution.SteamAppId,
            profile.Package.Distribution.InstallDirectoryRelativePath,
            installation.State,
            installation.SteamBuildId,
            gameVersion,
            installation.UpdatedAtUtc,
            presentation,
            maintenanceDetail,
            profile.Package.Compatibility.MinimumPeldedexVersion,
            profile.Package.Compatibility.MaximumPeldedexVersion,
            profile.Package.Update.ManifestUri,
            profile.Package.Update.RemoteUpdatesEnabled,
            installation.InstalledPackageVersion ?? profile.Package.PackageVersion,
            GetAvailablePackageVersion(profile),
            profile.Package.Update.Provider,
            profile.Package.SchemaVersion,
            installation.ProgressPercent,
            installation.InstalledSizeBytes)
        {
            AccentColor = resolved.AccentColor
        };
    }

    /// <summary>
    /// Returns the profile's own package version. Available and installed versions therefore match
    /// unless the installation record names a different installed version.
    /// </summary>
    internal static string GetAvailablePackageVersion(ServerProfile profile)
        => profile.Package.PackageVersion;

    /// <summary>
    /// Turns an installation message into one line for the summary, or null. Sanitizing uses the
    /// password values, and if any line was redacted the whole message is withheld. For example,
    /// 'Downloading\n  45%' becomes 'Downloading 45%'.
    /// </summary>
    private static string? ProjectInstallationActivityMessage(string? message, IReadOnlyCollection<string> sensitiveValues)
    {
        var sanitized = DiagnosticTextSanitizer.Sanitize(message, sensitiveValues);
        if (sanitized.Length == 0 || sanitized.Contains("[REDACTED: diagnostic line contained sensitive material]", StringComparison.Ordinal))
        {
            return null;
        }

        var singleLine = string.Join(' ', sanitized.Split(['\r', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // Anything that looks like a path is withheld: a backslash, a slash, or a drive prefix
        // such as 'C:' at the start. Surviving text is cut to 256 characters.
        if (singleLine.Length == 0 || singleLine.Contains('\\', StringComparison.Ordinal) ||
            singleLine.Contains('/', StringComparison.Ordinal) || (singleLine.Length >= 3 && char.IsAsciiLetter(singleLine[0]) && singleLine[1] == ':'))
        {
            return null;
        }

        return singleLine.Length > 256 ? singleLine[..256] : singleLine;
    }

    /// <summary>
    /// Installed and any other unlisted state give an empty detail. Installing and Failed prefer
    /// the sanitized activity message and fall back to fixed text.
    /// </summary>
    private static string ProjectBrowserMaintenanceDetail(GamePackageInstallationState installationState, string? activityMessage)
        => installationState switch
        {
            GamePackageInstallationState.NotInstalled => "The dedicated-server package is not installed.",
            GamePackageInstallationState.Installing => activityMessage ?? "The package installation or update is in progress.",
            GamePackageInstallationState.Failed => activityMessage ?? "The package operation failed. Review local diagnostics before retrying.",
            _ => string.Empty
        };

    /// <summary>
    /// Used when neither the coordinator nor the store has a record. The state depends only on
    /// whether the launch executable exists under the root, and both timestamps are set to now.
    /// </summary>
    private GamePackageInstallationStatus CreatePhysicalInstallationStatus(ServerProfile profile, long? resolvedEstimatedRequiredDiskBytes = null)
    {
        var executableExists = File.Exists(_paths.ResolveRootRelative(profile.Launch.ExecutableRelativePath));
        var nowUtc = _timeProvider.GetUtcNow();
        return new GamePackageInstallationStatus
        {
            ProfileId = profile.Id,
            PackageId = profile.Package.PackageId,
            State = executableExists ? GamePackageInstallationState.Installed : GamePackageInstallationState.NotInstalled,
            InstallationRelativePath = profile.Package.Distribution.InstallDirectoryRelativePath,
            UpdatedAtUtc = nowUtc,
            CompletedAtUtc = executableExists ? nowUtc : null,
            InstalledPackageVersion = profile.Package.PackageVersion,
            EstimatedRequiredDiskBytes = resolvedEstimatedRequiredDiskBytes,
            Message = executableExists
                ? "The trusted package executable exists; no durable installation record is present."
                : "The trusted package executable is not installed."
        };
    }

    /// <summary>
    /// Tries each candidate executable in order and returns the first non-blank version. Only for
    /// the 'icarus' package does it then fall back to the manifest's primary log, and only when the
    /// manifest declares one.
    /// </summary>
    internal static string? ReadInstalledGameVersion(ResolvedGameAdapterRuntimeProfile resolved, PeldedexPaths paths)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        ArgumentNullException.ThrowIfNull(paths);

        var firstExecutableVersion = GetGameVersionCandidates(resolved, paths)
            .Select(TryReadGameVersion)
            .FirstOrDefault(static candidate => !string.IsNullOrWhiteSpace(candidate));
        if (!string.IsNullOrWhiteSpace(firstExecutableVersion))
        {
            return firstExecutableVersion;
        }
        if (!IsReviewedIcarusPlan(resolved))
        {
            return null;
        }

        var primaryLogPath = resolved.CompiledPackageV2!.Manifest.Presentation.PrimaryLogRelativePath;
        return primaryLogPath is null
            ? null
            : TryReadIcarusLogGameVersion(paths.ResolveRootRelative(primaryLogPath));
    }

    /// <summary>
    /// Compares the compiled manifest's package id ordinally against 'icarus'. A resolution without
    /// a compiled package never matches.
    /// </summary>
    private static bool IsReviewedIcarusPlan(ResolvedGameAdapterRuntimeProfile resolved)
    {
        var compiled = resolved.CompiledPackageV2;
        return compiled is not null &&
               string.Equals(compiled.Manifest.PackageId, "icarus", StringComparison.Ordinal);
    }

    /// <summary>
    /// Prefers ProductVersion and uses FileVersion when it is blank. The value is trimmed and cut
    /// to 128 characters; a missing file, Win32Exception or IOException gives null.
    /// </summary>
    internal static string? TryReadGameVersion(string executable)
    {
        if (!File.Exists(executable))
        {
            return null;
        }

        try
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(executable);
            var raw = string.IsNullOrWhiteSpace(info.ProductVersion)
                ? info.FileVersion
                : info.ProductVersion;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            raw = raw.Trim();
            return raw.Length <= 128 ? raw : raw[..128];
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Opens the log with sharing that lets the game keep writing or deleting it. Among all
    /// matches, the last valid one wins. With 'Set ProjectVersion to 1.2' followed later by a
    /// LogIcarusGameInstance line holding 'Version: 1.3 &lt;', the result is '1.3'.
    /// </summary>
    internal static string? TryReadIcarusLogGameVersion(string logPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logPath);
        if (!File.Exists(logPath))
        {
            return null;
        }

        try
        {
            using var stream = new FileStream(
                logPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Game logs are otherwise unbounded; inspect only the latest 2 mebibytes.
            stream.Position = Math.Max(0L, stream.Length - (2L * 1024 * 1024));
            using var reader = new StreamReader(stream);
            var suffix = reader.ReadToEnd();
            // The first alternative captures the text after 'Version:' up to the next '<' on the
            // same line. The second captures the single token after 'Set ProjectVersion to'.
            // Matching ignores case.
            var boundedMatches = Regex.Matches(
                suffix,
                @"LogIcarusGameInstance:.*?Version:\s*(?<version>[^<\r\n]+?)\s*<|Set ProjectVersion to\s+(?<project>[^\s\r\n]+)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            for (var index = boundedMatches.Count - 1; index >= 0; index--)
            {
                var match = boundedMatches[index];
                var value = match.Groups["version"].Success
                    ? match.Groups["version"].Value.Trim()
                    : match.Groups["project"].Value.Trim();
                // A trimmed match counts only if it is 1-128 characters with no control character;
                // otherwise the scan moves to the previous match.
                if (value.Length is > 0 and <= 128 && !value.Any(char.IsControl))
                {
                    return value;
                }
            }

            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// For the 'icarus' package, the auxiliary executables come first, each resolved under the root
    /// and skipped if it equals the launcher ignoring case, with the launcher last. Auxiliaries A
    /// and B with launcher L give [A, B, L]. Every other package returns only the launcher.
    /// </summary>
    internal static IReadOnlyList<string> GetGameVersionCandidates(ResolvedGameAdapterRuntimeProfile resolved, PeldedexPaths paths)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        ArgumentNullException.ThrowIfNull(paths);

        var launcher = paths.ResolveRootRelative(resolved.Profile.Launch.ExecutableRelativePath);
        if (!IsReviewedIcarusPlan(resolved))
        {
            return [launcher];
        }

        var dependencies = resolved.CompiledPackageV2!.Manifest.Process.AuxiliaryExecutableRelativePaths
            .Select(paths.ResolveRootRelative)
            .Where(path => !string.Equals(path, launcher, StringComparison.OrdinalIgnoreCase));
        return [.. dependencies, launcher];
    }

    /// <summary>
    /// Reads ServerDescription.json within limits. The file must exist, be 1 byte to 1 MiB, parse
    /// without comments at a depth of 32 or less, and have an object root.
    /// </summary>
    private static async Task<JsonObject> ReadWindRoseDocumentAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("WindRose has not generated ServerDescription.json. Start and stop it once before saving server settings.", path);
        }

        var length = new FileInfo(path).Length;
        if (length is <= 0 or > MaximumWindRoseSettingsBytes)
        {
            throw new InvalidDataException("WindRose ServerDescription.json has an invalid size.");
        }

        // Opens the file for reading with Read and Delete sharing, a 16 KiB buffer and
        // asynchronous I/O.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 16 * 1024, useAsync: true);
        try
        {
            // A non-object root, including a literal null, becomes InvalidDataException, and so
            // does any JSON parse error caught below.
            return await JsonNode.ParseAsync(
                       stream,
                       documentOptions: new JsonDocumentOptions
                       {
                           CommentHandling = JsonCommentHandling.Disallow,
                           MaxDepth = 32
                       },
                       cancellationToken: cancellationToken).ConfigureAwait(false) as JsonObject
                   ?? throw new InvalidDataException("WindRose ServerDescription.json must contain a JSON object.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("WindRose ServerDescription.json is invalid.", exception);
        }
    }

    /// <summary>
    /// Rejects an empty request and any key outside the allowed ids, comparing keys while ignoring
    /// case. Only manifest settings, manifest ports and allow-public-firewall pass.
    /// </summary>
    private static void RejectUnexpectedSettings(IReadOnlyDictionary<string, string> settings, IReadOnlyCollection<string> allowed)
    {
        if (settings.Count == 0 || settings.Keys.Any(key => !allowed.Contains(key, StringComparer.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("The request must include one or more package-defined non-secret settings.");
        }
    }

    /// <summary>
    /// Delegates to GameServerSupervisor.IsAuthoritativelyStopped. CreateSchemaV2Settings uses it
    /// to decide whether settings can be edited.
    /// </summary>
    internal static bool IsStopped(ServerStatus status)
        => GameServerSupervisor.IsAuthoritativelyStopped(status);
}
