/*
 * Serves the server-management view of one game-server profile. Reads turn settings, package and
 * installation facts, and telemetry into browser-facing results; saves validate setting changes
 * and persist them. Each operation first loads the profile from the supervisor and, for schema-2
 * profiles, resolves the signed package. A resolved package selects the manifest-driven path;
 * otherwise the profile goes to a built-in per-game branch, with Core Keeper as the final
 * fallback. WindRose saves also run a durable transaction across the native JSON document, the
 * world description and the profile store, and recovery decides the outcome when a step fails.
 * Summary projections collect the profile's password values and drop or nullify any browser-facing
 * text that contains one.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Peldedex.Core;
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Core.Security;

namespace Peldedex.Service;

/// <summary>
/// Optional collaborators may be null, and each use has a fallback. With no installation
/// coordinator, the installation store is read directly. With no endpoint manager, no mutation
/// lease is taken. Missing WindRose world or transaction coordinators and a missing process query
/// are created on demand. With no update-check store, the package facts are left untouched. The
/// runtime profile resolver has no fallback, so schema-2 profiles fail without it.
/// </summary>
internal sealed class ServerManagementCoordinator : IImportedWorldSettingsApplier
{
    private readonly PeldedexPaths paths;
    private readonly ServerProfileStore profileStore;
    private readonly GamePackageInstallationStatusStore installationStore;
    private readonly CoreKeeperSupervisor supervisor;
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// When set, GetAsync and the summary read installation status through it. The WindRose
    /// stability check and the Icarus save still read installationStore directly.
    /// </summary>
    private readonly SteamCmdInstallationCoordinator? installationCoordinator;
    private readonly TemporaryExternalEndpointManager? temporaryEndpointManager;
    private readonly WindRoseWorldDocumentCoordinator? windRoseWorldCoordinator;
    private readonly WindRoseSettingsTransactionCoordinator? windRoseSettingsTransactionCoordinator;
    private readonly IWindRoseProcessQuery? windRoseProcessQuery;
    /// <summary>
    /// Needed for every SchemaVersion 2 profile: ResolveSchemaV2Async throws InvalidDataException
    /// when this is null and such a profile is handled.
    /// </summary>
    private readonly GameAdapterRuntimeProfileResolver? runtimeProfileResolver;
    private readonly SteamUpdateCheckStore? steamUpdateChecks;
    /// <summary>
    /// These setting IDs are shared by the built-in branches despite the prefix. Valheim and Icarus
    /// also use the server-name, max-players and password IDs, and Core Keeper reads world-name and
    /// max-players through the same strings.
    /// </summary>
    internal const string WindRoseServerNameSettingId = "server-name";
    internal const string WindRoseWorldNameSettingId = "world-name";
    internal const string WindRoseMaxPlayersSettingId = "max-players";
    /// <summary>
    /// PasswordSettingId and AdminPasswordSettingId are the only password-flagged settings the
    /// summary projection lets through; every other password setting is dropped there.
    /// </summary>
    internal const string PasswordSettingId = "password";
    internal const string WindRoseUseDirectConnectionSettingId = "use-direct-connection";
    internal const string WindRoseDirectConnectionPortSettingId = "direct-connection-port";
    internal const string AdminPasswordSettingId = "admin-password";
    private const int MaximumWindRoseSettingsBytes = 1024 * 1024;
    /// <summary>
    /// Writes the WindRose server description in SaveWindRoseAsync; the write is immediately read
    /// back and compared field by field.
    /// </summary>
    private readonly AtomicJsonStore _json = new();

    /// <summary>
    /// Stores the collaborators as given; the nullable ones choose behavior as described on the
    /// class.
    /// </summary>
    public ServerManagementCoordinator(
        PeldedexPaths paths,
        ServerProfileStore profileStore,
        GamePackageInstallationStatusStore installationStore,
        CoreKeeperSupervisor supervisor,
        TimeProvider timeProvider,
        SteamCmdInstallationCoordinator? installationCoordinator = null,
        TemporaryExternalEndpointManager? temporaryEndpointManager = null,
        WindRoseWorldDocumentCoordinator? windRoseWorldCoordinator = null,
        WindRoseSettingsTransactionCoordinator? windRoseSettingsTransactionCoordinator = null,
        IWindRoseProcessQuery? windRoseProcessQuery = null,
        GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null,
        SteamUpdateCheckStore? steamUpdateChecks = null)
    {
        this.paths = paths;
        this.profileStore = profileStore;
        this.installationStore = installationStore;
        this.supervisor = supervisor;
        this.timeProvider = timeProvider;
        this.installationCoordinator = installationCoordinator;
        this.temporaryEndpointManager = temporaryEndpointManager;
        this.windRoseWorldCoordinator = windRoseWorldCoordinator;
        this.windRoseSettingsTransactionCoordinator = windRoseSettingsTransactionCoordinator;
        this.windRoseProcessQuery = windRoseProcessQuery;
        this.runtimeProfileResolver = runtimeProfileResolver;
        this.steamUpdateChecks = steamUpdateChecks;
    }

    /// <summary>
    /// Builds its own ServerProfileStore from paths and leaves the installation coordinator,
    /// endpoint manager, WindRose coordinators, runtime profile resolver and update-check store
    /// null. A schema-2 profile handled by an instance made this way therefore reaches the
    /// missing-resolver exception.
    /// </summary>
    internal ServerManagementCoordinator(
        PeldedexPaths paths,
        GamePackageInstallationStatusStore installationStore,
        CoreKeeperSupervisor supervisor,
        TimeProvider timeProvider,
        IWindRoseProcessQuery? windRoseProcessQuery = null)
        : this(paths, new ServerProfileStore(paths), installationStore, supervisor, timeProvider, null, null,
            null, null, windRoseProcessQuery)
    {
    }

    /// <summary>
    /// Builds the full details result. It uses the supervisor's live status, whereas the summary
    /// uses the persisted one. Settings are picked in the same dispatch order as SaveAsync, so
    /// reads and saves route a profile to the same branch.
    /// </summary>
    public async Task<ServerManagementDetailsResult> GetAsync(Guid profileId, CancellationToken cancellationToken)
    {
        var profile = await supervisor.GetProfileAsync(profileId, cancellationToken).ConfigureAwait(false);
        var status = await supervisor.GetStatusAsync(profileId, cancellationToken).ConfigureAwait(false);
        // A resolved schema-2 profile replaces the supervisor's copy for everything below. For
        // other schemas resolution returns null and the supervisor's profile is kept.
        var resolved = await ResolveSchemaV2Async(profile, cancellationToken).ConfigureAwait(false);
        profile = resolved?.Profile ?? profile;
        // Installation status comes from the coordinator when one is configured, otherwise
        // straight from the store; either may yield no record.
        var installation = installationCoordinator is null
            ? await installationStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
            : (await installationCoordinator.GetAsync(profileId, cancellationToken).ConfigureAwait(false)).Status;
        // With no recorded installation, a status is synthesized from whether the launch
        // executable exists. For schema 2 the disk estimate comes from the signed manifest.
        installation ??= CreatePhysicalInstallationStatus(
            profile,
            resolved?.CompiledPackageV2?.Manifest.Presentation.EstimatedRequiredDiskBytes);
        var compiledPackage = resolved?.CompiledPackageV2;
        // Order matters. A compiled schema-2 package wins regardless of game, then come the
        // WindRose, Icarus and Valheim checks, and anything else is read as a Core Keeper profile.
        var settings = compiledPackage is not null
            ? await CreateSchemaV2SettingsAsync(profile, status, compiledPackage, cancellationToken).ConfigureAwait(false)
            : TrustedServerProfile.IsWindRose(profile)
                ? await ReadWindRoseSettingsAsync(profile, status, cancellationToken).ConfigureAwait(false)
                : TrustedServerProfile.IsIcarus(profile)
                    ? await ReadIcarusSettingsAsync(profile, status, cancellationToken).ConfigureAwait(false)
                    : TrustedServerProfile.IsValheim(profile)
                        ? ReadValheimSettings(profile, status)
                        : ReadCoreKeeperSettings(profile, status);
        // The permanent-removal policy sees both the profile and the resolved package; its
        // Supported flag and Reason are copied onto the result unchanged.
        var removal = ConsoleOwnerPermanentRemovalPolicy.Project(profile, resolved);
        // Capabilities come from the signed package when present, otherwise from the built-in
        // registry keyed by package ID. Package facts are merged with any cached Steam update
        // check before being returned.
        return new ServerManagementDetailsResult(
            profile.Id,
            profile.DisplayName,
            status,
            settings,
            await WithSteamUpdateCheckAsync(
                CreatePackageFacts(profile, status, installation, resolved),
                profile.Id,
                cancellationToken).ConfigureAwait(false),
            resolved?.CompiledPackageV2?.Capabilities ??
                BuiltInGamePackageRegistry.GetCapabilities(profile.Package.PackageId),
            CreateSavePresentation(resolved?.CompiledPackageV2))
        {
            ArtworkPngBase64 = GameAdapterArtworkProjection.FromInstalledProfile(
                profile,
                resolved?.ArtworkPngBase64),
            Prerequisites = GameAdapterV2PrerequisiteInstaller.Project(paths, resolved),
            SupportsPermanentRemoval = removal.Supported,
            PermanentRemovalUnavailableReason = removal.Reason
        };
    }

    /// <summary>
    /// Public form of the summary. The password values and raw telemetry gathered for trusted
    /// callers are discarded here.
    /// </summary>
    public async Task<ServerManagementSummaryResult> GetSummaryAsync(Guid profileId, CancellationToken cancellationToken)
        => (await GetSummaryForTrustedProjectionAsync(profileId, cancellationToken).ConfigureAwait(false)).Summary;

    /// <summary>
    /// Returns the browser summary together with the distinct non-empty password values and the
    /// unfiltered telemetry, so a trusted caller can apply the same redaction to text of its own.
    /// Unlike GetAsync, a missing profile throws InvalidOperationException.
    /// </summary>
    internal async Task<(
        ServerManagementSummaryResult Summary,
        IReadOnlyList<string> PasswordValues,
        ServerTelemetryResult Telemetry)> GetSummaryForTrustedProjectionAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        var profile = await supervisor.GetProfileAsync(profileId, cancellationToken).ConfigureAwait(false) ??
                      throw new InvalidOperationException("The server profile does not exist.");
        // Uses the persisted status rather than the live status that GetAsync uses. The
        // crash-recovery presentation below is derived from it.
        var status = await supervisor.GetPersistedStatusAsync(profileId, cancellationToken).ConfigureAwait(false);
        var resolvedProfile = await ResolveSchemaV2Async(profile, cancellationToken).ConfigureAwait(false);
        profile = resolvedProfile?.Profile ?? profile;
        var installation = installationCoordinator is null
            ? await installationStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
            : (await installationCoordinator.GetAsync(profileId, cancellationToken).ConfigureAwait(false)).Status;
        // Keeps the real installation record, possibly null, before a synthetic one is
        // substituted. The activity message and every phase, timestamp and throughput field below
        // come only from this record, so a synthesized status contributes none of them.
        var maintenanceInstallation = installation;
        installation ??= CreatePhysicalInstallationStatus(
            profile,
            resolvedProfile?.CompiledPackageV2?.Manifest.Presentation.EstimatedRequiredDiskBytes);
        var compiledPackage = resolvedProfile?.CompiledPackageV2;
        var settings = compiledPackage is not null
            ? await CreateSchemaV2SettingsAsync(
                profile,
                status,
                compiledPackage,
                cancellationToken).ConfigureAwait(false)
            : TrustedServerProfile.IsWindRose(profile)
                ? await ReadWindRoseSettingsAsync(profile, status, cancellationToken).ConfigureAwait(false)
                : TrustedServerProfile.IsIcarus(profile)
                    ? await ReadIcarusSettingsAsync(profile, status, cancellationToken).ConfigureAwait(false)
                    : TrustedServerProfile.IsValheim(profile)
                        ? ReadValheimSettings(profile, status)
                        : ReadCoreKeeperSettings(profile, status);
        // Package facts use the possibly synthesized installation, so installation state and
        // progress are present even without a durable record.
        var facts = await WithSteamUpdateCheckAsync(
            CreatePackageFacts(profile, status, installation, resolvedProfile),
            profile.Id,
            cancellationToken).ConfigureAwait(false);
        // The telemetry snapshot supplies player activity, readiness, world name and connection
        // identifiers. The recovery presentation reshapes the persisted status with crash-recovery
        // detection.
        var telemetry = await supervisor.GetTelemetrySnapshotAsync(profileId, cancellationToken).ConfigureAwait(false);
        var recovery = supervisor.PresentCrashRecovery(status);

        // Collects every password-flagged setting with a non-empty value, deduplicated by ordinal
        // comparison. For example, a join password and an admin password both set to the same text
        // yield one entry. These values gate every browser-facing string below.
        var passwordValues = settings
            .Where(static setting => setting.IsPassword && !string.IsNullOrEmpty(setting.Value))
            .Select(static setting => setting.Value)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Sanitized against the passwords; a message that mentions one, or that looks like it
        // carries a path, becomes null.
        var installationMessage =
            ProjectInstallationActivityMessage(maintenanceInstallation?.Message, passwordValues);
        // At most one of the three identifiers can be non-null. Each projection requires the
        // package's declared identifier kind to equal the kind asked for, so the other two return
        // null.
        var gameConnectionIdentifier = ProjectConnectionIdentifier(
            GameAdapterConnectionIdentifierKind.InvitationToken,
            profile,
            telemetry,
            passwordValues);
        var numericGameConnectionIdentifier = ProjectConnectionIdentifier(
            GameAdapterConnectionIdentifierKind.NumericCode,
            profile,
            telemetry,
            passwordValues);
        var alphaNumericGameConnectionIdentifier = ProjectConnectionIdentifier(
            GameAdapterConnectionIdentifierKind.AlphaNumericCode,
            profile,
            telemetry,
            passwordValues);

        // Same removal policy as in GetAsync; its two values are copied onto the summary below.
        var removal = ConsoleOwnerPermanentRemovalPolicy.Project(profile, resolvedProfile);
        // Several fields are reshaped for the browser. Ports are copied into a case-insensitive
        // dictionary, any recorded error is replaced by fixed text, and the roster is emptied when
        // RosterIsReliable is exactly false. Settings pass three filters. First, schema-2 keeps
        // all non-password settings and legacy keeps a fixed ID list, and both keep only the
        // password and admin-password secrets. Next, non-password values containing any password
        // are dropped. Last, any value over 512 characters or with a control character is dropped.
        return (new ServerManagementSummaryResult(
            profile.Id,
            profile.DisplayName,
            profile.Package.PackageId,
            profile.Package.DisplayName,
            new Dictionary<string, int>(profile.Network.Ports, StringComparer.OrdinalIgnoreCase),
            new ServerManagementStatusSummary(
                recovery.ProfileId,
                recovery.State,
                recovery.DesiredState,
                recovery.UpdatedAtUtc,
                recovery.LastError is null ? null
                    : "The server reported an error. Review Peldedex Activity or Download Logs for local details.",
                recovery.ProcessId,
                recovery.CrashRecoveryDetectedAtUtc),
            new ServerTelemetrySummary(
                telemetry.WorkingSetBytes,
                telemetry.Uptime,
                new ServerPlayerActivitySummary(
                    telemetry.PlayerActivity.OnlineCount,
                    telemetry.PlayerActivity.RosterIsReliable == false
                        ? Array.Empty<string>()
                        : telemetry.PlayerActivity.OnlinePlayerNames,
                    telemetry.PlayerActivity.IsReliable,
                    telemetry.PlayerActivity.Detail)
                {
                    RosterIsReliable = telemetry.PlayerActivity.RosterIsReliable
                },
                gameConnectionIdentifier,
                numericGameConnectionIdentifier,
                alphaNumericGameConnectionIdentifier,
                telemetry.MaximumPlayers,
                telemetry.Readiness,
                telemetry.ReadinessDetail,
                ProjectBrowserWorldDisplay(telemetry.WorldName, passwordValues),
                profile.Package.ConnectionIdentifierKind,
                telemetry.WorldDisplayLabel),
            (resolvedProfile?.CompiledPackageV2 is not null
                ? settings.Where(setting =>
                    !setting.IsPassword || setting.Id is PasswordSettingId or AdminPasswordSettingId)
                : settings.Where(setting => setting.IsPassword
                    ? setting.Id is PasswordSettingId or AdminPasswordSettingId
                    : setting.Id is WindRoseServerNameSettingId or WindRoseMaxPlayersSettingId
                        or WindRoseWorldNameSettingId or "query-port" or "game-port" or "crossplay"
                        or "stay-on-loaded-map" or WindRoseUseDirectConnectionSettingId
                        or WindRoseDirectConnectionPortSettingId)).Where(
                setting => setting.IsPassword || !passwordValues.Any(secret => setting.Value.Contains(secret,
                    StringComparison.Ordinal))).Where(
                setting => setting.Value.Length <= 512 &&
                           !setting.Value.Any(char.IsControl)).ToArray(),
            new GamePackageManagementSummary(
                facts.PackageId,
                facts.AdapterVersion,
                facts.PackageVersion,
                facts.UpdateProvider,
                facts.SteamAppId,
                facts.InstallationState,
                facts.InstalledSteamBuildId,
                facts.GameVersion,
                facts.LastUpdateCheckUtc,
                facts.MaintenanceState,
                ProjectBrowserMaintenanceDetail(installation.State, installationMessage),
                facts.InstalledPackageVersion,
                facts.AvailablePackageVersion,
                facts.PackageUpdateProvider,
                facts.PackageSchemaVersion,
                facts.PackageRemoteUpdatesEnabled,
                facts.InstallationProgressPercent,
                maintenanceInstallation?.StartedAtUtc,
                maintenanceInstallation?.UpdatedAtUtc,
                maintenanceInstallation?.CompletedAtUtc,
                installationMessage,
                facts.InstalledSizeBytes,
                maintenanceInstallation?.Phase,
                maintenanceInstallation?.PhaseStartedAtUtc,
                maintenanceInstallation?.SteamCmdStartedAtUtc,
                maintenanceInstallation?.DownloadStartedAtUtc,
                maintenanceInstallation?.EthernetReceiveMegabitsPerSecond,
                maintenanceInstallation?.PeakEthernetReceiveMegabitsPerSecond)
            {
                AccentColor = facts.AccentColor,
                LatestSteamBuildId = facts.LatestSteamBuildId,
                SteamUpdateCheckedAtUtc = facts.SteamUpdateCheckedAtUtc
            },
            resolvedProfile?.CompiledPackageV2?.Capabilities ??
                BuiltInGamePackageRegistry.GetCapabilities(profile.Package.PackageId),
            CreateSavePresentation(resolvedProfile?.CompiledPackageV2))
        {
            // Artwork, prerequisites and removal flags are set exactly as in GetAsync; the tuple
            // then carries the password list and telemetry used above.
            ArtworkPngBase64 = GameAdapterArtworkProjection.FromInstalledProfile(profile, resolvedProfile?.ArtworkPngBase64),
            Prerequisites = GameAdapterV2PrerequisiteInstaller.Project(paths, resolvedProfile),
            SupportsPermanentRemoval = removal.Supported,
            PermanentRemovalUnavailableReason = removal.Reason
        }, passwordValues, telemetry);
    }

    /// <summary>
    /// Shared with other projections; a null package is passed straight to the factory.
    /// </summary>
    internal static SaveProviderPresentation? CreateSavePresentation(
        CompiledGameAdapterPackageV2? compiled) =>
        SaveProviderPresentationFactory.Create(compiled);

    /// <summary>
    /// Adds the cached latest Steam build to the facts only when the cache describes the build that
    /// is installed, so a check taken against another build never advertises an update.
    /// </summary>
    private async Task<GamePackageManagementFacts> WithSteamUpdateCheckAsync(
        GamePackageManagementFacts facts,
        Guid profileId,
        CancellationToken cancellationToken)
    {
        // No store configured, so the facts are returned unchanged.
        if (steamUpdateChecks is null)
            return facts;
        SteamUpdateCheck? check;
        // Read failures of these three kinds leave the facts unchanged; other exceptions still
        // propagate.
        try
        {
            check = await steamUpdateChecks.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException)
        {
            // The cached latest Steam ID is advisory and must never make server
            // management unavailable or suggest that an update is installed.
            return facts;
        }
        if (check is null)
            return facts;
        // When the facts carry no installed build ID, the check's installed ID is adopted;
        // otherwise the two must match exactly. Example: facts with an empty ID and a check of
        // installed 99, latest 105 return installed 99 and latest 105. Facts with installed 100
        // against that same check are returned unchanged.
        var installedBuild = string.IsNullOrWhiteSpace(facts.InstalledSteamBuildId)
            ? check.InstalledBuildId : facts.InstalledSteamBuildId;
        if (!string.Equals(check.InstalledBuildId, installedBuild, StringComparison.Ordinal))
            return facts;
        return facts with
        {
            InstalledSteamBuildId = installedBuild,
            LatestSteamBuildId = check.LatestBuildId,
            SteamUpdateCheckedAtUtc = check.CheckedAtUtc
        };
    }

    /// <summary>
    /// Trims the telemetry world name and returns it only if it is 1 to 128 characters, has no
    /// control characters and contains no password value; otherwise returns null. Example: with
    /// password "abc", " abcWorld " gives null and " North " gives "North".
    /// </summary>
    private static string? ProjectBrowserWorldDisplay(
        string? value,
        IReadOnlyCollection<string> passwordValues)
    {
        var candidate = value?.Trim();
        return candidate is { Length: > 0 and <= 128 } &&
               !candidate.Any(char.IsControl) &&
               !passwordValues.Any(secret => candidate.Contains(secret, StringComparison.Ordinal))
            ? candidate
            : null;
    }

    /// <summary>
    /// Returns the trimmed telemetry identifier only when four conditions hold: the package
    /// declares this kind, the telemetry labels it with this kind's label, it passes the kind's
    /// format rule, and it contains no password value. Any other case gives null.
    /// </summary>
    private static string? ProjectConnectionIdentifier(
        GameAdapterConnectionIdentifierKind expectedKind,
        ServerProfile profile,
        ServerTelemetryResult telemetry,
        IReadOnlyCollection<string> passwordValues)
    {
        if (profile.Package.ConnectionIdentifierKind != expectedKind ||
            !string.Equals(
                telemetry.ConnectionIdentifierLabel,
                GameAdapterConnectionIdentifiers.Label(expectedKind),
                StringComparison.Ordinal))
        {
            return null;
        }
        var candidate = telemetry.ConnectionIdentifier?.Trim();
        // Format rules by kind. An invitation token is 1 to 256 non-control characters. A numeric
        // code is exactly six ASCII digits, so "012345" passes and "12345" fails. An alphanumeric
        // code is 6 to 64 ASCII letters or digits, so "AB12-CD" fails on the hyphen. Unknown kinds
        // never pass.
        var valid = expectedKind switch
        {
            GameAdapterConnectionIdentifierKind.InvitationToken =>
                candidate is { Length: > 0 and <= 256 } && !candidate.Any(char.IsControl),
            GameAdapterConnectionIdentifierKind.NumericCode =>
                candidate is { Length: 6 } && candidate.All(char.IsAsciiDigit),
            GameAdapterConnectionIdentifierKind.AlphaNumericCode =>
                candidate is { Length: >= 6 and <= 64 } && candidate.All(char.IsAsciiLetterOrDigit),
            _ => false
        };
        // The null-forgiving candidate holds because valid is false whenever candidate is null.
        return valid && !passwordValues.Any(password => candidate!.Contains(password, StringComparison.Ordinal))
            ? candidate
            : null;
    }

    // Compatibility boundary for the existing server-control page: a WindRose
    // invite code is projected as an alphanumeric connection identifier.
    internal static string? ProjectWindRoseInviteCode(
        ServerProfile profile,
        ServerTelemetryResult telemetry,
        IReadOnlyCollection<string> passwordValues) =>
        ProjectConnectionIdentifier(
            GameAdapterConnectionIdentifierKind.AlphaNumericCode,
            profile,
            telemetry,
            passwordValues);

    /// <summary>
    /// Routes the save in the same order as the reads: a signed schema-2 package first, then
    /// WindRose, Icarus, Valheim, and Core Keeper last. The schema-2 path starts without the
    /// stopped-server lifecycle held, so it may take that lifecycle itself.
    /// </summary>
    public async Task<SaveServerSettingsResult> SaveAsync(SaveServerSettingsPayload payload, CancellationToken cancellationToken)
    {
        var profile = await supervisor.GetProfileAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false) ??
                      throw new InvalidOperationException("The server profile does not exist.");

        var resolved = await ResolveSchemaV2Async(profile, cancellationToken).ConfigureAwait(false);
        var compiledPackage = resolved?.CompiledPackageV2;
        if (compiledPackage is not null)
        {
            return await SaveSchemaV2Async(
                resolved!.Profile,
                compiledPackage,
                payload.Settings,
                false,
                cancellationToken).ConfigureAwait(false);
        }
        if (TrustedServerProfile.IsWindRose(profile))
            return await SaveWindRoseAsync(profile, payload.Settings, cancellationToken).ConfigureAwait(false);
        if (TrustedServerProfile.IsIcarus(profile))
            return await SaveIcarusAsync(profile, payload.Settings, cancellationToken).ConfigureAwait(false);
        if (TrustedServerProfile.IsValheim(profile))
            return await SaveValheimAsync(profile, payload.Settings, cancellationToken).ConfigureAwait(false);
        return await SaveCoreKeeperAsync(profile, payload.Settings, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null for any profile whose SchemaVersion is not 2, so callers use null to mean a
    /// built-in profile. A schema-2 profile without a configured resolver throws instead of falling
    /// back to the built-in branches.
    /// </summary>
    private async Task<ResolvedGameAdapterRuntimeProfile?> ResolveSchemaV2Async(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        if (profile.SchemaVersion != 2)
            return null;
        if (runtimeProfileResolver is null)
        {
            throw new InvalidDataException(
                "Signed Game Gallery server management requires the active package resolver.");
        }
        return await runtimeProfileResolver.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns a profile plus requested changes into a new schema-2 profile. It checks the requested
    /// keys, merges settings over the existing ones, recomputes ports from their gates and bound
    /// settings, and hands the result to the package materializer. It writes nothing, so callers
    /// also run it only to reject a bad request and discard the result.
    /// </summary>
    internal static ServerProfile MaterializeSchemaV2SettingsUpdate(
        ServerProfile profile,
        CompiledGameAdapterPackageV2 compiledPackage,
        IReadOnlyDictionary<string, string> supplied)
    {
        // Accepted keys are the manifest's setting IDs, its port IDs and allow-public-firewall.
        // Anything else, or an empty request, is rejected before any merging.
        var allowed = compiledPackage.Manifest.Settings.Select(static item => item.Id)
            .Concat(compiledPackage.Manifest.Ports.Select(static item => item.Id))
            .Append("allow-public-firewall")
            .ToHashSet(StringComparer.Ordinal);
        RejectUnexpectedSettings(supplied, allowed);

        // Starts from the saved settings, so keys that were not supplied keep their current
        // values.
        var settings = new Dictionary<string, string>(profile.GameSettings, StringComparer.Ordinal);
        foreach (var definition in compiledPackage.Manifest.Settings)
        {
            if (!supplied.TryGetValue(definition.Id, out var value)) continue;
            // Switch values that parse as booleans are normalized to lowercase, so "True" is
            // stored as "true". Other text, and every non-switch value, is stored as supplied.
            settings[definition.Id] = definition.Kind == GameAdapterSettingKind.Switch &&
                                      bool.TryParse(value, out var boolean)
                ? boolean.ToString().ToLowerInvariant()
                : value;
        }

        var ports = new Dictionary<string, int>(profile.Network.Ports, StringComparer.Ordinal);
        foreach (var definition in compiledPackage.Manifest.Ports)
        {
            // A port with a When gate is active only if the merged setting equals the gate value
            // exactly. Example: a port gated on use-direct-connection equal to "true" is inactive
            // when that setting is "false" or missing. It is then removed from the profile, and
            // supplying it is an error.
            var inactive = definition.When is not null &&
                (!settings.TryGetValue(definition.When.SettingId, out var gateValue) ||
                 gateValue != definition.When.EqualsValue);
            if (inactive)
            {
                if (supplied.ContainsKey(definition.Id))
                {
                    throw new ArgumentException(
                        $"Inactive adapter port '{definition.Id}' must not be supplied.",
                        nameof(supplied));
                }
                ports.Remove(definition.Id);
                continue;
            }

            // A port bound to a setting takes its number from that setting, which is
            // authoritative. A supplied port value must match the setting's text exactly, so
            // supplying "7778" while the setting is "7777" throws. Unbound ports are parsed only
            // when supplied and otherwise keep their saved number.
            if (definition.ValueSettingId is { } settingId)
            {
                if (supplied.TryGetValue(definition.Id, out var portValue) && portValue != settings[settingId])
                {
                    throw new ArgumentException(
                        $"Adapter port '{definition.Id}' disagrees with its authoritative setting.",
                        nameof(supplied));
                }
                // The bound setting is read by indexer, so it must exist in the merged settings.
                // Its text is parsed against the port's declared range.
                ports[definition.Id] = ParseInteger(settings[settingId], definition.MinimumPort, definition.MaximumPort,
                    definition.DisplayName);
            }
            else if (supplied.TryGetValue(definition.Id, out var value))
            {
                ports[definition.Id] = ParseInteger(value, definition.MinimumPort, definition.MaximumPort,
                    definition.DisplayName);
            }
        }

        // The firewall profile choice defaults to the saved value; ManageWindowsFirewall is always
        // copied from the profile on this path.
        var allowPublic = supplied.TryGetValue("allow-public-firewall", out var publicValue)
            ? ParseBoolean(publicValue, "allow-public-firewall")
            : profile.AllowPublicFirewallProfile;
        return GameAdapterProfileV2Materializer.Materialize(compiledPackage, new GameAdapterProfileSetupV2
        {
            ProfileId = profile.Id,
            Settings = settings,
            Ports = ports,
            ManageWindowsFirewall = profile.ManageWindowsFirewall,
            AllowPublicFirewallProfile = allowPublic
        });
    }

    /// <summary>
    /// Saves a schema-2 profile by one of three routes. Packages with an imported-subdirectory root
    /// re-enter this method inside the supervisor's stopped-import section. WindRose-provider
    /// packages go through the declared-settings save. All others materialize, check any changed
    /// save-folder choice, and persist. lifecycleAlreadyHeld selects which supervisor save call is
    /// used and keeps the re-entry from looping.
    /// </summary>
    private async Task<SaveServerSettingsResult> SaveSchemaV2Async(
        ServerProfile profile,
        CompiledGameAdapterPackageV2 compiledPackage,
        IReadOnlyDictionary<string, string> supplied,
        bool lifecycleAlreadyHeld,
        CancellationToken cancellationToken)
    {
        // Re-entry: the callback receives the profile as the supervisor holds it inside the
        // stopped section, resolves it again, and calls back with lifecycleAlreadyHeld true, so
        // this branch is skipped on the second pass.
        if (!lifecycleAlreadyHeld &&
            compiledPackage.Manifest.SaveData.Roots.Any(static root => root.SelectImportedSubdirectory))
        {
            return await supervisor.ExecuteImportWhileStoppedAsync(
                profile.Id,
                async (current, token) =>
                {
                    var resolved = await ResolveSchemaV2Async(current, token).ConfigureAwait(false) ??
                                   throw new InvalidDataException(
                                       "The native folder setting requires its exact signed profile.");
                    return await SaveSchemaV2Async(
                        resolved.Profile,
                        resolved.CompiledPackageV2!,
                        supplied,
                        lifecycleAlreadyHeld: true,
                        token).ConfigureAwait(false);
                },
                cancellationToken).ConfigureAwait(false);
        }

        // WindRose-provider packages never take the generic path below. A package that also
        // selects imported subdirectories reaches here on its re-entry pass with the lifecycle
        // already held and saves directly.
        if (compiledPackage.Manifest.SaveData.Roots.Any(static root =>
                root.Provider == GameAdapterSaveProviderKind.WindRose))
        {
            if (lifecycleAlreadyHeld)
            {
                return await SaveSignedWindRoseDeclaredSettingsAsync(profile, supplied, cancellationToken)
                    .ConfigureAwait(false);
            }
            // The lease is acquired before entering the stopped section and disposed only after
            // that section returns. Without a manager the await using holds null and does nothing.
            await using var endpointMutation = temporaryEndpointManager is null
                ? null
                : await temporaryEndpointManager.AcquireForProfileMutationAsync(profile.Id, cancellationToken)
                    .ConfigureAwait(false);
            return await supervisor.ExecuteImportWhileStoppedAsync(
                    profile.Id,
                    (current, token) => SaveSignedWindRoseDeclaredSettingsAsync(current, supplied, token),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Generic path: materialize first, so an invalid request throws before any folder check or
        // save.
        var updated = MaterializeSchemaV2SettingsUpdate(profile, compiledPackage, supplied);
        // Only save-folder settings whose value changed are checked, and the newly chosen folder
        // must already exist for the freshly resolved profile. Both dictionaries are read by
        // indexer, so each such setting must be present in the old and new settings.
        foreach (var importRoot in compiledPackage.Manifest.SaveData.Roots.Where(
                     static root => root.SelectImportedSubdirectory))
        {
            var settingId = importRoot.ImportSubdirectorySettingId!;
            if (updated.GameSettings[settingId] == profile.GameSettings[settingId])
                continue;
            var resolved = await ResolveSchemaV2Async(profile, cancellationToken).ConfigureAwait(false) ??
                           throw new InvalidDataException(
                               "Native folder choices require their exact signed profile.");
            PortableSaveDirectoryChoices.RequireExisting(
                paths,
                resolved,
                settingId,
                updated.GameSettings[settingId],
                cancellationToken);
        }
        // Inside a held stopped section only the while-stopped save is used; otherwise the
        // ordinary supervisor save is used.
        if (lifecycleAlreadyHeld) await supervisor.SaveProfileWhileStoppedAsync(updated, cancellationToken).ConfigureAwait(false);
        else await supervisor.SaveProfileAsync(updated, cancellationToken).ConfigureAwait(false);
        // The returned settings are projected against a Stopped status stamped now, not a fresh
        // status read.
        var nowUtc = timeProvider.GetUtcNow();
        return new SaveServerSettingsResult(
            profile.Id,
            await CreateSchemaV2SettingsAsync(
                    updated,
                    ServerStatus.Stopped(profile.Id, nowUtc),
                    compiledPackage,
                    cancellationToken)
                .ConfigureAwait(false),
            nowUtc);
    }

    // Saves only settings declared by the exact signed WindRose adapter; a
    // world-name change is delegated to the full WindRose settings save.
    private async Task<SaveServerSettingsResult> SaveSignedWindRoseDeclaredSettingsAsync(
        ServerProfile profile,
        IReadOnlyDictionary<string, string> supplied,
        CancellationToken cancellationToken)
    {
        // Resolves the signed package and refuses to continue without it. The WindRose binding is
        // built and discarded, so only its construction matters here.
        var signedRuntime = await ResolveSchemaV2Async(profile, cancellationToken).ConfigureAwait(false);
        var signed = signedRuntime ??
            throw new InvalidDataException("Signed WindRose settings require their exact runtime package.");
        _ = WindRoseSignedDocumentBinding.Create(signed);
        // A world-name change needs the rename handling in SaveWindRoseAsync. The request is first
        // materialized only to reject invalid input, and that result is discarded.
        if (supplied.ContainsKey(WindRoseWorldNameSettingId))
        {
            MaterializeSchemaV2SettingsUpdate(
                signed.Profile,
                signed.CompiledPackageV2!,
                supplied);
            return await SaveWindRoseAsync(signed.Profile, supplied, cancellationToken).ConfigureAwait(false);
        }
        // Without a world-name change, settings are saved to the profile only, leaving the native
        // JSON untouched. The package must not be mid-install, and the coordinators are bound to
        // this signed package.
        await EnsureWindRosePackageIsStableAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        var signedWorldCoordinator = (windRoseWorldCoordinator ??
            new WindRoseWorldDocumentCoordinator(paths, null, null)).BindToSignedProfile(signed);
        var signedTransactions = (windRoseSettingsTransactionCoordinator ?? new WindRoseSettingsTransactionCoordinator(
                paths, profileStore, windRoseProcessQuery ?? new SystemWindRoseProcessQuery(),
                signedWorldCoordinator)).BindToSignedProfile(signed);
        // Recovery order: finish or undo any earlier settings transaction, confirm no WindRose
        // process runs, then finish any pending world rename. Each step can rewrite the profile,
        // so the profile is then read from the store, resolved again and rebound.
        await signedTransactions.RecoverOrThrowAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        signedTransactions.EnsureNoWindRoseProcessRunning();
        await signedWorldCoordinator.RecoverPendingRenameAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        profile = await profileStore.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false) ??
            throw new InvalidDataException("The signed WindRose profile disappeared during recovery.");
        signed = await ResolveSchemaV2Async(profile, cancellationToken).ConfigureAwait(false) ??
            throw new InvalidDataException("The signed WindRose profile identity changed during recovery.");
        _ = WindRoseSignedDocumentBinding.Create(signed);
        // The request is materialized against the recovered profile rather than the one passed in,
        // then saved through the while-stopped supervisor call.
        var updated = MaterializeSchemaV2SettingsUpdate(
            signed.Profile,
            signed.CompiledPackageV2!,
            supplied);
        await supervisor.SaveProfileWhileStoppedAsync(updated, cancellationToken).ConfigureAwait(false);
        var now = timeProvider.GetUtcNow();
        return new SaveServerSettingsResult(
            updated.Id,
            await CreateSchemaV2SettingsAsync(
                    updated,
                    ServerStatus.Stopped(updated.Id, now),
                    signed.CompiledPackageV2!,
                    cancellationToken)
                .ConfigureAwait(false),
            now);
    }

    /// <summary>
    /// Applies reviewed WindRose settings from a world import. A signed profile must enable both
    /// save-data import and world import; an unsigned profile must pass the built-in WindRose
    /// validation. The save then goes through SaveWindRoseAsync.
    /// </summary>
    public async Task<SaveServerSettingsResult> ApplyImportedWindRoseSettingsWhileStoppedAsync(
        ServerProfile profile,
        IReadOnlyDictionary<string, string> settings,
        CancellationToken cancellationToken)
    {
        var signedRuntime = await ResolveSchemaV2Async(profile, cancellationToken).ConfigureAwait(false);
        if (signedRuntime is not null)
        {
            _ = WindRoseSignedDocumentBinding.Create(signedRuntime);
            if (!signedRuntime.CompiledPackageV2!.Manifest.SaveData.SupportsImport ||
                !signedRuntime.CompiledPackageV2.Manifest.Capabilities.SupportsWorldImport)
            {
                throw new NotSupportedException(
                    "The exact signed WindRose package does not enable world import.");
            }
            profile = signedRuntime.Profile;
        }
        else
        {
            TrustedWindRoseProfile.Validate(profile);
        }
        // One to six values are required, fewer than the seven keys SaveWindRoseAsync accepts for
        // unsigned profiles.
        if (settings.Count is < 1 or > 6)
        {
            throw new ArgumentException(
                "Applying imported WindRose settings requires one to six reviewed values.",
                nameof(settings));
        }
        // The endpoint mutation lease, when a manager exists, is held for the whole save and
        // released afterwards.
        await using var endpointMutation = temporaryEndpointManager is null
            ? null
            : await temporaryEndpointManager.AcquireForProfileMutationAsync(profile.Id, cancellationToken)
                .ConfigureAwait(false);
        return await SaveWindRoseAsync(profile, settings, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets only the world name after a Valheim import. A signed package routes it through
    /// SaveSchemaV2Async with the lifecycle marked as held, keyed by the shared world-name ID. An
    /// unsigned profile is rebuilt by the Valheim factory with every other field copied from the
    /// current profile.
    /// </summary>
    public async Task<SaveServerSettingsResult> ApplyImportedValheimWorldNameWhileStoppedAsync(
        ServerProfile profile,
        string worldName,
        CancellationToken cancellationToken)
    {
        var signedRuntime = await ResolveSchemaV2Async(profile, cancellationToken).ConfigureAwait(false);
        if (signedRuntime?.CompiledPackageV2 is { } signedPackage)
        {
            return await SaveSchemaV2Async(
                signedRuntime.Profile,
                signedPackage,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    [WindRoseWorldNameSettingId] = worldName
                },
                lifecycleAlreadyHeld: true,
                cancellationToken).ConfigureAwait(false);
        }

        var current = TrustedValheimProfile.ValidateAndRead(profile);
        var updated = ValheimProfileFactory.Create(
            current.ServerName, worldName, current.Password, current.Port, current.Crossplay,
            profile.Id, profile.AllowPublicFirewallProfile);
        await supervisor.SaveProfileWhileStoppedAsync(updated, cancellationToken).ConfigureAwait(false);
        var nowUtc = timeProvider.GetUtcNow();
        return new SaveServerSettingsResult(
            profile.Id,
            ReadValheimSettings(updated, ServerStatus.Stopped(profile.Id, nowUtc)),
            nowUtc);
    }

    /// <summary>
    /// Saves WindRose settings across three stores that must agree: the native server description
    /// JSON, the selected world's description and the profile store. Inputs are checked, earlier
    /// transactions recovered and values resolved. A durable transaction then records the original
    /// and intended states while the world is renamed, the JSON written and verified, and the
    /// profile saved, each step marked in order. If any step fails after the transaction begins,
    /// recovery decides whether the save stands, is undone, or needs recovery.
    /// </summary>
    private async Task<SaveServerSettingsResult> SaveWindRoseAsync(
        ServerProfile profile,
        IReadOnlyDictionary<string, string> settings,
        CancellationToken cancellationToken)
    {
        var signedRuntime = await ResolveSchemaV2Async(profile, cancellationToken).ConfigureAwait(false);
        var signed = signedRuntime;
        // For signed profiles, the binding later checks that the reread profile is still the same
        // signed profile.
        var signedBinding = signed is null
            ? null
            : WindRoseSignedDocumentBinding.Create(signed);
        ServerProfile? signedIntended = null;
        // Unsigned profiles accept only the fixed WindRose keys. Signed profiles are checked by
        // materializing the request, which rejects invalid values before any recovery or file
        // access.
        if (signed is null)
            RejectUnexpectedSettings(
                settings,
                [
                    WindRoseServerNameSettingId,
                    WindRoseWorldNameSettingId,
                    WindRoseMaxPlayersSettingId,
                    PasswordSettingId,
                    WindRoseUseDirectConnectionSettingId,
                    WindRoseDirectConnectionPortSettingId,
                    "allow-public-firewall"
                ]);
        else
        {
            signedIntended = MaterializeSchemaV2SettingsUpdate(
                signed.Profile,
                signed.CompiledPackageV2!,
                settings);
            profile = signed.Profile;
        }
        // Refuses the save while the package is installing; this is checked again just before the
        // transaction starts and before the JSON write.
        await EnsureWindRosePackageIsStableAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        // Both coordinators are bound to the signed package when there is one, so the world and
        // transaction steps act on the same signed identity.
        var worldCoordinator = windRoseWorldCoordinator ?? new WindRoseWorldDocumentCoordinator(paths, null, null);
        if (signed is not null)
            worldCoordinator = worldCoordinator.BindToSignedProfile(signed);
        var settingsTransaction = windRoseSettingsTransactionCoordinator ?? new WindRoseSettingsTransactionCoordinator(
            paths, profileStore, windRoseProcessQuery ?? new SystemWindRoseProcessQuery(), worldCoordinator);
        if (signed is not null)
            settingsTransaction = settingsTransaction.BindToSignedProfile(signed);

        // Same recovery order as the declared-settings save: settle any earlier transaction,
        // require that no WindRose process runs, then settle any pending rename. The profile is
        // reread because recovery can change it.
        await settingsTransaction.RecoverOrThrowAsync(profile.Id, cancellationToken)
            .ConfigureAwait(false);
        settingsTransaction.EnsureNoWindRoseProcessRunning();

        await worldCoordinator.RecoverPendingRenameAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        profile = await profileStore.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false) ??
            throw new InvalidDataException("WindRose's server profile disappeared before its settings save began.");
        // After recovery, an unsigned profile is validated again and a signed one must still match
        // its binding. The intended signed profile is recomputed from the recovered profile so it
        // carries no pre-recovery values.
        if (signedBinding is null)
        {
            TrustedWindRoseProfile.Validate(profile);
        }
        else
        {
            signedBinding.RequireProfile(profile);
            signedIntended = MaterializeSchemaV2SettingsUpdate(
                profile,
                signed!.CompiledPackageV2!,
                settings);
        }
        // The path comes from the world coordinator and must not traverse a reparse point below
        // the root. A missing file means the server has not yet created its identity and first
        // world.
        var settingsPath = worldCoordinator.ServerDescriptionPath;
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, settingsPath);
        if (!File.Exists(settingsPath))
        {
            throw new InvalidOperationException(
                "Start WindRose once so it can generate its server identity and first world before saving settings.");
        }
        // A leftover backup is deleted and its absence confirmed before any change; if it cannot
        // be removed, the save stops with IOException.
        var backupPath = settingsPath + ".peldedex.bak";
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, backupPath);
        File.Delete(backupPath);
        if (File.Exists(backupPath))
            throw new IOException("Peldedex could not remove the obsolete WindRose settings backup before saving.");

        // The untouched clone goes to the transaction as the original state, while the live
        // document is edited and written.
        var document = await ReadWindRoseDocumentAsync(settingsPath, cancellationToken).ConfigureAwait(false);
        var originalDocument = document.DeepClone().AsObject();
        // persistent holds the validated native settings. For unsigned requests its current values
        // are fallbacks, and it receives the new values before the document is written.
        var persistent = PackageSettingsMaterializer.ValidateNativeWindRoseDocument(document);
        var currentWorld = (await worldCoordinator.ReadSelectedTransactionDocumentAsync(cancellationToken)
            .ConfigureAwait(false)).Snapshot;
        // The world name defaults to the selected world's current name. An empty value passes
        // here, since only length and control characters are checked.
        var worldName = settings.TryGetValue(WindRoseWorldNameSettingId, out var worldValue)
            ? worldValue
            : currentWorld.WorldName;
        if (worldName.Length > 128 || worldName.Any(char.IsControl))
            throw new ArgumentException("WindRose world name must contain at most 128 non-control characters.");
        // Each value below has two sources. A signed profile takes the intended profile's setting.
        // An unsigned one takes the request, then the native document, then the profile's saved
        // setting, then a fixed default; a request without server-name therefore keeps the native
        // ServerName.
        var serverName = signedIntended is null
            ? settings.TryGetValue(WindRoseServerNameSettingId, out var nameValue)
                ? nameValue
                : persistent["ServerName"]?.GetValue<string>() ??
                  profile.GameSettings.GetValueOrDefault(WindRoseServerNameSettingId, "WindRose")
            : signedIntended.GameSettings[WindRoseServerNameSettingId];
        if (string.IsNullOrWhiteSpace(serverName) || serverName.Length > 128 || serverName.Any(char.IsControl))
            throw new ArgumentException("WindRose server name must contain 1-128 non-control characters.");
        // Maximum players are parsed with NumberStyles.None, so "10" passes while " 10", "+10" and
        // "-1" fail. The value is then range-checked to 1 through 100.
        var maximumPlayersText = signedIntended is null
            ? settings.TryGetValue(WindRoseMaxPlayersSettingId, out var maxValue)
                ? maxValue
                : persistent["MaxPlayerCount"]?.GetValue<int>().ToString(CultureInfo.InvariantCulture) ??
                  profile.GameSettings.GetValueOrDefault(WindRoseMaxPlayersSettingId, "10")
            : signedIntended.GameSettings[WindRoseMaxPlayersSettingId];
        if (!int.TryParse(maximumPlayersText, NumberStyles.None, CultureInfo.InvariantCulture, out var maximumPlayers) ||
            maximumPlayers is < 1 or > 100)
            throw new ArgumentException("WindRose maximum players must be between 1 and 100.");
        // A requested unsigned password is checked for 0 to 128 non-control characters. Passwords
        // taken from the native document, the profile or the signed intended profile are used as
        // they are.
        var password = signedIntended is null
            ? settings.TryGetValue(PasswordSettingId, out var passwordValue)
                ? ValidatePassword(passwordValue, 0, 128, true)
                : persistent["Password"]?.GetValue<string>() ??
                  profile.GameSettings.GetValueOrDefault(PasswordSettingId, string.Empty)
            : signedIntended.GameSettings[PasswordSettingId];
        // Direct connection and its port follow the same source order. Requested or profile text
        // is parsed strictly, and the port must be 1 through 65535.
        var useDirect = signedIntended is null
            ? settings.TryGetValue(WindRoseUseDirectConnectionSettingId, out var directValue)
                ? ParseBoolean(directValue, WindRoseUseDirectConnectionSettingId)
                : persistent["UseDirectConnection"]?.GetValue<bool>() ??
                  ParseBoolean(profile.GameSettings.GetValueOrDefault(WindRoseUseDirectConnectionSettingId, "false"),
                      WindRoseUseDirectConnectionSettingId)
            : ParseBoolean(signedIntended.GameSettings[WindRoseUseDirectConnectionSettingId],
                WindRoseUseDirectConnectionSettingId);
        var directPort = signedIntended is null
            ? settings.TryGetValue(WindRoseDirectConnectionPortSettingId, out var portValue)
                ? ParseInteger(portValue, 1, 65535, WindRoseDirectConnectionPortSettingId)
                : persistent["DirectConnectionServerPort"]?.GetValue<int>() ??
                  ParseInteger(
                      profile.GameSettings.GetValueOrDefault(
                          WindRoseDirectConnectionPortSettingId,
                          "7777"),
                      1,
                      65535,
                      WindRoseDirectConnectionPortSettingId)
            : ParseInteger(
                signedIntended.GameSettings[WindRoseDirectConnectionPortSettingId],
                1,
                65535,
                WindRoseDirectConnectionPortSettingId);
        // The new values go into persistent, with the server name stored trimmed.
        // IsPasswordProtected is derived: true exactly when the password is non-empty.
        persistent["ServerName"] = serverName.Trim();
        persistent["MaxPlayerCount"] = maximumPlayers;
        persistent["Password"] = password;
        persistent["IsPasswordProtected"] = password.Length > 0;
        persistent["UseDirectConnection"] = useDirect;
        persistent["DirectConnectionServerPort"] = directPort;

        var nowUtc = timeProvider.GetUtcNow();
        // The firewall choice feeds only the unsigned factory and the unsigned result. For signed
        // profiles it was already applied when the intended profile was materialized.
        var allowPublic = settings.TryGetValue("allow-public-firewall", out var publicValue)
            ? ParseBoolean(publicValue, "allow-public-firewall")
            : profile.AllowPublicFirewallProfile;
        var updated = signedIntended ?? WindRoseProfileFactory.Create(
            "WindRose",
            profile.Id,
            useDirect,
            directPort,
            serverName.Trim(),
            password,
            maximumPlayers,
            allowPublic);
        // transaction stays null until BeginAsync returns, which separates failures before the
        // transaction from failures within it. intendedAuthoritiesVerified records that the JSON
        // was verified and the profile saved and marked.
        WindRoseSettingsTransactionHandle? transaction = null;
        var intendedAuthoritiesVerified = false;
        try
        {
            // Every state change is preceded by fresh checks: the package is not installing, and,
            // before the rename, JSON write and profile save, no WindRose process runs.
            await EnsureWindRosePackageIsStableAsync(profile.Id, cancellationToken).ConfigureAwait(false);
            transaction = await settingsTransaction.BeginAsync(
                profile,
                updated,
                originalDocument,
                document,
                worldName,
                cancellationToken).ConfigureAwait(false);
            // The rename runs only when the trimmed requested name differs from the current world
            // name. The world step is marked published either way.
            if (!string.Equals(currentWorld.WorldName, worldName.Trim(), StringComparison.Ordinal))
            {
                settingsTransaction.EnsureNoWindRoseProcessRunning();
                await worldCoordinator.RenameSelectedAsync(profile.Id, worldName, cancellationToken).ConfigureAwait(false);
            }
            await settingsTransaction.MarkWorldPublishedAsync(transaction, cancellationToken).ConfigureAwait(false);
            await EnsureWindRosePackageIsStableAsync(profile.Id, cancellationToken).ConfigureAwait(false);
            settingsTransaction.EnsureNoWindRoseProcessRunning();
            // The document is written through the JSON store, read back and validated. Any of the
            // five fields differing from what was set throws IOException, which enters recovery.
            await _json.WriteAsync(settingsPath, document, cancellationToken).ConfigureAwait(false);
            var savedDocument = await ReadWindRoseDocumentAsync(settingsPath, cancellationToken).ConfigureAwait(false);
            var saved = PackageSettingsMaterializer.ValidateNativeWindRoseDocument(savedDocument);
            if (!string.Equals(saved["ServerName"]?.GetValue<string>(), serverName.Trim(), StringComparison.Ordinal) ||
                saved["MaxPlayerCount"]?.GetValue<int>() != maximumPlayers ||
                !string.Equals(saved["Password"]?.GetValue<string>(), password, StringComparison.Ordinal) ||
                saved["UseDirectConnection"]?.GetValue<bool>() != useDirect ||
                saved["DirectConnectionServerPort"]?.GetValue<int>() != directPort)
            {
                throw new IOException("WindRose settings could not be verified after the atomic save.");
            }
            // Native and profile publications are marked in that order, and the profile is saved
            // only after one more running-process check.
            await settingsTransaction.MarkNativePublishedAsync(transaction, cancellationToken).ConfigureAwait(false);
            settingsTransaction.EnsureNoWindRoseProcessRunning();
            await profileStore.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
            await settingsTransaction.MarkProfilePublishedAsync(transaction, cancellationToken).ConfigureAwait(false);
            // Set before ClearAsync. If clearing fails, recovery may report no transaction, and
            // this flag lets that outcome count as committed.
            intendedAuthoritiesVerified = true;
            await settingsTransaction.ClearAsync(transaction, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception saveFailure)
        {
            // A failure before BeginAsync is rethrown unchanged, because no transaction was
            // recorded.
            if (transaction is null)
                throw;
            WindRoseSettingsRecoveryOutcome recovered;
            try
            {
                // Recovery runs with CancellationToken.None, so a cancellation that interrupted
                // the save cannot also stop the recovery.
                recovered = await settingsTransaction.RecoverOrThrowAsync(
                    profile.Id,
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception recoveryFailure) when (
                recoveryFailure is not WindRoseSettingsRecoveryRequiredException)
            {
                // Any recovery failure, whatever its type, is rethrown as recovery-required with
                // both the save failure and the recovery failure inside an AggregateException.
                throw new WindRoseSettingsRecoveryRequiredException(
                    "Saving WindRose settings failed and its durable transaction could not confirm "
                    + "whether all selected settings were published. WindRose remains fail-closed until recovery succeeds.",
                    new AggregateException(saveFailure, recoveryFailure));
            }
            catch (WindRoseSettingsRecoveryRequiredException recoveryFailure)
            {
                throw new WindRoseSettingsRecoveryRequiredException(
                    "Saving WindRose settings failed and its durable transaction could not confirm "
                    + "whether all selected settings were published. WindRose remains fail-closed until recovery succeeds.",
                    new AggregateException(saveFailure, recoveryFailure));
            }
            // OriginalState rethrows the save failure, since the stores are back as they were.
            // IntendedState falls through to the success result. NoTransaction counts as success
            // only when everything was verified before the failure. Any other outcome requires
            // recovery.
            if (recovered == WindRoseSettingsRecoveryOutcome.OriginalState) throw;
            var committedWithoutTransaction = recovered == WindRoseSettingsRecoveryOutcome.NoTransaction
                                              && intendedAuthoritiesVerified;
            if (recovered != WindRoseSettingsRecoveryOutcome.IntendedState && !committedWithoutTransaction)
            {
                throw new WindRoseSettingsRecoveryRequiredException(
                    "Saving WindRose settings ended without an exact original or intended durable state.",
                    saveFailure);
            }
        }
        // The unsigned result lists the values just saved, all editable, including the world name.
        // The signed result is the schema-2 projection of the intended profile against a Stopped
        // status.
        return new SaveServerSettingsResult(
            profile.Id,
            signed is null
                ? CreateWindRoseEditableSettings(
                    serverName.Trim(),
                    worldName.Trim(),
                    maximumPlayers,
                    password,
                    useDirect,
                    directPort,
                    allowPublic,
                    true,
                    null,
                    true,
                    null)
                : await CreateSchemaV2SettingsAsync(
                        updated,
                        ServerStatus.Stopped(profile.Id, nowUtc),
                        signed!.CompiledPackageV2!,
                        cancellationToken)
                    .ConfigureAwait(false),
            nowUtc);
    }

    // Refuse server or world settings changes while the WindRose package
    // installation or update is still in progress.
    private async Task EnsureWindRosePackageIsStableAsync(Guid profileId, CancellationToken cancellationToken)
    {
        // Only an Installing record blocks; a missing record or any other state lets the save
        // continue.
        var installation = await installationStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
        if (installation?.State == GamePackageInstallationState.Installing)
        {
            throw new InvalidOperationException(
                "Wait for the WindRose package installation or update to finish before saving server or world settings.");
        }
    }

    /// <summary>
    /// Saves Core Keeper settings by rebuilding the profile through its factory, keeping the
    /// display name. Unsupplied values are taken from the current profile as text, so supplied and
    /// saved values go through the same parse.
    /// </summary>
    private async Task<SaveServerSettingsResult> SaveCoreKeeperAsync(ServerProfile profile, IReadOnlyDictionary<string, string> settings, CancellationToken cancellationToken)
    {
        RejectUnexpectedSettings(settings, ["world-name", "max-players", "password", "game-port", "allow-public-firewall"]);
        var current = TrustedCoreKeeperProfile.ValidateAndRead(profile);

        var worldName = settings.TryGetValue("world-name", out var worldValue) ? worldValue : current.WorldName;
        var maximumPlayers = settings.TryGetValue("max-players", out var maxValue) ? maxValue : current.MaxPlayers.ToString(CultureInfo.InvariantCulture);
        var port = settings.TryGetValue("game-port", out var portValue) ? portValue : current.Port.ToString(CultureInfo.InvariantCulture);
        var allowPublic = settings.TryGetValue("allow-public-firewall", out var publicValue) ? publicValue : profile.AllowPublicFirewallProfile.ToString();
        // The password may be empty or hold up to 28 non-control characters.
        var password = settings.TryGetValue("password", out var passwordValue)
            ? ValidatePassword(passwordValue, 0, 28, true)
            : current.Password;
        // Any unparsable count, port or boolean gives one combined error. Numeric ranges are not
        // checked here.
        if (!int.TryParse(maximumPlayers, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedMaximumPlayers) ||
            !int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedPort) ||
            !bool.TryParse(allowPublic, out var parsedAllowPublic))
        {
            throw new ArgumentException("Core Keeper settings are incomplete or invalid.");
        }

        var updated = CoreKeeperProfileFactory.Create(profile.DisplayName, worldName, parsedMaximumPlayers, parsedPort,
            password, profile.Id, parsedAllowPublic);
        await supervisor.SaveProfileAsync(updated, cancellationToken).ConfigureAwait(false);
        var nowUtc = timeProvider.GetUtcNow();
        return new SaveServerSettingsResult(profile.Id, ReadCoreKeeperSettings(updated, ServerStatus.Stopped(profile.Id, nowUtc)), nowUtc);
    }

    /// <summary>
    /// Saves Valheim settings. Each value falls back to the current profile through Get, and the
    /// resulting strings go through the same parsers whether they were supplied or not.
    /// </summary>
    private async Task<SaveServerSettingsResult> SaveValheimAsync(ServerProfile profile, IReadOnlyDictionary<string, string> settings, CancellationToken cancellationToken)
    {
        RejectUnexpectedSettings(settings,
            [WindRoseServerNameSettingId, WindRoseWorldNameSettingId, PasswordSettingId,
                WindRoseMaxPlayersSettingId, "game-port", "crossplay", "allow-public-firewall"]);
        var current = TrustedValheimProfile.ValidateAndRead(profile);
        // Valheim's player cap is fixed at 10; reject any attempt to submit a
        // different value.
        if (settings.TryGetValue(WindRoseMaxPlayersSettingId, out var requestedPlayers) &&
            !string.Equals(requestedPlayers, 10.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Valheim's official server player cap is fixed at 10 and cannot be changed.");
        }
        var serverName = Get(settings, WindRoseServerNameSettingId, current.ServerName);
        var worldName = Get(settings, WindRoseWorldNameSettingId, current.WorldName);
        // Valheim passwords need 5 to 64 non-control characters and cannot be empty, because
        // allowEmpty is false.
        var password = ValidatePassword(Get(settings, PasswordSettingId, current.Password), 5, 64, false);
        // The password must not appear in the server name, ignoring case. Example: server name
        // "Kingdom" with password "kingd" is rejected.
        if (serverName.Contains(password, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(
                "Valheim does not allow the server password to appear inside the server name.");
        // The port tops out at 65534, matching the help text saying the next port is also used.
        // Boolean fallbacks use bool.ToString, whose "True" and "False" form bool.TryParse
        // accepts.
        var port = ParseInteger(Get(settings, "game-port", current.Port.ToString(CultureInfo.InvariantCulture)), 1, 65534, "game-port");
        var crossplay = ParseBoolean(Get(settings, "crossplay", current.Crossplay.ToString()), "crossplay");
        var allowPublic = ParseBoolean(Get(settings, "allow-public-firewall", profile.AllowPublicFirewallProfile.ToString()), "allow-public-firewall");
        var updated = ValheimProfileFactory.Create(serverName, worldName, password, port, crossplay, profile.Id, allowPublic);
        await supervisor.SaveProfileAsync(updated, cancellationToken);
        var nowUtc = timeProvider.GetUtcNow();
        return new SaveServerSettingsResult(profile.Id, ReadValheimSettings(updated, ServerStatus.Stopped(profile.Id, nowUtc)), nowUtc);
    }

    /// <summary>
    /// Saves Icarus settings to the profile and, when the server files are present and not being
    /// installed, to its ServerSettings.ini. The ini is written first and restored from a byte
    /// snapshot if the profile save fails.
    /// </summary>
    private async Task<SaveServerSettingsResult> SaveIcarusAsync(
        ServerProfile profile,
        IReadOnlyDictionary<string, string> settings,
        CancellationToken cancellationToken)
    {
        RejectUnexpectedSettings(settings,
            [WindRoseServerNameSettingId, PasswordSettingId, AdminPasswordSettingId,
                WindRoseMaxPlayersSettingId, "game-port", "query-port", "stay-on-loaded-map",
                "allow-public-firewall"]);
        var current = TrustedIcarusProfile.ValidateAndRead(profile);
        var serverName = Get(settings, WindRoseServerNameSettingId, current.ServerName);
        var joinPassword = ValidatePassword(Get(settings, PasswordSettingId, current.JoinPassword), 0, 64, true);
        var adminPassword = ValidatePassword(Get(settings, AdminPasswordSettingId,
            current.AdminPassword), 0, 64, true);
        // Icarus allows 1 to 8 players. Both ports must be 1 through 65535, and both passwords may
        // be empty or up to 64 characters.
        var maximum = ParseInteger(Get(settings, WindRoseMaxPlayersSettingId, current.MaxPlayers.ToString(CultureInfo.InvariantCulture)), 1, 8, WindRoseMaxPlayersSettingId);
        var gamePort = ParseInteger(Get(settings, "game-port", current.GamePort.ToString(CultureInfo.InvariantCulture)), 1, 65535, "game-port");
        var queryPort = ParseInteger(Get(settings, "query-port", current.QueryPort.ToString(CultureInfo.InvariantCulture)), 1, 65535, "query-port");
        var allowPublic = ParseBoolean(Get(settings, "allow-public-firewall",
            profile.AllowPublicFirewallProfile.ToString()), "allow-public-firewall");
        var stayOnLoadedMap = ParseBoolean(Get(settings, "stay-on-loaded-map",
            current.StayOnLoadedMap.ToString()), "stay-on-loaded-map");
        var updated = IcarusProfileFactory.Create(serverName, gamePort, queryPort, joinPassword,
            adminPassword, maximum, profile.Id, allowPublic, stayOnLoadedMap);
        // editable is true only when no install is in progress and the launch executable exists.
        // Otherwise the ini is left untouched and only the profile changes.
        var installation = await installationStore.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        var executable = paths.ResolveRootRelative(profile.Launch.ExecutableRelativePath);
        var editable = installation?.State != GamePackageInstallationState.Installing &&
                       File.Exists(executable);
        var iniPath = paths.ResolveRootRelative(
            @"Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server/Icarus/Saved/Config/WindowsServer/ServerSettings.ini");
        // The original bytes are kept for rollback. Null means the file did not exist, so rollback
        // deletes the newly written one.
        byte[]? originalIni = null;
        if (editable && File.Exists(iniPath)) originalIni = await File.ReadAllBytesAsync(iniPath, cancellationToken);
        if (editable)
            await WriteIcarusIniAsync(serverName, joinPassword, adminPassword, maximum, stayOnLoadedMap,
                cancellationToken);
        // Rollback uses CancellationToken.None so a cancelled save still restores the ini; the
        // original exception is then rethrown.
        try
        {
            await supervisor.SaveProfileAsync(updated, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            if (editable)
            {
                if (originalIni is null) File.Delete(iniPath);
                else await File.WriteAllBytesAsync(iniPath, originalIni, CancellationToken.None);
            }
            throw;
        }
        var nowUtc = timeProvider.GetUtcNow();
        // The result is built from the values just saved and marked editable, without reading the
        // ini back.
        return new SaveServerSettingsResult(profile.Id, CreateIcarusSettings(updated, joinPassword, adminPassword, maximum, true, null), nowUtc);
    }

    /// <summary>
    /// ServerSettings.ini values override the profile for both passwords and the player count;
    /// every other field comes from the profile. A missing ini leaves the profile values in place,
    /// and editing is allowed only while the server is stopped.
    /// </summary>
    private async Task<IReadOnlyList<EditableServerSetting>> ReadIcarusSettingsAsync(
        ServerProfile profile,
        ServerStatus status,
        CancellationToken cancellationToken)
    {
        var current = TrustedIcarusProfile.ValidateAndRead(profile);
        var ini = await ReadIcarusIniAsync(cancellationToken);
        return CreateIcarusSettings(profile,
            ini.GetValueOrDefault("JoinPassword", current.JoinPassword),
            ini.GetValueOrDefault("AdminPassword", current.AdminPassword),
            int.TryParse(ini.GetValueOrDefault("MaxPlayers"), out var maximum) ? maximum : current.MaxPlayers,
            IsStopped(status), IsStopped(status) ? null : "Stop the server before editing Icarus settings.");
    }

    /// <summary>
    /// Builds the Icarus rows. Name, ports and map behavior come from the validated profile;
    /// passwords and player count come from the arguments. Both password rows are flagged as
    /// passwords.
    /// </summary>
    private static IReadOnlyList<EditableServerSetting> CreateIcarusSettings(
        ServerProfile profile,
        string joinPassword,
        string adminPassword,
        int maximum,
        bool canEdit,
        string? reason)
    {
        var current = TrustedIcarusProfile.ValidateAndRead(profile);
        return
        [
            Setting(WindRoseServerNameSettingId, "Server name", "Name shown in the Steam server list.",
                GamePackageSetupFieldKind.Text, current.ServerName, 1, 64, canEdit, reason),
            Setting(PasswordSettingId, "Join password", "Clear-text Icarus join password.",
                GamePackageSetupFieldKind.Text,
                joinPassword, 0, 64, canEdit, reason, true),
            Setting(AdminPasswordSettingId, "Admin password", "Clear-text Icarus server-administration password.",
                GamePackageSetupFieldKind.Text, adminPassword, 0, 64, canEdit, reason, true),
            Setting(WindRoseMaxPlayersSettingId, "Maximum players", "Icarus supports 1-8 players.",
                GamePackageSetupFieldKind.Integer, maximum.ToString(CultureInfo.InvariantCulture), 1, 8, canEdit, reason),
            Setting("game-port", "Game port", "Icarus UDP gameplay port.", GamePackageSetupFieldKind.Integer,
                current.GamePort.ToString(CultureInfo.InvariantCulture), 1, 65535, canEdit, reason),
            Setting("query-port", "Query port", "Icarus Steam A2S UDP query port.", GamePackageSetupFieldKind.Integer,
                current.QueryPort.ToString(CultureInfo.InvariantCulture), 1, 65535, canEdit, reason),
            Setting("stay-on-loaded-map", "Empty-server behavior",
                "Checked keeps the current prospect loaded after the last player leaves; unchecked returns to the Icarus lobby after 10 seconds.",
                GamePackageSetupFieldKind.Switch, current.StayOnLoadedMap.ToString().ToLowerInvariant(), null, null, canEdit, reason),
            Setting("allow-public-firewall", "Allow Public firewall profile",
                "Whether an explicitly approved firewall operation may include the Windows Public profile.",
                GamePackageSetupFieldKind.Switch, profile.AllowPublicFirewallProfile.ToString().ToLowerInvariant(),
                null, null, canEdit, reason)
        ];
    }

    /// <summary>
    /// The player-cap row is always 10 and never editable, whatever the status; every other row
    /// follows the stopped state.
    /// </summary>
    private static IReadOnlyList<EditableServerSetting> ReadValheimSettings(ServerProfile profile, ServerStatus status)
    {
        var current = TrustedValheimProfile.ValidateAndRead(profile);
        var canEdit = IsStopped(status);
        var reason = canEdit ? null : "Stop the server before editing Valheim settings.";
        return
        [
            Setting(WindRoseServerNameSettingId, "Server name", "Name shown in the Valheim server list.",
                GamePackageSetupFieldKind.Text, current.ServerName, 1, 64, canEdit, reason),
            Setting(WindRoseWorldNameSettingId, "World name", "Existing or new portable Valheim world.",
                GamePackageSetupFieldKind.Text, current.WorldName, 1, 64, canEdit, reason),
            Setting(PasswordSettingId, "Password", "Clear-text Valheim game password (minimum five characters).",
                GamePackageSetupFieldKind.Text, current.Password, 5, 64, canEdit, reason, true),
            Setting(WindRoseMaxPlayersSettingId, "Maximum players", "Official Valheim servers are capped at 10 players.",
                GamePackageSetupFieldKind.Integer, 10.ToString(CultureInfo.InvariantCulture), 10, 10, false,
                "Valheim's official server player cap is fixed at 10."),
            Setting("game-port", "Game port", "Steam backend uses this UDP port and the next.",
                GamePackageSetupFieldKind.Integer, current.Port.ToString(CultureInfo.InvariantCulture), 1, 65534, canEdit, reason),
            Setting("crossplay", "Crossplay relay", "Crossplay uses PlayFab relay and does not need router forwarding.",
                GamePackageSetupFieldKind.Switch, current.Crossplay.ToString().ToLowerInvariant(), null, null, canEdit, reason),
            Setting("allow-public-firewall", "Allow Public firewall profile",
                "Whether an explicitly approved firewall operation may include the Windows Public profile.",
                GamePackageSetupFieldKind.Switch, profile.AllowPublicFirewallProfile.ToString().ToLowerInvariant(),
                null, null, canEdit, reason)
        ];
    }

    /// <summary>
    /// Parses the ini into name/value pairs, ignoring case in names. Each line splits at its first
    /// '='; the name is trimmed and the value kept as is. Lines without '=', such as the section
    /// header, are skipped, and a later duplicate overwrites an earlier one. Example:
    /// "JoinPassword=a=b" gives JoinPassword "a=b". A missing file gives an empty dictionary.
    /// </summary>
    private async Task<Dictionary<string, string>> ReadIcarusIniAsync(CancellationToken cancellationToken)
    {
        var path = paths.ResolveRootRelative(@"Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server/Icarus/Saved/Config/WindowsServer/ServerSettings.ini");
        if (!File.Exists(path))
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var text = await File.ReadAllTextAsync(path, cancellationToken);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split('=', 2);
            if (parts.Length == 2)
                values[parts[0].Trim()] = parts[1];
        }

        return values;
    }

    /// <summary>
    /// Updates the managed keys in ServerSettings.ini and keeps every other line. A missing file
    /// starts from a fixed default section. The result is written to a uniquely named temporary
    /// file and moved over the target; the finally block deletes the temporary file if the move did
    /// not happen.
    /// </summary>
    private async Task WriteIcarusIniAsync(
        string serverName,
        string join,
        string admin,
        int maximum,
        bool stayOnLoadedMap,
        CancellationToken cancellationToken)
    {
        var path = paths.ResolveRootRelative(@"Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server/Icarus/Saved/Config/WindowsServer/ServerSettings.ini");
        // The directory is created first, then the full path is checked for reparse-point
        // traversal below the root before anything is read or written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, path);
        var lines = File.Exists(path) ? (await File.ReadAllLinesAsync(path, cancellationToken)).ToList() : new List<string>
        {
            "[/Script/Icarus.DedicatedServerSettings]", "ShutdownIfNotJoinedFor=-1.000000", "ShutdownIfEmptyFor=10", "GameSaveFrequency=5", "SaveGameOnExit=True", "ResumeProspect=False"
        };
        SetIni(lines, "JoinPassword", join);
        SetIni(lines, "AdminPassword", admin);
        SetIni(lines, "MaxPlayers", maximum.ToString(CultureInfo.InvariantCulture));
        SetIni(lines, "SessionName", serverName);
        SetIni(lines, "ResumeProspect", stayOnLoadedMap ? "True" : "False");
        if (!stayOnLoadedMap)
            // Without an explicit prospect, Resume Prospect returns to the
            // lobby. Clear the remembered private map so stopping and starting
            // Peldedex does not put players back on the map they chose to leave.
            SetIni(lines, "LastProspectName", string.Empty);
        // Shutdown timers follow the map choice: keeping the map loaded sets both to -1.000000,
        // otherwise both are 10.
        SetIni(lines, "ShutdownIfNotJoinedFor", stayOnLoadedMap ? "-1.000000" : "10");
        SetIni(lines, "ShutdownIfEmptyFor", stayOnLoadedMap ? "-1.000000" : "10");
        SetIni(lines, "GameSaveFrequency", "5");
        SetIni(lines, "SaveGameOnExit", "True");
        // The temporary name carries a new GUID, and UTF-8 is written without a byte-order mark.
        var temporary = path + $".{Guid.NewGuid():N}.tmp";
        try
        {
            await File.WriteAllLinesAsync(temporary, lines, new UTF8Encoding(false), cancellationToken);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Sets one ini key. Every line starting with name= is found, ignoring case; the first is
    /// rewritten and the rest are removed from last to first so earlier indices stay valid. With no
    /// match, the line is appended. Example: [A=1, B=2, a=3] with A set to 9 becomes [A=9, B=2]. A
    /// line with spaces before the name is not matched.
    /// </summary>
    private static void SetIni(List<string> lines, string name, string value)
    {
        var indices = lines.Select((line, index) => (line, index)).Where(item => item.line.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase)).Select(item => item.index).ToArray();
        if (indices.Length == 0) lines.Add(name + "=" + value);
        else
        {
            lines[indices[0]] = name + "=" + value;
            for (var index = indices.Length - 1; index > 0; index--) lines.RemoveAt(indices[index]);
        }
    }

    private static EditableServerSetting Setting(string id, string name, string help,
        GamePackageSetupFieldKind kind, string value, int? min, int? max, bool canEdit, string? reason,
        bool password = false) =>
        new(id, name, help, kind, value, min, max, canEdit, reason, password);

    /// <summary>
    /// Adds discovery results to the base schema-2 rows. A setting that chooses an imported save
    /// subdirectory becomes a choice-only list of existing folders. Each such setting is inspected
    /// separately, so one failing folder disables only its own row.
    /// </summary>
    private async Task<IReadOnlyList<EditableServerSetting>> CreateSchemaV2SettingsAsync(
        ServerProfile profile,
        ServerStatus status,
        CompiledGameAdapterPackageV2 compiledPackage,
        CancellationToken token)
    {
        var settings = CreateSchemaV2Settings(profile, status, compiledPackage);
        var selected = ResolvedGameAdapterRuntimeProfile.PackageV2(profile, compiledPackage);
        settings = settings.Select(setting =>
        {
            if (!compiledPackage.Manifest.SaveData.Roots.Any(root =>
                    root.SelectImportedSubdirectory && root.ImportSubdirectorySettingId == setting.Id))
            {
                return setting;
            }
            try
            {
                // No folders disables the row with guidance. When folders exist but none matches
                // the saved value, the row stays editable and a note is appended to its help text.
                var choices = PortableSaveDirectoryChoices.Discover(paths, selected, setting.Id, token);
                var unavailable = choices.Count == 0
                    ? "No existing world save folders are available. Start the server once or import a world."
                    : null;
                var savedMissing = choices.Count > 0 &&
                                   choices.All(choice => choice.Value != setting.Value);
                return setting with
                {
                    ChoicesOnly = true,
                    Choices = choices,
                    CanEdit = setting.CanEdit && unavailable is null,
                    DisabledReason = unavailable ?? setting.DisabledReason,
                    HelpText = savedMissing
                        ? setting.HelpText + " The saved selection is not currently present; " +
                          "choose an existing folder or import a world."
                        : setting.HelpText
                };
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // A path or access problem in one native save folder must not
                // poison unrelated server settings or status presentation.
                return setting with
                {
                    ChoicesOnly = true,
                    Choices = Array.Empty<GameAdapterSettingChoice>(),
                    CanEdit = false,
                    DisabledReason =
                        "Existing world save folders could not be safely inspected. Review the local logs before selecting a world."
                };
            }
        }).ToArray();
        // Only packages whose process needs console inspection ask the supervisor for an
        // availability reason; a non-null reason then disables every row.
        if (!ConsoleOwnerGameProfileHoldGuard.RequiresConsoleInspection(compiledPackage.Manifest.Process))
            return settings;
        var unavailableReason = await supervisor
            .GetConsoleOwnerSettingsUnavailableReasonAsync(profile, token)
            .ConfigureAwait(false);
        return ApplySettingsAvailability(settings, unavailableReason);
    }

    /// <summary>
    /// A null reason returns the list unchanged; otherwise every row is disabled with that same
    /// reason.
    /// </summary>
    internal static IReadOnlyList<EditableServerSetting> ApplySettingsAvailability(
        IReadOnlyList<EditableServerSetting> settings,
        string? unavailableReason)
    {
        if (unavailableReason is null) return settings;
        return settings.Select(setting => setting with
        {
            CanEdit = false,
            DisabledReason = unavailableReason
        }).ToArray();
    }

    /// <summary>
    /// Projects the manifest into rows: one per declared setting, then one per port that is not
    /// bound to a setting and is present in the profile, then the firewall switch when the package
    /// supports Windows Firewall. Rows tied to an inactive gated port are omitted. Every row is
    /// editable only while the server is stopped.
    /// </summary>
    private static IReadOnlyList<EditableServerSetting> CreateSchemaV2Settings(
        ServerProfile profile,
        ServerStatus status,
        CompiledGameAdapterPackageV2 compiledPackage)
    {
        var editable = IsStopped(status);
        var reason = editable ? null : "Stop the server before editing settings.";
        var result = new List<EditableServerSetting>();
        foreach (var definition in compiledPackage.Manifest.Settings)
        {
            // SingleOrDefault throws if two ports bind the same setting. The matching port marks
            // the row as a network port and supplies its gate.
            var port = compiledPackage.Manifest.Ports.SingleOrDefault(item => item.ValueSettingId == definition.Id);
            if (port?.When is not null &&
                (!profile.GameSettings.TryGetValue(port.When.SettingId, out var gateValue) ||
                 gateValue != port.When.EqualsValue))
            {
                continue;
            }
            var kind = definition.Kind switch
            {
                GameAdapterSettingKind.Integer => GamePackageSetupFieldKind.Integer,
                GameAdapterSettingKind.Switch => GamePackageSetupFieldKind.Switch,
                _ => GamePackageSetupFieldKind.Text
            };
            var current = profile.GameSettings.GetValueOrDefault(definition.Id, string.Empty);
            // Integer rows use the declared range. For other rows the minimum is a length: 1
            // unless Required is explicitly false, so a null Required counts as required. Text and
            // secret rows take MaximumLength as the maximum; switches have none.
            var minimum = definition.Kind == GameAdapterSettingKind.Integer
                ? definition.Minimum
                : definition.Required != false ? 1 : 0;
            var maximum = definition.Kind == GameAdapterSettingKind.Integer
                ? definition.Maximum
                : definition.Kind is GameAdapterSettingKind.Text or GameAdapterSettingKind.Secret
                    ? definition.MaximumLength
                    : null;
            var value = Setting(
                definition.Id,
                definition.DisplayName,
                definition.HelpText,
                kind,
                current,
                minimum,
                maximum,
                editable,
                reason,
                definition.Kind == GameAdapterSettingKind.Secret);
            // These are assigned after construction because the Setting helper has no parameters
            // for them.
            value.Choices = definition.Choices;
            value.IsPackageDeclared = true;
            value.IsNetworkPort = port is not null;
            result.Add(value);
        }
        // A port bound to a setting was already shown as that setting, and gated-off ports are
        // hidden. An unbound port missing from the profile's network ports yields no row.
        foreach (var port in compiledPackage.Manifest.Ports)
        {
            if (port.ValueSettingId is not null ||
                (port.When is not null &&
                 (!profile.GameSettings.TryGetValue(port.When.SettingId, out var gateValue) ||
                  gateValue != port.When.EqualsValue)))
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
                    editable,
                    reason) with
                {
                    IsPackageDeclared = true,
                    IsNetworkPort = true
                });
            }
        }
        // Unlike the built-in lists, this switch value is bool.ToString's "True" or "False" rather
        // than lowercase text.
        if (compiledPackage.Manifest.Capabilities.SupportsWindowsFirewall)
        {
            result.Add(Setting(
                "allow-public-firewall",
                "Allow public firewall profile",
                "Also allow this server through the Windows Public firewall profile.",
                GamePackageSetupFieldKind.Switch,
                profile.AllowPublicFirewallProfile.ToString(),
                null,
                null,
                editable,
                reason));
        }
        return result;
    }

    private static string Get(IReadOnlyDictionary<string, string> settings, string key, string fallback)
        => settings.TryGetValue(key, out var value) ? value : fallback;

    /// <summary>
    /// Parses with NumberStyles.None, so only plain digits pass: "27015" is accepted, while "
    /// 27015", "+1" and "-1" are not. The result must also lie in the inclusive range.
    /// </summary>
    private static int ParseInteger(string value, int minimum, int maximum, string name)
    {
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var result) ||
            result < minimum || result > maximum)
            throw new ArgumentException($"{name} must be from {minimum} through {maximum}.");
        return result;
    }

    /// <summary>
    /// bool.TryParse accepts true or false in any case, with surrounding whitespace; anything else
    /// throws with the setting name.
    /// </summary>
    private static bool ParseBoolean(string value, string name)
    {
        if (!bool.TryParse(value, out var result)) throw new ArgumentException(name + " must be true or false.");
        return result;
    }

    /// <summary>
    /// With allowEmpty, an empty value passes regardless of the minimum. Any other value needs a
    /// length within the bounds and no control characters. Example: bounds 5 to 64 without
    /// allowEmpty reject "" and "abcd" and accept "abcde".
    /// </summary>
    private static string ValidatePassword(string value, int minimum, int maximum, bool allowEmpty)
    {
        if ((!allowEmpty || value.Length != 0) && (value.Length < minimum || value.Length > maximum || value.Any(char.IsControl)))
            throw new ArgumentException($"Password must contain {minimum}-{maximum} non-control characters.");
        return value;
    }

    /// <summary>
    /// Reads WindRose rows from the native server description at a fixed path. Without the file,
    /// rows come from the profile with defaults of 10 players and port 7777, and the world name is
    /// empty and not editable. With the file, values come from the persistent object with defaults
    /// of 8 players and port 7777, and the world name from the selected world when it can be read.
    /// </summary>
    private async Task<IReadOnlyList<EditableServerSetting>> ReadWindRoseSettingsAsync(ServerProfile profile, ServerStatus status, CancellationToken cancellationToken)
    {
        var canEditState = IsStopped(status);
        var settingsPath = paths.ResolveRootRelative(@"Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/ServerDescription.json");
        if (!File.Exists(settingsPath))
        {
            var playerText = profile.GameSettings.GetValueOrDefault(WindRoseMaxPlayersSettingId);
            var useDirectText = profile.GameSettings.GetValueOrDefault(WindRoseUseDirectConnectionSettingId);
            var directPortText = profile.GameSettings.GetValueOrDefault(WindRoseDirectConnectionPortSettingId);
            return CreateWindRoseEditableSettings(
                profile.GameSettings.GetValueOrDefault(WindRoseServerNameSettingId, "WindRose"),
                string.Empty,
                int.TryParse(playerText, out var maximumPlayers) ? maximumPlayers : 10,
                profile.GameSettings.GetValueOrDefault(PasswordSettingId, string.Empty),
                bool.TryParse(useDirectText, out var parsedUseDirect) && parsedUseDirect,
                int.TryParse(directPortText, out var parsedDirectPort) ? parsedDirectPort : 7777,
                profile.AllowPublicFirewallProfile,
                canEditState,
                canEditState ? null : "Stop the server before editing WindRose settings.",
                false,
                "Start WindRose once so it can create and select its first world.");
        }
        // The file must contain a ServerDescription_Persistent object; otherwise reading fails
        // with InvalidDataException.
        var document = (await ReadWindRoseDocumentAsync(settingsPath, cancellationToken).ConfigureAwait(false))["ServerDescription_Persistent"] as JsonObject ??
                       throw new InvalidDataException("WindRose ServerDescription.json has no ServerDescription_Persistent object.");
        var name = document["ServerName"]?.GetValue<string>() ?? string.Empty;
        var maximum = document["MaxPlayerCount"]?.GetValue<int>() ?? 8;
        var password = document["Password"]?.GetValue<string>() ?? string.Empty;
        var useDirect = document["UseDirectConnection"]?.GetValue<bool>() ?? false;
        var directPort = document["DirectConnectionServerPort"]?.GetValue<int>() ?? 7777;
        // A null world disables only the world-name row; the other rows follow the stopped state.
        var world = await (windRoseWorldCoordinator ?? new WindRoseWorldDocumentCoordinator(paths, null, null))
            .TryReadSelectedAsync(cancellationToken).ConfigureAwait(false);
        return CreateWindRoseEditableSettings(
            name,
            world?.WorldName ?? string.Empty,
            maximum,
            password,
            useDirect,
            directPort,
            profile.AllowPublicFirewallProfile,
            canEditState,
            canEditState ? null : "Stop the server before editing WindRose settings.",
            canEditState && world is not null,
            !canEditState
                ? "Stop the server before editing WindRose settings."
                : world is null
                    ? "WindRose's selected world description is unavailable."
                    : null);
    }

    /// <summary>
    /// Builds the seven WindRose rows in a fixed order. The world-name row has its own edit flag
    /// and reason and allows an empty value. Only the password row is flagged as a password.
    /// </summary>
    private static IReadOnlyList<EditableServerSetting> CreateWindRoseEditableSettings(
        string name,
        string worldName,
        int maximumPlayers,
        string password,
        bool useDirectConnection,
        int directConnectionPort,
        bool allowPublicFirewallProfile,
        bool canEdit,
        string? disabledReason,
        bool canEditWorldName,
        string? worldDisabledReason) =>
    [
        new(WindRoseServerNameSettingId, "Server name", "The name written to WindRose's real R5/ServerDescription.json. Peldedex preserves generated identifiers, invite metadata, passwords, and unknown fields.", GamePackageSetupFieldKind.Text, name, 1, 128, canEdit, disabledReason, false),
        new(WindRoseWorldNameSettingId, "World name", "The selected WindRose world name. Peldedex updates WorldDescription.json with WindRose's official updater while preserving the world ID and unknown fields.", GamePackageSetupFieldKind.Text, worldName, 0, 128, canEditWorldName, worldDisabledReason, false),
        new(PasswordSettingId, "Password", "Clear-text WindRose game join password. IsPasswordProtected is kept consistent automatically.", GamePackageSetupFieldKind.Text, password, 0, 128, canEdit, disabledReason, true),
        new(WindRoseMaxPlayersSettingId, "Maximum players", "The maximum simultaneous player count written to WindRose's real R5/ServerDescription.json.", GamePackageSetupFieldKind.Integer, maximumPlayers.ToString(CultureInfo.InvariantCulture), 1, 100, canEdit, disabledReason, false),
        new(WindRoseUseDirectConnectionSettingId, "Use direct connection", "Off uses invite-code/NAT traversal. On requires the selected port to be available for TCP and UDP.", GamePackageSetupFieldKind.Switch, useDirectConnection.ToString().ToLowerInvariant(), null, null, canEdit, disabledReason, false),
        new(WindRoseDirectConnectionPortSettingId, "Direct connection port", "The exact TCP and UDP port used only when direct connection is on.", GamePackageSetupFieldKind.Integer, directConnectionPort.ToString(CultureInfo.InvariantCulture), 1, 65535, canEdit, disabledReason, false),
        new("allow-public-firewall", "Allow Public firewall profile", "Whether an explicitly approved firewall operation may include the Windows Public profile.", GamePackageSetupFieldKind.Switch, allowPublicFirewallProfile.ToString().ToLowerInvariant(), null, null, canEdit, disabledReason, false)
    ];

    /// <summary>
    /// Core Keeper rows come from the validated profile, and editing requires the stopped state.
    /// </summary>
    private static IReadOnlyList<EditableServerSetting> ReadCoreKeeperSettings(ServerProfile profile, ServerStatus status)
    {
        var current = TrustedCoreKeeperProfile.ValidateAndRead(profile);
        var editable = IsStopped(status);
        var reason = editable ? null : "Stop the server before editing Core Keeper settings.";
        return
        [
            new(WindRoseWorldNameSettingId, "World name", "The Core Keeper world name passed on the trusted server command line.", GamePackageSetupFieldKind.Text, current.WorldName, 1, 64, editable, reason, false),
            new(WindRoseMaxPlayersSettingId, "Maximum players", "The maximum number of simultaneous Core Keeper players.", GamePackageSetupFieldKind.Integer, current.MaxPlayers.ToString(CultureInfo.InvariantCulture), 1, 100, editable, reason, false),
            new(PasswordSettingId, "Password", "Clear-text Core Keeper direct-connect password. Peldedex projections and diagnostics redact or exclude it; Core Keeper may write it inside its game-owned local data tree.", GamePackageSetupFieldKind.Text, current.Password, 0, 28, editable, reason, true),
            new("game-port", "Direct-connect port", "The base UDP game port; Core Keeper also uses the adjacent UDP port.", GamePackageSetupFieldKind.Integer, current.Port.ToString(CultureInfo.InvariantCulture), 1, 65534, editable, reason, false),
            new("allow-public-firewall", "Allow Public firewall profile", "Whether an explicitly approved firewall operation may include the Windows Public profile.", GamePackageSetupFieldKind.Switch, profile.AllowPublicFirewallProfile.ToString().ToLowerInvariant(), null, null, editable, reason, false)
        ];
    }

    /// <summary>
    /// Collects package, distribution and installation facts for the projections. The maintenance
    /// state is "Updating" while installing and otherwise the server state's name. The activity
    /// message is kept while installing, blanked once installed, and kept for other states. The
    /// adapter and package versions both take the profile's package version, which is also the
    /// fallback for the installed version.
    /// </summary>
    private GamePackageManagementFacts CreatePackageFacts(
        ServerProfile profile,
        ServerStatus status,
        GamePackageInstallationStatus installation,
        ResolvedGameAdapterRuntimeProfile? resolved)
    {
        var installedGameVersion = ReadInstalledGameVersion(profile, paths);
        var maintenanceState = installation.State == GamePackageInstallationState.Installing
            ? "Updating"
            : status.State.ToString();
        return new GamePackageManagementFacts(
            profile.Package.PackageId,
            profile.Package.PackageVersion,
            profile.Package.PackageVersion,
            profile.Package.Distribution.Provider.ToString(),
            profile.Package.Distribution.SteamAppId,
            profile.Package.Distribution.InstallDirectoryRelativePath,
            installation.State,
            installation.SteamBuildId,
            installedGameVersion,
            installation.UpdatedAtUtc,
            maintenanceState,
            installation.State == GamePackageInstallationState.Installing
                ? installation.Message
                // SteamCMD/unspecified success prose describes Steam's own
                // activity feed, not durable browser-owned maintenance state.
                : installation.State == GamePackageInstallationState.Installed ? ""
                : installation.Message,
            profile.Package.Compatibility.MinimumPeldedexVersion,
            profile.Package.Compatibility.MaximumPeldedexVersion,
            profile.Package.Update.ManifestUri,
            profile.Package.Update.RemoteUpdatesEnabled,
            installation.InstalledPackageVersion ?? profile.Package.PackageVersion,
            GetAvailablePackageVersion(profile),
            profile.Package.Update.Provider,
            profile.Package.SchemaVersion,
            installationProgressPercent: installation.ProgressPercent,
            installedSizeBytes: installation.InstalledSizeBytes)
        {
            AccentColor = resolved?.AccentColor ?? PackageColorProjection.LegacyOrNeutral(profile)
        };
    }

    /// <summary>
    /// Schema-2 profiles report their own package version as available; built-in profiles ask the
    /// registry for its version of the package ID.
    /// </summary>
    internal static string? GetAvailablePackageVersion(ServerProfile profile) =>
        profile.SchemaVersion == 2
            ? profile.Package.PackageVersion
            : BuiltInGamePackageRegistry.GetAvailablePackageVersion(profile.Package.PackageId);

    /// <summary>
    /// Turns an installation message into one browser-safe line, or null. Sanitization against the
    /// passwords comes first, and an empty or redacted result is dropped. Line breaks and tabs
    /// collapse to single spaces. Text containing a slash or backslash, or starting with a letter
    /// and colon, is dropped; the rest is cut to 256 characters. Example: "Downloading\n  42%"
    /// becomes "Downloading 42%", while "D:data" gives null.
    /// </summary>
    private static string? ProjectInstallationActivityMessage(
        string? message,
        IReadOnlyCollection<string> sensitiveValues)
    {
        var sanitized = DiagnosticTextSanitizer.Sanitize(message, sensitiveValues);
        if (sanitized.Length == 0 ||
            sanitized.Contains("[REDACTED: diagnostic line contained sensitive material]", StringComparison.Ordinal))
            return null;

        var safe = string.Join(' ', sanitized.Split(
            ['\r', '\n', '\t'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // This message is returned to the browser. If a package adapter leaks
        // a filesystem-looking value, expose no value at all rather than rely on
        // one-off removals of particular usernames or paths.
        if (safe.Length == 0 || safe.Contains('\\') || safe.Contains('/') ||
            (safe.Length >= 3 && char.IsAsciiLetter(safe[0]) && safe[1] == ':'))
        {
            return null;
        }
        return safe[..Math.Min(safe.Length, 256)];
    }

    /// <summary>
    /// Maps install state to detail text. Not installed gets fixed text. Installing or failed gets
    /// the activity message, or a fallback when there is none. Any other state gets an empty
    /// string.
    /// </summary>
    private static string? ProjectBrowserMaintenanceDetail(
        GamePackageInstallationState installationState,
        string? activityMessage) =>
        installationState switch
        {
            GamePackageInstallationState.NotInstalled => "The dedicated-server package is not installed.",
            GamePackageInstallationState.Installing =>
                activityMessage ?? "The package installation or update is in progress.",
            GamePackageInstallationState.Failed =>
                activityMessage ?? "The package operation failed. Review local diagnostics before retrying.",
            _ => string.Empty
        };

    /// <summary>
    /// Synthesizes an installation status when no record exists. Installed means only that the
    /// launch executable exists, and both timestamps are now. The disk estimate comes from the
    /// signed manifest for schema 2, otherwise from the registry.
    /// </summary>
    private GamePackageInstallationStatus CreatePhysicalInstallationStatus(
        ServerProfile profile,
        long? resolvedEstimatedRequiredDiskBytes = null)
    {
        var installed = File.Exists(paths.ResolveRootRelative(profile.Launch.ExecutableRelativePath));
        var nowUtc = timeProvider.GetUtcNow();
        var estimatedRequiredDiskBytes = profile.SchemaVersion == 2
            ? resolvedEstimatedRequiredDiskBytes
            : BuiltInGamePackageRegistry.GetRequiredInstallBytes(profile.Package.PackageId);
        return new GamePackageInstallationStatus
        {
            ProfileId = profile.Id,
            PackageId = profile.Package.PackageId,
            State = installed ? GamePackageInstallationState.Installed : GamePackageInstallationState.NotInstalled,
            InstallationRelativePath = profile.Package.Distribution.InstallDirectoryRelativePath,
            UpdatedAtUtc = nowUtc,
            CompletedAtUtc = installed ? nowUtc : null,
            InstalledPackageVersion = profile.Package.PackageVersion,
            EstimatedRequiredDiskBytes = estimatedRequiredDiskBytes,
            Message = installed
                ? "The trusted package executable exists; no durable installation record is present."
                : "The trusted package executable is not installed."
        };
    }

    /// <summary>
    /// Tries each candidate executable's version resource in order and takes the first non-blank
    /// one. Only Icarus profiles fall back to the game log when no executable reports a version.
    /// </summary>
    internal static string? ReadInstalledGameVersion(ServerProfile profile, PeldedexPaths paths)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(paths);

        var executableVersion = GetGameVersionCandidates(profile, paths)
            .Select(TryReadGameVersion)
            .FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate));
        if (!string.IsNullOrWhiteSpace(executableVersion) ||
            !TrustedServerProfile.IsIcarus(profile))
        {
            return executableVersion;
        }

        return TryReadIcarusLogGameVersion(paths.ResolveRootRelative(
            "Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server/Icarus/Saved/Logs/Icarus.log"));
    }

    /// <summary>
    /// Prefers ProductVersion and falls back to FileVersion when it is blank. The value is trimmed
    /// and cut to 128 characters; a missing file or a read error returns null.
    /// </summary>
    internal static string? TryReadGameVersion(string executable)
    {
        if (!File.Exists(executable)) return null;
        try
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(executable);
            var value = string.IsNullOrWhiteSpace(versionInfo.ProductVersion)
                ? versionInfo.FileVersion
                : versionInfo.ProductVersion;
            if (string.IsNullOrWhiteSpace(value)) return null;
            value = value.Trim();
            return value.Length <= 128 ? value : value[..128];
        }
        catch (Exception exception) when (
            exception is Win32Exception or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads at most the last 2 MiB of the log, opened with sharing so a running server can keep
    /// writing or deleting it. Either pattern can match, and the newest valid match wins: the loop
    /// walks back from the last match and returns the first value of 1 to 128 non-control
    /// characters. Example: a line "Set ProjectVersion to 1.2.3" yields "1.2.3".
    /// </summary>
    internal static string? TryReadIcarusLogGameVersion(string logPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logPath);
        if (!File.Exists(logPath)) return null;
        try
        {
            const long maximumBytes = 2L * 1024 * 1024;
            using var stream = new FileStream(
                logPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            stream.Position = Math.Max(0, stream.Length - maximumBytes);
            using var reader = new StreamReader(stream, Encoding.UTF8, true);
            var text = reader.ReadToEnd();
            var matches = Regex.Matches(
                text,
                @"LogIcarusGameInstance:.*?Version:\s*(?<version>[^<\r\n]+?)\s*<|Set ProjectVersion to\s+(?<project>[^\s\r\n]+)",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            for (var index = matches.Count - 1; index >= 0; index--)
            {
                var match = matches[index];
                var value = match.Groups["version"].Success
                    ? match.Groups["version"].Value.Trim()
                    : match.Groups["project"].Value.Trim();
                if (value is { Length: > 0 and <= 128 } &&
                    !value.Any(char.IsControl))
                {
                    return value;
                }
            }
            return null;
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Packages other than "icarus" have only the launch executable as a candidate. Icarus checks
    /// the shipping binary first, then the launch executable, unless both are the same path
    /// ignoring case, in which case one entry is returned.
    /// </summary>
    internal static IReadOnlyList<string> GetGameVersionCandidates(
        ServerProfile profile,
        PeldedexPaths paths)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(paths);
        var executable = paths.ResolveRootRelative(profile.Launch.ExecutableRelativePath);
        if (!string.Equals(profile.Package.PackageId, "icarus", StringComparison.Ordinal))
            return [executable];

        var shipping = paths.ResolveRootRelative(
            @"Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server/Icarus/Binaries/Win64/IcarusServer-Win64-Shipping.exe");
        return string.Equals(executable, shipping, StringComparison.OrdinalIgnoreCase)
            ? [executable]
            : [shipping, executable];
    }

    /// <summary>
    /// Reads the native server description as a JSON object. The file must exist and be 1 byte to 1
    /// MiB. Parsing disallows comments and limits depth to 32, and a parse error or a non-object
    /// root becomes InvalidDataException. While the stream is open, other processes may only read
    /// or delete the file.
    /// </summary>
    private static async Task<JsonObject> ReadWindRoseDocumentAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("WindRose has not generated ServerDescription.json. Start and stop it once before saving server settings.", path);

        const int maximumWindRoseSettingsBytes = 1024 * 1024;
        var length = new FileInfo(path).Length;
        if (length is <= 0 or > maximumWindRoseSettingsBytes)
            throw new InvalidDataException("WindRose ServerDescription.json has an invalid size.");

        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
            16 * 1024, true);
        try
        {
            var node = await JsonNode.ParseAsync(
                stream,
                documentOptions: new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 32
                },
                cancellationToken: cancellationToken).ConfigureAwait(false);

            return node as JsonObject ?? throw new InvalidDataException("WindRose ServerDescription.json must contain a JSON object.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("WindRose ServerDescription.json is invalid.", exception);
        }
    }

    /// <summary>
    /// Rejects an empty request and any key outside the allowed list, comparing keys ignoring case;
    /// both cases give the same message.
    /// </summary>
    private static void RejectUnexpectedSettings(IReadOnlyDictionary<string, string> settings, IReadOnlyCollection<string> allowed)
    {
        if (settings.Count == 0 || settings.Keys.Any(key => !allowed.Contains(key, StringComparer.OrdinalIgnoreCase)))
            throw new ArgumentException("The request must include one or more package-defined non-secret settings.");
    }

    /// <summary>
    /// Defers to the supervisor's definition of an authoritatively stopped status, so every branch
    /// applies one rule for editability.
    /// </summary>
    internal static bool IsStopped(ServerStatus status) => CoreKeeperSupervisor.IsAuthoritativelyStopped(status);
}
