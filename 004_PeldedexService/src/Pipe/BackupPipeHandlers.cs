/*
 * Serves the pipe requests for world backups, world discovery, preview, import and export, backups
 * of servers that can no longer run, and world rollback. Each handler takes a typed payload from
 * the PipeCall and hands the work to a coordinator reached through the shared PipeHandlerContext.
 * Long jobs run inside context.WithServerProgressAsync with a fixed step list and a progress key.
 * In that callback the handler does the work, awaits flush() to get the finished activity, and
 * passes it to the activity recorder before returning success. The static Operations table links
 * each PipeOperation to its handler and the clients allowed to call it. Catalog, discovery,
 * preview and rollback-status queries return the coordinator's result directly, with no progress
 * window.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Persistence;
using Peldedex.Service.Activity;
using Peldedex.Service.Backups;
using Peldedex.Service.Games;
using Peldedex.Service.Hosting;
using Peldedex.Service.Supervisor;

namespace Peldedex.Service.Pipe;

/// <summary>The pipe operations that concern backups, world files, exports, imports and rollback.</summary>
internal sealed class BackupPipeHandlers(PipeHandlerContext context)
{
    /// <summary>
    /// Set as the DeniedMessage of the three rollback entries in Operations, each limited to
    /// PipeClients.DesktopAndWeb.
    /// </summary>
    private const string WorldRollbackDenied = "World rollback is available only in Peldedex Desktop and Local Web.";

    /// <summary>
    /// Set as the DeniedMessage of the BackupBlockedServer entry, which is limited to
    /// PipeClients.DesktopAndWeb.
    /// </summary>
    private const string BlockedBackupDenied = "Backing up the saves of an older setup is available only in Peldedex Desktop and Local Web.";

    /// <summary>
    /// Backs up the saves of a retired server profile, in three steps. It first confirms the id is
    /// in the retired list. It then reads the retired record and the stored profile file. Finally
    /// it runs BlockedServerSaveBackup under a progress window and records a succeeded activity
    /// with the archive path and file counts.
    /// </summary>
    private async Task<PipeResponse> BackupBlockedServerAsync(PipeCall call)
    {
        // The fourth element of the PipeCall deconstruction is not used here.
        var (request, clientKind, cancellationToken, _) = call;
        var payload = request.GetRequiredPayload<ServerIdPayload>();

        // Only profiles in the retired list qualify. An id that matches nothing there throws
        // before any file is read.
        var retired = (await new ServerProfileStore(context.Paths).ListRetiredAsync(cancellationToken)
            .ConfigureAwait(false)).FirstOrDefault(item => item.Id == payload.ProfileId)
            ?? throw new InvalidOperationException("Back up saves is only for a server Peldedex can no longer run.");
        // The record is read before the progress window opens, so the callback's only work is
        // building the archive.
        var record = RetiredServerProfileRecord.Read(
            context.Paths, payload.ProfileId, retired.DisplayName);

        // A missing profile file makes the read return null. The ?? turns that into an exception
        // instead of opening a progress window with no profile.
        var profile = await new AtomicJsonStore()
            .ReadAsync<ServerProfile>(context.Paths.GetProfilePath(payload.ProfileId), cancellationToken)
            .ConfigureAwait(false) ?? throw new InvalidOperationException("The server's profile file is gone.");
        // The with-expression makes a copy whose DisplayName comes from the retired list. Progress
        // and activity then show that name rather than the one stored in the profile file.
        profile = profile with { DisplayName = retired.DisplayName };

        return await context.WithServerProgressAsync(
                request, clientKind, profile,
                PeldedexActivityOperation.ServerBackup, "Backing up saves",
                BlockedServerSaveBackup.Steps, "server-backup",
                async (_, steps, flush) =>
                {
                    // The archive is built from the retired record, not from the profile, and
                    // reports its progress through the shared steps.
                    var result = await new BlockedServerSaveBackup(context.Paths)
                        .CreateAsync(record, steps, cancellationToken).ConfigureAwait(false);

                    // flush() is awaited first, and the activity it returns is what
                    // CompleteOperationAsync marks as succeeded.
                    await ActivityRecorder.CompleteOperationAsync(
                        await flush().ConfigureAwait(false),
                        BlockedBackupMessage(retired.DisplayName, result.ArchivePath),
                        PeldedexActivityStatus.Succeeded, BlockedBackupDetails(result)).ConfigureAwait(false);
                    return PipeResponse.Succeeded(request.RequestId, result);
                },
                cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Also used outside this class. The text warns that the zip holds the server's passwords and
    /// stays on this PC.
    /// </summary>
    internal static string BlockedBackupMessage(string displayName, string archivePath) =>
        $"Backed up the saves and settings of {displayName} to {archivePath}. The zip contains the server's passwords; it stays on this PC and is never sent offsite.";

    /// <summary>
    /// Builds four lines joined by newline characters. Counts use "N0" with the invariant culture,
    /// so 1234 save files prints as "Save files: 1,234" on any machine locale.
    /// </summary>
    internal static string BlockedBackupDetails(BlockedServerBackupResult result) =>
        $"Save files: {result.SaveFileCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)}\n" +
        $"Settings files: {result.SettingsFileCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)}\n" +
        $"Zip file: {result.ArchivePath}\n" +
        "Contains the server's passwords: yes";

    /// <summary>
    /// These four properties read through to the shared context on each access, so every handler
    /// uses the same coordinators and recorder.
    /// </summary>
    private GameServerSupervisor Supervisor => context.Supervisor;

    private CoreKeeperBackupCoordinator BackupCoordinator => context.BackupCoordinator;

    private CoreKeeperMigrationCoordinator MigrationCoordinator => context.MigrationCoordinator;

    private PeldedexActivityRecorder ActivityRecorder => context.ActivityRecorder;

    // Take, describe, download, restore and import backups of a server's world files.
    private async Task<PipeResponse> GetServerBackupsAsync(PipeCall call)
    {
        // The catalog is returned as it comes from the coordinator. No progress window or activity
        // entry is made for a read.
        return PipeResponse.Succeeded(
            call.RequestId,
            await BackupCoordinator.GetCatalogAsync(
                call.Payload<ServerIdPayload>().ProfileId,
                call.CancellationToken));
    }

    /// <summary>
    /// Discovery is a read, so it returns the coordinator's result directly.
    /// </summary>
    private async Task<PipeResponse> DiscoverWorldSourcesAsync(PipeCall call)
    {
        return PipeResponse.Succeeded(
            call.RequestId,
            await MigrationCoordinator.DiscoverAsync(
                call.Payload<DiscoverWorldSourcesPayload>(),
                call.CancellationToken));
    }

    /// <summary>
    /// Preview only inspects the archive. Unlike ImportWorldArchiveAsync, it opens no progress
    /// window and records no activity.
    /// </summary>
    private async Task<PipeResponse> PreviewWorldArchiveAsync(PipeCall call)
    {
        return PipeResponse.Succeeded(
            call.RequestId,
            await MigrationCoordinator.PreviewArchiveAsync(
                call.Payload<PreviewWorldArchivePayload>(),
                call.CancellationToken));
    }

    // Copying and compressing a whole world takes a while, so it runs under a progress window.
    private async Task<PipeResponse> CreateServerBackupAsync(PipeCall call)
    {
        var (request, clientKind, cancellationToken, _) = call;
        var profileId = request.GetRequiredPayload<ServerIdPayload>().ProfileId;
        // The profile is loaded before the progress window opens. An unknown id therefore fails
        // before any progress is shown.
        var profile = await Supervisor.GetProfileAsync(profileId, cancellationToken).ConfigureAwait(false);

        // The flush callback is not used here. RecordActivityAsync runs CreateAsync and hands its
        // result to CompleteBackupAsync, which finishes the activity instead.
        return await context.WithServerProgressAsync(
                request, clientKind, profile,
                PeldedexActivityOperation.ServerBackup, "Creating backup",
                CoreKeeperBackupCoordinator.CreateSteps, "server-backup",
                (activity, steps, _) => context.RecordActivityAsync(
                    request, profileId, PeldedexActivityOperation.ServerBackup,
                    () => BackupCoordinator.CreateAsync(profileId, cancellationToken, steps),
                    ActivityRecorder.CompleteBackupAsync,
                    cancellationToken),
                cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Prepares a backup for download under its own progress key, "backup-download", and records no
    /// activity of its own.
    /// </summary>
    private async Task<PipeResponse> PrepareBackupDownloadAsync(PipeCall call)
    {
        var (request, clientKind, cancellationToken, _) = call;
        var payload = request.GetRequiredPayload<PrepareBackupDownloadPayload>();

        // No profile is loaded, so null is passed for it and the payload's profile id goes as the
        // trailing argument instead.
        return await context.WithServerProgressAsync(
                request, clientKind, null,
                PeldedexActivityOperation.ServerBackup, "Preparing backup download",
                CoreKeeperBackupCoordinator.DownloadSteps, "backup-download",
                async (_, steps, _) =>
                {
                    // The coordinator gets the whole payload, which names both the server and the
                    // backup.
                    var result = await BackupCoordinator
                        .PrepareDownloadAsync(payload, cancellationToken, steps)
                        .ConfigureAwait(false);
                    return PipeResponse.Succeeded(request.RequestId, result);
                },
                cancellationToken, payload.ProfileId).ConfigureAwait(false);
    }

    // Restoring puts a world back in place. When the saved settings are brought back too, the
    // restored server gets the settings the backup had.
    private async Task<PipeResponse> RestoreServerBackupAsync(PipeCall call)
    {
        var (request, clientKind, cancellationToken, _) = call;
        var payload = request.GetRequiredPayload<RestoreServerBackupPayload>();
        // As with backup creation, the profile is fetched first so that a bad id fails early.
        var profile = await Supervisor.GetProfileAsync(payload.ProfileId, cancellationToken)
            .ConfigureAwait(false);

        return await context.WithServerProgressAsync(
                request, clientKind, profile,
                PeldedexActivityOperation.ServerRestore, "Restoring backup",
                CoreKeeperBackupCoordinator.RestoreSteps, "server-restore",
                async (activity, steps, flush) =>
                {
                    // The order matters. The world files are restored first, and only then are the
                    // backed-up settings applied, using the restore result and the payload's
                    // RestoreSettings flag.
                    var restore = await BackupCoordinator.RestoreAsync(payload, cancellationToken, steps)
                        .ConfigureAwait(false);
                    // Shares the same steps list, so settings work shows as later steps of the
                    // same restore window.
                    var result = await context.ApplyRestoredSettingsAsync(
                        payload.ProfileId, payload.BackupId, payload.RestoreSettings, restore,
                        cancellationToken, steps).ConfigureAwait(false);
                    // The restore activity is completed with the merged result, which is also what
                    // the client receives.
                    await ActivityRecorder.CompleteRestoreAsync(
                        await flush().ConfigureAwait(false), result).ConfigureAwait(false);
                    return PipeResponse.Succeeded(request.RequestId, result);
                },
                cancellationToken).ConfigureAwait(false);
    }

    /// <param name="saved">The settings that came out of the backup just restored.</param>
    /// <param name="editable">The editable settings of the game's current profile, with their definition keys.</param>
    internal static Dictionary<string, string> RestorableSettings(
        ServerProfile saved, IReadOnlyList<EditableServerSetting> editable)
    {
        // Keys compare ordinally, so setting ids are matched case-sensitively. Only settings with
        // CanEdit set are considered. A value in saved.GameSettings wins. A network-port setting
        // with no game-settings value falls back to saved.Network.Ports. A setting found in
        // neither is left out, so an empty editable list gives an empty map.
        Dictionary<string, string> restored = new(StringComparer.Ordinal);
        foreach (var setting in editable.Where(setting => setting.CanEdit))
        {
            if (saved.GameSettings.TryGetValue(setting.Id, out var value))
            {
                restored[setting.Id] = value;
            }
            else if (setting.IsNetworkPort && saved.Network.Ports.TryGetValue(setting.Id, out var port))
            {
                // Port numbers are written with the invariant culture. For example,
                // Ports["game-port"] = 27015 yields restored["game-port"] = "27015".
                restored[setting.Id] = port.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        return restored;
    }

    // Import replaces the server's own worlds after taking a safety backup of what was active.
    private async Task<PipeResponse> ImportWorldsAsync(PipeCall call)
    {
        // The import flows in three steps: load the profile, run MigrationCoordinator.ImportAsync
        // under a progress window, then record what was copied.
        var (request, clientKind, cancellationToken, _) = call;
        var payload = request.GetRequiredPayload<ImportWorldsPayload>();
        var profile = await Supervisor.GetProfileAsync(payload.ProfileId, cancellationToken)
            .ConfigureAwait(false);

        return await context.WithServerProgressAsync(
                request, clientKind, profile,
                PeldedexActivityOperation.Import, "Importing worlds",
                CoreKeeperMigrationCoordinator.ImportSteps, "world-import",
                async (activity, steps, flush) =>
                {
                    // The result carries the world count, files and bytes copied, the chosen
                    // world, any settings update, and the safety backup's directory or id.
                    var result = await MigrationCoordinator.ImportAsync(payload, cancellationToken, steps)
                        .ConfigureAwait(false);
                    // The safety-backup flag is true when the result has either a safety backup
                    // directory or a safety backup id. For example, an id with no directory still
                    // counts as a backup taken.
                    await ActivityRecorder.CompleteImportAsync(
                        await flush().ConfigureAwait(false), result.ActiveWorldCount, result.FilesCopied,
                        result.BytesCopied,
                        result.SafetyBackupDirectory is not null || result.SafetyBackupId is not null,
                        result.SelectedWorldName, result.SettingsUpdate).ConfigureAwait(false);
                    return PipeResponse.Succeeded(request.RequestId, result);
                },
                cancellationToken).ConfigureAwait(false);
    }

    // Import from a zip takes the same path as an import of worlds.
    private async Task<PipeResponse> ImportWorldArchiveAsync(PipeCall call)
    {
        var (request, clientKind, cancellationToken, _) = call;
        var payload = request.GetRequiredPayload<ImportWorldArchivePayload>();
        var profile = await Supervisor.GetProfileAsync(payload.ProfileId, cancellationToken)
            .ConfigureAwait(false);

        return await context.WithServerProgressAsync(
                request, clientKind, profile,
                PeldedexActivityOperation.Import, "Importing worlds",
                CoreKeeperMigrationCoordinator.ImportSteps, "world-import",
                async (activity, steps, flush) =>
                {
                    // Only the coordinator call differs from ImportWorldsAsync. The steps, key and
                    // activity completion are the same.
                    var result = await MigrationCoordinator.ImportArchiveAsync(payload, cancellationToken, steps)
                        .ConfigureAwait(false);
                    // Completed the same way as a plain import, including the either/or test for a
                    // safety backup.
                    await ActivityRecorder.CompleteImportAsync(
                        await flush().ConfigureAwait(false), result.ActiveWorldCount, result.FilesCopied,
                        result.BytesCopied,
                        result.SafetyBackupDirectory is not null || result.SafetyBackupId is not null,
                        result.SelectedWorldName, result.SettingsUpdate).ConfigureAwait(false);
                    return PipeResponse.Succeeded(request.RequestId, result);
                },
                cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Export opens no progress window. RecordActivityAsync runs ExportWorldsAsync and passes its
    /// result to CompleteExportAsync, and the client kind is not used.
    /// </summary>
    private async Task<PipeResponse> ExportWorldsAsync(PipeCall call)
    {
        var (request, _, cancellationToken, _) = call;
        var payload = request.GetRequiredPayload<ExportWorldsPayload>();

        return await context.RecordActivityAsync(
            request, payload.ProfileId, PeldedexActivityOperation.Export,
            () => BackupCoordinator.ExportWorldsAsync(payload, cancellationToken),
            ActivityRecorder.CompleteExportAsync,
            cancellationToken);
    }

    /// <summary>
    /// Returns the rollback status for one profile from the coordinator that
    /// context.RequireWorldRollback() yields.
    /// </summary>
    private async Task<PipeResponse> GetWorldRollbackAsync(PipeCall call)
    {
        return PipeResponse.Succeeded(
            call.RequestId,
            await context.RequireWorldRollback().GetStatusAsync(
                call.Payload<ServerIdPayload>().ProfileId,
                call.CancellationToken));
    }

    /// <summary>
    /// Saves the payload's rollback settings and returns the coordinator's answer as the response.
    /// </summary>
    private async Task<PipeResponse> SaveWorldRollbackSettingsAsync(PipeCall call)
    {
        return PipeResponse.Succeeded(
            call.RequestId,
            await context.RequireWorldRollback().SaveSettingsAsync(
                call.Payload<WorldRollbackSettingsPayload>(),
                call.CancellationToken));
    }

    private async Task<PipeResponse> RollBackWorldAsync(PipeCall call)
    {
        // Rollback reuses the ServerRestore activity kind, but it has its own step list and its
        // own "world-rollback" progress key.
        var (request, clientKind, cancellationToken, _) = call;
        var payload = request.GetRequiredPayload<RollBackWorldPayload>();
        var profile = await Supervisor.GetProfileAsync(payload.ProfileId, cancellationToken)
            .ConfigureAwait(false);

        return await context.WithServerProgressAsync(
                request, clientKind, profile,
                PeldedexActivityOperation.ServerRestore, "Rolling back world",
                WorldRollbackCoordinator.RollbackSteps, "world-rollback",
                async (_, steps, flush) =>
                {
                    // The payload, the steps and the token are passed in that order, unlike the
                    // backup coordinator's calls, which take the token before the steps.
                    var result = await context.RequireWorldRollback().RollBackAsync(
                        payload, steps, cancellationToken).ConfigureAwait(false);

                    // The completed activity is kept in a variable because its DisplayName is also
                    // used in the detail lines below.
                    var completed = await flush().ConfigureAwait(false);
                    // The result's Detail becomes the message. The detail lines give the server,
                    // the restore point time, the save-file count, whether a safety backup was
                    // taken, and whether the server restarted.
                    await ActivityRecorder.CompleteOperationAsync(
                        completed, result.Detail, PeldedexActivityStatus.Succeeded,
                        ActivityDetailText.Lines(
                            "Server: " + completed.DisplayName,
                            "World put back to: how it was at " + ActivityDetailText.When(
                                result.RolledBackToUtc, TimeProvider.System),
                            "Put back: " + ActivityDetailText.Count(result.FilesRestored, "save file", "save files"),
                            result.SafetyBackupId is null
                                ? "Before the rollback: no safety backup was needed."
                                : "Before the rollback: Peldedex backed up the world it replaced; it is listed under Backups if you want it back.",
                            result.Restarted
                                ? "Afterwards: the server was started again."
                                : "Afterwards: the server stays stopped; start it when you are ready.")).ConfigureAwait(false);
                    return PipeResponse.Succeeded(request.RequestId, result);
                },
                cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each entry pairs an operation with the client set allowed to call it and a static delegate
    /// that calls the matching private handler through the argument's Backups property. There are
    /// thirteen entries. The four entries limited to DesktopAndWeb also set DeniedMessage.
    /// </summary>
    internal static IEnumerable<PipeOperationEntry> Operations { get; } =
    [
        new PipeOperationEntry(
            PipeOperation.GetServerBackups, PipeClients.All,
            static (h, call) => h.Backups.GetServerBackupsAsync(call)),
        new PipeOperationEntry(
            PipeOperation.CreateServerBackup, PipeClients.All,
            static (h, call) => h.Backups.CreateServerBackupAsync(call)),
        new PipeOperationEntry(
            PipeOperation.BackupBlockedServer, PipeClients.DesktopAndWeb,
            static (h, call) => h.Backups.BackupBlockedServerAsync(call))
        {
            DeniedMessage = BlockedBackupDenied
        },
        new PipeOperationEntry(
            PipeOperation.RestoreServerBackup, PipeClients.All,
            static (h, call) => h.Backups.RestoreServerBackupAsync(call)),
        new PipeOperationEntry(
            PipeOperation.PrepareBackupDownload, PipeClients.All,
            static (h, call) => h.Backups.PrepareBackupDownloadAsync(call)),
        new PipeOperationEntry(
            PipeOperation.DiscoverWorldSources, PipeClients.All,
            static (h, call) => h.Backups.DiscoverWorldSourcesAsync(call)),
        new PipeOperationEntry(
            PipeOperation.ImportWorlds, PipeClients.All,
            static (h, call) => h.Backups.ImportWorldsAsync(call)),
        new PipeOperationEntry(
            PipeOperation.PreviewWorldArchive, PipeClients.All,
            static (h, call) => h.Backups.PreviewWorldArchiveAsync(call)),
        new PipeOperationEntry(
            PipeOperation.ImportWorldArchive, PipeClients.All,
            static (h, call) => h.Backups.ImportWorldArchiveAsync(call)),
        new PipeOperationEntry(
            PipeOperation.ExportWorlds, PipeClients.All,
            static (h, call) => h.Backups.ExportWorldsAsync(call)),
        new PipeOperationEntry(
            PipeOperation.GetWorldRollback, PipeClients.DesktopAndWeb,
            static (h, call) => h.Backups.GetWorldRollbackAsync(call))
        {
            DeniedMessage = WorldRollbackDenied
        },
        new PipeOperationEntry(
            PipeOperation.SaveWorldRollbackSettings, PipeClients.DesktopAndWeb,
            static (h, call) => h.Backups.SaveWorldRollbackSettingsAsync(call))
        {
            DeniedMessage = WorldRollbackDenied
        },
        new PipeOperationEntry(
            PipeOperation.RollBackWorld, PipeClients.DesktopAndWeb,
            static (h, call) => h.Backups.RollBackWorldAsync(call))
        {
            DeniedMessage = WorldRollbackDenied
        }
    ];
}
