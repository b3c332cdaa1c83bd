/*
 * Gives each pipe operation the time a caller should allow for it, using a fixed table in For with
 * a 5-second fallback. EffectiveOperation resolves a request to the operation it actually carries,
 * so a wrapped ExecuteCompatible request is timed as its inner operation. To get the intended
 * timeout for a request, call EffectiveOperation first and pass its result to For.
 */
namespace Peldedex.Core.Ipc;

public static class PipeOperationTimeouts
{
    /// <summary>
    /// This is the fallback for any operation without its own arm in For, including
    /// ExecuteCompatible itself. It is short, so a long-running operation left out of the table
    /// would get only 5 seconds.
    /// </summary>
    public static readonly TimeSpan Default = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Returns a fixed duration per operation that does not depend on server state or payload size.
    /// Most status reads sit between 10 and 35 seconds, and server start, stop and restart take 120
    /// to 160 seconds. Long transfers get far more: InstallGamePackage gets 4 hours,
    /// DuplicateGameServer 3 hours, RestoreOffsiteBackup and PrepareOffsiteBackupDownload 120
    /// minutes, and ResolveServerModFiles 65 minutes. Every explicit TimeSpan here lies between 10
    /// seconds and 4 hours. The two firewall rule operations instead take their value from the
    /// elevated helper's timing, so they follow any change made there.
    /// </summary>
    public static TimeSpan For(PipeOperation operation)
    {
        // Each arm matches constant enum values, so the order of the arms doesn't change the
        // result, and operations grouped with "or" share one duration. For example,
        // For(PipeOperation.RestartServer) returns 160 seconds.
        // For(PipeOperation.ExecuteCompatible) has no arm, falls to the discard and returns
        // Default, 5 seconds.
        return operation switch
        {
            PipeOperation.RestoreOffsiteBackup or PipeOperation.PrepareOffsiteBackupDownload
                => TimeSpan.FromMinutes(120),
            PipeOperation.ListOffsiteBackups => TimeSpan.FromSeconds(60),
            PipeOperation.FindOffsiteServers => TimeSpan.FromMinutes(5),
            PipeOperation.CreateServerFromOffsite => TimeSpan.FromMinutes(5),
            PipeOperation.DeleteOffsiteServerCopies => TimeSpan.FromMinutes(30),
            PipeOperation.RemoveBlockedServer => TimeSpan.FromMinutes(10),
            PipeOperation.GetOffsiteBackupStatus
                or PipeOperation.SaveOffsiteBackupSettings
                or PipeOperation.RunOffsiteBackupsNow
                or PipeOperation.ExportOffsiteKeys
                or PipeOperation.RestoreOffsiteKeys => TimeSpan.FromSeconds(20),
            PipeOperation.ConfirmPeldedexSettingsBackupPhrase
                or PipeOperation.SetPeldedexSettingsBackupEnabled
                or PipeOperation.BackUpPeldedexSettingsNow
                or PipeOperation.InspectPeldedexSettingsBackup => TimeSpan.FromSeconds(60),
            PipeOperation.RestorePeldedexSettingsBackup => TimeSpan.FromMinutes(5),
            PipeOperation.ListOffsitePeldedexSettings => TimeSpan.FromSeconds(60),
            PipeOperation.GetPeldedexSettingsBackupStatus
                or PipeOperation.CreatePeldedexSettingsBackupPhrase
                or PipeOperation.RevealPeldedexSettingsBackupPhrase =>
                TimeSpan.FromSeconds(20),
            PipeOperation.ActivateLicenceCode => TimeSpan.FromSeconds(30),
            PipeOperation.InstallGamePackage => TimeSpan.FromHours(4),
            PipeOperation.PrepareGamePackage => TimeSpan.FromSeconds(90),
            PipeOperation.DuplicateGameServer => TimeSpan.FromHours(3),
            PipeOperation.ImportWorldArchive => TimeSpan.FromMinutes(10),
            PipeOperation.CreateServerBackup
                or PipeOperation.RestoreServerBackup
                or PipeOperation.ImportWorlds
                or PipeOperation.PreviewWorldArchive
                or PipeOperation.RemoveGame
                or PipeOperation.ExportWorlds => TimeSpan.FromMinutes(5),
            PipeOperation.PrepareBackupDownload => TimeSpan.FromMinutes(2),
            PipeOperation.CreateDiagnosticBundle => TimeSpan.FromSeconds(45),
            PipeOperation.CreateFeedbackDiagnosticPreview => TimeSpan.FromSeconds(30),
            PipeOperation.ListFeedbackDiagnosticReports
                or PipeOperation.CheckFeedbackDiagnosticSubmission => TimeSpan.FromSeconds(15),
            PipeOperation.UploadFeedbackDiagnostic => TimeSpan.FromSeconds(45),
            PipeOperation.ShutdownServiceForUpdate
                or PipeOperation.ShutdownServiceAndGames
                or PipeOperation.ShutdownServiceForReplacement => TimeSpan.FromMinutes(15),
            PipeOperation.BackupBlockedServer => TimeSpan.FromMinutes(15),
            PipeOperation.GetServerBackups or
            PipeOperation.DiscoverWorldSources or
            PipeOperation.AddGameServer or
            PipeOperation.RefreshGamePackages or
            PipeOperation.ApplyGamePackageCatalogUpdate or
            PipeOperation.UpdateServerAdapterPackage or
            PipeOperation.GetGamePackageArtwork => TimeSpan.FromSeconds(30),
            PipeOperation.StopServer => TimeSpan.FromSeconds(130),
            PipeOperation.StartServer => TimeSpan.FromSeconds(120),
            PipeOperation.RestartServer => TimeSpan.FromSeconds(160),
            PipeOperation.WebServerAction => TimeSpan.FromSeconds(160),
            PipeOperation.SearchServerMods or
            PipeOperation.CheckServerModUpdates or
            PipeOperation.FindWorkshopMaps => TimeSpan.FromMinutes(2),
            PipeOperation.StageServerModChange or
            PipeOperation.ImportServerModPack => TimeSpan.FromMinutes(10),
            PipeOperation.ResolveServerModFiles => TimeSpan.FromMinutes(65),
            PipeOperation.TestServerConnection => TimeSpan.FromSeconds(15),
            PipeOperation.GetServerFirewallStatus => TimeSpan.FromSeconds(15),
            PipeOperation.RemoveServerFirewallRules or
            PipeOperation.ApplyServerFirewallRules =>
                WindowsIntegration.ElevatedHelperTiming.FirewallServiceRequest,
            PipeOperation.GetServerLog => TimeSpan.FromSeconds(10),
            PipeOperation.GetServerManagementDetails or
            PipeOperation.GetServerManagementSummary => TimeSpan.FromSeconds(30),
            PipeOperation.GetGamePackageInstallation or
            PipeOperation.ReorderServers => TimeSpan.FromSeconds(10),
            PipeOperation.GetHostPowerStatus or
            PipeOperation.SetScheduleOverride or
            PipeOperation.SetHostSchedule or
            PipeOperation.SetHostEmptySleep or
            PipeOperation.GetWakeRelayStatus or
            PipeOperation.CreateWakePairing or
            PipeOperation.RemoveWakePairing or
            PipeOperation.SleepHostNow => TimeSpan.FromSeconds(35),
            PipeOperation.SetHostWindowsSleepTimeout => TimeSpan.FromSeconds(45),
            PipeOperation.CheckForPeldedexUpdate => TimeSpan.FromSeconds(15),
            PipeOperation.PreparePeldedexUpdate => TimeSpan.FromMinutes(15),
            PipeOperation.CheckForRemotePortalUpdate => TimeSpan.FromSeconds(30),
            PipeOperation.InstallRemotePortalUpdate => TimeSpan.FromMinutes(2),
            PipeOperation.TestRemotePortalConnection => TimeSpan.FromSeconds(20),
            PipeOperation.TestDiscordConnection => TimeSpan.FromSeconds(45),
            PipeOperation.SendTestEmail => TimeSpan.FromSeconds(60),
            PipeOperation.SendWeeklyDigestNow => TimeSpan.FromSeconds(90),
            PipeOperation.GetWeeklyDigestStatus or
            PipeOperation.SaveWeeklyDigestSettings or
            PipeOperation.SaveEmailSettings => TimeSpan.FromSeconds(15),
            PipeOperation.GetPlayerWarningStatus or
            PipeOperation.SavePlayerWarningSettings or
            PipeOperation.SendPlayerMessage => TimeSpan.FromSeconds(20),
            PipeOperation.GetWorldRollback or
            PipeOperation.SaveWorldRollbackSettings => TimeSpan.FromSeconds(30),
            PipeOperation.RollBackWorld => TimeSpan.FromMinutes(20),
            PipeOperation.PreviewWeeklyDigest => TimeSpan.FromSeconds(45),
            PipeOperation.GetRemotePortalStatus => TimeSpan.FromSeconds(10),
            PipeOperation.GetManagedPortsStatus or
            PipeOperation.SaveManagedPortsConfiguration or
            PipeOperation.AllowUntestedManagedPortsRouterPackage => TimeSpan.FromSeconds(60),
            PipeOperation.GetElevationApprovalStatus => TimeSpan.FromSeconds(20),
            PipeOperation.RegisterElevationApproval or
            PipeOperation.UnregisterElevationApproval => TimeSpan.FromSeconds(90),
            PipeOperation.ApplyManagedPorts => TimeSpan.FromSeconds(60),
            PipeOperation.ReserveManagedPortsHostAddress or
            PipeOperation.RemoveManagedPortsHostReservation => TimeSpan.FromSeconds(60),
            PipeOperation.DeleteOldManagedPortRule => TimeSpan.FromSeconds(85),
            PipeOperation.TakeOverManagedPortsProfile => TimeSpan.FromSeconds(35),
            PipeOperation.TestExternalAccess => TimeSpan.FromSeconds(150),
            PipeOperation.SetFullDebugLogs => TimeSpan.FromSeconds(30),
            PipeOperation.SetWebAccessPassword => TimeSpan.FromSeconds(15),
            PipeOperation.GetUsageStatistics or
            PipeOperation.SetUsageStatistics => TimeSpan.FromSeconds(20),
            PipeOperation.SendLogToDevelopers or
            PipeOperation.ReportManagedPortsRouter => TimeSpan.FromSeconds(100),
            PipeOperation.UpdateAll => TimeSpan.FromSeconds(60),
            PipeOperation.GetDashboardSnapshot => TimeSpan.FromSeconds(20),
            _ => Default
        };
    }

    /// <summary>
    /// For an ExecuteCompatible request, reads its ExecuteCompatiblePayload and returns
    /// InnerOperation; any other request returns its own Operation. A wrapped request whose inner
    /// operation is StartServer therefore resolves to StartServer, and For then gives it 120
    /// seconds instead of the 5-second Default.
    /// </summary>
    public static PipeOperation EffectiveOperation(PipeRequest request)
    {
        // Only one level is unwrapped: an InnerOperation that is itself ExecuteCompatible is
        // returned as is, and For would then give it Default.
        return request.Operation == PipeOperation.ExecuteCompatible
            ? request.GetRequiredPayload<ExecuteCompatiblePayload>().InnerOperation
            : request.Operation;
    }
}
