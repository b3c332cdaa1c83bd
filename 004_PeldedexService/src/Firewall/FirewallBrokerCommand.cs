/*
 * Runs the administrator side of the firewall broker. After checking its own elevation, it
 * connects to the Service's authorization pipe and records which Service process answered. It then
 * serves one-byte commands on that pipe until the pipe closes, the host cancels, or that Service
 * exits. Profile apply or removal and scheduled-task changes each take a 17-byte request and get
 * one status response. Temporary endpoint requests take a JSON manifest and hold a firewall lease
 * until a close marker or the lease deadline. Before each privileged step, the pipe's server is
 * checked again against the Service recorded at connect time.
 */
using System.IO.Pipes;
using System.Security.Principal;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Core.WindowsIntegration;
using Peldedex.Service.Hosting;
using Peldedex.Service.RemotePortal;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Firewall;

/// <summary>
/// Short-lived administrator process. It authenticates the Service on its named pipe,
/// then runs one trusted profile apply or removal at a time through Windows Firewall.
/// </summary>
internal sealed class FirewallBrokerCommand
{
    private readonly PeldedexPaths paths;
    private readonly FirewallCommand firewallCommand;
    private readonly TemporaryEndpointHelperCommand temporaryEndpointCommand;
    private readonly ILogger<FirewallBrokerCommand> logger;
    private readonly IElevatedBrokerTaskScheduler taskScheduler;

    public FirewallBrokerCommand(
        PeldedexPaths paths,
        FirewallCommand firewallCommand,
        TemporaryEndpointHelperCommand temporaryEndpointCommand,
        ILogger<FirewallBrokerCommand> logger,
        IElevatedBrokerTaskScheduler? taskScheduler = null)
    {
        this.paths = paths;
        this.firewallCommand = firewallCommand;
        this.temporaryEndpointCommand = temporaryEndpointCommand;
        this.logger = logger;
        // When no scheduler is supplied, the field stays null, and register or unregister requests
        // then fail with an InvalidOperationException whose message is returned to the Service.
        this.taskScheduler = taskScheduler!;
    }

