/*
 * Builds the service's dependency graph by registering every runtime component as a singleton in a
 * Microsoft.Extensions.DependencyInjection collection, then adds the background hosted services
 * that the generic host starts. The caller supplies the already-built paths and endpoint options,
 * which are registered as the shared instances that other factories read from. Interface
 * registrations often forward to a concrete singleton, so one object serves several roles. Some
 * interfaces get several implementations, which the container exposes as one collection.
 * Registration order does not control when factories run, because each one runs lazily on first
 * resolution, but it does set the order in which multiple registrations of one type are enumerated
 * and hosted services are started.
 */
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Migration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.WindowsIntegration;
using Microsoft.Extensions.DependencyInjection;

namespace Peldedex.Service;

/// <summary>
/// Holds the composition for the service host; it keeps no state of its own and only adds
/// descriptors to the collection it is given.
/// </summary>
internal static class PeldedexServiceHostComposition
{
    /// <summary>
    /// Adds all runtime singletons and hosted services to the given collection and returns that
    /// same collection so calls can be chained. Nothing is built here: each factory runs once, the
    /// first time its type is resolved, and every later request returns that cached instance.
    /// </summary>
    internal static IServiceCollection AddRuntimeServices(
        IServiceCollection services,
        PeldedexPaths paths,
        OfficialEndpointOptions officialEndpoints)
    {
        // All three arguments are checked before anything is added, so a null argument throws
        // without leaving a half-populated collection behind.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(officialEndpoints);

        // Registered as instances rather than types, so every consumer receives the exact objects
        // the caller built, and the container does not try to construct them.
        services.AddSingleton(paths);
        services.AddSingleton(officialEndpoints);
        // TimeProvider.System is registered under the TimeProvider type, which the repository
        // coordinators and the update checker below resolve explicitly; swapping this one line
        // changes the clock for all of them.
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<IFeedbackSecretProtector, WindowsCurrentUserFeedbackSecretProtector>();
        services.AddSingleton<FeedbackSecretStore>();
        // A forwarding factory: resolving IDiagnosticSecretProvider this way returns the
        // FeedbackSecretStore singleton itself, not a second store with separate state. This is
        // the first of four IDiagnosticSecretProvider registrations (with the remote portal,
        // managed ports and Discord stores); resolving the interface singly yields the last one
        // added, the Discord store, while resolving IEnumerable<IDiagnosticSecretProvider> yields
        // all four in this order.
        services.AddSingleton<IDiagnosticSecretProvider>(provider => provider.GetRequiredService<FeedbackSecretStore>());
        services.AddSingleton<FeedbackApiClient>();
        services.AddSingleton<FeedbackCoordinator>();
        services.AddSingleton<IFeedbackDiagnosticApiClient, FeedbackDiagnosticApiClient>();
        services.AddSingleton<IFeedbackDiagnosticSecretCollector, FeedbackDiagnosticSecretCollector>();
        services.AddSingleton<FeedbackDiagnosticPreviewStore>();
        services.AddSingleton<FeedbackDiagnosticsCoordinator>();
        services.AddSingleton<ServerProfileStore>();
        services.AddSingleton<ServerRuntimeStateStore>();
        services.AddSingleton<GamePackageInstallationStatusStore>();
        services.AddSingleton<PeldedexActivityStore>();
        services.AddSingleton<PeldedexActivityRecorder>();
        services.AddSingleton<ServerFirewallMutationGate>();
        services.AddSingleton<PlayerActivityMutationGate>();
        services.AddSingleton<IcarusSteamRegistrationMutationGate>();
        services.AddSingleton<IWindRoseWorldDescriptionUpdater, SystemWindRoseWorldDescriptionUpdater>();
        services.AddSingleton<WindRoseWorldDocumentCoordinator>();
        // Built by hand because two arguments are not services: the update endpoint is unwrapped
        // to its Value, which is read once when this singleton is first created and then fixed for
        // the process. Its dependencies registered further down, such as the activation
        // coordinator, still resolve, because the lambda runs only at resolution time.
        services.AddSingleton(provider => new ConsoleOwnerGameLifecycleCoordinator(
            provider.GetRequiredService<PeldedexPaths>(),
            provider.GetRequiredService<ServerProfileStore>(),
            provider.GetRequiredService<ServerRuntimeStateStore>(),
            provider.GetRequiredService<GameAdapterRepositoryV2ActivationCoordinator>(),
            provider.GetRequiredService<HttpsZipBinaryPublicationCoordinator>(),
            provider.GetRequiredService<SavePublicationRecoveryState>(),
            provider.GetRequiredService<IPeldedexUpdateEndpoint>().Value,
            provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ConsoleOwnerGameLifecycleCoordinator>>()));
        services.AddSingleton<CoreKeeperSupervisor>();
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
        services.AddSingleton<ISteamCmdArchiveDownloader, SystemSteamCmdArchiveDownloader>();
        services.AddSingleton<ISteamCmdExecutableVerifier, WindowsSteamCmdExecutableVerifier>();
        services.AddSingleton<SteamCmdBootstrapper>();
        services.AddSingleton<ISteamCmdProcessRunner, SystemSteamCmdProcessRunner>();
        services.AddSingleton<SteamCmdInstallationCoordinator>();
        services.AddSingleton<SteamUpdateCheckStore>();
        services.AddSingleton<ISteamAppInfoReader, SystemSteamAppInfoReader>();
        // The downloader is created with its parameterless constructor, so the container supplies
        // no dependencies to it.
        services.AddSingleton<IHttpsZipArchiveDownloader>(_ => new HttpsZipArchiveDownloader());
        services.AddSingleton<HttpsZipArchiveStager>();
        services.AddSingleton<HttpsZipBinaryPublicationCoordinator>();
        services.AddSingleton<CoreKeeperWorldMigration>();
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
        services.AddSingleton<CoreKeeperBackupCoordinator>();
        services.AddSingleton<GamePackageMaintenanceCoordinator>();
        // Forwards IScheduledGameMaintenance to the same GamePackageMaintenanceCoordinator
        // instance, so callers through either type share one coordinator's state.
        services.AddSingleton<IScheduledGameMaintenance>(provider => provider.GetRequiredService<GamePackageMaintenanceCoordinator>());
        services.AddSingleton<CoreKeeperConnectionDiagnostics>();
        services.AddSingleton<IWindowsFirewallManager, WindowsFirewallManager>();
        services.AddSingleton<IElevatedProcessLauncher, AsyncElevatedProcessLauncher>();
        services.AddSingleton<IElevatedBrokerTaskScheduler, WindowsElevatedBrokerTaskScheduler>();
        services.AddSingleton<ElevatedFirewallBrokerRunner>();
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
        services.AddSingleton<IWindowsPowerSourceReader, WindowsPowerSourceReader>();
        services.AddSingleton<IWindowsWakeTimerPrerequisite, WindowsWakeTimerPrerequisite>();
        services.AddSingleton<IWindowsSleepTimeoutWriter, WindowsSleepTimeoutWriter>();
        services.AddSingleton<HostSleepScheduler>();
        services.AddSingleton<HostPowerCoordinator>();
        services.AddSingleton<IWindowsTemperatureSource, WindowsAcpiTemperatureSource>();
        services.AddSingleton<IHostPerformanceSampler, WindowsHostPerformanceSampler>();
        services.AddSingleton<IHostInventorySampler, WindowsHostInventorySampler>();
        services.AddSingleton<PlayerActivityHistoryStore>();
        services.AddSingleton<PerformanceHistoryCoordinator>();
        services.AddSingleton<ServerManagementCoordinator>();
        // Forwards to ServerManagementCoordinator, so importing world settings runs through the
        // same coordinator instance that manages servers.
        services.AddSingleton<IImportedWorldSettingsApplier>(
            provider => provider.GetRequiredService<ServerManagementCoordinator>());
        services.AddSingleton<RemotePortalConfigurationStore>();
        // Forwards the interface to the concrete store so code asking for either type shares one
        // configuration instance; the same pattern is used for the managed ports store and the
        // DD-WRT client below.
        services.AddSingleton<IRemotePortalConfigurationStore>(
            provider => provider.GetRequiredService<RemotePortalConfigurationStore>());
        services.AddSingleton<RemotePortalStateStore>();
        services.AddSingleton<RemotePortalUpdateStateStore>();
        services.AddSingleton<RemotePortalCommandLedgerStore>();
        services.AddSingleton<IRemotePortalSecretProtector, WindowsCurrentUserRemotePortalSecretProtector>();
        services.AddSingleton<RemotePortalSecretStore>();
        services.AddSingleton<IDiagnosticSecretProvider>(provider => provider.GetRequiredService<RemotePortalSecretStore>());
        services.AddSingleton<ManagedPortsConfigurationStore>();
        services.AddSingleton<IManagedPortsConfigurationStore>(
            provider => provider.GetRequiredService<ManagedPortsConfigurationStore>());
        services.AddSingleton<ManagedPortsSecretStore>();
        services.AddSingleton<IDiagnosticSecretProvider>(provider => provider.GetRequiredService<ManagedPortsSecretStore>());
        services.AddSingleton<DdwrtPortForwardingClient>();
        services.AddSingleton<IDdwrtPortForwardingClient>(
            provider => provider.GetRequiredService<DdwrtPortForwardingClient>());
        // The first of seven IManagedPortsRouterDriver registrations (DD-WRT, OpenWrt LuCI,
        // pfSense, OPNsense, MikroTik, Arcadyan NH20A and UPnP IGD). A single resolution returns
        // only the last one added, the UPnP driver; resolving
        // IEnumerable<IManagedPortsRouterDriver> returns all seven in this order, so inserting or
        // moving a driver changes that order.
        services.AddSingleton<IManagedPortsRouterDriver, DdwrtManagedPortsRouterDriver>();
        services.AddSingleton<IOpenWrtLuciTransport, OpenWrtLuciTransport>();
        services.AddSingleton<IManagedPortsRouterDriver>(provider =>
            new OpenWrtLuciManagedPortsRouterDriver(
                provider.GetRequiredService<IOpenWrtLuciTransport>()));
        services.AddSingleton<IPfSensePortForwardClient, PfSensePortForwardClient>();
        services.AddSingleton<IManagedPortsRouterDriver>(provider =>
            new PfSenseManagedPortsRouterDriver(
                provider.GetRequiredService<IPfSensePortForwardClient>()));
        services.AddSingleton<IOpnSenseDnatClient, OpnSenseDnatClient>();
        services.AddSingleton<IManagedPortsRouterDriver>(provider =>
            new OpnSenseManagedPortsRouterDriver(
                provider.GetRequiredService<IOpnSenseDnatClient>()));
        services.AddSingleton<IMikroTikNatClient, MikroTikNatClient>();
        services.AddSingleton<IManagedPortsRouterDriver>(provider =>
            new MikroTikManagedPortsRouterDriver(
                provider.GetRequiredService<IMikroTikNatClient>()));
        // This driver is constructed with no arguments, so it uses no transport or client
        // registered here, unlike the other drivers.
        services.AddSingleton<IManagedPortsRouterDriver>(provider =>
            new ArcadyanNh20aManagedPortsRouterDriver());
        services.AddSingleton<IUpnpIgdTransport, UpnpIgdTransport>();
        services.AddSingleton<IManagedPortsRouterDriver>(provider =>
            new UpnpIgdManagedPortsRouterDriver(
                provider.GetRequiredService<IUpnpIgdTransport>()));
        // Registered after all seven drivers; because resolution is lazy, the relative order
        // matters only for how the drivers are enumerated, not for whether they are available when
        // the registry is built.
        services.AddSingleton<ManagedPortsRouterDriverRegistry>();
        services.AddSingleton<ManagedPortsCoordinator>();
        services.AddSingleton<DiscordConfigurationStore>();
        services.AddSingleton<DiscordMessageReceiptStore>();
        services.AddSingleton<DiscordSecretStore>();
        services.AddSingleton<IDiagnosticSecretProvider>(
            provider => provider.GetRequiredService<DiscordSecretStore>());
        services.AddSingleton<DiscordCoordinator>();
        // Forwards to the RemotePortalSecretStore singleton, which is also exposed as a diagnostic
        // secret provider above, so both roles act on one store.
        services.AddSingleton<IRemoteStartPasswordCleaner>(
            provider => provider.GetRequiredService<RemotePortalSecretStore>());
        services.AddSingleton<IRemotePortalClient, RemotePortalClient>();
        services.AddSingleton<IRemotePortalUpdateTrust, EmbeddedRemotePortalUpdateTrust>();
        services.AddSingleton<IGamePackageCatalogTrust, EmbeddedGamePackageCatalogTrust>();
        // The catalog endpoint is built from the same OfficialEndpointOptions instance the caller
        // passed in, so it follows whatever endpoints were configured at startup.
        services.AddSingleton<IGamePackageCatalogEndpoint>(provider =>
            new ConfiguredGamePackageCatalogEndpoint(provider.GetRequiredService<OfficialEndpointOptions>()));
        services.AddSingleton<IPeldedexUpdateEndpoint, ConfiguredPeldedexUpdateEndpoint>();
        services.AddSingleton<ICurrentPeldedexVersion, CurrentPeldedexVersion>();
        services.AddSingleton<IGamePackageCatalogDownloader, HttpGamePackageCatalogDownloader>();
        services.AddSingleton<IOnlineGamePackageCatalog, OnlineGamePackageCatalog>();
        // The repository paths are derived from PeldedexPaths, so both point at the same root for
        // the whole process.
        services.AddSingleton(provider =>
            new GameAdapterRepositoryV2Paths(provider.GetRequiredService<PeldedexPaths>()));
        // The concrete endpoint is registered and then the interface forwards to it, so the
        // coordinators below that resolve the interface get this same configured instance.
        services.AddSingleton(provider => new ConfiguredGameAdapterRepositoryV2Endpoint(
            provider.GetRequiredService<OfficialEndpointOptions>()));
        services.AddSingleton<IGameAdapterRepositoryV2Endpoint>(provider =>
            provider.GetRequiredService<ConfiguredGameAdapterRepositoryV2Endpoint>());
        services.AddSingleton<HttpGameAdapterRepositoryV2Downloader>();
        services.AddSingleton<IGameAdapterRepositoryV2Downloader>(provider =>
            provider.GetRequiredService<HttpGameAdapterRepositoryV2Downloader>());
        // Both embedded trust objects are created with their parameterless constructors and then
        // exposed through their interfaces, with the package trust wrapped by the resolver below.
        services.AddSingleton(_ => new EmbeddedGameAdapterCatalogV2Trust());
        services.AddSingleton<IGameAdapterCatalogV2Trust>(provider =>
            provider.GetRequiredService<EmbeddedGameAdapterCatalogV2Trust>());
        services.AddSingleton(_ => new EmbeddedPeldedexOfficialGameAdapterPackageV2Trust());
        services.AddSingleton<IGameAdapterPackageV2TrustResolver>(provider =>
            new EmbeddedGameAdapterPackageV2TrustResolver(
                provider.GetRequiredService<EmbeddedPeldedexOfficialGameAdapterPackageV2Trust>()));
        // Registered once, so the gallery orchestrator and the activation coordinator share the
        // same validator instance.
        services.AddSingleton<IGameAdapterPackageV2ActivationValidator>(_ =>
            new CompilingGameAdapterPackageV2ActivationValidator());
        // The repository coordinator and the activation coordinator below are built from the same
        // endpoint, catalog trust, package trust resolver, clock and repository paths. The current
        // version is unwrapped to its Version value once, when each coordinator is first created.
        services.AddSingleton(provider => new GameAdapterRepositoryV2Coordinator(
            provider.GetRequiredService<IGameAdapterRepositoryV2Endpoint>(),
            provider.GetRequiredService<IGameAdapterRepositoryV2Downloader>(),
            provider.GetRequiredService<IGameAdapterCatalogV2Trust>(),
            provider.GetRequiredService<IGameAdapterPackageV2TrustResolver>(),
            provider.GetRequiredService<ICurrentPeldedexVersion>().Version,
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<GameAdapterRepositoryV2Paths>()));
        // This activation coordinator is the one shared by the lifecycle coordinator, the runtime
        // profile resolver, the gallery provider and the gallery orchestrator, so all of them see
        // the same activation state.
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
        // The profile count comes from the stored server profiles, through the same
        // ServerProfileStore singleton used by the lifecycle coordinator.
        services.AddSingleton<IGameAdapterPackageProfileCountSource>(provider =>
            new StoredGameAdapterPackageProfileCountSource(
                provider.GetRequiredService<ServerProfileStore>()));
        services.AddSingleton(provider => new ActiveGameAdapterPackageGalleryProvider(
            provider.GetRequiredService<PeldedexPaths>(),
            provider.GetRequiredService<GameAdapterRepositoryV2ActivationCoordinator>(),
            provider.GetRequiredService<IGameAdapterPackageProfileCountSource>(),
            provider.GetRequiredService<HttpsZipBinaryPublicationCoordinator>()));
        // The orchestrator ties the repository coordinator, the activation coordinator and the
        // gallery provider together, and receives the same validator instance that the activation
        // coordinator uses.
        services.AddSingleton(provider => new GameAdapterGalleryRepositoryV2Orchestrator(
            provider.GetRequiredService<GameAdapterRepositoryV2Coordinator>(),
            provider.GetRequiredService<GameAdapterRepositoryV2ActivationCoordinator>(),
            provider.GetRequiredService<ActiveGameAdapterPackageGalleryProvider>(),
            provider.GetRequiredService<IGameAdapterPackageV2ActivationValidator>()));
        services.AddSingleton<IRemotePortalUpdatePackageSource, BundledRemotePortalUpdatePackageSource>();
        services.AddSingleton<RemotePortalUpdateCoordinator>();
        // Forwards the interface to the concrete update coordinator so both types resolve to one
        // instance.
        services.AddSingleton<IRemotePortalUpdateCoordinator>(provider => provider.GetRequiredService<RemotePortalUpdateCoordinator>());
        services.AddSingleton<RemotePortalCoordinator>();
        services.AddSingleton<RemotePortalCommandProcessor>();
        services.AddSingleton<RemotePortalSnapshotBuilder>();
        // Created through the checker's static CreateDefault factory rather than by the container,
        // with the shared clock, update endpoint and paths passed in explicitly.
        services.AddSingleton<IPeldedexUpdateChecker>(
            provider => PeldedexUpdateChecker.CreateDefault(
                provider.GetRequiredService<TimeProvider>(),
                provider.GetRequiredService<IPeldedexUpdateEndpoint>(),
                provider.GetRequiredService<PeldedexPaths>()));
        // Hosted services are started by the generic host in the order they are registered here
        // and stopped in reverse, so activity recovery starts first and the named pipe service
        // starts last.
        services.AddHostedService<PeldedexActivityRecoveryService>();
        services.AddHostedService<ArtifactRetentionService>();
        services.AddHostedService<DedicatedServerWindowService>();
        services.AddHostedService<HostSleepSchedulerService>();
        services.AddHostedService<IcarusSteamRegistrationWatchdogService>();
        services.AddHostedService<ElevatedBrokerWarmupService>();
        services.AddHostedService<RemotePortalBackgroundService>();
        services.AddHostedService<SteamUpdateCheckService>();
        services.AddHostedService<RouterCaptureScratchRetirementService>();
        services.AddHostedService<FeedbackBackgroundService>();
        // Registered through a forwarding factory so the hosted service is the same
        // DiscordCoordinator singleton that other components resolve, rather than a second
        // instance with its own state; the performance history coordinator on the next line
        // follows the same pattern.
        services.AddHostedService(provider => provider.GetRequiredService<DiscordCoordinator>());
        services.AddHostedService(provider => provider.GetRequiredService<PerformanceHistoryCoordinator>());
        // Added last, so the named pipe service starts only after every hosted service registered
        // above it has been started.
        services.AddHostedService<NamedPipeService>();
        return services;
    }
}
