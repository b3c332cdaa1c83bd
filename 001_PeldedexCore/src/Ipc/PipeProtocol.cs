/*
 * Enums for the pipe protocol. PipeOperation gives every operation a fixed number, and the other
 * enums name choices and results such as log send failures, world sources, backup kinds, mod
 * actions and password state. Only PipeOperation sets values by hand. Every other enum here
 * numbers its members from 0 in declaration order, so its first member is the default and a member
 * inserted mid-list shifts those after it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Ipc;

/// <summary>
/// None is 0, so an unset value means no failure; NotAccepted is 9.
/// </summary>
public enum DeveloperLogSendFailure
{
    None,
    InvalidDescription,
    AlreadySending,
    LogUnavailable,
    NoConnection,
    TimedOut,
    NotTakingLogs,
    TooManyLogs,
    TooLarge,
    NotAccepted,
}

/// <summary>
/// LatestBackup is 0 and so the default choice.
/// </summary>
public enum DuplicateWorldChoice
{
    LatestBackup,
    CurrentWorld,
    NewWorld,
}

/// <summary>
/// Each number is the operation's value on the pipe, so an existing number must not change. Unknown
/// takes 0, the value of an unset field. Members are not in numeric order: 120 to 125 come before
/// 101, and 116 comes after 132. 67 and 68 are retired and stay unassigned. Check the whole list
/// before picking a new number, because a duplicate value compiles without error.
/// </summary>
public enum PipeOperation
{
    /// <summary>
    /// Enum.GetValues returns members sorted by value, so reflection sees operations in numeric
    /// order, not in the order written here.
    /// </summary>
    Unknown = 0,
    Ping = 1,
    ListServers = 2,
    GetServerProfile = 3,
    SaveServerProfile = 4,
    GetServerStatus = 5,
    GetServerLog = 6,
    StartServer = 7,
    StopServer = 8,
    RestartServer = 9,
    GetServerBackups = 10,
    CreateServerBackup = 11,
    RestoreServerBackup = 12,
    TestServerConnection = 13,
    DiscoverWorldSources = 14,
    ImportWorlds = 15,
    PreviewWorldArchive = 16,
    ImportWorldArchive = 17,
    GetServerTelemetry = 18,
    GetPerformanceDashboard = 19,
    GetPlayerActivityReport = 20,
    GetServerManagementDetails = 21,
    SaveServerSettings = 22,
    RemoveGame = 23,
    ListGamePackages = 24,
    AddGameServer = 25,
    GetGamePackageInstallation = 26,
    InstallGamePackage = 27,
    AddDefaultCoreKeeperServer = 28,
    GetHostPowerStatus = 29,
    SetScheduleOverride = 30,
    SetHostWindowsSleepTimeout = 31,
    CheckForPeldedexUpdate = 32,
    ShutdownService = 33,
    GetRemotePortalStatus = 34,
    SaveRemotePortalConfiguration = 35,
    TestRemotePortalConnection = 36,
    SetRemoteStartPassword = 37,
    ClearRemoteStartPassword = 38,
    TestExternalAccess = 39,
    ReorderServers = 40,
    PrepareBackupDownload = 41,
    CreateDiagnosticBundle = 42,
    GetServerFirewallStatus = 43,
    RemoveServerFirewallRules = 44,
    ApplyServerFirewallRules = 45,
    GetServerManagementSummary = 46,
    WebServerAction = 47,
    GetProtocolCompatibility = 48,
    ShutdownServiceForUpdate = 49,
    ShutdownServiceAndGames = 50,
    ExecuteCompatible = 51,
    ShutdownServiceForReplacement = 52,
    CheckForRemotePortalUpdate = 53,
    InstallRemotePortalUpdate = 54,
    ExportWorlds = 55,
    RefreshGamePackages = 56,
    ApplyGamePackageCatalogUpdate = 57,
    GetPeldedexActivity = 58,
    GetDiscordStatus = 59,
    SaveDiscordConfiguration = 60,
    TestDiscordConnection = 61,
    PreparePeldedexUpdate = 62,
    SetHostSchedule = 63,
    GetManagedPortsStatus = 64,
    SaveManagedPortsConfiguration = 65,
    ApplyManagedPorts = 66,
    TakeOverManagedPortsProfile = 69,
    UpdateServerAdapterPackage = 70,
    RunMissedHostSchedule = 71,
    CapturePreChangeManagedPortsRouterEvidence = 72,
    CaptureFinalManagedPortsRouterEvidence = 73,
    GetFeedbackStatus = 74,
    BeginFeedbackPairing = 75,
    SetFeedbackUsage = 76,
    RevokeFeedbackLink = 77,
    ForgetFeedbackLink = 78,
    GetFeedbackDiagnostics = 79,
    ListFeedbackDiagnosticReports = 80,
    CreateFeedbackDiagnosticPreview = 81,
    ReadFeedbackDiagnosticPreview = 82,
    UploadFeedbackDiagnostic = 83,
    CheckFeedbackDiagnosticSubmission = 84,
    CancelFeedbackDiagnostics = 85,
    AcknowledgeFeedbackDiagnosticUncertainty = 86,
    DeleteOldManagedPortRule = 87,
    PauseGamePackageInstallation = 88,
    LoadManagedPortsRouter = 89,
    LoadManagedPortsCandidate = 90,
    GetElevationApprovalStatus = 91,
    RegisterElevationApproval = 92,
    UnregisterElevationApproval = 93,
    ReserveManagedPortsHostAddress = 94,
    RemoveManagedPortsHostReservation = 95,
    GetOffsiteBackupStatus = 96,
    SaveOffsiteBackupSettings = 97,
    ListOffsiteBackups = 98,
    RestoreOffsiteBackup = 99,
    RunOffsiteBackupsNow = 100,
    GetWeeklyDigestStatus = 120,
    SaveWeeklyDigestSettings = 121,
    SaveEmailSettings = 122,
    SendTestEmail = 123,
    SendWeeklyDigestNow = 124,
    PreviewWeeklyDigest = 125,
    GetServerMods = 101,
    SearchServerMods = 102,
    StageServerModChange = 103,
    CheckServerModUpdates = 104,
    ApplyServerMods = 105,
    RollbackServerMods = 106,
    ResolveServerModFiles = 107,
    CancelPendingServerMods = 108,
    ExportOffsiteKeys = 109,
    RestoreOffsiteKeys = 110,
    FindOffsiteServers = 111,
    CreateServerFromOffsite = 112,
    StopActivity = 113,
    GetSteamConsole = 114,
    GetOperationProgress = 115,
    /// <summary>
    /// This member is 140, while the next three take 130 to 132; no member uses 133 to 139.
    /// </summary>
    ImportServerModPack = 140,
    GetPlayerWarningStatus = 130,
    SavePlayerWarningSettings = 131,
    SendPlayerMessage = 132,
    /// <summary>
    /// 116 follows GetOperationProgress at 115; no member uses 117 to 119 or 126 to 129.
    /// </summary>
    DuplicateGameServer = 116,
    BuildServerModClientPack = 141,
    SaveServerModPlayerShare = 142,
    GetWorldRollback = 150,
    SaveWorldRollbackSettings = 151,
    RollBackWorld = 152,
    GetGamePackageArtwork = 153,
    GetFullDebugLogs = 160,
    SetFullDebugLogs = 161,
    GetUiLanguage = 162,
    SetUiLanguage = 163,
    GetWebAccessPasswordStatus = 164,
    SetWebAccessPassword = 165,
    ClearWebAccessPassword = 166,
    BackupBlockedServer = 167,
    DeleteOffsiteServerCopies = 168,
    RemoveBlockedServer = 169,
    RenameServer = 170,
    GetDesktopGadgets = 171,
    SetDesktopGadgets = 172,
    PrepareOffsiteBackupDownload = 173,
    GetPeldedexActivityHistoryPage = 174,
    FindWorkshopMaps = 175,
    /// <summary>
    /// Values jump from 175 to 200, so no member uses 176 to 199; after 203 the run resumes at 220.
    /// </summary>
    GetEditionStatus = 200,
    AcknowledgeEditionUpgrade = 201,
    ActivateLicenceCode = 202,
    PrepareGamePackage = 203,
    GetPeldedexSettingsBackupStatus = 220,
    CreatePeldedexSettingsBackupPhrase = 221,
    ConfirmPeldedexSettingsBackupPhrase = 222,
    RevealPeldedexSettingsBackupPhrase = 223,
    SetPeldedexSettingsBackupEnabled = 224,
    BackUpPeldedexSettingsNow = 225,
    InspectPeldedexSettingsBackup = 226,
    RestorePeldedexSettingsBackup = 227,
    ListOffsitePeldedexSettings = 228,
    SetHostEmptySleep = 229,
    StayHostAwakeOnce = 230,
    GetWakeRelayStatus = 231,
    CreateWakePairing = 232,
    RemoveWakePairing = 233,
    GetGameUpdateSwitches = 234,
    SetGameUpdateSwitch = 235,
    SleepHostNow = 236,
    GetUsageStatistics = 237,
    SetUsageStatistics = 238,
    SendLogToDevelopers = 239,
    AllowUntestedManagedPortsRouterPackage = 240,
    ReportManagedPortsRouter = 241,
    UpdateAll = 242,
    /// <summary>
    /// 243 is the highest value, so a number above it clashes with no member.
    /// </summary>
    GetDashboardSnapshot = 243,
}

/// <summary>
/// UnavailableUntilCompatiblePortal is 0, so an unset value reads as unavailable.
/// </summary>
public enum RouterPathProbeAvailability
{
    UnavailableUntilCompatiblePortal,
    Available,
}

public enum SatelliteActivityKind
{
    Connected,
    Sync,
    Transfer,
    Return,
}

/// <summary>
/// Manual is 0 and so the default.
/// </summary>
public enum ServerBackupKind
{
    Manual,
    PreRestoreSafety,
}

public enum ServerModFileAction
{
    LookUp,
    Quarantine,
    Repair,
}

public enum ServerModSearchKind
{
    Mods,
    Packs,
}

/// <summary>
/// Add is 0 and ChooseConfig is 12. Appending a member keeps existing numbers, while inserting one
/// shifts them.
/// </summary>
public enum ServerModStageAction
{
    Add,
    Remove,
    Enable,
    Disable,
    Update,
    UpdateAll,
    Discard,
    AddWorkshop,
    AddCurseForge,
    Move,
    InstallPack,
    RemovePack,
    ChooseConfig,
}

/// <summary>
/// Off is 0; Unreadable (2) is kept apart from both Off and On.
/// </summary>
public enum WebAccessPasswordState
{
    Off,
    On,
    Unreadable,
}

/// <summary>
/// Start is 0, so an unset value of this type means Start, not a no-op.
/// </summary>
public enum WebServerActionKind
{
    Start,
    Stop,
    Restart,
}

/// <summary>
/// NotRequested is 0 and so the default.
/// </summary>
public enum WorldImportSettingsApplyStatus
{
    NotRequested,
    Applied,
    Failed,
    RecoveryRequired,
}
