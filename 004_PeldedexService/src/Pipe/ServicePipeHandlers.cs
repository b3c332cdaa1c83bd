/*
 * Serves the Service-level pipe operations: a liveness ping, the compatibility handshake,
 * forwarding of compatible calls, and the shutdown requests. The static Operations table binds
 * each operation to a handler on this instance. Every accepted shutdown goes through
 * TerminalShutdownCoordinator, which is built with RunTerminalTransactionAsync as its work. That
 * method prepares and commits the supervisor and the installation coordinator for the chosen mode,
 * then schedules a single application stop. The legacy shutdown operation is refused on every
 * call.
 */
using Peldedex.Core.IO;
using Peldedex.Core.Ipc;
using Peldedex.Service.Hosting;
using ServiceHost = Peldedex.Service.Hosting.NamedPipeService;
using Peldedex.Service.Activity;
using Peldedex.Service.Supervisor;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Pipe;

internal sealed class ServicePipeHandlers
{
    private readonly PipeHandlerContext context;
    private readonly Guid serviceInstanceId;
    private readonly Func<PipeCall, Task<PipeResponse>> executeCompatible;
    /// <summary>
    /// Holds 0 until the first successful transaction schedules the stop, then 1. It is changed
    /// only through Interlocked, so concurrent transactions cannot schedule StopApplication twice.
    /// </summary>
    private int applicationStopScheduled;

    internal ServicePipeHandlers(
        PipeHandlerContext context, CompatibleOperationAdmissionGate admission,
        Guid serviceInstanceId, Func<PipeCall, Task<PipeResponse>> executeCompatible)
    {
        this.context = context;
        this.serviceInstanceId = serviceInstanceId;
        this.executeCompatible = executeCompatible;
        // The coordinator is handed RunTerminalTransactionAsync as the callback that does the real
        // shutdown work. Callers reach it through ExecuteTerminalTransactionAsync.
        TerminalShutdown = new TerminalShutdownCoordinator(admission, RunTerminalTransactionAsync);
    }

    internal TerminalShutdownCoordinator TerminalShutdown { get; }

    private PipeResponse Ping(PipeCall call) =>
        PipeResponse.Succeeded(call.RequestId,
            new PingResult(PipeHandlerContext.GetServiceVersion(), DateTimeOffset.UtcNow));

    /// <summary>
    /// Clients are accepted only at contract revision 55. ShutdownServiceForReplacementAsync checks
    /// the same number, so change both together.
    /// </summary>
    private PipeResponse GetProtocolCompatibility(PipeCall call) =>
        PipeResponse.Succeeded(call.RequestId, new PipeCompatibilityResult
        {
            ServiceVersion = PipeHandlerContext.GetServiceVersion(),
            PipeSchemaVersion = 1,
            MinimumClientContractRevision = 55,
            MaximumClientContractRevision = 55,
            ServicePortableRootPath = context.Paths.RootDirectory,
            ServiceInstanceId = serviceInstanceId
        });

    private async Task<PipeResponse> ShutdownServiceAsync(PipeCall call)
    {
        // The awaited completed task only makes the method async. A cancelled call then surfaces
        // as a cancellation instead of the VersionMismatch failure.
        await Task.CompletedTask.ConfigureAwait(false);
        call.CancellationToken.ThrowIfCancellationRequested();
        return PipeResponse.Failed(call.RequestId, PipeErrorCode.VersionMismatch,
            "This newer Peldedex.Service refuses the legacy shutdown operation. Use a matching Peldedex Desktop to close or update Peldedex.");
    }

    private async Task<PipeResponse> ShutdownAsync(PipeCall call, ServiceHost.TerminalShutdownMode mode)
    {
        await ExecuteTerminalTransactionAsync(mode).ConfigureAwait(false);
        return PipeResponse.Succeeded(call.RequestId);
    }

