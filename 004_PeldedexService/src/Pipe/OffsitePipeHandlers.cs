/*
 * Serves the offsite backup operations over the service pipe. Operations maps each pipe operation
 * to the clients allowed to call it and to a handler here. Every handler reads its payload, calls
 * the offsite coordinator taken from the context, and wraps the result in a succeeded response
 * tied to the request ID. Long operations go through the context's progress helpers, which report
 * steps; restores also complete an activity from the flushed record. Creating a server from
 * offsite chains several steps: finding the copies, adding a server through the package registry,
 * linking it to the source ID and restoring into it.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Edition;
using Peldedex.Core.Ipc;
using Peldedex.Service.Backups;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Pipe;

/// <summary>
/// Offsite World Backups: settings, status, listing and restoring copies, the encryption keys, and finding
/// servers kept offsite to set them up again on this PC. A host without a coordinator refuses the family with
/// the context's message.
/// </summary>
internal sealed class OffsitePipeHandlers(PipeHandlerContext context)
{
    /// <summary>
    /// Each read calls context.RequireOffsiteBackups anew rather than caching the coordinator, so
    /// every use goes through that check.
    /// </summary>
    private OffsiteBackupCoordinator Offsite => context.RequireOffsiteBackups();

    private async Task<PipeResponse> GetStatusAsync(PipeCall call)
    {
        var result = await Offsite.GetStatusAsync(call.CancellationToken).ConfigureAwait(false);
        return PipeResponse.Succeeded(call.RequestId, result);
    }

    private async Task<PipeResponse> SaveSettingsAsync(PipeCall call)
    {
        // The edition check comes first, so a held-back feature is refused before the payload is
        // read; with no edition in the context the check is skipped.
        context.Edition?.ThrowIfHeld(HeldBackFeatureIds.OffsiteBackups);
        var payload = call.Payload<OffsiteBackupSettingsPayload>();
        var result = await Offsite.SaveSettingsAsync(payload, call.CancellationToken).ConfigureAwait(false);
        // Only the caller's origin is logged, not the settings themselves.
        context.Logger.LogInformation("{Origin} saved the offsite backup settings", PipeHandlerContext.OriginFor(call.ClientKind));
        return PipeResponse.Succeeded(call.RequestId, result);
    }

    private async Task<PipeResponse> ListAsync(PipeCall call)
    {
        var payload = call.Payload<ServerIdPayload>();
        // The profile ID in the payload picks which server's copies are listed.
        var result = await Offsite.GetSafeCatalogAsync(payload.ProfileId, call.CancellationToken).ConfigureAwait(false);
        return PipeResponse.Succeeded(call.RequestId, result);
    }

    /// <summary>The payload is optional: none, or a null target, asks every place for a pass.</summary>
    private async Task<PipeResponse> RunNowAsync(PipeCall call)
    {
        context.Edition?.ThrowIfHeld(HeldBackFeatureIds.OffsiteBackups);
        // The raw payload is tested first, so a call without one is valid and means every place.
        var target = call.Request.Payload is null ? null : call.Payload<RunOffsiteBackupsNowPayload>().Target;
        // RequestPass is called without awaiting it, and the reply carries the status read right
        // after the request.
        Offsite.RequestPass(target);
        var result = await Offsite.GetStatusAsync(call.CancellationToken).ConfigureAwait(false);
        return PipeResponse.Succeeded(call.RequestId, result);
    }

    private async Task<PipeResponse> ExportKeysAsync(PipeCall call)
    {
        // Reachable only from desktop clients, per Operations; the coordinator's export result is
        // returned as is.
        var result = await Offsite.ExportKeysAsync(call.CancellationToken).ConfigureAwait(false);
        return PipeResponse.Succeeded(call.RequestId, result);
    }

    private async Task<PipeResponse> RestoreKeysAsync(PipeCall call)
    {
        var payload = call.Payload<RestoreOffsiteKeysPayload>();
        // The key file arrives as text in the payload and is handed to the coordinator whole; only
        // the origin is logged.
        var result = await Offsite.ImportKeysAsync(payload.FileText, call.CancellationToken).ConfigureAwait(false);
        context.Logger.LogInformation("{Origin} restored the offsite encryption keys", PipeHandlerContext.OriginFor(call.ClientKind));
        return PipeResponse.Succeeded(call.RequestId, result);
    }

    private async Task<PipeResponse> FindServersAsync(PipeCall call)
    {
        // The summary and status functions both read the result: with no problems the status is
        // Succeeded, otherwise it is Warning and the message says some places could not be
        // searched.
        var result = await context.WithProgressAsync(
            call.Request, call.ClientKind, OffsiteBackupCoordinator.FindServersChange,
            steps => Offsite.FindServersAsync(call.CancellationToken, steps),
            found => found.Problems.Count == 0
                ? $"Found {found.Servers.Count} server(s) in the offsite copies."
                : $"Found {found.Servers.Count} server(s); some places could not be searched.",
            found => found.Problems.Count == 0 ? PeldedexActivityStatus.Succeeded : PeldedexActivityStatus.Warning,
            recordActivity: false).ConfigureAwait(false);
        return PipeResponse.Succeeded(call.RequestId, result);
    }

    // Restoring an offsite copy downloads it, checks it, and puts its world back in place. When the saved
    // settings are asked for too, they are applied as a local restore applies them.
    private async Task<PipeResponse> RestoreAsync(PipeCall call)
    {
        // The fourth part of the call is not needed here.
        var (request, clientKind, cancellationToken, _) = call;
        var payload = request.GetRequiredPayload<RestoreOffsiteBackupPayload>();
        // The profile is fetched first so the progress wrapper receives it for the restore
        // activity.
        var profile = await context.Supervisor.GetProfileAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
        return await context.WithServerProgressAsync(
                request, clientKind, profile,
                PeldedexActivityOperation.ServerRestore, "Restoring offsite backup",
                OffsiteBackupCoordinator.OffsiteRestoreSteps, "offsite-restore",
                async (activity, steps, flush) =>
                {
                    // Order matters. The world is restored first, then its saved settings are
                    // applied, with payload.RestoreSettings deciding whether they are. Only then
                    // is the activity completed with the flushed record and the combined result.
                    var restore = await Offsite.RestoreAsync(payload, steps, cancellationToken).ConfigureAwait(false);
                    var result = await context.ApplyRestoredSettingsAsync(
                        payload.ProfileId, payload.BackupId, payload.RestoreSettings, restore,
                        cancellationToken, steps).ConfigureAwait(false);
                    await context.ActivityRecorder.CompleteRestoreAsync(
                        await flush().ConfigureAwait(false), result).ConfigureAwait(false);
                    return PipeResponse.Succeeded(request.RequestId, result);
                },
                cancellationToken).ConfigureAwait(false);
    }

    private async Task<PipeResponse> PrepareDownloadAsync(PipeCall call)
    {
        var (request, clientKind, cancellationToken, _) = call;
        var payload = request.GetRequiredPayload<PrepareOffsiteBackupDownloadPayload>();
        // No profile is passed here; the payload's profile ID goes as the last argument instead,
        // and the activity is recorded as a backup operation.
        return await context.WithServerProgressAsync(
                request, clientKind, null,
                PeldedexActivityOperation.ServerBackup, "Preparing offsite backup download",
                OffsiteBackupCoordinator.OffsiteRestoreSteps, "offsite-download",
                async (_, steps, _) =>
                {
                    var result = await Offsite.PrepareDownloadAsync(payload, cancellationToken, steps).ConfigureAwait(false);
                    return PipeResponse.Succeeded(request.RequestId, result);
                },
                cancellationToken, payload.ProfileId).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets a server kept offsite up again as a new server on this PC: finds it and the chosen backup, adds a
    /// server of its game through the package registry, links the new server to the copies' ID, and restores
    /// the backup into it, with its saved settings when the backup has them.
    /// </summary>
    private async Task<PipeResponse> CreateServerFromOffsiteAsync(PipeCall call)
    {
        var (request, clientKind, cancellationToken, _) = call;
        var payload = request.GetRequiredPayload<CreateServerFromOffsitePayload>();
        var offsite = Offsite;
        // This search runs without progress reporting; the progress wrapper starts only once the
        // new server exists.
        var found = await offsite.FindServersAsync(cancellationToken).ConfigureAwait(false);
        // The source profile is matched by equality and the backup ID by ordinal comparison;
        // either one missing throws before anything is created.
        var server = found.Servers.FirstOrDefault(item => item.SourceProfileId == payload.SourceProfileId)
            ?? throw new InvalidOperationException("That server was not found in the offsite copies.");
        var backup = server.Backups.FirstOrDefault(item => string.Equals(item.BackupId, payload.BackupId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("That backup was not found in the offsite copies.");
        // Refusing here, before AddAsync, means a backup with no set-up place never leaves behind
        // a new empty server.
        if (backup.Targets.Count == 0)
        {
            throw new InvalidOperationException("That backup is not held in any offsite place that is set up.");
        }

        // A separate backup package ID is preferred over the server's package ID when the copies
        // recorded one.
        var added = await context.PackageRegistry.AddAsync(
            new AddGameServerPayload(server.BackupPackageId ?? server.PackageId, server.DisplayName),
            cancellationToken).ConfigureAwait(false);
        var profile = added.Profile;
        // The link is made before restoring, so the new profile stays tied to the copies' source
        // ID even if the restore then fails.
        await offsite.LinkSourceAsync(profile.Id, payload.SourceProfileId, cancellationToken).ConfigureAwait(false);
        // The first listed place is used. backup.HasSettings both asks for the settings in the
        // payload and later decides whether they are applied.
        var restorePayload = new RestoreOffsiteBackupPayload(profile.Id, backup.Targets[0], backup.BackupId, null, backup.HasSettings);
        return await context.WithServerProgressAsync(
                request, clientKind, profile,
                PeldedexActivityOperation.ServerRestore, "Restoring server from offsite backup",
                OffsiteBackupCoordinator.OffsiteRestoreSteps, "offsite-restore",
                async (activity, steps, flush) =>
                {
                    var restore = await offsite.RestoreAsync(restorePayload, steps, cancellationToken).ConfigureAwait(false);
                    var result = await context.ApplyRestoredSettingsAsync(
                        profile.Id, backup.BackupId, backup.HasSettings, restore, cancellationToken, steps).ConfigureAwait(false);
                    await context.ActivityRecorder.CompleteRestoreAsync(
                        await flush().ConfigureAwait(false), result).ConfigureAwait(false);
                    // The reply also says whether installing the server was queued, and reports
                    // any problem applying its settings.
                    return PipeResponse.Succeeded(request.RequestId, new CreateServerFromOffsiteResult(
                        profile.Id, profile.DisplayName, added.InstallationQueued, result.SettingsProblem));
                },
                cancellationToken).ConfigureAwait(false);
    }

    private async Task<PipeResponse> DeleteServerCopiesAsync(PipeCall call)
    {
        var payload = call.Payload<DeleteOffsiteServerCopiesPayload>();
        // Unlike the server search, any problem here marks the activity Failed rather than
        // Warning; DescribeDeletedCopies supplies the completed details.
        var result = await context.WithProgressAsync(
            call.Request, call.ClientKind, OffsiteBackupCoordinator.DeleteCopiesChange,
            steps => Offsite.DeleteServerCopiesAsync(payload.SourceProfileId, call.CancellationToken, steps),
            DeletedCopiesMessage,
            deleted => deleted.Problems.Count == 0 ? PeldedexActivityStatus.Succeeded : PeldedexActivityStatus.Failed,
            completedDetails: OffsiteBackupCoordinator.DescribeDeletedCopies).ConfigureAwait(false);
        return PipeResponse.Succeeded(call.RequestId, result);
    }

    /// <summary>The one-line outcome of deleting a removed server's offsite copies, shared with RemoveGame.</summary>
    internal static string DeletedCopiesMessage(DeleteOffsiteServerCopiesResult result) => result.Problems.Count == 0
        ? $"Deleted {result.Deleted} offsite cop{(result.Deleted == 1 ? "y" : "ies")} of {result.DisplayName}"
        : $"Deleted {result.Deleted} offsite cop{(result.Deleted == 1 ? "y" : "ies")} of {result.DisplayName}; some could not be deleted";

    /// <summary>
    /// Each entry pairs an operation with the clients allowed to call it and the handler that
    /// serves it. Restricted entries carry Denied or KeysDenied as the refusal message; entries
    /// open to all clients need none.
    /// </summary>
    internal static IEnumerable<PipeOperationEntry> Operations { get; } =
    [
        new(PipeOperation.GetOffsiteBackupStatus, PipeClients.All, static (h, call) => h.Offsite.GetStatusAsync(call)),
        new(PipeOperation.SaveOffsiteBackupSettings, PipeClients.DesktopAndWeb, static (h, call) => h.Offsite.SaveSettingsAsync(call)) { DeniedMessage = Denied },
        new(PipeOperation.ListOffsiteBackups, PipeClients.All, static (h, call) => h.Offsite.ListAsync(call)),
        new(PipeOperation.RestoreOffsiteBackup, PipeClients.All, static (h, call) => h.Offsite.RestoreAsync(call)),
        new(PipeOperation.RunOffsiteBackupsNow, PipeClients.All, static (h, call) => h.Offsite.RunNowAsync(call)),
        new(PipeOperation.ExportOffsiteKeys, PipeClients.DesktopOnly, static (h, call) => h.Offsite.ExportKeysAsync(call)) { DeniedMessage = KeysDenied },
        new(PipeOperation.RestoreOffsiteKeys, PipeClients.DesktopOnly, static (h, call) => h.Offsite.RestoreKeysAsync(call)) { DeniedMessage = KeysDenied },
        new(PipeOperation.FindOffsiteServers, PipeClients.DesktopAndWeb, static (h, call) => h.Offsite.FindServersAsync(call)) { DeniedMessage = Denied },
        new(PipeOperation.CreateServerFromOffsite, PipeClients.DesktopAndWeb, static (h, call) => h.Offsite.CreateServerFromOffsiteAsync(call)) { DeniedMessage = Denied },
        new(PipeOperation.DeleteOffsiteServerCopies, PipeClients.DesktopAndWeb, static (h, call) => h.Offsite.DeleteServerCopiesAsync(call)) { DeniedMessage = Denied },
        new(PipeOperation.PrepareOffsiteBackupDownload, PipeClients.All, static (h, call) => h.Offsite.PrepareDownloadAsync(call)),
    ];

    /// <summary>
    /// Returned to clients outside Desktop and Local Web for the restricted operations above.
    /// </summary>
    internal const string Denied = "Offsite backup settings and restoring servers from offsite copies are available only in Peldedex Desktop and Local Web on this PC.";

    /// <summary>
    /// Returned for the key export and restore operations, which only desktop clients may call.
    /// </summary>
    internal const string KeysDenied = "The offsite encryption keys can be exported or restored only in the Peldedex app on this PC.";
}