    public async Task<int> ExecuteAsync(string authorizationPipeName, CancellationToken cancellationToken)
    {
        // Checked before any pipe work, so a non-elevated process throws without connecting.
        EnsureAdministrator();
        NamedPipePeerProcessIdentity? authorizedService = null;
        // The callback records the pipe server's identity while connecting; if it never assigns,
        // the check below rejects the connection.
        using var pipe = await ElevationAuthorizationPipe.ConnectAndReceiveAuthorizationAsync(
            authorizationPipeName,
            connected => authorizedService = NamedPipePeerIdentity.RequireServiceServer(connected, paths),
            cancellationToken).ConfigureAwait(false);
        if (authorizedService is null)
        {
            throw new UnauthorizedAccessException("The firewall broker did not authenticate its authorizing Service process.");
        }
        // The Service is watched by its process id together with its start time; checked throws
        // OverflowException for an id above int.MaxValue.
        using var serviceExit = PeerProcessExitWatch.Start(checked((int)authorizedService.ProcessId), authorizedService.StartedAtUtc.UtcDateTime);
        // Reads that use this token stop on either host cancellation or Service exit.
        using var whileServiceRuns = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, serviceExit.Exited);
        var request = new byte[FirewallBrokerProtocol.RequestBytes];
        while (!cancellationToken.IsCancellationRequested)
        {
            int first;
            try
            {
                // Only the command byte is read first, because a temporary endpoint request is
                // followed by a variable-length manifest rather than the fixed 16 bytes.
                first = await pipe.ReadAsync(request.AsMemory(0, 1), whileServiceRuns.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (serviceExit.HasExited && !cancellationToken.IsCancellationRequested)
            {
                // The pipe handle alone is not a liveness detector; exit as soon as the
                // authenticated Service process disappears.
                logger.LogInformation("The Peldedex Service that authorized this firewall broker has exited; the broker is closing");
                return 0;
            }
            // A zero-byte read means the Service closed its end of the pipe; both that and the
            // Close byte end the broker normally.
            if (first == 0 || request[0] == FirewallBrokerProtocol.Close) return 0;
            if (request[0] == FirewallBrokerProtocol.OpenTemporaryEndpoints)
            {
                // A false result means the connection cannot continue (end of stream, Service
                // exit, failed endpoint removal or an undeliverable reply after ready), so the
                // broker exits.
                if (!await ExecuteTemporaryEndpointTransactionAsync(pipe, authorizedService, whileServiceRuns.Token).ConfigureAwait(false))
                {
                    return 0;
                }
                continue;
            }
            // Every other command is a fixed 17-byte request: the command byte plus a 16-byte
            // Guid, read here into bytes 1 to 16.
            await FirewallBrokerProtocol.ReadExactlyAsync(pipe, request.AsMemory(1), cancellationToken).ConfigureAwait(false);
            // Register and unregister requests carry these 16 bytes too but ignore the Guid.
            var profileId = new Guid(request.AsSpan(1, 16));
            var succeeded = false;
            string responseMessage;
            if (request[0] is FirewallBrokerProtocol.RegisterElevationTask or FirewallBrokerProtocol.UnregisterElevationTask)
            {
                // The pipe's server is resolved again and must be the same process authenticated
                // at connect time before the scheduled task is changed.
                NamedPipePeerIdentity.RequireSameServiceProcess(
                    authorizedService,
                    NamedPipePeerIdentity.RequireServiceServer(pipe, paths));
                var register = request[0] == FirewallBrokerProtocol.RegisterElevationTask;
                try
                {
                    if (taskScheduler is null) throw new InvalidOperationException("This broker has no Task Scheduler access.");
                    if (register) taskScheduler.Register(); else taskScheduler.Unregister();
                    succeeded = true;
                    responseMessage = register
                        ? "Registered the Peldedex firewall helper task. From the next Peldedex session on, the helper starts without a prompt."
                        : "Removed the Peldedex firewall helper task. Windows asks for approval once per Peldedex session again.";
                }
                catch (Exception exception)
                {
                    logger.LogWarning(
                        "Elevated firewall broker could not {Action} the scheduled task ({ExceptionType})",
                        register ? "register" : "remove",
                        exception.GetType().Name);
                    responseMessage = SanitizeFailure(exception);
                }
                // Replies use CancellationToken.None so the outcome of work already done is still
                // written if cancellation arrives meanwhile.
                await FirewallBrokerProtocol.WriteResponseAsync(pipe, succeeded, responseMessage, CancellationToken.None).ConfigureAwait(false);
                continue;
            }
            // An empty Guid, or an unknown command byte in ToMode, throws out of ExecuteAsync
            // instead of being answered, which ends the broker.
            if (profileId == Guid.Empty) throw new InvalidDataException("The firewall broker profile identity is invalid.");
            var mode = FirewallBrokerProtocol.ToMode(request[0]);
            // Each request gets its own hard wall-clock limit; work still running at the deadline
            // terminates this elevated process.
            using var lifetimeLimit = ElevatedHelperWatchdog.Start(FirewallCommand.MaximumHelperLifetime);
            var eachRequestPeer = NamedPipePeerIdentity.RequireServiceServer(pipe, paths);
            NamedPipePeerIdentity.RequireSameServiceProcess(authorizedService, eachRequestPeer);
            try
            {
                // The transaction ignores cancellation, so a Service exit mid-transaction does not
                // interrupt it; only the watchdog bounds its duration.
                await firewallCommand.ExecuteAuthorizedAsync(mode, profileId, CancellationToken.None).ConfigureAwait(false);
                succeeded = true;
                responseMessage = "Windows Firewall transaction completed and was verified.";
            }
            catch (Exception exception)
            {
                logger.LogWarning("Elevated firewall broker transaction failed for profile {ProfileId} ({ExceptionType})",
                    profileId, exception.GetType().Name);
                responseMessage = SanitizeFailure(exception);
            }
            await FirewallBrokerProtocol.WriteResponseAsync(pipe, succeeded, responseMessage, CancellationToken.None).ConfigureAwait(false);
        }
        // Reached when the host cancels between requests.
        return 0;
    }


    /// <summary>
    /// Returns true when the broker may read its next command and false when it should exit,
    /// including when removing the endpoints failed.
    /// </summary>
    private async Task<bool> ExecuteTemporaryEndpointTransactionAsync(NamedPipeClientStream pipe,
        NamedPipePeerProcessIdentity authorizedService, CancellationToken cancellationToken)
    {
        TemporaryEndpointLeaseManifest manifest;
        try
        {
            manifest = await TemporaryEndpointHelperCommand.ReadManifestAsync(pipe, cancellationToken).ConfigureAwait(false);
            // A malformed manifest is answered with a failure and the broker keeps serving, since
            // nothing was opened yet.
            TemporaryEndpointHelperCommand.ValidateManifestShape(manifest);
        }
        catch (Exception exception)
        {
            await FirewallBrokerProtocol.WriteResponseAsync(pipe, false, SanitizeTemporaryFailure(exception), CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        // The host either closes the temporary transaction or its lease deadline removes the endpoints.
        using var lifetimeLimit = ElevatedHelperWatchdog.Start(TemporaryEndpointHelperCommand.MaximumHelperLifetime);
        // As with profile requests, the pipe's server must still be the Service authenticated at
        // connect time.
        var eachRequestPeer = NamedPipePeerIdentity.RequireServiceServer(pipe, paths);
        NamedPipePeerIdentity.RequireSameServiceProcess(authorizedService, eachRequestPeer);
        // The path of Peldedex.Service.exe in the running application's base directory, passed to
        // the lease opener.
        var servicePath = Path.Combine(AppContext.BaseDirectory, "Peldedex.Service.exe");
        // Set back to null after every disposal, so the catch block removes only endpoints that
        // are still open.
        IAsyncDisposable? lease = null;
        // Decides in the catch block whether a failure reply that cannot be written ends the
        // broker quietly or propagates.
        var readyWasSent = false;
        try
        {
            lease = await temporaryEndpointCommand.OpenAuthorizedAsync(manifest, servicePath, CancellationToken.None).ConfigureAwait(false);
            await FirewallBrokerProtocol.WriteResponseAsync(pipe, true, "Exact temporary external endpoints are ready.", CancellationToken.None).ConfigureAwait(false);
            readyWasSent = true;
            var close = new byte[1];
            var leaseExpired = false;
            using (var leaseDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The wait for the close marker is bounded by the manifest's lease: with
                // LeaseSeconds of 30, the read is cancelled 30 seconds after the ready reply if no
                // byte arrives.
                leaseDeadline.CancelAfter(TimeSpan.FromSeconds(manifest.LeaseSeconds));
                try
                {
                    // End of stream while the lease is open removes the endpoints and ends the
                    // broker.
                    if (await pipe.ReadAsync(close, leaseDeadline.Token).ConfigureAwait(false) == 0)
                    {
                        await lease.DisposeAsync().ConfigureAwait(false);
                        lease = null;
                        return false;
                    }
                }
                catch (OperationCanceledException) when (leaseDeadline.IsCancellationRequested)
                {
                    // Cancelling the outer token also cancels this linked source, so this flag is
                    // set on Service exit too; the check below separates the two cases.
                    leaseExpired = true;
                }
            }
            // Service exit or host cancellation takes precedence over expiry: the lease is removed
            // and the broker exits.
            if (cancellationToken.IsCancellationRequested)
            {
                await lease.DisposeAsync().ConfigureAwait(false);
                lease = null;
                return false;
            }
            // After expiry the endpoints are removed at once, but the broker still waits, without
            // a deadline, for the host's close byte so requests and replies stay in step.
            if (leaseExpired)
            {
                await lease.DisposeAsync().ConfigureAwait(false);
                lease = null;
                if (await pipe.ReadAsync(close, cancellationToken).ConfigureAwait(false) == 0)
                {
                    return false;
                }
            }
            // Any byte other than the close marker is a protocol error; the catch block removes
            // the lease and replies with a failure.
            if (close[0] != FirewallBrokerProtocol.CloseTemporaryEndpoints)
            {
                throw new InvalidDataException("The temporary endpoint transaction close marker is invalid.");
            }
            // Null here when expiry already removed the endpoints.
            if (lease is not null)
            {
                await lease.DisposeAsync().ConfigureAwait(false);
                lease = null;
            }
            await FirewallBrokerProtocol.WriteResponseAsync(pipe, true, "Exact temporary external endpoints were closed and verified.", CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception)
        {
            // A failure while removing the lease is kept and reported together with the original
            // exception as an AggregateException, which maps to the generic temporary failure
            // message.
            Exception? cleanupFailure = null;
            if (lease is not null)
            {
                try { await lease.DisposeAsync().ConfigureAwait(false); }
                catch (Exception deferredCleanupFailure) { cleanupFailure = deferredCleanupFailure; }
            }
            logger.LogWarning("Elevated firewall broker temporary endpoint transaction failed ({ExceptionType})",
                exception.GetType().Name);
            var failure = cleanupFailure is null ? exception : new AggregateException(exception, cleanupFailure);
            try
            {
                // If this write fails before any ready reply was sent, the exception propagates
                // and ends ExecuteAsync.
                await FirewallBrokerProtocol.WriteResponseAsync(pipe, false, SanitizeTemporaryFailure(failure), CancellationToken.None).ConfigureAwait(false);
            }
            catch when (readyWasSent)
            {
                // A ready response was already sent; when the failure response cannot be delivered
                // the connection is unusable, so the broker exits.
                return false;
            }
            // The broker continues only if no endpoints could have been left open; a failed
            // removal ends it.
            return cleanupFailure is null;
        }
    }


    /// <summary>Maps a failure to a bounded, stable response message.</summary>
    private static string SanitizeFailure(Exception exception) => exception switch
    {
        KeyNotFoundException => "The requested server profile no longer exists.",
        FileNotFoundException => "A trusted game executable is missing. Repair the package installation and try again.",
        UnauthorizedAccessException => "Windows denied the exact firewall transaction.",
        InvalidDataException => "The saved server profile no longer matches its trusted package definition.",
        InvalidOperationException invalid => invalid.Message,
        _ => "The exact Windows Firewall transaction failed; review the local Peldedex Service log."
    };

    /// <summary>
    /// Arms are tested in order. An ObjectDisposedException, being an InvalidOperationException,
    /// passes its own message through in both mappers.
    /// </summary>
    private static string SanitizeTemporaryFailure(Exception exception) => exception switch
    {
        KeyNotFoundException => "The requested server profile no longer exists.",
        UnauthorizedAccessException => "Windows denied the exact temporary firewall transaction.",
        InvalidDataException => "The temporary endpoint request no longer matches its trusted package definition.",
        InvalidOperationException invalid => invalid.Message,
        _ => "The exact temporary endpoint transaction failed; review the local Peldedex Service log."
    };

    /// <summary>
    /// Checks whether the current process token is in the Administrators role; under UAC that holds
    /// only for an elevated token.
    /// </summary>
    private static void EnsureAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
        {
            throw new UnauthorizedAccessException("The Windows Firewall broker requires administrator approval.");
        }
    }
}