    private async Task<PipeResponse> ShutdownServiceForReplacementAsync(PipeCall call)
    {
        var request = call.Request;
        var payload = request.GetRequiredPayload<ShutdownServiceForReplacementPayload>();

        var serviceVersion = PipeHandlerContext.GetServiceVersion();
        // All six conditions must hold. The requesting Desktop version and the expected version
        // must both equal the running version after normalization. The contract revision must be
        // 55. The instance id must be this run's id. The expected root must be this Service's
        // root. The requesting root must differ from it. Any single mismatch returns AccessDenied,
        // and no shutdown work starts.
        if (!VersionsEqual(payload.RequestingDesktopVersion, serviceVersion)
            || !VersionsEqual(payload.ExpectedServiceVersion, serviceVersion)
            || payload.ExpectedServiceContractRevision != 55
            || payload.ExpectedServiceInstanceId != serviceInstanceId
            || !PathSafety.PathsEqual(payload.ExpectedServicePortableRootPath, context.Paths.RootDirectory)
            || PathSafety.PathsEqual(payload.RequestingPortableRootPath, context.Paths.RootDirectory))
        {
            return PipeResponse.Failed(request.RequestId, PipeErrorCode.AccessDenied,
                "The replacement request does not identify this exact same-version Service instance " +
                "from a distinct portable root. Service stayed open.");
        }

        await ExecuteTerminalTransactionAsync(ServiceHost.TerminalShutdownMode.ReplaceStoppedService).ConfigureAwait(false);
        return PipeResponse.Succeeded(request.RequestId);
    }

    private async Task ExecuteTerminalTransactionAsync(ServiceHost.TerminalShutdownMode requestedMode) =>
        await TerminalShutdown.ExecuteAsync(requestedMode).ConfigureAwait(false);

    /// <summary>
    /// Every call here passes CancellationToken.None, so cancelling the pipe call cannot interrupt
    /// the transaction partway through.
    /// </summary>
    private async Task RunTerminalTransactionAsync(ServiceHost.TerminalShutdownMode mode)
    {
        var supervisor = context.Supervisor;
        var installationCoordinator = context.InstallationCoordinator;
        var logger = context.Logger;
        try
        {
            switch (mode)
            {
                case ServiceHost.TerminalShutdownMode.StopGames:
                    // The supervisor preparation and the installation cancel-and-drain run at the
                    // same time. The commit step starts only after both finish. If either throws,
                    // WhenAll rethrows and the stop is never scheduled.
                    var beginShutdown = supervisor.PrepareToStopGamesAndShutdownAsync(CancellationToken.None);
                    var cancelInstallation = installationCoordinator.CancelAndDrainForServiceShutdownAsync(CancellationToken.None);
                    await Task.WhenAll(beginShutdown, cancelInstallation).ConfigureAwait(false);
                    await supervisor.StopAllGamesForShutdownAsync(CancellationToken.None).ConfigureAwait(false);
                    logger.LogInformation("Local operator requested full Peldedex.Service shutdown; all managed game processes are stopped");
                    break;
                case ServiceHost.TerminalShutdownMode.LeaveGamesRunningForUpdate:
                    var leaveRunning = supervisor.PrepareToLeaveGamesRunningForUpdateAsync(CancellationToken.None);
                    var cancelForUpdate = installationCoordinator.CancelAndDrainForServiceShutdownAsync(CancellationToken.None);
                    await Task.WhenAll(leaveRunning, cancelForUpdate).ConfigureAwait(false);
                    await supervisor.CommitLeaveGamesRunningForUpdateAsync(CancellationToken.None).ConfigureAwait(false);
                    logger.LogInformation("Local operator requested a same-root Service update handoff; verified game processes remain running");
                    break;
                case ServiceHost.TerminalShutdownMode.ReplaceStoppedService:
                    await CommitStoppedReplacementShutdownAsync().ConfigureAwait(false);
                    logger.LogInformation("A verified same-version Desktop from another portable root requested stopped-only Service replacement");
                    break;
                default:
                    throw new InvalidOperationException("The terminal operation is invalid.");
            }

            // Reached only when every step of the chosen mode completed. Any exception jumps to
            // the catch block, which skips the stop.
            ScheduleApplicationStop();
        }
        catch (Exception exception)
        {
            // Logs the refusal and rethrows, so the coordinator and the caller see the failure
            // while the host keeps running.
            logger.LogWarning(
                "Peldedex.Service shutdown ({Mode}) was refused and the Service stayed open: {Reason}",
                mode, exception.Message);
            throw;
        }
    }

