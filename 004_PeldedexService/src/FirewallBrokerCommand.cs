/*
 * Runs the elevated side of a request-response protocol over a named pipe. It first confirms the
 * process holds the Administrator role, then connects to the Service's authorization pipe and
 * records the identity of the server process that authorized it. It then serves requests that each
 * begin with a one-byte opcode, until the caller stops, the pipe ends or cancellation is
 * requested. Persistent firewall transactions go to FirewallCommand, scheduled-task registration
 * to IElevatedBrokerTaskScheduler, and temporary endpoint leases to
 * TemporaryEndpointHelperCommand. Before each privileged action the pipe's server is checked again
 * against the identity captured at connect time, and outcomes go back through
 * FirewallBrokerProtocol.WriteResponseAsync as sanitized text.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Principal;
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Processes;
using Peldedex.Core.WindowsIntegration;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

internal sealed class FirewallBrokerCommand
{
    private readonly PeldedexPaths _paths;
    private readonly FirewallCommand _firewallCommand;
    private readonly TemporaryEndpointHelperCommand _temporaryEndpointCommand;
    private readonly ILogger<FirewallBrokerCommand> _logger;
    /// <summary>
    /// Optional; when it is null, opcodes 82 and 85 fail with an InvalidOperationException whose
    /// message is returned to the caller unchanged.
    /// </summary>
    private readonly IElevatedBrokerTaskScheduler? _taskScheduler;

    public FirewallBrokerCommand(
        PeldedexPaths paths,
        FirewallCommand firewallCommand,
        TemporaryEndpointHelperCommand temporaryEndpointCommand,
        ILogger<FirewallBrokerCommand> logger,
        IElevatedBrokerTaskScheduler? taskScheduler = null)
    {
        _paths = paths;
        _firewallCommand = firewallCommand;
        _temporaryEndpointCommand = temporaryEndpointCommand;
        _logger = logger;
        _taskScheduler = taskScheduler;
    }

    /// <summary>
    /// Returns 0 when the caller sends opcode 67, closes the pipe or cancellation is seen between
    /// requests. Protocol violations, such as an empty profile GUID or a failed identity check,
    /// escape as exceptions and get no reply.
    /// </summary>
    public async Task<int> ExecuteAsync(
        string authorizationPipeName,
        CancellationToken cancellationToken)
    {
        // Checked before the pipe is touched, so a non-elevated launch fails without connecting.
        EnsureAdministrator();
        NamedPipePeerProcessIdentity? authorizedService = null;
        // The callback stores the identity RequireServiceServer returns for the connected pipe.
        // That stored value is the reference every later request is compared against.
        using var pipe = await ElevationAuthorizationPipe.ConnectAndReceiveAuthorizationAsync(
                authorizationPipeName,
                connected =>
                {
                    authorizedService = NamedPipePeerIdentity.RequireServiceServer(
                        connected,
                        _paths);
                },
                cancellationToken)
            .ConfigureAwait(false);
        // If the callback never ran, the identity stays null and the broker refuses to serve.
        if (authorizedService is null)
            throw new UnauthorizedAccessException(
                "The firewall broker did not authenticate its authorizing Service process.");

        // Holds one opcode byte followed by a 16-byte profile GUID. Only the first byte is read up
        // front, because opcode 84 is followed by a manifest and opcode 67 by nothing.
        var request = new byte[17];
        while (!cancellationToken.IsCancellationRequested)
        {
            var first = await pipe.ReadAsync(request.AsMemory(0, 1), cancellationToken)
                .ConfigureAwait(false);
            // A zero-byte read means the peer closed the pipe. Both that and opcode 67 end the
            // session normally.
            if (first == 0 || request[0] == 67)
                return 0;
            // Opcode 84 hands the pipe to the temporary endpoint transaction, whose result says
            // whether the loop may read another request.
            if (request[0] == 84)
            {
                if (await ExecuteTemporaryEndpointTransactionAsync(
                        pipe,
                        authorizedService,
                        cancellationToken)
                    .ConfigureAwait(false))
                    continue;
                return 0;
            }
            // Every remaining opcode, 82 and 85 included, is followed by exactly 16 GUID bytes.
            // They are consumed here so the next opcode read starts on a request boundary.
            await FirewallBrokerProtocol.ReadExactlyAsync(pipe, request.AsMemory(1), cancellationToken)
                .ConfigureAwait(false);

            var profileId = new Guid(request.AsSpan(1, 16));
            var succeeded = false;
            string message;
            // Opcodes 82 and 85 register or remove the scheduled broker task; the GUID bytes just
            // read are not used on this path.
            if (request[0] is 82 or 85)
            {
                // The identity check sits outside the try block, so a mismatch ends the session
                // with an exception rather than a failure response.
                NamedPipePeerIdentity.RequireSameServiceProcess(
                    authorizedService,
                    NamedPipePeerIdentity.RequireServiceServer(pipe, _paths));
                var register = request[0] == 82;
                try
                {
                    if (_taskScheduler is null)
                        throw new InvalidOperationException(
                            "This broker has no Task Scheduler access.");
                    if (register)
                        _taskScheduler.Register();
                    else
                        _taskScheduler.Unregister();
                    succeeded = true;
                    message = register
                        ? "Registered the Peldedex firewall helper task. From the next Peldedex session on, the helper starts without a prompt."
                        : "Removed the Peldedex firewall helper task. Windows asks for approval once per Peldedex session again.";
                }
                catch (Exception exception)
                {
                    // Only the exception type name is logged, and the caller receives the
                    // SanitizeFailure text instead of the exception message.
                    _logger.LogWarning(
                        "Elevated firewall broker could not {Action} the scheduled task ({ExceptionType})",
                        register ? "register" : "remove",
                        exception.GetType().Name);
                    message = SanitizeFailure(exception);
                }

                // CancellationToken.None lets the reply go out even if cancellation was requested
                // while the task was being changed.
                await FirewallBrokerProtocol.WriteResponseAsync(
                        pipe,
                        succeeded,
                        message,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                continue;
            }
            // An empty GUID is rejected only for firewall transactions, and it throws instead of
            // replying, which ends the session.
            if (profileId == Guid.Empty)
            {
                throw new InvalidDataException(
                    "The firewall broker profile identity is invalid.");
            }
            var mode = FirewallBrokerProtocol.ToMode(request[0]);
            // Declared inside the loop body, so the watchdog is disposed at the end of each
            // request's iteration.
            using var helperWatchdog = ElevatedHelperWatchdog.Start(
                FirewallCommand.MaximumHelperLifetime);
            // The pipe's server identity is read again after the watchdog starts and compared with
            // the authorized one before FirewallCommand runs.
            var connectedService = NamedPipePeerIdentity.RequireServiceServer(pipe, _paths);
            NamedPipePeerIdentity.RequireSameServiceProcess(
                authorizedService,
                connectedService);
            try
            {
                // CancellationToken.None keeps a cancellation from stopping the transaction
                // partway through; the loop condition checks cancellation only before the next
                // request.
                await _firewallCommand.ExecuteAuthorizedAsync(
                        mode,
                        profileId,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                succeeded = true;
                message = "Windows Firewall transaction completed and was verified.";
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    "Elevated firewall broker transaction failed for profile {ProfileId} ({ExceptionType})",
                    profileId,
                    exception.GetType().Name);
                message = SanitizeFailure(exception);
            }

            await FirewallBrokerProtocol.WriteResponseAsync(
                    pipe,
                    succeeded,
                    message,
                    CancellationToken.None)
                .ConfigureAwait(false);
        }

        return 0;
    }

    /// <summary>
    /// Reads and shape-checks a manifest, opens a lease and reports ready. It then holds the lease
    /// until a close byte arrives or LeaseSeconds elapse, and reports the close. Returns true when
    /// the broker may read another request and false when the pipe ended or the outcome could not
    /// be reported. A malformed manifest is answered with a failure and keeps the session open,
    /// while an identity mismatch throws.
    /// </summary>
    private async Task<bool> ExecuteTemporaryEndpointTransactionAsync(
        NamedPipeClientStream pipe,
        NamedPipePeerProcessIdentity authorizedService,
        CancellationToken cancellationToken)
    {
        TemporaryEndpointLeaseManifest manifest;
        try
        {
            manifest = await TemporaryEndpointHelperCommand.ReadManifestAsync(
                    pipe,
                    cancellationToken)
                .ConfigureAwait(false);
            TemporaryEndpointHelperCommand.ValidateManifestShape(manifest);
        }
        catch (Exception exception)
        {
            // A bad manifest is answered with a failure and the session continues, since no lease
            // has been opened yet.
            await FirewallBrokerProtocol.WriteResponseAsync(
                    pipe,
                    false,
                    SanitizeTemporaryFailure(exception),
                    CancellationToken.None)
                .ConfigureAwait(false);
            return true;
        }

        // The watchdog spans the whole lease, including the wait for the close byte, and is
        // disposed when this method returns.
        using var helperWatchdog = ElevatedHelperWatchdog.Start(
            TemporaryEndpointHelperCommand.MaximumHelperLifetime);
        var connectedService = NamedPipePeerIdentity.RequireServiceServer(pipe, _paths);
        NamedPipePeerIdentity.RequireSameServiceProcess(
            authorizedService,
            connectedService);
        // The path given to OpenAuthorizedAsync is Peldedex.Service.exe in the running
        // application's base directory.
        var servicePath = Path.Combine(AppContext.BaseDirectory, "Peldedex.Service.exe");
        // Non-null only while endpoints are open, so the catch block knows whether a lease still
        // needs closing. Every disposal sets it back to null.
        IAsyncDisposable? lease = null;
        var readyWasSent = false;
        try
        {
            lease = await _temporaryEndpointCommand.OpenAuthorizedAsync(
                    manifest,
                    servicePath,
                    CancellationToken.None)
                .ConfigureAwait(false);
            await FirewallBrokerProtocol.WriteResponseAsync(
                    pipe,
                    true,
                    "Exact temporary external endpoints are ready.",
                    CancellationToken.None)
                .ConfigureAwait(false);
            readyWasSent = true;
            var close = new byte[1];
            var leaseExpired = false;
            // Bounds the wait for the close byte; for example, a manifest with LeaseSeconds 60
            // cancels the read after 60 seconds.
            using (var leaseDeadline = new CancellationTokenSource(
                       TimeSpan.FromSeconds(manifest.LeaseSeconds)))
            {
                try
                {
                    // Zero bytes means the peer closed the pipe while the endpoints were open. The
                    // lease is closed and the session ends without a reply.
                    if (await pipe.ReadAsync(close, leaseDeadline.Token)
                            .ConfigureAwait(false) == 0)
                    {
                        await lease.DisposeAsync().ConfigureAwait(false);
                        lease = null;
                        return false;
                    }
                }
                catch (OperationCanceledException)
                when (leaseDeadline.IsCancellationRequested)
                {
                    // The filter catches only the deadline's cancellation; other read failures
                    // reach the outer catch.
                    leaseExpired = true;
                }
            }
            // After expiry the endpoints are closed at once, but the caller must still send the
            // close byte, so the read continues under the outer token.
            if (leaseExpired)
            {
                await lease.DisposeAsync().ConfigureAwait(false);
                lease = null;
                if (await pipe.ReadAsync(close, cancellationToken)
                        .ConfigureAwait(false) == 0)
                    return false;
            }
            // The close byte must be 69 whether or not the lease already expired. Any other value
            // goes to the outer catch, which closes a still-open lease and reports failure.
            if (close[0] != 69)
                throw new InvalidDataException(
                    "The temporary endpoint transaction close marker is invalid.");
            // Null here only when the deadline already disposed the lease.
            if (lease is not null)
            {
                await lease.DisposeAsync().ConfigureAwait(false);
                lease = null;
            }

            await FirewallBrokerProtocol.WriteResponseAsync(
                    pipe,
                    true,
                    "Exact temporary external endpoints were closed and verified.",
                    CancellationToken.None)
                .ConfigureAwait(false);
            // true lets the broker loop accept the next request.
            return true;
        }
        catch (Exception exception)
        {
            // A failure while closing the lease is kept and combined with the original exception.
            // The resulting AggregateException maps to the generic temporary failure message.
            Exception? cleanupFailure = null;
            if (lease is not null)
            {
                try
                {
                    await lease.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception disposeException)
                {
                    cleanupFailure = disposeException;
                }
            }
            _logger.LogWarning(
                "Elevated firewall broker temporary endpoint transaction failed ({ExceptionType})",
                exception.GetType().Name);
            var failure = cleanupFailure is null
                ? exception
                : new AggregateException(exception, cleanupFailure);
            try
            {
                await FirewallBrokerProtocol.WriteResponseAsync(
                        pipe,
                        false,
                        SanitizeTemporaryFailure(failure),
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch when (readyWasSent)
            {
                // Once ready has been sent, a failed reply write ends the session quietly; before
                // that point the write failure propagates.
                return false;
            }
            // After a successful failure reply, the session continues only when no lease disposal
            // failed.
            return cleanupFailure is null;
        }
    }

    /// <summary>
    /// Maps exceptions to fixed caller-facing text by type, checked in order. Only
    /// InvalidOperationException and its subclasses pass their own message through, such as the
    /// missing Task Scheduler message above. Anything else, ArgumentException included, gets the
    /// generic text.
    /// </summary>
    private static string SanitizeFailure(Exception exception) =>
        exception switch
        {
            KeyNotFoundException =>
                "The requested server profile no longer exists.",
            FileNotFoundException =>
                "A trusted game executable is missing. Repair the package installation and try again.",
            UnauthorizedAccessException =>
                "Windows denied the exact firewall transaction.",
            InvalidDataException =>
                "The saved server profile no longer matches its trusted package definition.",
            InvalidOperationException invalidOperation =>
                invalidOperation.Message,
            _ =>
                "The exact Windows Firewall transaction failed; review the local Peldedex Service log.",
        };

    /// <summary>
    /// The same mapping for the temporary path, but without the FileNotFoundException case, so that
    /// exception gets the generic text here.
    /// </summary>
    private static string SanitizeTemporaryFailure(Exception exception) =>
        exception switch
        {
            KeyNotFoundException =>
                "The requested server profile no longer exists.",
            UnauthorizedAccessException =>
                "Windows denied the exact temporary firewall transaction.",
            InvalidDataException =>
                "The temporary endpoint request no longer matches its trusted package definition.",
            InvalidOperationException invalidOperation =>
                invalidOperation.Message,
            _ =>
                "The exact temporary endpoint transaction failed; review the local Peldedex Service log.",
        };

    /// <summary>
    /// Checks the current process token for the built-in Administrators role; under UAC, a
    /// non-elevated token of an administrator account does not pass.
    /// </summary>
    private static void EnsureAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException(
                "The Windows Firewall broker requires administrator approval.");
    }

}
