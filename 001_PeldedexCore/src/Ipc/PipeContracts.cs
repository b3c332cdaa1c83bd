namespace Peldedex.Core.Ipc;

public enum PipeOperation
{
    /// <summary>
    /// Unknown = 0 means an unset operation reads as Unknown. Every later member takes the next
    /// implicit value, so ExecuteCompatible is 51. Inserting or reordering a member shifts every
    /// later number for any peer exchanging the numeric form.
    /// </summary>
    Unknown = 0,
    Ping,
    ListServers,
    GetServerProfile,
    SaveServerProfile,
    GetServerStatus,
    GetServerLog,
    StartServer,
    StopServer,
    RestartServer,
    GetServerBackups,
    CreateServerBackup,
    RestoreServerBackup,
    TestServerConnection,
    DiscoverWorldSources,
    ImportWorlds,
    PreviewWorldArchive,
    ImportWorldArchive,
    GetServerTelemetry,
    GetPerformanceDashboard,
    GetPlayerActivityReport,
    GetServerManagementDetails,
    SaveServerSettings,
    RemoveGame,
    ListGamePackages,
    AddGameServer,
    GetGamePackageInstallation,
    InstallGamePackage,
    AddDefaultCoreKeeper,
    GetHostPowerStatus,
    SetScheduleOverride,
    SetWindowsSleepTimeout,
    CheckForPeldedexUpdate,
    ShutdownService,
    GetRemotePortalStatus,
    SaveRemotePortalConfiguration,
    TestRemotePortalConnection,
    SetRemoteStartPassword,
    ClearRemoteStartPassword,
    TestExternalAccess,
    ReorderServers,
    PrepareBackupDownload,
    CreateDiagnosticBundle,
    GetServerFirewallStatus,
    RemoveServerFirewallRules,
    ApplyServerFirewallRules,
    GetServerManagementSummary,
    WebServerAction,
    GetProtocolCompatibility,
    ShutdownServiceForUpdate,
    ShutdownServiceAndGames,
    ExecuteCompatible,

    /// <summary>
    /// Licensed host administrators may replace only a verified current
    /// Peldedex deployment. This never stops or updates dedicated games; the
    /// caller must first prove the registered runtime has no active servers.
    /// </summary>
    ShutdownServiceForReplacement,
    /// <summary>
    /// Members after ExecuteCompatible continue the sequence: ShutdownServiceForReplacement is 52
    /// and CheckForRemotePortalUpdate is 53.
    /// </summary>
    CheckForRemotePortalUpdate,
    InstallRemotePortalUpdate,
    ExportWorlds,
    RefreshGamePackages,
    /// <summary>
    /// Compatibility shim during protocol 10.3.x rollout. All new clients
    /// submit a signed apply request on this value so an older host rejects
    /// it without evaluating the old direct-apply field.
    /// </summary>
    ApplyGamePackageCatalogUpdate,
    /// <summary>
    /// GetPeldedexActivity is 58 because it follows ApplyGamePackageCatalogUpdate at 57.
    /// </summary>
    GetPeldedexActivity,
    GetDiscordStatus,
    SaveDiscordConfiguration,
    TestDiscordConnection,
    PreparePeldedexUpdate,
    SetHostSchedule,
    GetManagedPortsStatus,
    SaveManagedPortsConfiguration,
    ApplyManagedPorts,
    /// <summary>
    /// Move the existing router mapping to the newly selected, conflict-free
    /// target. This is deliberate and may create a router outage.
    /// </summary>
    MoveManagedPortsTarget,
    RecordSatelliteActivity,
    TakeOverManagedPortsProfile,

    /// <summary>
    /// Long-running; progress must use separate telemetry. Do not combine
    /// observation, download, extraction and activation into one broad request.
    /// </summary>
    UpdateServerAdapterPackage,
    RunMissedHostSchedule,

    /// <summary>
    /// On-demand layout diagnostics only; never an automatic probe-rule
    /// detection, save, sleep or a write primitive.
    /// </summary>
    CaptureManagedPortsScreenshot,
    GetManagedPortsScreenshotImage,

    /// <summary>
    /// Read-only authenticated reporting state. This never contacts Peldedex,
    /// reads a server save or exposes the submission-encryption material.
    /// </summary>
    GetFeedbackStatus,

    /// <summary>
    /// Adds one device to an independently paired account without replacing
    /// another device's link. The pairing exchange sends the account response
    /// key through a fragment that is ignored by server logs.
    /// </summary>
    BeginFeedbackPairing,

    /// <summary>
    /// Reporting usage is explicit. An absent account leaves this false and
    /// never exposes or registers a local device identifier.
    /// </summary>
    SetFeedbackUsage,
    RevokeFeedbackLink,
    ForgetFeedbackLink,

    /// <summary>
    /// Ordinary saved, stopped-with-notice or user-stopped servers may be
    /// reported without pretending that a crash occurred.
    /// </summary>
    GetFeedbackDiagnostics,
    ListFeedbackDiagnosticReports,
    CreateFeedbackDiagnosticPreview,
    ReadFeedbackDiagnosticPreview,
    UploadFeedbackDiagnostic,
    CheckFeedbackDiagnosticSubmission,
    CancelFeedbackDiagnostics,
    AcknowledgeFeedbackDiagnosticUncertainty,

    /// <summary>
    /// Deletes only a previously recorded rule whose durable Peldedex marker,
    /// router owner and target still match. Never called by inspection.
    /// </summary>
    DeleteOldManagedPortRule,
    PauseGamePackageInstallation,
    GetManagedPortsRouterDetection,
    PreferManagedPortsRouterDriver,

    /// <summary>
    /// Pass-2 trusted-caller contracts. These values remain guarded by package
    /// tests, manifest compatibility and their owner-specific proof gates.
    /// </summary>
    GetElevationApprovalStatus,
    RegisterElevationApproval,
    UnregisterElevationApproval
}

/// <summary>
/// UnavailableUntilCompatiblePortal is zero, so an unset availability reads as unavailable.
/// </summary>
public enum RouterPathProbeAvailability
{
    UnavailableUntilCompatiblePortal,
    Available
}

public enum SatelliteActivityKind
{
    Connected,
    Sync,
    Transfer,
    Return
}

/// <summary>
/// Manual is zero, so an unset backup kind reads as Manual.
/// </summary>
public enum ServerBackupKind
{
    Manual,
    PreRestoreSafety
}

/// <summary>
/// These three are the only actions WebServerActionKind can express; Start is zero.
/// </summary>
public enum WebServerActionKind
{
    Start,
    Stop,
    Restart
}

/// <summary>
/// NotRequested is zero, so a default result reads as no settings apply attempted.
/// </summary>
public enum WorldImportSettingsApplyStatus
{
    NotRequested,
    Applied,
    Failed,
    RecoveryRequired
}
