/*
 * Answers the pipe operations for managed game servers. Reads such as listing, profile, status,
 * log, telemetry and management details go straight to the supervisor or a context service.
 * Changes such as start, stop, restart, settings saves, reorder and removal are each wrapped in an
 * Activity row. The static Operations table pairs each operation with the client kinds allowed to
 * call it, an optional denial message and an elevation flag, and reaches the handlers through the
 * handler argument's Servers property. A removal that hits a busy SteamCMD runtime is answered at
 * once and finished by a background loop. All shared services and state come from the
 * PipeHandlerContext given to the constructor.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Notifications;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Service.Activity;
using Peldedex.Service.Backups;
using Peldedex.Service.Hosting;
using Peldedex.Service.Mods;
using Peldedex.Service.Notifications;
using Peldedex.Service.Packages;
using Peldedex.Service.SteamCmd;
using Peldedex.Service.Supervisor;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Pipe;

/// <summary>
/// Holds no state of its own beyond the context. Each handler takes a PipeCall and returns a
/// PipeResponse, with failures leaving as exceptions unless a handler turns them into an answer.
/// </summary>
internal sealed class ServerPipeHandlers
{
    private const string PlayerWarningsDenied = "In-game warnings and player messages are available only in Peldedex Desktop and Local Web.";
    /// <summary>
    /// Supplies the supervisor, activity recorder, logger, paths and application lifetime. It also
    /// supplies optional services: ServerDuplication, OffsiteBackups and ServerMods are checked for
    /// null before use.
    /// </summary>
    private PipeHandlerContext Context { get; }

    public ServerPipeHandlers(PipeHandlerContext context)
    {
        Context = context;
    }

    /// <summary>
    /// Shorthands over the context so handler bodies stay short; they read the context on every
    /// access.
    /// </summary>
    private GameServerSupervisor Supervisor => Context.Supervisor;
    private PeldedexActivityRecorder ActivityRecorder => Context.ActivityRecorder;
    private Microsoft.Extensions.Logging.ILogger Logger => Context.Logger;

    /// <summary>
    /// Turns the calling client's kind into the origin stored on Activity rows, so a row can say
    /// which client asked.
    /// </summary>
    private static PeldedexActivityOrigin OriginFor(PipeClientKind clientKind)
        => PipeHandlerContext.OriginFor(clientKind);

    /// <summary>
    /// Returns the supervisor's presentation list unchanged, with the call's request id so the
    /// client can match the reply.
    /// </summary>
    private async Task<PipeResponse> ListServersAsync(PipeCall call)
        => PipeResponse.Succeeded(call.RequestId, await Supervisor.ListForPresentationAsync(call.CancellationToken));

    private async Task<PipeResponse> GetServerProfileAsync(PipeCall call)
        => PipeResponse.Succeeded(call.RequestId, await Supervisor.GetProfileAsync(call.Payload<ServerIdPayload>().ProfileId, call.CancellationToken));

    // Saving a whole profile was retired in 0.9.163. The operation stays in the table so an old client gets a
    // real answer, and its handler refuses without reading or writing anything.
    private static PipeResponse SaveServerProfileRetired(PipeCall call)
        => PipeResponse.Failed(
            call.RequestId,
            PipeErrorCode.ServiceConflict,
            "Saving a whole server profile over the pipe was retired in Peldedex 0.9.163; settings are saved through their own operations.");

    /// <summary>
    /// The persisted status is passed through the supervisor's PresentCrashRecovery before it is
    /// sent. Clients therefore receive that presented form, not the stored record as read.
    /// </summary>
    private async Task<PipeResponse> GetServerStatusAsync(PipeCall call)
        => PipeResponse.Succeeded(call.RequestId, Supervisor.PresentCrashRecovery(await Supervisor.GetPersistedStatusAsync(call.Payload<ServerIdPayload>().ProfileId, call.CancellationToken)));

    private async Task<PipeResponse> GetServerLogAsync(PipeCall call)
        => PipeResponse.Succeeded(call.RequestId, await Supervisor.GetLogAsync(call.Payload<ServerIdPayload>().ProfileId, call.CancellationToken));

    private async Task<PipeResponse> GetServerTelemetryAsync(PipeCall call)
        => PipeResponse.Succeeded(call.RequestId, await Supervisor.GetTelemetrySnapshotAsync(call.Payload<ServerIdPayload>().ProfileId, call.CancellationToken));

    /// <summary>
    /// Details and the summary below come from the same server-management service; only the call
    /// made on it differs.
    /// </summary>
    private async Task<PipeResponse> GetServerManagementDetailsAsync(PipeCall call)
        => PipeResponse.Succeeded(call.RequestId, await Context.ServerManagement.GetAsync(call.Payload<ServerIdPayload>().ProfileId, call.CancellationToken));

    private async Task<PipeResponse> GetServerManagementSummaryAsync(PipeCall call)
        => PipeResponse.Succeeded(call.RequestId, await Context.ServerManagement.GetSummaryAsync(call.Payload<ServerIdPayload>().ProfileId, call.CancellationToken));

    /// <summary>
    /// Runs the connection diagnostics for one profile and returns whatever the diagnostics service
    /// reports as a success reply.
    /// </summary>
    private async Task<PipeResponse> TestServerConnectionAsync(PipeCall call)
        => PipeResponse.Succeeded(call.RequestId, await Context.ConnectionDiagnostics.TestAsync(call.Payload<ServerIdPayload>().ProfileId, call.CancellationToken));

    private async Task<PipeResponse> SaveServerSettingsAsync(PipeCall call)
    {
        // The fourth part of the deconstructed call is not needed here.
        var (request, clientKind, cancellationToken, _) = call;
        var payload = request.GetRequiredPayload<SaveServerSettingsPayload>();
        // The context helper runs the save delegate and records it on the profile's Activity row.
        // The summary reports the count of saved settings: a result with 3 settings gives "Saved 3
        // managed server setting(s).". The detail builder gets the profile and result once the
        // save has completed.
        return await Context.RecordProfileActivityAsync(
            request,
            payload.ProfileId,
            PeldedexActivityOperation.ServerSettings,
            OriginFor(clientKind),
            () => Context.ServerManagement.SaveAsync(payload, cancellationToken),
            result => $"Saved {result.Settings.Count} managed server setting(s).",
            cancellationToken,
            (profile, result) => DescribeSavedSettings(profile.DisplayName, payload, result, OriginFor(clientKind))).ConfigureAwait(false);
    }

    // What the Activity tab records for a settings save: which settings were sent, never their values, since
    // some of them are passwords. Labels come from the saved result so they match the app.
    internal static string DescribeSavedSettings(string serverName, SaveServerSettingsPayload payload, SaveServerSettingsResult result, PeldedexActivityOrigin origin)
    {
        // Indexes the saved settings by id with ordinal comparison, so an id that differs only in
        // letter case finds no match. ToDictionary throws if the result repeats an id.
        var byId = result.Settings.ToDictionary(setting => setting.Id, StringComparer.Ordinal);
        // Labels every id the client sent, not every id in the result. An id found in the result
        // is labelled from its display name with the id as second argument; an unknown id is
        // labelled from the id with "A setting" as second argument. Sorting by the current culture
        // gives the same order whatever order the payload used.
        var changed = payload.Settings.Keys
            .Select(id => byId.TryGetValue(id, out var setting) ? ActivityDetailText.Label(setting.DisplayName, id) : ActivityDetailText.Label(id, "A setting"))
            .Order(StringComparer.CurrentCulture)
            .ToArray();
        // A payload with no settings still produces a row, reading "Settings sent: none".
        return ActivityDetailText.Lines([
            $"Server: {ActivityDetailText.Label(serverName, "the server")}",
            $"Asked by: {ActivityDetailText.RequestedBy(origin)}",
            changed.Length == 0 ? "Settings sent: none" : $"Settings sent: {string.Join(", ", changed)}",
            "Values are not repeated here, so passwords stay private.",
        ]);
    }

    /// <summary>
    /// Start passes the transient password and whether this client kind may change Windows Firewall
    /// rules. The table marks this operation MayElevate.
    /// </summary>
    private async Task<PipeResponse> StartServerAsync(PipeCall call)
    {
        var (request, clientKind, cancellationToken, _) = call;
        var payload = request.GetRequiredPayload<StartServerPayload>();
        // Only the profile id is logged; the transient password never reaches the log.
        Logger.LogInformation("Local operator requested start for profile {ProfileId}", payload.ProfileId);
        return await Context.RecordProfileActivityAsync(
            request,
            payload.ProfileId,
            PeldedexActivityOperation.Start,
            OriginFor(clientKind),
            () => Supervisor.StartAsync(payload.ProfileId, payload.TransientPassword, FirewallPipeHandlers.CanMutateWindowsFirewall(clientKind), cancellationToken),
            status => $"The start request completed with server state {status.State}.",
            cancellationToken,
            (profile, status) => ActivityDetailText.ServerLifecycle(profile.DisplayName, OriginFor(clientKind), status.State, status.DesiredState)).ConfigureAwait(false);
    }

    /// <summary>
    /// Stop takes no password or firewall decision, so its payload is just the profile id.
    /// </summary>
    private async Task<PipeResponse> StopServerAsync(PipeCall call)
    {
        var (request, clientKind, cancellationToken, _) = call;
        var profileId = request.GetRequiredPayload<ServerIdPayload>().ProfileId;
        Logger.LogInformation("Local operator requested stop for profile {ProfileId}", profileId);
        // The origin is computed once and shared by the Activity row and its detail text.
        var origin = OriginFor(clientKind);
        return await Context.RecordProfileActivityAsync(
            request,
            profileId,
            PeldedexActivityOperation.Stop,
            origin,
            () => Supervisor.StopAsync(profileId, cancellationToken),
            status => $"The stop request completed with server state {status.State}.",
            cancellationToken,
            (profile, status) => ActivityDetailText.ServerLifecycle(profile.DisplayName, origin, status.State, status.DesiredState)).ConfigureAwait(false);
    }

    /// <summary>
    /// Restart carries the same password and firewall decision as Start and is likewise marked
    /// MayElevate in the table.
    /// </summary>
    private async Task<PipeResponse> RestartServerAsync(PipeCall call)
    {
        var (request, clientKind, cancellationToken, _) = call;
        var payload = request.GetRequiredPayload<RestartServerPayload>();
        Logger.LogInformation("Local operator requested restart for profile {ProfileId}", payload.ProfileId);
        return await Context.RecordProfileActivityAsync(
            request,
            payload.ProfileId,
            PeldedexActivityOperation.Restart,
            OriginFor(clientKind),
            () => Supervisor.RestartAsync(payload.ProfileId, payload.TransientPassword, FirewallPipeHandlers.CanMutateWindowsFirewall(clientKind), cancellationToken),
            status => $"The restart request completed with server state {status.State}.",
            cancellationToken,
            (profile, status) => ActivityDetailText.ServerLifecycle(profile.DisplayName, OriginFor(clientKind), status.State, status.DesiredState)).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps the web action's summary in a success reply; failures leave as exceptions after being
    /// recorded.
    /// </summary>
    private async Task<PipeResponse> WebServerActionAsync(PipeCall call)
        => PipeResponse.Succeeded(call.RequestId, await ExecuteWebServerActionAsync(call.Payload<WebServerActionPayload>(), call.CancellationToken));

    /// <summary>
    /// Runs Start, Stop or Restart for the Web origin with its own Activity row, whatever client
    /// kind made the call. The profile is read and the action checked before BeginAsync. A missing
    /// profile or an unknown action therefore fails without leaving an open row.
    /// </summary>
    private async Task<ServerManagementStatusSummary> ExecuteWebServerActionAsync(WebServerActionPayload payload, CancellationToken cancellationToken)
    {
        var profile = await Supervisor.GetProfileAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
        var operation = payload.Action switch
        {
            WebServerActionKind.Start => PeldedexActivityOperation.Start,
            WebServerActionKind.Stop => PeldedexActivityOperation.Stop,
            WebServerActionKind.Restart => PeldedexActivityOperation.Restart,
            _ => throw new InvalidDataException("The Web server action is invalid."),
        };
        // The row is begun with the Web origin explicitly, so it reads as a web request even
        // though the call came over the pipe.
        var activity = await ActivityRecorder.BeginAsync(profile, operation, cancellationToken, PeldedexActivityOrigin.Web).ConfigureAwait(false);
        ServerStatus status;
        try
        {
            // Start and Restart pass a null password and use the supervisor overloads without a
            // firewall argument, unlike the desktop handlers above.
            status = payload.Action switch
            {
                WebServerActionKind.Start => await Supervisor.StartAsync(payload.ProfileId, null, cancellationToken),
                WebServerActionKind.Stop => await Supervisor.StopAsync(payload.ProfileId, cancellationToken),
                WebServerActionKind.Restart => await Supervisor.RestartAsync(payload.ProfileId, null, cancellationToken),
                _ => throw new InvalidDataException("The Web server action is invalid."),
            };
            // The action name is lower-cased for the message: Restart gives "The restart request
            // completed with server state …".
            await ActivityRecorder.CompleteOperationAsync(
                activity,
                $"The {payload.Action.ToString().ToLowerInvariant()} request completed with server state {status.State}.",
                PeldedexActivityStatus.Succeeded,
                ActivityDetailText.ServerLifecycle(profile.DisplayName, PeldedexActivityOrigin.Web, status.State, status.DesiredState)).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // The row is closed with the failure, then the exception is rethrown so the pipe layer
            // still reports an error to the client.
            await ActivityRecorder.CompleteExceptionAsync(activity, exception).ConfigureAwait(false);
            throw;
        }
        // Projects the supervisor status onto the smaller summary type the web client receives.
        return new ServerManagementStatusSummary(status.ProfileId, status.State, status.DesiredState, status.UpdatedAtUtc, status.LastError, status.ProcessId);
    }

    /// <summary>
    /// Records a system-wide Activity row rather than a profile row, since the tile order spans all
    /// servers. The payload is parsed inside the delegate, so a bad payload fails as part of the
    /// recorded operation. The details give the profile count in invariant digits.
    /// </summary>
    private async Task<PipeResponse> ReorderServersAsync(PipeCall call)
    {
        var (request, clientKind, cancellationToken, _) = call;
        return await Context.RecordSystemActivityAsync(
            request,
            PeldedexActivityOperation.ServerOrder,
            "Server tile order",
            "Saving the managed server tile order.",
            OriginFor(clientKind),
            () => Supervisor.ReorderAsync(request.GetRequiredPayload<ReorderServersPayload>(), cancellationToken),
            _ => "The managed server tile order was saved.",
            cancellationToken,
            null,
            result => ActivityDetailText.Lines([
                $"Servers in the new order: {result.ProfileIds.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
                "Peldedex Desktop, Local Web and the Remote Portal show the server tiles in this order. Nothing about the servers themselves changed.",
            ]));
    }

    private async Task<PipeResponse> DuplicateGameServerAsync(PipeCall call)
    {
        // Duplication is an optional context service; when it is absent the call fails with
        // InvalidOperationException. The duplication service receives the origin and does its own
        // recording, so no row is begun here.
        var result = await (Context.ServerDuplication ?? throw new InvalidOperationException("Duplicating a server is unavailable in this Service."))
            .DuplicateAsync(call.Payload<DuplicateGameServerPayload>(), OriginFor(call.ClientKind), call.CancellationToken);
        return PipeResponse.Succeeded(call.RequestId, result);
    }

    private async Task<PipeResponse> RemoveGameAsync(PipeCall call)
    {
        // Client kind is not used: the Activity row below is begun without an origin argument.
        var (request, _, cancellationToken, _) = call;
        var payload = request.GetRequiredPayload<RemoveGamePayload>();
        // The profile is read before removal so its name and package are still known once the
        // supervisor has deleted it.
        var profile = await Supervisor.GetProfileAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
        // The row is begun before the supervisor is called, so a busy SteamCMD can turn it into a
        // queued row instead of a failed one.
        var activity = await ActivityRecorder.BeginAsync(profile, PeldedexActivityOperation.Remove, cancellationToken).ConfigureAwait(false);
        try
        {
            // The steps after removal run in order: mod cache pruning, offsite bookkeeping, then
            // completing the row. The two middle steps log their expected file and data failures
            // instead of failing the removal.
            var result = await Supervisor.RemoveGameAsync(payload.ProfileId, payload.Confirmation, cancellationToken);
            await PruneModCacheAfterRemovalAsync().ConfigureAwait(false);
            await MarkOffsiteRemovedAsync(profile.Id, profile.DisplayName, profile.Package.PackageId, profile.Package.DisplayName).ConfigureAwait(false);
            await ActivityRecorder.CompleteOperationAsync(activity, RemovedGameMessage(profile.DisplayName), PeldedexActivityStatus.Succeeded, RemovedGameDetails(profile.DisplayName, result, payload.DeleteOffsiteCopies)).ConfigureAwait(false);
            return PipeResponse.Succeeded(request.RequestId, result);
        }
        catch (PortableSteamCmdBusyException)
        {
            // A SteamCMD operation holds the portable runtime, so the removal is queued: the client is answered at
            // once and the Service finishes the removal when SteamCMD is done.
            activity = await ActivityRecorder.ReportProgressAsync(activity, QueuedRemovalMessage(profile.DisplayName), 5).ConfigureAwait(false);
            // The closure captures a separate local that holds the row after the progress update,
            // so the background task finishes that exact item.
            var queued = activity;
            // Started without awaiting, so the client is answered now. RunQueuedRemovalAsync
            // catches its own failures, and nothing observes this task.
            _ = Task.Run(() => RunQueuedRemovalAsync(payload, profile, queued));
            // The reply is built before anything is deleted, so its path count is zero and its
            // folder flags are false. The real outcome is written only to the Activity row when
            // the queued removal finishes.
            return PipeResponse.Succeeded(request.RequestId, new RemoveGameResult(payload.ProfileId, profile.DisplayName, false, 0, false, "", "Permanent deletion has no Peldedex recovery quarantine; restore only from an independent backup.", true));
        }
        catch (Exception exception)
        {
            await ActivityRecorder.CompleteExceptionAsync(activity, exception).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// The delay comes before each attempt, so the first retry happens 5 seconds after the busy
    /// answer, and every later one another 5 seconds after that.
    /// </summary>
    internal static readonly TimeSpan QueuedRemovalRetryInterval = TimeSpan.FromSeconds(5);

    internal static string QueuedRemovalMessage(string displayName)
        => $"Queued behind the SteamCMD download in progress. Peldedex removes {displayName} as soon as SteamCMD finishes.";

    /// <summary>
    /// Builds the detail lines for a completed removal. Entries that don't apply are null, and
    /// result may be null, which makes all three result-based entries null. The offsite choice
    /// switches two entries together: the offsite line and the way to get the server back.
    /// </summary>
    internal static string RemovedGameDetails(string displayName, RemoveGameResult result, bool deleteOffsiteCopies = false) => ActivityDetailText.Lines([
        $"Server: {ActivityDetailText.Label(displayName, "the server")}",
        $"Removed: its game files, save data, settings and its tile in Peldedex",
        result?.DeletedPathCount > 0 ? $"Folders and files removed: {result.DeletedPathCount.ToString(System.Globalization.CultureInfo.InvariantCulture)}" : null,
        result?.FirewallRulesStillRequireRemoval == true ? "Still to do: its Windows Firewall rules are still in place. Open Peldedex Desktop on this PC to remove them; Windows asks for permission there." : null,
        result?.GameFolderKept == true ? "Kept: its game folder, because an older setup of this game that Peldedex no longer runs still uses it" : null,
        deleteOffsiteCopies
            ? "Offsite copies: you chose to delete them; the separate Delete offsite copies entry says what was deleted."
            : "Kept: its offsite copies (backup folder, Backblaze B2 or S3). Peldedex no longer copies this server offsite and leaves those copies alone.",
        "Kept: every other server. Shared mod downloads no other server uses are cleared.",
        deleteOffsiteCopies
            ? "To get it back: add the game again; it starts with a new world."
            : "To get it back: open Restore servers from your backups (Offsite World Backups, Restore); it is set up again with the current game package.",
    ]);

    /// <summary>
    /// Shared by the immediate and queued paths so both Activity rows end with the same text.
    /// </summary>
    private static string RemovedGameMessage(string displayName) => $"Permanently removed {displayName} and its managed files, save data and local profile from Peldedex.";

    /// <summary>
    /// Finishes a removal queued behind SteamCMD, using the application's stopping token because
    /// the request that asked for it has already been answered. Shutdown cancels the delay with
    /// OperationCanceledException, which is logged and recorded on the row like any other failure.
    /// </summary>
    private async Task RunQueuedRemovalAsync(RemoveGamePayload payload, ServerProfile profile, PeldedexActivityItem activity)
    {
        var displayName = profile.DisplayName;
        var stopping = Context.ApplicationLifetime.ApplicationStopping;
        try
        {
            RemoveGameResult removed;
            while (true)
            {
                // Waiting first keeps attempts 5 seconds apart. Only a busy SteamCMD loops; any
                // other exception leaves the loop for the outer handler.
                await Task.Delay(QueuedRemovalRetryInterval, stopping).ConfigureAwait(false);
                try
                {
                    removed = await Supervisor.RemoveGameAsync(payload.ProfileId, payload.Confirmation, stopping).ConfigureAwait(false);
                    break;
                }
                catch (PortableSteamCmdBusyException)
                {
                    // Still downloading; only the shutdown signal ends the wait early.
                }
            }
            // The same post-removal steps as the immediate path, in the same order, so both paths
            // leave the cache and offsite records alike.
            await PruneModCacheAfterRemovalAsync().ConfigureAwait(false);
            await MarkOffsiteRemovedAsync(profile.Id, displayName, profile.Package.PackageId, profile.Package.DisplayName).ConfigureAwait(false);
            await ActivityRecorder.CompleteOperationAsync(activity, RemovedGameMessage(displayName), PeldedexActivityStatus.Succeeded, RemovedGameDetails(displayName, removed, payload.DeleteOffsiteCopies)).ConfigureAwait(false);
            // Offsite copies are deleted only after the removal row is marked succeeded, so a
            // deletion failure cannot change that row.
            if (payload.DeleteOffsiteCopies)
            {
                await DeleteOffsiteCopiesAfterQueuedRemovalAsync(profile.Id, stopping).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            // The profile survived, so the operator still sees its tile and can retry Remove.
            Logger.LogError(exception, "Queued removal of profile {ProfileId} did not complete", payload.ProfileId);
            await ActivityRecorder.CompleteExceptionAsync(activity, exception).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Uses CancellationToken.None so the bookkeeping write is not cut short once the removal has
    /// happened. It records the current UTC time as the moment of removal.
    /// </summary>
    private async Task MarkOffsiteRemovedAsync(Guid profileId, string displayName, string packageId, string? packageDisplayName)
    {
        // Offsite World Backups remembers what the removed server's copies are called, so its Restore list names
        // the world instead of showing a bare random id. Removal must not fail because this bookkeeping write did.
        var offsite = Context.OffsiteBackups;
        // With no offsite service configured there is nothing to record.
        if (offsite is null) return;
        try
        {
            await offsite.MarkRemovedAsync(profileId, new Core.Backup.Offsite.OffsiteRemovedServer(displayName, packageId, packageDisplayName, DateTimeOffset.UtcNow, false), CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            // Only I/O, access, data and JSON failures are swallowed; any other exception
            // propagates to the caller.
            Logger.LogWarning(exception, "Could not record the removed server for Offsite World Backups");
        }
    }

    // Runs after a queued removal when the operator also asked to delete that server's offsite copies. A failure
    // is recorded on its own Activity row; the removal itself already succeeded and stays reported as such.
    private async Task DeleteOffsiteCopiesAfterQueuedRemovalAsync(Guid profileId, CancellationToken cancellationToken)
    {
        // With no offsite service there is nothing to delete and no Activity row is begun.
        var offsite = Context.OffsiteBackups;
        if (offsite is null) return;
        var change = Backups.OffsiteBackupCoordinator.DeleteCopiesChange;
        // Title and kind come from the coordinator's shared change description, so this row
        // matches rows made by the offsite handlers.
        var activity = await ActivityRecorder.BeginSystemAsync(change.ActivityKind, change.ActivityTitle, "Starting…", cancellationToken).ConfigureAwait(false);
        try
        {
            var result = await offsite.DeleteServerCopiesAsync(profileId, cancellationToken).ConfigureAwait(false);
            // A call that returns with any problems listed still marks the row Failed; only an
            // empty problem list counts as success.
            await ActivityRecorder.CompleteOperationAsync(
                activity,
                OffsitePipeHandlers.DeletedCopiesMessage(result),
                result.Problems.Count == 0 ? PeldedexActivityStatus.Succeeded : PeldedexActivityStatus.Failed,
                Backups.OffsiteBackupCoordinator.DescribeDeletedCopies(result)).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Not rethrown, since this runs inside the background removal and the row already
            // holds the failure.
            await ActivityRecorder.CompleteExceptionAsync(activity, exception).ConfigureAwait(false);
        }
    }

    // Which servers have automatic game updates switched off.
    private async Task<PipeResponse> GetGameUpdateSwitchesAsync(PipeCall call)
    {
        // A new store is built from the context paths on each call; the reply lists the servers
        // with updates switched off.
        var off = await new GameUpdateSwitchStore(Context.Paths).GetOffAsync(call.CancellationToken).ConfigureAwait(false);
        return PipeResponse.Succeeded(call.RequestId, new GameUpdateSwitchesResult(off));
    }

    private async Task<PipeResponse> SetGameUpdateSwitchAsync(PipeCall call)
    {
        var payload = call.Payload<SetGameUpdateSwitchPayload>();
        // Confirms the profile exists before the switch is saved.
        await Supervisor.GetProfileAsync(payload.ProfileId, call.CancellationToken).ConfigureAwait(false);
        // SetAsync returns the full switched-off set after the change, and that whole set is sent
        // back, not just the one entry.
        var off = await new GameUpdateSwitchStore(Context.Paths).SetAsync(payload.ProfileId, payload.Enabled, call.CancellationToken).ConfigureAwait(false);
        Logger.LogInformation("Automatic game server updates for profile {ProfileId}: {Enabled}", payload.ProfileId, payload.Enabled);
        return PipeResponse.Succeeded(call.RequestId, new GameUpdateSwitchesResult(off));
    }

    // The rename runs as one read-modify-write task inside the supervisor.
    private async Task<PipeResponse> RenameServerAsync(PipeCall call)
    {
        var (request, _, cancellationToken, _) = call;
        var payload = request.GetRequiredPayload<RenameServerPayload>();
        // The supervisor hands the rename delegate the profile and all profiles, so
        // ServerRename.Apply can check the new label against the others within the same task.
        var profile = await Supervisor.RenameProfileAsync(
            payload.ProfileId,
            (profile, all) => ServerRename.Apply(profile, all, payload.Label),
            cancellationToken).ConfigureAwait(false);
        // The label sent back is derived again from the stored display name and package name, so
        // the client sees what was actually saved.
        return PipeResponse.Succeeded(request.RequestId, new RenameServerResult(profile.Id, profile.DisplayName, ServerLabels.LabelOf(profile.DisplayName, profile.Package.DisplayName)));
    }

    // Removing a server Peldedex has blocked from launching, which works with no game package. Unlike the normal
    // Remove this never queues behind SteamCMD.
    private async Task<PipeResponse> RemoveBlockedServerAsync(PipeCall call)
    {
        // The client kind is used only as the Activity origin; the table already limits this
        // operation to verified Desktop.
        var (request, clientKind, cancellationToken, _) = call;
        var payload = request.GetRequiredPayload<RemoveBlockedServerPayload>();
        // An unchecked read, so a profile the normal path refuses can still be loaded. A missing
        // file throws KeyNotFoundException before any Activity row exists.
        var stored = await new ServerProfileStore(Context.Paths).ReadUncheckedAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The requested server profile was not found.");
        // Read before the removal deletes it.
        var displayName = string.IsNullOrWhiteSpace(stored.DisplayName) ? "Server" : stored.DisplayName;
        // A blank or whitespace name is shown as "Server", so the row title is never empty.
        var activity = await ActivityRecorder.BeginSystemAsync(PeldedexActivityOperation.Remove, $"Remove {displayName}", $"Removing {displayName}, which Peldedex can't run.", cancellationToken, OriginFor(clientKind)).ConfigureAwait(false);
        try
        {
            // The confirmation and the choice to delete the game folder are passed to the
            // supervisor unchanged.
            var result = await Supervisor.RemoveBlockedServerAsync(payload.ProfileId, payload.Confirmation, payload.DeleteGameFolder, cancellationToken).ConfigureAwait(false);
            // Offsite World Backups' remembered name for this server's copies (best effort; the removal itself already succeeded).
            await MarkOffsiteRemovedAsync(payload.ProfileId, result.DisplayName, stored.Package?.PackageId, stored.Package?.DisplayName).ConfigureAwait(false);
            // Message and details both come from the supervisor result, so they report what was
            // actually done to the game folder.
            await ActivityRecorder.CompleteOperationAsync(activity, RemovedBlockedMessage(result), PeldedexActivityStatus.Succeeded, RemovedBlockedDetails(result)).ConfigureAwait(false);
            return PipeResponse.Succeeded(request.RequestId, result);
        }
        catch (Exception exception)
        {
            // The row is closed with the failure and the exception rethrown, as in the normal
            // removal.
            await ActivityRecorder.CompleteExceptionAsync(activity, exception).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Example: a result with GameFolderDeleted true gives "Removed &lt;name&gt; and its game
    /// folder from Peldedex."; otherwise the message says the folder was kept.
    /// </summary>
    internal static string RemovedBlockedMessage(RemoveBlockedServerResult result)
        => result.GameFolderDeleted
            ? $"Removed {result.DisplayName} and its game folder from Peldedex."
            : $"Removed {result.DisplayName} from Peldedex. Its game folder was kept.";

    /// <summary>
    /// The game folder line has three cases in priority order: deleted, then kept, then none. A
    /// result with both flags false therefore reads "there was none to remove".
    /// </summary>
    internal static string RemovedBlockedDetails(RemoveBlockedServerResult result) => ActivityDetailText.Lines([
        $"Server: {ActivityDetailText.Label(result.DisplayName, "the server")}",
        "Removed: Peldedex's record of the server (its settings, status and install state) and its tile",
        result.GameFolderDeleted ? "Game folder: deleted, with any saves inside it"
            : result.GameFolderKept ? "Game folder: kept on disk, with any saves inside it. Delete it yourself once you no longer need it."
            : "Game folder: there was none to remove",
        "Kept: its backups on this PC and its offsite copies. Peldedex no longer copies this server offsite and leaves those copies alone.",
        "Firewall rules: an older setup's rules are not removed here; remove them in Windows Defender Firewall if you no longer need them.",
        "To get it back: open Restore servers from your backups (Offsite World Backups, Restore); it is set up again as a new server with the current game package.",
    ]);

    /// <summary>
    /// Runs after both removal paths. ServerMods is optional, and CancellationToken.None keeps a
    /// request cancellation from interrupting the cleanup. Only I/O, access, data and JSON failures
    /// are logged and swallowed.
    /// </summary>
    private async Task PruneModCacheAfterRemovalAsync()
    {
        var mods = Context.ServerMods;
        if (mods is null) return;
        try
        {
            await mods.PruneUnusedCacheAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            Logger.LogWarning(exception, "Could not clean the shared mod cache after removing a server");
        }
    }

    /// <summary>
    /// Each player-warning handler reaches the coordinator through the context's
    /// RequirePlayerWarnings accessor.
    /// </summary>
    private async Task<PipeResponse> GetPlayerWarningStatusAsync(PipeCall call)
        => PipeResponse.Succeeded(call.RequestId, await Context.RequirePlayerWarnings().GetStatusAsync(call.CancellationToken));

    private async Task<PipeResponse> SavePlayerWarningSettingsAsync(PipeCall call)
        => PipeResponse.Succeeded(call.RequestId, await Context.RequirePlayerWarnings().SaveSettingsAsync(call.Payload<PlayerWarningSettings>(), call.CancellationToken));

    /// <summary>
    /// The reply carries the structured result whether or not the message was delivered; see below.
    /// </summary>
    private async Task<PipeResponse> SendPlayerMessageAsync(PipeCall call)
        => PipeResponse.Succeeded(call.RequestId, await SendOwnerMessageWithProgressAsync(call.Request, call.ClientKind, call.CancellationToken));

    // Keeps the progress operation and the early return for an unsent message together.
    private async Task<PlayerMessageResult> SendOwnerMessageWithProgressAsync(PipeRequest request, PipeClientKind clientKind, CancellationToken cancellationToken)
    {
        // The payload is parsed before the progress operation starts, so a malformed payload fails
        // without a progress row.
        var payload = request.GetRequiredPayload<SendPlayerMessagePayload>();
        try
        {
            // Runs the send as a progress operation tied to the coordinator's owner-message
            // change. The coordinator receives the step reporter to update the row as it goes.
            return await Context.WithProgressAsync(
                request,
                clientKind,
                PlayerWarningCoordinator.OwnerMessageChange,
                async steps =>
                {
                    // The request's cancellation token is the one passed to the coordinator, not
                    // anything supplied by the progress wrapper.
                    var result = await Context.RequirePlayerWarnings()
                        .SendOwnerMessageAsync(payload, cancellationToken, steps)
                        .ConfigureAwait(false);
                    // A message Peldedex could not put in the game: the activity row names the reason, and the
                    // client still gets the result so it can keep its compose text for a retry.
                    if (!result.Sent) throw new PlayerMessageNotSentException(result);
                    // Reached only when Sent is true; an unsent result leaves the lambda as the
                    // exception above.
                    return result;
                }).ConfigureAwait(false);
        }
        catch (PlayerMessageNotSentException sent)
        {
            // Unwraps the unsent result so the client receives it as a normal success reply.
            return sent.Result;
        }
    }

    // Raised inside the progress operation, so its activity row names the reason and the
    // client still receives the structured result instead of an exception.
    private sealed class PlayerMessageNotSentException(PlayerMessageResult result) : InvalidOperationException
    {
        /// <summary>
        /// Carries the unsent result from inside the progress operation to the catch in
        /// SendOwnerMessageWithProgressAsync.
        /// </summary>
        internal PlayerMessageResult Result { get; } = result;
    }

    // The pipe table.
    internal static IEnumerable<PipeOperationEntry> Operations { get; } =
    [
        new(PipeOperation.ListServers, PipeClients.All, (h, call) => h.Servers.ListServersAsync(call)),
        new(PipeOperation.GetServerProfile, PipeClients.All, (h, call) => h.Servers.GetServerProfileAsync(call)),
        new(PipeOperation.SaveServerProfile, PipeClients.All, (_, call) => Task.FromResult(SaveServerProfileRetired(call))),
        new(PipeOperation.GetServerStatus, PipeClients.All, (h, call) => h.Servers.GetServerStatusAsync(call)),
        new(PipeOperation.GetServerLog, PipeClients.All, (h, call) => h.Servers.GetServerLogAsync(call)),
        new(PipeOperation.GetServerTelemetry, PipeClients.All, (h, call) => h.Servers.GetServerTelemetryAsync(call)),
        new(PipeOperation.GetServerManagementDetails, PipeClients.All, (h, call) => h.Servers.GetServerManagementDetailsAsync(call)),
        new(PipeOperation.GetServerManagementSummary, PipeClients.All, (h, call) => h.Servers.GetServerManagementSummaryAsync(call)),
        new(PipeOperation.SaveServerSettings, PipeClients.All, (h, call) => h.Servers.SaveServerSettingsAsync(call)),
        new(PipeOperation.StartServer, PipeClients.All, (h, call) => h.Servers.StartServerAsync(call)) { MayElevate = true },
        new(PipeOperation.StopServer, PipeClients.All, (h, call) => h.Servers.StopServerAsync(call)),
        new(PipeOperation.RestartServer, PipeClients.All, (h, call) => h.Servers.RestartServerAsync(call)) { MayElevate = true },
        new(PipeOperation.WebServerAction, PipeClients.All, (h, call) => h.Servers.WebServerActionAsync(call)),
        new(PipeOperation.ReorderServers, PipeClients.All, (h, call) => h.Servers.ReorderServersAsync(call)),
        new(PipeOperation.TestServerConnection, PipeClients.All, (h, call) => h.Servers.TestServerConnectionAsync(call)),
        new(PipeOperation.GetGameUpdateSwitches, PipeClients.All, (h, call) => h.Servers.GetGameUpdateSwitchesAsync(call)),
        new(PipeOperation.SetGameUpdateSwitch, PipeClients.DesktopAndWeb, (h, call) => h.Servers.SetGameUpdateSwitchAsync(call))
        {
            DeniedMessage = "Game server updates are switched on or off only in Peldedex Desktop and Local Web on this PC.",
        },
        new(PipeOperation.DuplicateGameServer, PipeClients.DesktopOnly, (h, call) => h.Servers.DuplicateGameServerAsync(call))
        {
            DeniedMessage = "Duplicating a server is available only in verified Peldedex Desktop on this PC.",
        },
        new(PipeOperation.RemoveGame, PipeClients.All, (h, call) => h.Servers.RemoveGameAsync(call)) { MayElevate = true },
        new(PipeOperation.RemoveBlockedServer, PipeClients.DesktopOnly, (h, call) => h.Servers.RemoveBlockedServerAsync(call))
        {
            DeniedMessage = "Removing a server Peldedex can't run is available only in verified Peldedex Desktop on this PC.",
        },
        new(PipeOperation.RenameServer, PipeClients.DesktopAndWeb, (h, call) => h.Servers.RenameServerAsync(call))
        {
            DeniedMessage = "Renaming a server is available only in Peldedex Desktop and Local Web.",
        },
        new(PipeOperation.GetPlayerWarningStatus, PipeClients.DesktopAndWeb, (h, call) => h.Servers.GetPlayerWarningStatusAsync(call))
        {
            DeniedMessage = "In-game warnings and player messages are available only in Peldedex Desktop and Local Web.",
        },
        new(PipeOperation.SavePlayerWarningSettings, PipeClients.DesktopAndWeb, (h, call) => h.Servers.SavePlayerWarningSettingsAsync(call))
        {
            DeniedMessage = "In-game warnings and player messages are available only in Peldedex Desktop and Local Web.",
        },
        new(PipeOperation.SendPlayerMessage, PipeClients.DesktopAndWeb, (h, call) => h.Servers.SendPlayerMessageAsync(call))
        {
            DeniedMessage = "In-game warnings and player messages are available only in Peldedex Desktop and Local Web.",
        },
    ];
}
