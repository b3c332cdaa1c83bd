/*
 * Builds the service's whole dependency-injection graph in one call: AddRuntimeServices checks its
 * three arguments, registers the given paths and endpoint options as instances, then adds
 * singletons for licensing, processes, packages, backups, elevation, host power, router ports,
 * notifications and adapter repositories, and ends with the background services the host will run.
 * Most registrations are factories, so a service may depend on one registered further down,
 * because nothing is built until the provider first resolves it. Many concrete stores are
 * registered once and then exposed under interfaces by forwarding factories, so every such
 * interface resolves to that same instance. Several background services reach the host only
 * through an edition-gated wrapper that carries a feature id.
 */
using Peldedex.Core.Backup;
using Peldedex.Core.Licensing;
using Peldedex.Core.Persistence;
using Peldedex.Core.Notifications;
using Peldedex.Core.Paths;
using Peldedex.Core.Migration;
using Peldedex.Core.Mods;
using Peldedex.Core.Packages;
using Peldedex.Core.WindowsIntegration;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Localization;
using Peldedex.Service.PeldedexSettings;
using Peldedex.Service.Activity;
using Peldedex.Service.ConsoleOwnerGame;
using Peldedex.Service.DeskGadgets;
using Peldedex.Service.Diagnostics;
using Peldedex.Service.Edition;
using Peldedex.Service.Firewall;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;
using Peldedex.Service.HostPower;
using Peldedex.Service.Licensing;
using Peldedex.Service.ManagedPorts;
using Peldedex.Service.Mods;
using Peldedex.Service.Notifications;
using Peldedex.Service.Packages;
using Peldedex.Service.RemotePortal;
using Peldedex.Service.SteamCmd;
using Peldedex.Service.Supervisor;
using Peldedex.Service.UsageStatistics;
using Peldedex.Service.Updates;
using Peldedex.Service.Backups;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Threading.Channels;
using System.IO.Compression;

namespace Peldedex.Service.Hosting;

