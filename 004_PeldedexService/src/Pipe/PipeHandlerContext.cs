/*
 * Holds the services that pipe request handlers use and wraps their work so that each operation
 * reports live progress, records an Activity item, or both. The constructor fills the core
 * services. The other properties stay null until assigned, and the Require accessors turn that
 * null into an InvalidOperationException. WithProgressAsync and WithServerProgressAsync open a
 * progress topic on OperationProgress, may begin an Activity item, and hand the callback one step
 * reporter feeding both. They close the step list as succeeded or failed from the result or the
 * exception, then rethrow. The Record methods only write Activity, and every failure path goes
 * through CompleteActivityExceptionAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Service.Activity;
using Peldedex.Service.Backups;
using Peldedex.Service.Diagnostics;
using Peldedex.Service.Firewall;
using Peldedex.Service.Games;
using Peldedex.Service.HostPower;
using Peldedex.Service.PeldedexSettings;
using Peldedex.Service.Hosting;
using Peldedex.Service.ManagedPorts;
using Peldedex.Service.Mods;
using Peldedex.Service.Notifications;
using Peldedex.Service.Packages;
using Peldedex.Service.RemotePortal;
using Peldedex.Service.SaveFolders;
using Peldedex.Service.Supervisor;
using Peldedex.Service.Updates;
using Peldedex.Service.UsageStatistics;
using Peldedex.Core.Persistence;
using Peldedex.Service.Licensing;
using Peldedex.Service.SteamCmd;
using Peldedex.Service.Edition;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Pipe;

/// <summary>
/// One instance is shared by the handlers, so the serialization gate and the progress registry
/// below are common to every request that goes through the same instance.
/// </summary>
internal sealed class PipeHandlerContext
{
    // In-memory broker for per-operation progress.
    internal OperationProgressRegistry OperationProgress { get; set; } = new();

    /// <summary>
    /// Only these services are set here; any property not assigned later stays null, which is why
    /// the optional ones are reached through the Require accessors.
    /// </summary>
    internal PipeHandlerContext(
        PeldedexPaths paths,
        GameServerSupervisor supervisor,
        CoreKeeperMigrationCoordinator migrationCoordinator,
        CoreKeeperBackupCoordinator backupCoordinator,
        CoreKeeperConnectionDiagnostics connectionDiagnostics,
        BuiltInGamePackageRegistry packageRegistry,
        SteamCmdInstallationCoordinator installationCoordinator,
        HostPowerCoordinator hostPowerCoordinator,
        PerformanceHistoryCoordinator performanceHistory,
        ServerManagementCoordinator serverManagement,
        PeldedexActivityStore activityStore,
        PeldedexActivityRecorder activityRecorder,
        IPeldedexUpdateChecker updateChecker,
        IHostApplicationLifetime applicationLifetime,
        ILogger<NamedPipeService> logger)
    {
        Paths = paths;
        Supervisor = supervisor;
        MigrationCoordinator = migrationCoordinator;
        BackupCoordinator = backupCoordinator;
        ConnectionDiagnostics = connectionDiagnostics;
        PackageRegistry = packageRegistry;
        InstallationCoordinator = installationCoordinator;
        HostPowerCoordinator = hostPowerCoordinator;
        PerformanceHistory = performanceHistory;
        ServerManagement = serverManagement;
        ActivityStore = activityStore;
        ActivityRecorder = activityRecorder;
        UpdateChecker = updateChecker;
        ApplicationLifetime = applicationLifetime;
        Logger = logger;
    }

    internal PeldedexPaths Paths { get; set; }

    internal GameServerSupervisor Supervisor { get; set; }

    internal CoreKeeperMigrationCoordinator MigrationCoordinator { get; set; }

    internal CoreKeeperBackupCoordinator BackupCoordinator { get; set; }

    internal CoreKeeperConnectionDiagnostics ConnectionDiagnostics { get; set; }

    internal BuiltInGamePackageRegistry PackageRegistry { get; set; }

    internal SteamCmdInstallationCoordinator InstallationCoordinator { get; set; }

    internal GamePackageMaintenanceCoordinator GameMaintenance { get; set; }

    internal HostPowerCoordinator HostPowerCoordinator { get; set; }

    internal PerformanceHistoryCoordinator PerformanceHistory { get; set; }

    internal ServerManagementCoordinator ServerManagement { get; set; }

    internal PeldedexActivityStore ActivityStore { get; set; }

    internal PeldedexActivityRecorder ActivityRecorder { get; set; }

    internal ServerFirewallCoordinator ServerFirewall { get; set; }

    internal IPeldedexUpdateChecker UpdateChecker { get; set; }

    internal RemotePortalCoordinator RemotePortal { get; set; }

    internal DiscordCoordinator Discord { get; set; }

    internal ManagedPortsCoordinator ManagedPorts { get; set; }

    internal FeedbackCoordinator Feedback { get; set; }

    internal FeedbackDiagnosticsCoordinator FeedbackDiagnostics { get; set; }

    internal ElevationApprovalCoordinator ElevationApproval { get; set; }

    internal OffsiteBackupCoordinator OffsiteBackups { get; set; }

    internal PeldedexSettingsBackupCoordinator PeldedexSettings { get; set; }

    internal WeeklyDigestCoordinator WeeklyDigest { get; set; }

    internal EmailNotificationChannel EmailChannel { get; set; }

    internal ServerModCoordinator ServerMods { get; set; }

    internal ActivityStopRegistry Stops { get; set; }

    internal SteamConsoleStore SteamConsoles { get; set; }

    internal PlayerWarningCoordinator PlayerWarnings { get; set; }

    internal ServerDuplicationCoordinator ServerDuplication { get; set; }

    internal WorldRollbackCoordinator WorldRollback { get; set; }

    internal UsageStatisticsCoordinator UsageStatistics { get; set; }

    internal DeveloperLogCoordinator DeveloperLog { get; set; }

    internal PeldedexEditionCoordinator Edition { get; set; }

    internal ILicenceCodeActivator LicenceActivator { get; set; }

    internal IHostApplicationLifetime ApplicationLifetime { get; set; }

    internal ILogger<NamedPipeService> Logger { get; set; }

    // The activity origin a change came from, by the kind of pipe client.
    internal static PeldedexActivityOrigin OriginFor(PipeClientKind clientKind)
    {
        // Desktop and Web map to their own origins; every other kind, including values outside the
        // enum, is recorded as coming from the service itself.
        return clientKind switch
        {
            PipeClientKind.Desktop => PeldedexActivityOrigin.Desktop,
            PipeClientKind.Web     => PeldedexActivityOrigin.Web,
            _                      => PeldedexActivityOrigin.Service,
        };
    }

    internal static string GetServiceVersion()
        => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown";

    /// <summary>
    /// Reads the version of the assembly that contains NamedPipeService; the fallback "current
    /// version" is worded to sit inside a sentence rather than stand alone.
    /// </summary>
    internal static string RunningPeldedexVersion()
        => typeof(NamedPipeService).Assembly.GetName().Version?.ToString(3) ?? "current version";

    /// <summary>
    /// Each Require accessor returns its property or throws InvalidOperationException; when that
    /// happens inside WithProgressAsync, the message reaches the client's step list verbatim,
    /// because that exception type is passed through.
    /// </summary>
    internal FeedbackCoordinator RequireFeedback()
        => Feedback ?? throw new InvalidOperationException("Feedback integration is unavailable.");

    internal FeedbackDiagnosticsCoordinator RequireFeedbackDiagnostics()
        => FeedbackDiagnostics ?? throw new InvalidOperationException("Private diagnostic submission is unavailable.");

    internal WorldRollbackCoordinator RequireWorldRollback()
        => WorldRollback ?? throw new InvalidOperationException("World rollback is unavailable in this isolated service host.");

    internal PlayerWarningCoordinator RequirePlayerWarnings()
        => PlayerWarnings ?? throw new InvalidOperationException("In-game warnings are unavailable in this isolated service host.");

    internal RemotePortalCoordinator RequireRemotePortal()
        => RemotePortal ?? throw new InvalidOperationException("Remote Portal integration is unavailable in this isolated service host.");

    internal ServerModCoordinator RequireServerMods()
        => ServerMods ?? throw new InvalidOperationException("Mod management is unavailable in this isolated service host.");

    internal ElevationApprovalCoordinator RequireElevationApproval()
        => ElevationApproval ?? throw new InvalidOperationException("Administrator approval control is unavailable in this isolated service host.");

    internal OffsiteBackupCoordinator RequireOffsiteBackups()
        => OffsiteBackups ?? throw new InvalidOperationException("Offsite backups are unavailable in this isolated service host.");

    internal ManagedPortsCoordinator RequireManagedPorts()
        => ManagedPorts ?? throw new InvalidOperationException("Managed Ports integration is unavailable in this isolated service host.");

    internal WeeklyDigestCoordinator RequireWeeklyDigest()
        => WeeklyDigest ?? throw new InvalidOperationException("The weekly digest is unavailable in this isolated service host.");

    internal EmailNotificationChannel RequireEmail()
        => EmailChannel ?? throw new InvalidOperationException("Email is unavailable in this isolated service host.");

    internal DiscordCoordinator RequireDiscord()
        => Discord ?? throw new InvalidOperationException("Discord integration is unavailable in this isolated service host.");

    internal ServerFirewallCoordinator RequireServerFirewall()
        => ServerFirewall ?? throw new InvalidOperationException("Windows Firewall inspection is unavailable in this isolated service host.");

    /// <summary>
    /// One permit in total: at most one serialized change runs at a time on this instance, while
    /// changes that are not serialized never touch the gate.
    /// </summary>
    private readonly SemaphoreSlim serializedChanges = new(1, 1);

    /// <summary>
    /// Releases the gate on dispose; it is only created after WaitAsync has returned, so each
    /// Release matches exactly one acquired permit.
    /// </summary>
    private sealed class SerializedTurn(SemaphoreSlim gate) : IDisposable
    {
        public void Dispose() => gate.Release();
    }

    // Broadcasts the operation's step list, runs it, and closes the topic.
    // topOutcome, topOutcomeStatus and completedDetails let the caller
    // derive the recorded outcome from the result; with recordActivity false
    // no Activity row is written at all.
    internal async System.Threading.Tasks.Task<T> WithProgressAsync<T>(
        PipeRequest request,
        PipeClientKind clientKind,
        ProgressedChange change,
        Func<IOperationSteps, System.Threading.Tasks.Task<T>> run,
        Func<T, string> topOutcome = null,
        Func<T, PeldedexActivityStatus> topOutcomeStatus = null,
        bool recordActivity = true,
        Func<T, string> completedDetails = null,
        bool serialized = false,
        bool exposeDetail = false)
    {
        // A serialized change waits for the one before it; the others run side by side.
        if (serialized) await serializedChanges.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        // Declared before the progress topic, so it is disposed after it: the gate is released
        // only once the step list has closed, and it is still released if Start or
        // BeginSystemAsync throws. The wait uses CancellationToken.None, so it cannot be
        // abandoned.
        using var serializedTurn = serialized ? new SerializedTurn(serializedChanges) : null;
        // The topic is keyed by the request id and the change's topic and is closed when this
        // method leaves, on success or failure alike.
        using var steps = OperationProgress.Start(
            request.RequestId, clientKind, change.Title, change.Steps, change.Topic);
        // With recordActivity false the activity stays null, and every later Activity step is
        // skipped by the null checks.
        var activity = recordActivity
            ? await ActivityRecorder.BeginSystemAsync(
                change.ActivityKind,
                change.ActivityTitle,
                // Not the 'completed' sentence: that claims certainty before the
                // work has been tried, and stays on screen if it is never
                // replaced because it failed or was interrupted.
                "Starting…",
                CancellationToken.None,
                OriginFor(clientKind)).ConfigureAwait(false)
            : null;

        // Sized from the same step list as the live topic, so step numbers reported by run mean
        // the same thing in both places.
        var activitySteps = activity is null ? null : new ActivityOperationSteps(ActivityRecorder, activity, change.Steps.Count);
        try
        {
            // Without an Activity item the callback reports to the live topic alone; otherwise the
            // composite forwards each report to both.
            var operationSteps = activitySteps is null ? (IOperationSteps)steps : new CompositeOperationSteps(steps, activitySteps);
            var result = await run(operationSteps).ConfigureAwait(false);
            // With no outcome selectors, a returned result always counts as success with the
            // change's completed message.
            if (topOutcome is null && topOutcomeStatus is null && completedDetails is null)
            {
                steps.Succeed();
                if (activitySteps is not null)
                    await ActivityRecorder.CompleteOperationAsync(
                        await activitySteps.FlushAsync().ConfigureAwait(false), change.CompletedMessage).ConfigureAwait(false);
            }
            else
            {
                // A missing selector falls back to the change's message or to Succeeded. Any other
                // status fails the step list with that message, yet the result is still returned
                // normally rather than thrown.
                var message = topOutcome?.Invoke(result) ?? change.CompletedMessage;
                var status = topOutcomeStatus?.Invoke(result) ?? PeldedexActivityStatus.Succeeded;
                if (status == PeldedexActivityStatus.Succeeded) steps.Succeed();
                else steps.Fail(message);
                if (activitySteps is not null)
                    await ActivityRecorder.CompleteOperationAsync(
                        await activitySteps.FlushAsync().ConfigureAwait(false), message, status, completedDetails?.Invoke(result)).ConfigureAwait(false);
            }
            return result;
        }
        catch (Exception exception)
        {
            // The Activity item is completed before the step list fails, so a client that sees the
            // failure can already find the recorded entry.
            if (activitySteps is not null)
                await CompleteActivityExceptionAsync(await activitySteps.FlushAsync().ConfigureAwait(false), exception).ConfigureAwait(false);
            // Arms are checked in order: cancellation wins even when exposeDetail is set. With
            // exposeDetail an IOException shows its own message; without it, the generic sentence.
            // A DHCP refusal shows only its public summary.
            steps.Fail(exception switch
            {
                OperationCanceledException => "The change was stopped before it finished.",
                _ when exposeDetail => exception.Message,
                DhcpReservationGuardException guard => guard.PublicSummary,
                InvalidOperationException or InvalidDataException => exception.Message,
                _ => "The change could not complete. Peldedex Activity has the details.",
            });
            // The original exception still reaches the calling handler; this method only records
            // and reports it.
            throw;
        }
    }

    // Server-scoped counterpart to RecordActivityAsync: the broker owns both the
    // Activity row and the live-progress topic, and cannot report success unless
    // run actually returns success.
    internal async System.Threading.Tasks.Task<PipeResponse> WithServerProgressAsync(
        PipeRequest request,
        PipeClientKind clientKind,
        ServerProfile profile,
        PeldedexActivityOperation kind,
        string title,
        IReadOnlyList<string> labels,
        string topicKind,
        Func<PeldedexActivityItem, IOperationSteps, Func<System.Threading.Tasks.Task<PeldedexActivityItem>>, System.Threading.Tasks.Task<PipeResponse>> run,
        System.Threading.CancellationToken cancellationToken,
        Guid? progressProfileId = null)
    {
        // An Activity item is begun only when a profile is given. The topic needs either the
        // profile's id or progressProfileId; with neither, InvalidOperationException is thrown
        // before any progress starts.
        var activity = profile is null ? null : await ActivityRecorder.BeginAsync(profile, kind, cancellationToken).ConfigureAwait(false);
        using var steps = OperationProgress.Start(
            request.RequestId,
            clientKind,
            title,
            labels,
            OperationProgressTopics.ForServer(topicKind, profile?.Id ?? progressProfileId ?? throw new InvalidOperationException()));
        // Sized from labels so that the Activity steps line up with the live step list.
        var activitySteps = activity is null ? null : new ActivityOperationSteps(ActivityRecorder, activity, labels.Count);
        try
        {
            var operationSteps = activitySteps is null ? (IOperationSteps)steps : new CompositeOperationSteps(steps, activitySteps);
            // With no profile the first argument is null, and the flush callback throws
            // InvalidOperationException because there is no item to flush. On success this method
            // never completes the Activity item itself; that is left to run, which receives it.
            var response = await run(
                activity!,
                operationSteps,
                () => (activitySteps ?? throw new InvalidOperationException()).FlushAsync()).ConfigureAwait(false);
            // A call can report failure through its own Success flag without
            // throwing, so the step list closes on that flag rather than
            // always succeeding.
            if (response.Success) steps.Succeed(); else steps.Fail(response.Error?.Message ?? string.Empty);
            // A response whose Success flag is false is still returned, not thrown; only the step
            // list records the failure.
            return response;
        }
        catch (Exception exception)
        {
            // With an Activity item the step list shows the recorder's own exception message, so
            // the live list and the Activity entry agree.
            if (activitySteps is not null)
            {
                await CompleteActivityExceptionAsync(await activitySteps.FlushAsync().ConfigureAwait(false), exception).ConfigureAwait(false);
                steps.Fail(PeldedexActivityRecorder.ExceptionMessage(activity, exception));
            }
            else
            {
                // Without an item, only the listed exception types show their message; any other
                // type shows the generic text pointing at the local log.
                steps.Fail(exception switch
                {
                    ArgumentException or InvalidDataException or KeyNotFoundException or FileNotFoundException or InvalidOperationException or NotSupportedException => exception.Message,
                    _ => "The operation failed. See the local Peldedex service log for details.",
                });
            }
            throw;
        }
    }

    /// <summary>
    /// The profile is loaded before the Activity item is begun; if either call fails, nothing is
    /// recorded and the exception simply propagates. The complete callback decides how the item is
    /// finished. An exception thrown by complete lands in the same catch as one from operation.
    /// </summary>
    internal async Task<PipeResponse> RecordActivityAsync<TResult>(PipeRequest request, Guid profileId, PeldedexActivityOperation operationKind, Func<System.Threading.Tasks.Task<TResult>> operation, Func<PeldedexActivityItem, TResult, System.Threading.Tasks.Task> complete, CancellationToken cancellationToken)
    {
        // Looks up the profile by id so the Activity item is recorded against it.
        var profile = await Supervisor.GetProfileAsync(profileId, cancellationToken).ConfigureAwait(false);
        var activity = await ActivityRecorder.BeginAsync(profile, operationKind, cancellationToken).ConfigureAwait(false);
        try
        {
            // The callback's result is returned inside the successful response unchanged.
            var result = await operation().ConfigureAwait(false);
            await complete(activity, result).ConfigureAwait(false);
            return PipeResponse.Succeeded(request.RequestId, result);
        }
        catch (Exception exception)
        {
            await CompleteActivityExceptionAsync(activity, exception).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Unlike RecordActivityAsync, this method completes the item itself, always as Succeeded, with
    /// completedMessage and the optional detail built from the profile and the result.
    /// </summary>
    internal async Task<PipeResponse> RecordProfileActivityAsync<TResult>(PipeRequest request, Guid profileId, PeldedexActivityOperation operationKind, PeldedexActivityOrigin origin, Func<System.Threading.Tasks.Task<TResult>> operation, Func<TResult, string> completedMessage, CancellationToken cancellationToken, Func<ServerProfile, TResult, string> detail = null)
    {
        var profile = await Supervisor.GetProfileAsync(profileId, cancellationToken).ConfigureAwait(false);
        var activity = await ActivityRecorder.BeginAsync(profile, operationKind, cancellationToken, origin).ConfigureAwait(false);
        // Starting a migration or the current world may link save folders;
        // those steps are recorded on this same Activity row.
        var linkSteps = operationKind is PeldedexActivityOperation.ServerStart
            ? new ActivityOperationSteps(ActivityRecorder, activity, 4) : null;
        // Any link lines collected while the scope is open are read back when the item is
        // completed; for operations other than ServerStart the scope is given null steps.
        using var linkScope = SaveFolderLinkScope.Begin(linkSteps);
        try
        {
            var result = await operation().ConfigureAwait(false);
            // The link steps are flushed first, so the item being completed carries them; the same
            // happens on failure before the exception is recorded.
            if (linkSteps is not null) activity = await linkSteps.FlushAsync().ConfigureAwait(false);
            // Link lines collected in the scope are appended after the operation's own detail
            // text.
            await ActivityRecorder.CompleteOperationAsync(activity, completedMessage(result), PeldedexActivityStatus.Succeeded, WithLinkLines(detail?.Invoke(profile, result), linkScope.Lines())).ConfigureAwait(false);
            return PipeResponse.Succeeded(request.RequestId, result);
        }
        catch (Exception exception)
        {
            if (linkSteps is not null) activity = await linkSteps.FlushAsync().ConfigureAwait(false);
            await CompleteActivityExceptionAsync(activity, exception).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// With no link lines the detail passes through unchanged, even if it is null; otherwise the
    /// detail comes first, then each link line in order, so one detail and two link lines give
    /// three entries.
    /// </summary>
    private static string WithLinkLines(string details, IReadOnlyList<string> linkLines)
        => linkLines.Count == 0 ? details : ActivityDetailText.Lines([details, .. linkLines]);

    // For an operation that has no server profile to record against.
    internal async Task<PipeResponse> RecordSystemActivityAsync<TResult>(PipeRequest request, PeldedexActivityOperation operationKind, string title, string startMessage, PeldedexActivityOrigin origin, Func<System.Threading.Tasks.Task<TResult>> operation, Func<TResult, string> completedMessage, CancellationToken cancellationToken, Func<TResult, PeldedexActivityStatus> selectStatus = null, Func<TResult, string> detail = null)
    {
        // There is no profile lookup; title and startMessage describe the item directly.
        var activity = await ActivityRecorder.BeginSystemAsync(operationKind, title, startMessage, cancellationToken, origin).ConfigureAwait(false);
        try
        {
            var result = await operation().ConfigureAwait(false);
            // selectStatus can record a returned result as something other than Succeeded, but the
            // pipe response is still built as a success.
            await ActivityRecorder.CompleteOperationAsync(activity, completedMessage(result), selectStatus?.Invoke(result) ?? PeldedexActivityStatus.Succeeded, detail?.Invoke(result)).ConfigureAwait(false);
            return PipeResponse.Succeeded(request.RequestId, result);
        }
        catch (Exception exception)
        {
            await CompleteActivityExceptionAsync(activity, exception).ConfigureAwait(false);
            throw;
        }
    }

    // An ordinary failure records a category-level summary - the precise reason
    // is in the diagnostic log.
    internal async System.Threading.Tasks.Task CompleteActivityExceptionAsync(PeldedexActivityItem activity, Exception exception)
    {
        // A DHCP reservation refusal logs its public summary instead of the
        // exception itself.
        if (exception is DhcpReservationGuardException refusal)
        {
            // The refusal is logged without the exception object, so only its public summary, not
            // a stack trace, reaches the log.
            Logger.LogError("Activity operation {Operation} stopped: {Summary}", activity.Operation, refusal.PublicSummary);
            await ActivityRecorder.CompleteExceptionAsync(activity, refusal).ConfigureAwait(false);
            return;
        }
        // Every other exception is logged in full along with the operation and the profile id,
        // then handed to the recorder.
        Logger.LogError(exception, "Activity operation {Operation} for profile {ProfileId} failed", activity.Operation, activity.ProfileId);
        await ActivityRecorder.CompleteExceptionAsync(activity, exception).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs after the world itself is restored and returns a copy of result with the settings
    /// outcome filled in. A settings problem never undoes the world restore; it is reported through
    /// SettingsProblem.
    /// </summary>
    internal async Task<RestoreServerBackupResult> ApplyRestoredSettingsAsync(
        Guid profileId,
        string backupId,
        bool restoreSettings,
        RestoreServerBackupResult result,
        CancellationToken cancellationToken,
        IOperationSteps steps = null)
    {
        // Reported as step 5 from the zero-based RestoreSteps[4], and before the restoreSettings
        // check, so the step appears even when settings are skipped.
        steps?.Report(5, CoreKeeperBackupCoordinator.RestoreSteps[4]);
        if (!restoreSettings) return result;
        try
        {
            // A backup without a settings snapshot is not an error; it yields a result with
            // SettingsRestored false and a message.
            var snapshot = await BackupCoordinator.Settings.ReadAsync(profileId, backupId, cancellationToken).ConfigureAwait(false);
            if (snapshot is null) return result with { SettingsRestored = false, SettingsProblem = "This backup has no saved server settings." };
            var current = await ServerManagement.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
            // Package ids are compared ignoring case, so settings saved for another game are
            // refused rather than applied.
            if (!string.Equals(snapshot.Profile.Package.PackageId, current.Package.PackageId, StringComparison.OrdinalIgnoreCase))
                return result with { SettingsRestored = false, SettingsProblem = "The saved settings belong to a different game." };
            // The values are computed from the snapshot against the current settings. Nothing is
            // saved when that list is empty, yet SettingsRestored is still true.
            var values = BackupPipeHandlers.RestorableSettings(snapshot.Profile, current.Settings);
            if (values.Count > 0) await ServerManagement.SaveAsync(new SaveServerSettingsPayload(profileId, values), cancellationToken).ConfigureAwait(false);
            return result with { SettingsRestored = true };
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or ArgumentException or IOException)
        {
            // Only the exception type name is logged for these four kinds. Any other exception
            // type escapes this method and reaches the caller.
            Logger.LogWarning("Restored settings could not be applied for profile {ProfileId} ({FailureType})", profileId, exception.GetType().Name);
            return result with { SettingsRestored = false, SettingsProblem = "The world was restored, but the saved server settings could not be applied." };
        }
    }
}