    /// <summary>
    /// The installation side commits first. If the supervisor then refuses, CancelSafeShutdown
    /// undoes that commit before rethrowing, so the installation side is not left committed alone.
    /// </summary>
    private async Task CommitStoppedReplacementShutdownAsync()
    {
        await context.InstallationCoordinator.CommitSafeShutdownAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            await context.Supervisor.CommitSafeReplacementShutdownAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            context.InstallationCoordinator.CancelSafeShutdown();
            throw;
        }
    }

    private void ScheduleApplicationStop()
    {
        // The first caller swaps 0 to 1 and continues. Every later caller sees 1 and returns
        // without doing anything.
        if (Interlocked.Exchange(ref applicationStopScheduled, 1) != 0)
        {
            return;
        }

        var applicationLifetime = context.ApplicationLifetime;
        var processExit = ServiceExitWatchdog.ProcessExit;
        // The exit watchdog starts only when ServiceExitWatchdog.ProcessExit is set. It gets the
        // lifetime, the logger and the default deadline.
        if (processExit is not null)
        {
            ServiceExitWatchdog.Start(applicationLifetime, context.Logger,
                ServiceExitWatchdog.DefaultDeadline, processExit);
        }
        // StopApplication runs detached on the thread pool after a 200 ms delay. This method and
        // the calling handler therefore return before the stop is invoked.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromMilliseconds(200)).ConfigureAwait(false);
            applicationLifetime.StopApplication();
        });
    }

    /// <summary>
    /// Returns null when version, contract revision and portable root all match. Otherwise it
    /// returns a message built with one flag for each check that failed.
    /// </summary>
    internal static string? DescribeIncompatibleClient(
        ExecuteCompatiblePayload payload, string serviceVersion, string servicePortableRoot)
    {
        var versionMismatch = !VersionsEqual(payload.ClientVersion, serviceVersion);
        var revisionMismatch = !PipeCompatibility.SupportsClientRevision(payload.ClientContractRevision);
        var rootMismatch = !PathSafety.PathsEqual(payload.ClientPortableRootPath, servicePortableRoot);
        return !versionMismatch && !revisionMismatch && !rootMismatch ? null :
            PipeCompatibility.IncompatibleClientMessage(
                payload.ClientVersion, payload.ClientContractRevision, serviceVersion,
                versionMismatch, revisionMismatch, rootMismatch);
    }

    internal static bool VersionsEqual(string left, string right) =>
        string.Equals(NormalizeVersion(left), NormalizeVersion(right), StringComparison.OrdinalIgnoreCase);

    private static string NormalizeVersion(string version)
    {
        var value = version.Trim();
        if (value.StartsWith('v'))
        {
            value = value[1..];
        }

        return Version.TryParse(value, out var parsedVersion)
            ? parsedVersion.Build < 0 ? parsedVersion.ToString(2) : parsedVersion.ToString(3)
            : value;
    }

    /// <summary>
    /// Ping, the compatibility check and the legacy shutdown accept either session kind.
    /// ExecuteCompatible and the replacement shutdown require a direct session. ExecuteCompatible
    /// and all three working shutdown operations set UsesShutdownGuard to false.
    /// </summary>
    internal static IEnumerable<PipeOperationEntry> Operations { get; } =
    [
        new(PipeOperation.Ping, PipeClients.All,
            static (handlers, call) => Task.FromResult(handlers.Service.Ping(call)))
        { Session = PipeSession.Either },

        new(PipeOperation.GetProtocolCompatibility, PipeClients.All,
            static (handlers, call) => Task.FromResult(handlers.Service.GetProtocolCompatibility(call)))
        { Session = PipeSession.Either },

        new(PipeOperation.ShutdownService, PipeClients.All,
            static (handlers, call) => handlers.Service.ShutdownServiceAsync(call))
        { Session = PipeSession.Either },

        new(PipeOperation.ExecuteCompatible, PipeClients.All,
            static (handlers, call) => handlers.Service.executeCompatible(call))
        { Session = PipeSession.Direct, UsesShutdownGuard = false },

        new(PipeOperation.ShutdownServiceForReplacement, PipeClients.All,
            static (handlers, call) => handlers.Service.ShutdownServiceForReplacementAsync(call))
        { Session = PipeSession.Direct, UsesShutdownGuard = false },

        new(PipeOperation.ShutdownServiceForUpdate, PipeClients.All,
            static (handlers, call) => handlers.Service.ShutdownAsync(call, ServiceHost.TerminalShutdownMode.LeaveGamesRunningForUpdate))
        { UsesShutdownGuard = false },

        new(PipeOperation.ShutdownServiceAndGames, PipeClients.All,
            static (handlers, call) => handlers.Service.ShutdownAsync(call, ServiceHost.TerminalShutdownMode.StopGames))
        { UsesShutdownGuard = false }
    ];
}