/// <summary>
/// Static holder for the composition step; it keeps no state of its own, and everything it produces
/// lives in the IServiceCollection passed in.
/// </summary>
internal static class PeldedexServiceHostComposition
{
    /// <summary>
    /// Returns the same collection it was given, so the call can be chained. The three null checks
    /// run before any registration, so a null argument leaves the collection untouched instead of
    /// half-filled.
    /// </summary>
    internal static IServiceCollection AddRuntimeServices(
        IServiceCollection services,
        PeldedexPaths paths,
        OfficialEndpointOptions officialEndpoints)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(officialEndpoints);
        // Both objects are registered as ready-made instances, so every consumer receives exactly
        // these objects. officialEndpoints is also captured directly by several factories below,
        // which read its base URI from the parameter rather than from the container.
        services.AddSingleton(paths);
        services.AddSingleton(officialEndpoints);
        // Every component that asks the container for a TimeProvider gets the system clock.
        // ISystemClock, registered separately further down, is a different abstraction and is not
        // tied to this registration.
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<IFeedbackSecretProtector, WindowsCurrentUserFeedbackSecretProtector>();
        services.AddSingleton<FeedbackSecretStore>();
        // Forwarding factory: IDiagnosticSecretProvider resolves to the same FeedbackSecretStore
        // singleton, not to a second store. This is the first of six IDiagnosticSecretProvider
        // registrations in this method; a single resolve returns the last one, while a request for
        // IEnumerable<IDiagnosticSecretProvider> returns all six in registration order.
        services.AddSingleton<IDiagnosticSecretProvider>(provider => provider.GetRequiredService<FeedbackSecretStore>());
        services.AddSingleton<FeedbackApiClient>();
        // The coordinator signs with this build's three-part version, which DI cannot supply.
        services.AddSingleton(provider => new FeedbackCoordinator(
            provider.GetRequiredService<FeedbackSecretStore>(),
            provider.GetRequiredService<FeedbackApiClient>(),
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<ICurrentPeldedexVersion>().Version.ToString(3)));
        services.AddSingleton<IFeedbackDiagnosticApiClient, FeedbackDiagnosticApiClient>();
        services.AddSingleton<IFeedbackDiagnosticSecretCollector, FeedbackDiagnosticSecretCollector>();
        services.AddSingleton<FeedbackDiagnosticPreviewStore>();
        services.AddSingleton<FeedbackDiagnosticsCoordinator>();
        services.AddSingleton<ServerProfileStore>();
        // The store is built by an explicit factory because its constructor takes a plain boolean
        // that the container cannot supply.
        services.AddSingleton<IInstallationKeyStore>(_ => new WindowsInstallationKeyStore(true));
        services.AddSingleton<IMachineIdentifier, WindowsMachineIdentifier>();
        // Built by hand so the identity gets a logger made from ILoggerFactory and the shared
        // TimeProvider; its key store and machine identifier are the two singletons registered
        // just above.
        services.AddSingleton<IInstallationIdentity>(provider =>
            new MachineBoundInstallationIdentity(
                provider.GetRequiredService<PeldedexPaths>(),
                provider.GetRequiredService<IInstallationKeyStore>(),
                provider.GetRequiredService<IMachineIdentifier>(),
                provider.GetRequiredService<ILoggerFactory>().CreateLogger<MachineBoundInstallationIdentity>(),
                provider.GetRequiredService<TimeProvider>()));
        // The signer gets its own HttpClient that does not follow redirects and keeps no cookies,
        // so a redirect response comes back to the caller as it is. No Timeout is set, so the
        // HttpClient default of 100 seconds applies. The base URI is parsed at first resolution;
        // an invalid string in the options makes that resolution throw.
        services.AddSingleton<IPeldedexCaRequestSigner>(provider =>
            new PeldedexCaRequestSigner(
                provider.GetRequiredService<IInstallationIdentity>(),
                new HttpClient(new SocketsHttpHandler
                {
                    AllowAutoRedirect = false,
                    UseCookies = false
                }),
                new Uri(officialEndpoints.LicenceServiceBaseUri),
                LicenceFiles.LicencePath(provider.GetRequiredService<PeldedexPaths>()),
                provider.GetRequiredService<TimeProvider>(),
                provider.GetRequiredService<ILoggerFactory>().CreateLogger<PeldedexCaRequestSigner>()));
        // LicenceMaintenance and PeldedexEditionCoordinator are registered further down. The order
        // is harmless because factories run at first resolution, after the whole collection is
        // built.
        services.AddSingleton<ILicenceCodeActivator>(provider =>
            new LicenceCodeActivator(
                provider.GetRequiredService<LicenceMaintenance>(),
                provider.GetRequiredService<PeldedexEditionCoordinator>()));
        // The official trust anchor is registered as one fixed instance; LicenceEditionSource and
        // LicenceMaintenance both resolve it from here.
        services.AddSingleton(LicenceTrust.Official);
        services.AddSingleton(provider => new LicenceClock(
            provider.GetRequiredService<PeldedexPaths>(),
            provider.GetRequiredService<TimeProvider>()));
        // The edition source reads from the same LicenceClock and trust instance that
        // LicenceMaintenance uses, so both see one clock state.
        services.AddSingleton(provider => new LicenceEditionSource(
            provider.GetRequiredService<PeldedexPaths>(),
            provider.GetRequiredService<IInstallationIdentity>(),
            provider.GetRequiredService<LicenceTrust>(),
            provider.GetRequiredService<LicenceClock>(),
            provider.GetRequiredService<TimeProvider>()));
        // IEditionSource is forwarded to the concrete LicenceEditionSource singleton, so code
        // holding the interface and LicenceMaintenance, which asks for the concrete type, share
        // one object.
        services.AddSingleton<IEditionSource>(provider => provider.GetRequiredService<LicenceEditionSource>());
        // The licence server client uses a second, separate HttpClient with the same no-redirect,
        // no-cookie handler and the same base URI, and signs its requests through the
        // IPeldedexCaRequestSigner singleton.
        services.AddSingleton<ILicenceServer>(provider => new HttpLicenceServer(
            new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            }),
            new Uri(officialEndpoints.LicenceServiceBaseUri),
            provider.GetRequiredService<IPeldedexCaRequestSigner>()));
        services.AddSingleton(provider => new LicenceMaintenance(
            provider.GetRequiredService<PeldedexPaths>(),
            provider.GetRequiredService<LicenceTrust>(),
            provider.GetRequiredService<ILicenceServer>(),
            provider.GetRequiredService<LicenceEditionSource>(),
            provider.GetRequiredService<LicenceClock>(),
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<ILoggerFactory>().CreateLogger<LicenceMaintenance>()));
        // The inventory receives the service provider itself, so it can resolve further services
        // when it needs them instead of at construction. ServerRuntimeStateStore is registered a
        // few lines later, which is fine for the same lazy reason.
        services.AddSingleton<IEditionInventory>(provider => new ServiceEditionInventory(
            provider.GetRequiredService<ServerProfileStore>(),
            provider.GetRequiredService<ServerRuntimeStateStore>(),
            provider));
        services.AddSingleton<PeldedexEditionCoordinator>();
        services.AddSingleton<IDemoTimeLimitActions, ServiceDemoTimeLimitActions>();
        services.AddSingleton<ServerRuntimeStateStore>();
        services.AddSingleton<GamePackageInstallationStatusStore>();
        services.AddSingleton<GameUpdateSwitchStore>();
        services.AddSingleton<PeldedexActivityStore>();
        services.AddSingleton<ServerHistoryRecorder>();
        services.AddSingleton<PeldedexActivityRecorder>();
        services.AddSingleton<ServerFirewallMutationGate>();
        services.AddSingleton<PlayerActivityMutationGate>();
        services.AddSingleton<IcarusSteamRegistrationMutationGate>();
        services.AddSingleton<IWindRoseWorldDescriptionUpdater, SystemWindRoseWorldDescriptionUpdater>();
        services.AddSingleton<WindRoseWorldDocumentCoordinator>();
        // The update endpoint's Value is read once, when this coordinator is first resolved; later
        // changes to that endpoint object are not seen by this instance.
        services.AddSingleton(provider => new ConsoleOwnerGameLifecycleCoordinator(
            provider.GetRequiredService<PeldedexPaths>(),
            provider.GetRequiredService<ServerProfileStore>(),
            provider.GetRequiredService<ServerRuntimeStateStore>(),
            provider.GetRequiredService<GameAdapterRepositoryV2ActivationCoordinator>(),
            provider.GetRequiredService<HttpsZipBinaryPublicationCoordinator>(),
            provider.GetRequiredService<SavePublicationRecoveryState>(),
            provider.GetRequiredService<Updates.IPeldedexUpdateEndpoint>().Value,
            provider.GetRequiredService<ILogger<ConsoleOwnerGameLifecycleCoordinator>>()));
        services.AddSingleton<AtomicJsonStore>();
        services.AddSingleton<IUntrackedGameProcessQuery, WindowsUntrackedGameProcessQuery>();
        services.AddSingleton<IGameProcessLauncher, SystemGameProcessLauncher>();
        services.AddSingleton<IPartialStartProcessCleanup, WindowsPartialStartProcessCleanup>();
        services.AddSingleton<IServiceUpdateHandoffStore, ServiceUpdateHandoffStore>();
        // The stopper is given a fresh GameAdapterV2ProcessRuntime made with new, so it does not
        // share the GameAdapterV2ProcessRuntime singleton registered further down. Its logger uses
        // the GameServerSupervisor category, so its entries appear under the supervisor's name.
        services.AddSingleton<IGameProcessStopper>(provider =>
            new WindowsGameProcessStopper(
                provider.GetRequiredService<PeldedexPaths>(),
                provider.GetRequiredService<ILogger<GameServerSupervisor>>(),
                provider.GetRequiredService<GameAdapterRuntimeProfileResolver>(),
                new GameAdapterV2ProcessRuntime(provider.GetRequiredService<PeldedexPaths>())));
        services.AddSingleton(provider => new RunningGameProcessIdentityVerifier(
            provider.GetRequiredService<PeldedexPaths>(),
            provider.GetRequiredService<GameAdapterRuntimeProfileResolver>()));
        services.AddSingleton<GameServerSupervisor>();
        services.AddSingleton<PackageSettingsMaterializer>();
        services.AddSingleton<ISteamA2sPlayerQuery, SteamA2sPlayerQuery>();
        services.AddSingleton<ISteamA2sInfoQuery, SteamA2sInfoQuery>();
        services.AddSingleton<IcarusSteamRegistrationLogProbe>();
        services.AddSingleton<IcarusSteamRegistrationStateStore>();
        services.AddSingleton<IcarusSteamRegistrationSnapshotCache>();
        services.AddSingleton<IIcarusWindowPoller, WindowsIcarusWindowPoller>();
        services.AddSingleton<IIcarusWatchdogDelay, SystemIcarusWatchdogDelay>();
        services.AddSingleton<IcarusShippingWindowMinimizer>();
        services.AddSingleton<IDedicatedServerWindowPoller, WindowsDedicatedServerWindowPoller>();
        services.AddSingleton<GameAdapterProfileV2Updater>();
        services.AddSingleton<BuiltInGamePackageRegistry>();
        services.AddSingleton<IGamePackageCatalogTrust, EmbeddedGamePackageCatalogTrust>();
        services.AddSingleton<IGamePackageCatalogEndpoint>(provider =>
            new ConfiguredGamePackageCatalogEndpoint(provider.GetRequiredService<OfficialEndpointOptions>()));
        services.AddSingleton<IGamePackageCatalogDownloader, HttpGamePackageCatalogDownloader>();
        services.AddSingleton<IOnlineGamePackageCatalog, OnlineGamePackageCatalog>();
        services.AddSingleton<ISteamCmdArchiveDownloader, SystemSteamCmdArchiveDownloader>();
        services.AddSingleton<ISteamCmdExecutableVerifier, WindowsSteamCmdExecutableVerifier>();
        services.AddSingleton<SteamCmdBootstrapper>();
        services.AddSingleton<ISteamCmdProcessRunner, SystemSteamCmdProcessRunner>();
        services.AddSingleton<IPortableSteamCmdProcessQuery, WindowsPortableSteamCmdProcessQuery>();
        services.AddSingleton(provider => new InstalledGamePackageSizeScanner(
            provider.GetRequiredService<PeldedexPaths>()));
        services.AddSingleton<IWindRoseSettingsTransactionFileOperations, SystemWindRoseSettingsTransactionFileOperations>();
        services.AddSingleton<ActivityStopRegistry>();
        services.AddSingleton(provider => new SteamConsoleStore(
            provider.GetRequiredService<PeldedexPaths>()));
        // Registered through a factory calling the parameterless constructor; the result is still
        // a single shared instance.
        services.AddSingleton(_ => new OperationProgressRegistry());
        services.AddSingleton<InstallationActivityTracker>();
        services.AddSingleton<SteamCmdInstallationCoordinator>();
        services.AddSingleton<SteamUpdateCheckStore>();
        services.AddSingleton<ISteamAppInfoReader, SystemSteamAppInfoReader>();
        services.AddSingleton<IHttpsZipArchiveDownloader>(_ => new HttpsZipArchiveDownloader());
        services.AddSingleton<HttpsZipArchiveStager>();
        services.AddSingleton<HttpsZipBinaryPublicationCoordinator>();
        services.AddSingleton<CoreKeeperWorldMigration>();
        services.AddSingleton<CoreKeeperWorldArchive>();
        services.AddSingleton<CoreKeeperWorldBackupStore>();
        services.AddSingleton<WindRoseSaveBackupStore>();
        services.AddSingleton<ValheimSaveBackupStore>();
        services.AddSingleton<IcarusSaveBackupStore>();
        services.AddSingleton<SavePublicationRecoveryState>();
        services.AddSingleton<SavePublicationRecoveryCoordinator>();
        services.AddSingleton<ICoreKeeperProcessQuery, SystemCoreKeeperProcessQuery>();
        services.AddSingleton<IWindRoseProcessQuery, SystemWindRoseProcessQuery>();
        services.AddSingleton<WindRoseSettingsTransactionCoordinator>();
        services.AddSingleton<IValheimProcessQuery, SystemValheimProcessQuery>();
        services.AddSingleton<IIcarusProcessQuery, SystemIcarusProcessQuery>();
        services.AddSingleton<ILocalConnectionProbe, WindowsLocalConnectionProbe>();
        services.AddSingleton<CoreKeeperMigrationCoordinator>();
        services.AddSingleton<OffsiteBackupSignal>();
        services.AddSingleton<CoreKeeperBackupCoordinator>();
        services.AddSingleton<IPlayerWarningServers, GamePlayerWarningServers>();
        services.AddSingleton(provider => new PlayerWarningCoordinator(
            provider.GetRequiredService<PeldedexPaths>(),
            provider.GetRequiredService<IPlayerWarningServers>(),
            provider.GetRequiredService<ILogger<PlayerWarningCoordinator>>()));
        services.AddSingleton<ServerDuplicationCoordinator>();
        services.AddSingleton(provider => new WorldRollbackPointStore(
            provider.GetRequiredService<PeldedexPaths>()));
        services.AddSingleton<WorldRollbackSettingsStore>();
        services.AddSingleton<IWorldRollbackServers, SupervisorWorldRollbackServers>();
        services.AddSingleton(provider => new WorldRollbackCoordinator(
            provider.GetRequiredService<WorldRollbackPointStore>(),
            provider.GetRequiredService<WorldRollbackSettingsStore>(),
            provider.GetRequiredService<IWorldRollbackServers>(),
            provider.GetRequiredService<ILogger<WorldRollbackCoordinator>>()));
        services.AddSingleton<GamePackageMaintenanceCoordinator>();
        services.AddSingleton<IScheduledGameMaintenance>(provider =>
            provider.GetRequiredService<GamePackageMaintenanceCoordinator>());
        // The mod API client gets a dedicated HttpClient: redirects and cookies off, gzip and
        // deflate bodies decompressed automatically, and pooled connections retired after five
        // minutes so new connections pick up DNS changes. A request may run for up to ten minutes,
        // the longest of the three mod-related clients.
        services.AddSingleton<IModrinthApi>(_ =>
        {
            var http = new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                PooledConnectionLifetime = TimeSpan.FromMinutes(5)
            })
            {
                Timeout = TimeSpan.FromMinutes(10)
            };
            var version = typeof(ServerModCoordinator).Assembly.GetName().Version?.ToString(3) ?? "0";
            return new ModrinthApiClient(
                http,
                $"Peldedex/{version} (peldedex.example)");
        });
        // Same handler settings and user agent as the mod API client above, but a request is
        // cancelled after 60 seconds.
        services.AddSingleton<ISteamWorkshopApi>(_ =>
        {
            var http = new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                PooledConnectionLifetime = TimeSpan.FromMinutes(5)
            })
            {
                Timeout = TimeSpan.FromSeconds(60)
            };
            var version = typeof(ServerModCoordinator).Assembly.GetName().Version?.ToString(3) ?? "0";
            return new SteamWorkshopApiClient(
                http,
                $"Peldedex/{version} (peldedex.example)");
        });
        services.AddSingleton<ISteamWorkshopDownloader, SteamWorkshopDownloader>();
        // Same handler settings again with a 30-second timeout; unlike the two clients above, this
        // one also gets the request signer.
        services.AddSingleton<IModDirectoryApi>(provider =>
        {
            var http = new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                PooledConnectionLifetime = TimeSpan.FromMinutes(5)
            })
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
            var version = typeof(ServerModCoordinator).Assembly.GetName().Version?.ToString(3) ?? "0";
            return new PeldedexModDirectoryClient(
                http,
                $"Peldedex/{version} (peldedex.example)",
                provider.GetRequiredService<IPeldedexCaRequestSigner>());
        });
        services.AddSingleton<IServerModLifecycle, SupervisorServerModLifecycle>();
        services.AddSingleton<IPlayerPagePortal, RemotePortalPlayerPagePortal>();
        services.AddSingleton<ServerModCoordinator>();
        services.AddSingleton<CoreKeeperConnectionDiagnostics>();
        services.AddSingleton<IWindowsFirewallManager, WindowsFirewallManager>();
        services.AddSingleton<IElevatedProcessLauncher, AsyncElevatedProcessLauncher>();
        services.AddSingleton<WindowsElevatedBrokerTaskScheduler>();
        // The concrete scheduler is registered on its own so this decorator can wrap it; code
        // asking for IElevatedBrokerTaskScheduler gets the edition-gated wrapper, while code
        // asking for WindowsElevatedBrokerTaskScheduler gets the unwrapped one.
        services.AddSingleton<IElevatedBrokerTaskScheduler>(provider =>
            new EditionGatedElevatedBrokerTaskScheduler(
                provider.GetRequiredService<WindowsElevatedBrokerTaskScheduler>(),
                provider.GetRequiredService<PeldedexEditionCoordinator>()));
        // The broker is this same executable started elevated with --firewall-broker; its peer is
        // identified from the pipe, so the helper is watched by its own process.
        services.AddSingleton(provider => new ElevatedFirewallBrokerRunner(
            provider.GetRequiredService<PeldedexPaths>(),
            provider.GetRequiredService<IElevatedProcessLauncher>(),
            provider.GetRequiredService<ILogger<ElevatedFirewallBrokerRunner>>(),
            Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Peldedex.Service.exe"),
            taskScheduler: provider.GetRequiredService<IElevatedBrokerTaskScheduler>(),
            identifyPeer: NamedPipePeerIdentity.RequireServiceClient));
        services.AddSingleton<ElevationApprovalCoordinator>();
        services.AddSingleton<IElevatedBrokerWarmup, ElevatedBrokerWarmup>();
        services.AddSingleton<ExternalTestElevationGate>();
        services.AddSingleton<ICrashRecoveryExternalCheck, CrashRecoveryExternalCheck>();
        services.AddSingleton<IElevatedFirewallHelperRunner, ElevatedFirewallMutationRunner>();
        services.AddSingleton<IServerStartFirewallPrerequisite, ServerStartFirewallPrerequisite>();
        services.AddSingleton<IServerFirewallRemovalPrerequisite, ServerFirewallRemovalPrerequisite>();
        services.AddSingleton<ServerFirewallCoordinator>();
        services.AddSingleton<ITemporaryEndpointHelperRunner, ElevatedTemporaryEndpointBrokerRunner>();
        services.AddSingleton<ITemporaryEndpointAvailabilityProbe, SystemTemporaryEndpointAvailabilityProbe>();
        services.AddSingleton<TemporaryExternalEndpointManager>();
        services.AddSingleton<PortableHostScheduleStore>();
        services.AddSingleton<ISystemClock, SystemClock>();
        services.AddSingleton<IHostPowerController, WindowsHostPowerController>();
        services.AddSingleton<IScheduledWakeTimer, WindowsScheduledWakeTimer>();
        services.AddSingleton<IScheduledHostMaintenance, ScheduledHostMaintenance>();
        services.AddSingleton<IPowerCfgRunner, PowerCfgRunner>();
        services.AddSingleton<IWindowsPowerPlanReader, WindowsPowerPlanReader>();
        services.AddSingleton<IWindowsSleepDiagnosticsReader, WindowsSleepDiagnosticsReader>();
        services.AddSingleton<HostPower.IWindowsPowerSourceReader, WindowsPowerSourceReader>();
        services.AddSingleton<IWindowsWakeTimerPrerequisite, WindowsWakeTimerPrerequisite>();
        services.AddSingleton<IWindowsSleepTimeoutWriter, WindowsSleepTimeoutWriter>();
        services.AddSingleton<ISteamReachabilityProbe, SteamReachabilityProbe>();
        services.AddSingleton<HostSleepScheduler>();
        services.AddSingleton<IUserInputIdleReader, WindowsUserInputIdleReader>();
        services.AddSingleton<IEmptySleepFactsSource, EmptySleepFactsSource>();
        services.AddSingleton(provider => new EmptySleepMonitor(
            provider.GetRequiredService<HostSleepScheduler>(),
            provider.GetRequiredService<IEmptySleepFactsSource>(),
            provider.GetRequiredService<ISystemClock>(),
            provider.GetRequiredService<ILogger<EmptySleepMonitor>>()));
        services.AddSingleton<IWakeAdapterReader, HostWakeAdapterReader>();
        services.AddSingleton<INetworkWakeReader, PowerCfgNetworkWakeReader>();
        services.AddSingleton<WakeRelayCoordinator>();
        services.AddSingleton<HostPowerCoordinator>();
        services.AddSingleton<IWindowsTemperatureSource, WindowsAcpiTemperatureSource>();
        services.AddSingleton<IHostPerformanceSampler, WindowsHostPerformanceSampler>();
        services.AddSingleton<IHostInventorySampler, WindowsHostInventorySampler>();
        services.AddSingleton<PlayerActivityHistoryStore>();
        services.AddSingleton<PerformanceHistoryCoordinator>();
        services.AddSingleton<ServerManagementCoordinator>();
        // Forwarding registration: the importer interface resolves to the same
        // ServerManagementCoordinator singleton, so imported world settings go through the
        // coordinator that manages servers.
        services.AddSingleton<Supervisor.IImportedWorldSettingsApplier>(provider =>
            provider.GetRequiredService<ServerManagementCoordinator>());
        services.AddSingleton<RemotePortalConfigurationStore>();
        // Forwarding factories like this one keep a single store instance behind both the concrete
        // type and the interface; registering the interface with its own implementation type
        // instead would create a second, independent store.
        services.AddSingleton<IRemotePortalConfigurationStore>(provider =>
            provider.GetRequiredService<RemotePortalConfigurationStore>());
        services.AddSingleton<RemotePortalStateStore>();
        services.AddSingleton<RemotePortalUpdateStateStore>();
        services.AddSingleton<RemotePortalCommandLedgerStore>();
        services.AddSingleton<IRemotePortalSecretProtector, WindowsCurrentUserRemotePortalSecretProtector>();
        services.AddSingleton<RemotePortalSecretStore>();
        // Second IDiagnosticSecretProvider registration; the remote portal secret store is also
        // exposed below as IRemoteStartPasswordCleaner, and all three names resolve to one
        // instance.
        services.AddSingleton<IDiagnosticSecretProvider>(provider =>
            provider.GetRequiredService<RemotePortalSecretStore>());
        services.AddSingleton<ManagedPortsConfigurationStore>();
        services.AddSingleton<IManagedPortsConfigurationStore>(provider =>
            provider.GetRequiredService<ManagedPortsConfigurationStore>());
        services.AddSingleton<ManagedPortsSecretStore>();
        services.AddSingleton<IDiagnosticSecretProvider>(provider =>
            provider.GetRequiredService<ManagedPortsSecretStore>());
        services.AddSingleton<DdwrtPortForwardingClient>();
        services.AddSingleton<IDdwrtPortForwardingClient>(provider =>
            provider.GetRequiredService<DdwrtPortForwardingClient>());
        services.AddSingleton<IDdwrtStaticLeaseClient, DdwrtStaticLeaseClient>();
        services.AddSingleton(provider => new DhcpReservationSnapshotStore(
            provider.GetRequiredService<PeldedexPaths>()));
        // The delegate reloads the active adapter repository on each call, so the router
        // definitions come from whichever package is active at that moment. Only the Peldedex
        // version is fixed at construction.
        services.AddSingleton(provider =>
        {
            var activation = provider.GetRequiredService<GameAdapterRepositoryV2ActivationCoordinator>();
            return new RouterDefinitionProvider(
                async cancellationToken => (await activation.LoadActiveAsync(cancellationToken).ConfigureAwait(false)).RouterDefinitions,
                provider.GetRequiredService<ICurrentPeldedexVersion>().Version);
        });
        // Works like the router definition provider above, but each call returns RouterPackages
        // from the active repository instead of RouterDefinitions.
        services.AddSingleton(provider =>
        {
            var activation = provider.GetRequiredService<GameAdapterRepositoryV2ActivationCoordinator>();
            return new RouterPackageProvider(
                async cancellationToken => (await activation.LoadActiveAsync(cancellationToken).ConfigureAwait(false)).RouterPackages,
                provider.GetRequiredService<ICurrentPeldedexVersion>().Version);
        });
        // First of eight IManagedPortsRouterDriver registrations in this block. A request for
        // IEnumerable<IManagedPortsRouterDriver> yields all eight in registration order; a single
        // GetRequiredService<IManagedPortsRouterDriver> yields only the last, the NAT-PMP/PCP
        // driver.
        services.AddSingleton<IManagedPortsRouterDriver, DdwrtManagedPortsRouterDriver>();
        services.AddSingleton<OpenWrtLuciTransport>();
        // The transport is registered concretely and then forwarded to its interface, so the
        // driver below receives the same object twice, once under each type.
        services.AddSingleton<IOpenWrtLuciTransport>(provider =>
            provider.GetRequiredService<OpenWrtLuciTransport>());
        services.AddSingleton<IManagedPortsRouterDriver>(provider =>
            new OpenWrtLuciManagedPortsRouterDriver(
                provider.GetRequiredService<IOpenWrtLuciTransport>(),
                provider.GetRequiredService<OpenWrtLuciTransport>()));
        // Same pattern as the transport above: the client singleton is forwarded to its interface,
        // and the driver gets both references to that one client.
        services.AddSingleton<PfSensePortForwardClient>();
        services.AddSingleton<IPfSensePortForwardClient>(provider =>
            provider.GetRequiredService<PfSensePortForwardClient>());
        services.AddSingleton<IManagedPortsRouterDriver>(provider =>
            new PfSenseManagedPortsRouterDriver(
                provider.GetRequiredService<IPfSensePortForwardClient>(),
                provider.GetRequiredService<PfSensePortForwardClient>()));
        services.AddSingleton<OpnSenseDnatClient>();
        services.AddSingleton<IOpnSenseDnatClient>(provider =>
            provider.GetRequiredService<OpnSenseDnatClient>());
        services.AddSingleton<IManagedPortsRouterDriver>(provider =>
            new OpnSenseManagedPortsRouterDriver(
                provider.GetRequiredService<IOpnSenseDnatClient>(),
                provider.GetRequiredService<OpnSenseDnatClient>()));
        services.AddSingleton<MikroTikNatClient>();
        services.AddSingleton<IMikroTikNatClient>(provider =>
            provider.GetRequiredService<MikroTikNatClient>());
        services.AddSingleton<IManagedPortsRouterDriver>(provider =>
            new MikroTikManagedPortsRouterDriver(
                provider.GetRequiredService<IMikroTikNatClient>(),
                provider.GetRequiredService<MikroTikNatClient>()));
        // This driver has no client of its own here; it gets the RouterDefinitionProvider, which
        // reloads definitions from the active adapter package on each call.
        services.AddSingleton<IManagedPortsRouterDriver>(provider =>
            new ArcadyanNh20aManagedPortsRouterDriver(
                verifiedDefinition: provider.GetRequiredService<RouterDefinitionProvider>()));
        services.AddSingleton<IUpnpIgdTransport, UpnpIgdTransport>();
        services.AddSingleton<IManagedPortsRouterDriver>(provider =>
            new UpnpIgdManagedPortsRouterDriver(
                provider.GetRequiredService<IUpnpIgdTransport>()));
        services.AddSingleton<IPortMappingTransport, UdpPortMappingTransport>();
        services.AddSingleton<PortMappingClient>();
        services.AddSingleton<PortMappingLeaseStore>();
        // Registered concretely first so the NAT-PMP/PCP driver can be resolved by its own type
        // and as an IManagedPortsRouterDriver, both giving the same instance.
        services.AddSingleton<NatPmpPcpManagedPortsRouterDriver>();
        services.AddSingleton<IManagedPortsRouterDriver>(provider =>
            provider.GetRequiredService<NatPmpPcpManagedPortsRouterDriver>());
        services.AddSingleton<ManagedPortsHostAddressStore>();
        // Entitlements use a separate HttpClient with redirects and cookies off and a 30-second
        // timeout, and sign requests with the shared signer.
        services.AddSingleton<RouterEntitlements>(provider => new RouterEntitlements(
            provider.GetRequiredService<PeldedexPaths>(),
            provider.GetRequiredService<IPeldedexCaRequestSigner>(),
            new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            })
            {
                Timeout = TimeSpan.FromSeconds(30)
            },
            logger: provider.GetRequiredService<ILoggerFactory>().CreateLogger<RouterEntitlements>(),
            timeProvider: provider.GetRequiredService<TimeProvider>()));
        services.AddSingleton<ManagedPortsRouterDriverRegistry>();
        services.AddSingleton<ManagedPortsCoordinator>();
        services.AddSingleton<DiscordConfigurationStore>();
        services.AddSingleton<DiscordMessageReceiptStore>();
        services.AddSingleton<DiscordSecretStore>();
        services.AddSingleton<IDiagnosticSecretProvider>(provider =>
            provider.GetRequiredService<DiscordSecretStore>());
        // Runs immediately while the collection is being built, not when a service is resolved, so
        // it uses the paths argument directly instead of the registered instance.
        DiscordLanguage.Install(paths);
        services.AddSingleton<IDiscordLiveStatusTransport, DiscordLiveStatusHttpTransport>();
        services.AddSingleton<DiscordLiveStatusPublisher>();
        services.AddSingleton<DiscordCoordinator>();
        services.AddSingleton<OffsiteBackupSecretStore>();
        services.AddSingleton<IDiagnosticSecretProvider>(provider =>
            provider.GetRequiredService<OffsiteBackupSecretStore>());
        services.AddSingleton<IOffsiteLocalBackups, CoordinatorOffsiteLocalBackups>();
        services.AddSingleton<IOffsiteTargetFactory, OffsiteTargetFactory>();
        services.AddSingleton<IOffsiteNotifier, DiscordOffsiteNotifier>();
        services.AddSingleton<OffsiteBackupCoordinator>();
        // The digest poster interface is forwarded to the DiscordCoordinator singleton, the same
        // instance that is later wrapped as an edition-gated hosted service.
        services.AddSingleton<IDigestDiscordPoster>(provider =>
            provider.GetRequiredService<DiscordCoordinator>());
        services.AddSingleton<EmailSecretStore>();
        services.AddSingleton<IDiagnosticSecretProvider>(provider =>
            provider.GetRequiredService<EmailSecretStore>());
        services.AddSingleton<ISmtpTransport, SmtpTransport>();
        services.AddSingleton<EmailNotificationChannel>();
        services.AddSingleton<IEmailNotificationChannel>(provider =>
            provider.GetRequiredService<EmailNotificationChannel>());
        services.AddSingleton<IWeeklyDigestSources, WeeklyDigestSources>();
        services.AddSingleton<WeeklyDigestCoordinator>();
        // Adds its own registrations to this collection at this point in the sequence.
        PeldedexSettingsRegistration.Add(services);
        // Third name for the RemotePortalSecretStore singleton, after its concrete type and
        // IDiagnosticSecretProvider.
        services.AddSingleton<IRemoteStartPasswordCleaner>(provider =>
            provider.GetRequiredService<RemotePortalSecretStore>());
        services.AddSingleton<IRemotePortalClient, RemotePortalClient>();
        services.AddSingleton<IRemotePortalUpdateTrust, EmbeddedRemotePortalUpdateTrust>();
        services.AddSingleton<Updates.IPeldedexUpdateEndpoint, ConfiguredPeldedexUpdateEndpoint>();
        // Registered late, yet the feedback coordinator, router providers and repository
        // coordinators above depend on it; this works because their factories run only at first
        // resolution.
        services.AddSingleton<ICurrentPeldedexVersion, CurrentPeldedexVersion>();
        services.AddSingleton(provider => new GameAdapterRepositoryV2Paths(
            provider.GetRequiredService<PeldedexPaths>(),
            PackageStoreProtection.ThisPc));
        services.AddSingleton(provider => new ConfiguredGameAdapterRepositoryV2Endpoint(
            provider.GetRequiredService<OfficialEndpointOptions>()));
        services.AddSingleton<IGameAdapterRepositoryV2Endpoint>(provider =>
            provider.GetRequiredService<ConfiguredGameAdapterRepositoryV2Endpoint>());
        services.AddSingleton<HttpGameAdapterRepositoryV2Downloader>();
        // The HTTP downloader is registered concretely so this decorator can wrap it with the
        // request signer; consumers of the interface always get the signed downloader.
        services.AddSingleton<IGameAdapterRepositoryV2Downloader>(provider =>
            new LicensedGameAdapterRepositoryV2Downloader(
                provider.GetRequiredService<HttpGameAdapterRepositoryV2Downloader>(),
                provider.GetRequiredService<IPeldedexCaRequestSigner>()));
        services.AddSingleton(_ => new EmbeddedGameAdapterCatalogV2Trust());
        services.AddSingleton<IGameAdapterCatalogV2Trust>(provider =>
            provider.GetRequiredService<EmbeddedGameAdapterCatalogV2Trust>());
        services.AddSingleton(_ => new EmbeddedPeldedexOfficialGameAdapterPackageV2Trust());
        services.AddSingleton<IGameAdapterPackageV2TrustResolver>(provider =>
            new EmbeddedGameAdapterPackageV2TrustResolver(
                provider.GetRequiredService<EmbeddedPeldedexOfficialGameAdapterPackageV2Trust>()));
        services.AddSingleton<IGameAdapterPackageV2ActivationValidator>(_ =>
            new CompilingGameAdapterPackageV2ActivationValidator());
        // The repository coordinator and the activation coordinator below share the endpoint,
        // catalog trust, package trust resolver, version, time provider and paths singletons; only
        // this one takes the downloader, and only the activation coordinator takes the activation
        // validator.
        services.AddSingleton(provider => new GameAdapterRepositoryV2Coordinator(
            provider.GetRequiredService<IGameAdapterRepositoryV2Endpoint>(),
            provider.GetRequiredService<IGameAdapterRepositoryV2Downloader>(),
            provider.GetRequiredService<IGameAdapterCatalogV2Trust>(),
            provider.GetRequiredService<IGameAdapterPackageV2TrustResolver>(),
            provider.GetRequiredService<ICurrentPeldedexVersion>().Version,
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<GameAdapterRepositoryV2Paths>()));
        services.AddSingleton(provider => new GameAdapterRepositoryV2ActivationCoordinator(
            provider.GetRequiredService<IGameAdapterRepositoryV2Endpoint>(),
            provider.GetRequiredService<IGameAdapterCatalogV2Trust>(),
            provider.GetRequiredService<IGameAdapterPackageV2TrustResolver>(),
            provider.GetRequiredService<IGameAdapterPackageV2ActivationValidator>(),
            provider.GetRequiredService<ICurrentPeldedexVersion>().Version,
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<GameAdapterRepositoryV2Paths>()));
        services.AddSingleton(provider => new GameAdapterRuntimeProfileResolver(
            provider.GetRequiredService<GameAdapterRepositoryV2ActivationCoordinator>()));
        services.AddSingleton<GameAdapterV2ProcessRuntime>();
        services.AddSingleton(provider => new GameAdapterV2PrerequisiteEvaluator(
            provider.GetRequiredService<PeldedexPaths>()));
        services.AddSingleton<IGameAdapterPackageProfileCountSource>(provider =>
            new StoredGameAdapterPackageProfileCountSource(
                provider.GetRequiredService<ServerProfileStore>()));
        services.AddSingleton(provider => new ActiveGameAdapterPackageGalleryProvider(
            provider.GetRequiredService<PeldedexPaths>(),
            provider.GetRequiredService<GameAdapterRepositoryV2ActivationCoordinator>(),
            provider.GetRequiredService<IGameAdapterPackageProfileCountSource>(),
            provider.GetRequiredService<HttpsZipBinaryPublicationCoordinator>()));
        // The last argument is a delegate, so PeldedexPaths, ServerProfileStore and the activation
        // coordinator are resolved each time availability is refreshed, not when the orchestrator
        // is built.
        services.AddSingleton(provider => new GameAdapterGalleryRepositoryV2Orchestrator(
            provider.GetRequiredService<GameAdapterRepositoryV2Coordinator>(),
            provider.GetRequiredService<GameAdapterRepositoryV2ActivationCoordinator>(),
            provider.GetRequiredService<ActiveGameAdapterPackageGalleryProvider>(),
            provider.GetRequiredService<IGameAdapterPackageV2ActivationValidator>(),
            provider.GetRequiredService<IGameAdapterPackageProfileCountSource>(),
            cancellationToken => PackageAvailability.RefreshAsync(
                provider.GetRequiredService<PeldedexPaths>(),
                provider.GetRequiredService<Peldedex.Core.Persistence.ServerProfileStore>(),
                provider.GetRequiredService<GameAdapterRepositoryV2ActivationCoordinator>(),
                cancellationToken)));
        services.AddSingleton<IRemotePortalUpdatePackageSource, BundledRemotePortalUpdatePackageSource>();
        services.AddSingleton<RemotePortalUpdateCoordinator>();
        services.AddSingleton<IRemotePortalUpdateCoordinator>(provider =>
            provider.GetRequiredService<RemotePortalUpdateCoordinator>());
        services.AddSingleton<RemotePortalCoordinator>();
        services.AddSingleton<RemotePortalCommandProcessor>();
        services.AddSingleton<RemotePortalSnapshotBuilder>();
        // The final argument is a predicate read on each check: it returns true only while the
        // current edition is not a demo, so a change of edition after startup is seen without
        // rebuilding the checker.
        services.AddSingleton<IPeldedexUpdateChecker>(provider =>
            Peldedex.Service.Updates.PeldedexUpdateChecker.CreateDefault(
                provider.GetRequiredService<TimeProvider>(),
                provider.GetRequiredService<Updates.IPeldedexUpdateEndpoint>(),
                provider.GetRequiredService<PeldedexPaths>(),
                provider.GetRequiredService<IPeldedexCaRequestSigner>(),
                () => !provider.GetRequiredService<PeldedexEditionCoordinator>().Current.IsDemo));
        // The host starts hosted services in registration order and stops them in reverse, so this
        // priming service starts first and NamedPipeService, registered last, starts after all
        // others; moving a registration changes that order.
        services.AddHostedService<EditionPrimingService>();
        services.AddHostedService<HelperProcessRecoveryService>();
        services.AddHostedService<PeldedexActivityRecoveryService>();
        services.AddHostedService<LicenceMaintenanceService>();
        services.AddHostedService<ArtifactRetentionService>();
        services.AddHostedService<DedicatedServerWindowService>();
        services.AddHostedService<HostSleepSchedulerService>();
        services.AddHostedService<ManagedPortsUpkeepService>();
        services.AddHostedService<WorldRollbackService>();
        services.AddHostedService<IcarusSteamRegistrationWatchdogService>();
        // Both the warmup service and the remote portal background service are gated by the same
        // "remote-portal" feature id.
        AddEditionGated<ElevatedBrokerWarmupService>(services, "remote-portal");
        AddEditionGated<RemotePortalBackgroundService>(services, "remote-portal");
        // The port test client receives a function rather than a signer: each call returns the
        // signer only when HoldsLicence is true for the edition current at that moment, and null
        // otherwise.
        services.AddSingleton<IPeldedexCaPortTestClient>(provider =>
        {
            var edition = provider.GetRequiredService<PeldedexEditionCoordinator>();
            var signer = provider.GetRequiredService<IPeldedexCaRequestSigner>();
            return new PeldedexCaPortTestClient(() =>
                PeldedexCaPortTestClient.HoldsLicence(edition.Current) ? signer : null);
        });
        services.AddHostedService<PeldedexCaExternalTestBackgroundService>();
        AddEditionGated<SteamUpdateCheckService>(services, "game-update-checks");
        services.AddHostedService<RouterCaptureScratchRetirementService>();
        services.AddHostedService<FeedbackBackgroundService>();
        // DiscordCoordinator is already a singleton above, so the instance variant is used: the
        // gate wraps that existing object instead of registering the type again.
        AddEditionGatedInstance<DiscordCoordinator>(services, "discord");
        // The factory returns the existing PerformanceHistoryCoordinator singleton, so the host
        // runs the same instance that other services resolve, not a copy.
        services.AddHostedService(provider =>
            provider.GetRequiredService<PerformanceHistoryCoordinator>());
        AddEditionGated<OffsiteBackupService>(services, "offsite-backups");
        AddEditionGatedInstance<WeeklyDigestCoordinator>(services, "weekly-digest-and-email");
        AddEditionGated<PeldedexSettingsBackupService>(services, "peldedex-settings-backup");
        services.AddHostedService<DemoRunLimitService>();
        services.AddHostedService(provider =>
            provider.GetRequiredService<ServerModCoordinator>());
        services.AddSingleton<IDeskGadgetsFeedSource, DeskGadgetsFeedSource>();
        services.AddHostedService<DeskGadgetsFeedService>();
        // The profile delegate lists stored profiles on each call and projects them to (Id,
        // PackageId) pairs; two stored profiles give a two-element array. GetStatusAsync is bound
        // to the edition coordinator resolved when this source is built.
        services.AddSingleton<IUsageStatisticsFactsSource>(provider => new UsageStatisticsFactsSource(
            provider.GetRequiredService<PeldedexPaths>(),
            async cancellationToken =>
            {
                var profiles = await provider.GetRequiredService<ServerProfileStore>()
                    .ListAsync(cancellationToken)
                    .ConfigureAwait(false);
                return profiles
                    .Select(profile => (profile.Id, profile.Package.PackageId))
                    .ToArray();
            },
            provider.GetRequiredService<ICurrentPeldedexVersion>().Version,
            provider.GetRequiredService<PeldedexEditionCoordinator>().GetStatusAsync));
        services.AddSingleton(provider => new UsageStatisticsCoordinator(
            provider.GetRequiredService<PeldedexPaths>(),
            provider.GetRequiredService<IUsageStatisticsFactsSource>(),
            provider.GetRequiredService<ICurrentPeldedexVersion>().Version,
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<ILogger<UsageStatisticsCoordinator>>()));
        services.AddHostedService<UsageStatisticsService>();
        // BuildUploadBytesAsync is bound to the preview store instance at construction; the demo
        // check and the UI language are read again on each call.
        services.AddSingleton(provider => new DeveloperLogCoordinator(
            provider.GetRequiredService<FeedbackDiagnosticPreviewStore>()
                .BuildUploadBytesAsync,
            async cancellationToken =>
                (await provider.GetRequiredService<PeldedexEditionCoordinator>()
                    .GetStatusAsync(cancellationToken)
                    .ConfigureAwait(false)).IsDemo,
            () => UiLanguageSetting.Read(provider.GetRequiredService<PeldedexPaths>()),
            provider.GetRequiredService<ICurrentPeldedexVersion>().Version,
            provider.GetRequiredService<ILogger<DeveloperLogCoordinator>>()));
        services.AddHostedService<NamedPipeService>();
        return services;
    }

    /// <summary>
    /// Registers T under its own type only, never directly as IHostedService, so the host sees just
    /// the gated wrapper added by AddEditionGatedInstance.
    /// </summary>
    private static void AddEditionGated<T>(
        IServiceCollection services,
        string featureId)
        where T : class, IHostedService
    {
        services.AddSingleton<T>();
        AddEditionGatedInstance<T>(services, featureId);
    }

    /// <summary>
    /// Used directly for types already registered elsewhere; resolving T inside the factory makes
    /// the wrapper share that one instance with every other consumer. Each call adds a new
    /// IHostedService registration, so several gated services coexist.
    /// </summary>
    private static void AddEditionGatedInstance<T>(
        IServiceCollection services,
        string featureId)
        where T : class, IHostedService
    {
        services.AddSingleton<IHostedService>(provider => Gate(
            provider,
            provider.GetRequiredService<T>(),
            featureId));
    }

    /// <summary>
    /// Builds the wrapper from the inner service, its feature id, the edition coordinator and a
    /// logger; whether the inner service runs is decided inside EditionGatedHostedService.
    /// </summary>
    private static EditionGatedHostedService Gate(
        IServiceProvider provider,
        IHostedService inner,
        string featureId)
        => new(
            inner,
            featureId,
            provider.GetRequiredService<PeldedexEditionCoordinator>(),
            provider.GetRequiredService<ILoggerFactory>()
                .CreateLogger<EditionGatedHostedService>());
}
