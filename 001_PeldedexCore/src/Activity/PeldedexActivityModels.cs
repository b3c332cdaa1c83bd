/*
 * Enumerations naming an activity's operation, where it was started, and its status. Each member
 * after an alias comment shares its value with an earlier member, so an alias compares and
 * switches exactly as that member does. The earlier members take their values by position, so
 * inserting or removing one renumbers every member after it.
 */
using System;
using Peldedex.Core.Persistence;

namespace Peldedex.Core.Activity;

public enum PeldedexActivityOperation
{
    ServerBackup,
    ServerRestore,
    WorldImport,
    WorldExport,
    ServerUpdate,
    ServerInstall,
    ServerStart,
    ServerStop,
    ServerRestart,
    ServerSettings,
    ServerRemove,
    WindowsFirewall,
    ExternalPortTest,
    ScheduleOverride,
    RemotePortal,
    Discord,
    PeldedexUpdate,
    HostMaintenance,
    HostPower,
    Diagnostics,
    ServerOrder,
    /// <summary>
    /// Removing this member would shift every later member down by one, so Notifications would go
    /// from 22 to 21.
    /// </summary>
    [Obsolete("Peldedex Satellite was removed in 0.9.271; kept only so older activity ledgers still read.")]
    Satellite,
    Notifications,
    ManagedPorts,
    ServerDuplicate,
    ServerUpdateRetry,
    UpdateAll,
    BuildClientPack,
    PackageUpdateCheck,
    CheckLibraryUpdates,
    SyncLibraryUpdates,
    CrashRecovery,
    // Names the Service's callers use for the members above.
    Backup = ServerBackup,
    Restore = ServerRestore,
    Import = WorldImport,
    Export = WorldExport,
    Update = ServerUpdate,
    Start = ServerStart,
    Stop = ServerStop,
    Restart = ServerRestart,
    Remove = ServerRemove,
    CreateServer = ServerInstall,
    PackageInstall = ServerInstall,
}

public enum PeldedexActivityOrigin
{
    Service,
    Native,
    LocalWeb,
    RemotePortal,
    Discord,
    Scheduler,
    Recovery,
    // Names the Service's callers use for the members above.
    Desktop = Native,
    Web = LocalWeb,
    DiscordCommand = Discord,
    Scheduled = Scheduler,
    /// <summary>
    /// Automatic, System, Server and BackgroundAutomation all equal Service, so they can't be told
    /// apart once they are set.
    /// </summary>
    Automatic = Service,
    System = Service,
    Server = Service,
    RemoteControl = RemotePortal,
    BackgroundAutomation = Service,
}

public enum PeldedexActivityStatus
{
    /// <summary>
    /// Running is zero, so an unset status defaults to Running.
    /// </summary>
    Running,
    Completed,
    Failed,
    Unavailable,
    Stopped,
    Warning,
    Deferred,
    Interrupted,
    // Names the Service's callers use for the members above.
    Succeeded = Completed,
    Success = Completed,
    Failure = Failed,
    StopRequested = Stopped,
}
