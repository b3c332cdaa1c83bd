/*
 * Runs firewall and task-registration commands through an elevated broker process that it reaches
 * over a named pipe, starting and authorizing that broker on demand. Each public operation takes
 * _gate, reuses or creates the single BrokerSession in EnsureSessionAsync, then writes one request
 * and reads one response under a hard deadline. A timeout or disconnect retires the session. If
 * Windows cannot confirm that the broker process exited, the failure can be stored in
 * _poisonFailure, and ThrowIfUnavailable then refuses all later work. Opening temporary endpoints
 * returns a lease, and disposing that lease sends the matching close request over the same
 * session.
 */
using System.ComponentModel;
using System.IO.Pipes;
using Peldedex.Core.Paths;
using Peldedex.Core.WindowsIntegration;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

/// <summary>Concrete Windows authorization transport. The executable is supplied by the composition root.</summary>
internal sealed class ElevatedFirewallBrokerRunner : IAsyncDisposable, IElevatedBrokerWarmup
{
    private readonly PeldedexPaths _paths;
    private readonly IElevatedProcessLauncher _processLauncher;
    private readonly ILogger<ElevatedFirewallBrokerRunner> _logger;
    private readonly string _executable;
    /// <summary>
    /// Runs after the child has authorized over the pipe and before the session is stored. An
    /// exception from it sends startup into the cleanup catch in EnsureSessionAsync. When no
    /// validator is passed, it defaults to a no-op.
    /// </summary>
    private readonly Action<NamedPipeServerStream, PeldedexPaths> _validatePeer;
    private readonly TimeSpan _approvalTimeout;
    private readonly TimeSpan _operationTimeout;
    private readonly TimeSpan _terminationTimeout;

    // At most one transaction and one prompt/broker startup are in flight.
    private readonly SemaphoreSlim _gate = new(1, 1);

    // The runner owns BOTH broker spawning AND the pre-prompt registered-task check, so they can no
    // longer diverge.
    private readonly IElevatedBrokerTaskScheduler? _taskScheduler;

    /// <summary>
    /// Holds the one live broker. EnsureSessionAsync replaces it under _gate, and
    /// RetireSessionAsync clears it.
    /// </summary>
    private BrokerSession? _session;
    /// <summary>
    /// Set when a broker's exit could not be confirmed and never cleared afterwards, so every later
    /// gated call fails in ThrowIfUnavailable.
    /// </summary>
    private Exception? _poisonFailure;
    private bool _disposed;

    internal ElevatedFirewallBrokerRunner(
        PeldedexPaths paths, IElevatedProcessLauncher processLauncher,
        ILogger<ElevatedFirewallBrokerRunner> logger, string executable,
        Action<NamedPipeServerStream, PeldedexPaths>? validatePeer = null,
        TimeSpan? approvalTimeout = null, TimeSpan? operationTimeout = null,
        TimeSpan? terminationTimeout = null,
        IElevatedBrokerTaskScheduler? taskScheduler = null)
    {
        _taskScheduler = taskScheduler;
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _processLauncher = processLauncher ?? throw new ArgumentNullException(nameof(processLauncher));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // The path is resolved once. A relative path is therefore fixed against the current
        // directory at construction, and every check and launch uses the same absolute path.
        _executable = Path.GetFullPath(executable);
        _validatePeer = validatePeer ?? (static (_, _) => { });
#pragma warning disable IDE0046 // Preserve the established fallback assignment shape.
        _approvalTimeout = approvalTimeout ?? ElevatedHelperTiming.Approval;
        _operationTimeout = operationTimeout ?? ElevatedHelperTiming.FirewallOperation;
        _terminationTimeout = terminationTimeout ?? ElevatedProcessLifetime.TerminationConfirmationTimeout;
#pragma warning restore IDE0046
        // All three timeouts must be positive. The exception names approvalTimeout even when one
        // of the other two values is at fault.
        if (_approvalTimeout <= TimeSpan.Zero || _operationTimeout <= TimeSpan.Zero || _terminationTimeout <= TimeSpan.Zero) { throw new ArgumentOutOfRangeException(nameof(approvalTimeout)); }
    }

    /// <summary>
    /// Read without _gate, so the result is a snapshot. It is true only while a session exists
    /// whose process has not exited and whose pipe is still connected.
    /// </summary>
    public bool IsAuthorized => _session is { Process.HasExited: false, Pipe.IsConnected: true };

    /// <summary>
    /// Starts and authorizes the broker without sending a command. A later command reuses this
    /// session for as long as it stays alive.
    /// </summary>
    public async Task WarmUpAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { ThrowIfUnavailable(); await EnsureSessionAsync(cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    public async Task RunAsync(FirewallMode mode, Guid profileId, CancellationToken cancellationToken)
    {
        // Evaluated before the profile-ID check, so any exception ToCommand raises for the mode
        // surfaces first.
        _ = FirewallBrokerProtocol.ToCommand(mode);
        if (profileId == Guid.Empty) { throw new ArgumentException("A non-empty profile ID is required.", nameof(profileId)); }
        _ = await SendRequestAsync(FirewallBrokerProtocol.ToCommand(mode), profileId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Register or remove Peldedex's own elevated Task Scheduler task through the broker. Returns the
    /// broker's status line.</summary>
    public Task<string> RunElevationTaskCommandAsync(bool register, CancellationToken cancellationToken) =>
        SendRequestAsync(register ? (byte)'R' : (byte)'U', Guid.Empty, cancellationToken);

    /// <summary>Single transaction path shared by firewall mutations and task registration. Returns the
    /// broker's status line. Preserves every existing guarantee (hard timeout, poison-on-unconfirmed-exit).</summary>
    private async Task<string> SendRequestAsync(byte command, Guid profileId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfUnavailable();
            BrokerSession session = await EnsureSessionAsync(cancellationToken).ConfigureAwait(false);

            // The request is one command byte followed by the 16 GUID bytes. Those bytes exactly
            // fill the slice starting at index 1, so TryWriteBytes has room.
            byte[] request = new byte[17];
            request[0] = command;
            _ = profileId.TryWriteBytes(request.AsSpan(1));
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // This deadline is not linked to cancellationToken. Once writing starts, only the
                // hard operation timeout can interrupt the exchange, so any cancellation caught
                // below is that timeout.
                using var operationDeadline = new CancellationTokenSource(_operationTimeout);
                await session.Pipe.WriteAsync(request, operationDeadline.Token).ConfigureAwait(false);
                await session.Pipe.FlushAsync(operationDeadline.Token).ConfigureAwait(false);
                (bool success, string line) = await FirewallBrokerProtocol.ReadResponseAsync(
                    session.Pipe, operationDeadline.Token).ConfigureAwait(false);
                // A failure reported by the broker leaves the session in place. Only a timeout or
                // a pipe error retires it.
                if (!success) { throw new InvalidOperationException(line); }
                // Returned, not just logged, so that callers can report the broker's status line.
                return line;
            }
            catch (OperationCanceledException exception)
            {
                // After a timeout the broker may still be working, so an exit that cannot be
                // confirmed poisons the runner against further mutations.
                await RetireSessionAsync(session, poisonIfUnconfirmed: true).ConfigureAwait(false);
                throw new TimeoutException($"The elevated Windows Firewall transaction exceeded its hard {_operationTimeout.TotalSeconds:0}-second limit. The broker was terminated; try again.", exception);
            }
            catch (IOException exception)
            {
                await RetireSessionAsync(session, poisonIfUnconfirmed: true).ConfigureAwait(false);
                throw new InvalidOperationException("The elevated Windows Firewall broker disconnected. No further firewall action was attempted; try again to start a fresh authorized broker.", exception);
            }
        }
        finally { _ = _gate.Release(); }
    }

    public async Task<ITemporaryEndpointHelperLease?> OpenTemporaryEndpointsAsync(
        TemporaryEndpointLeaseManifest manifest, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfUnavailable();
            BrokerSession session = await EnsureSessionAsync(cancellationToken).ConfigureAwait(false);
            byte[] request = FirewallBrokerProtocol.CreateOpenTemporaryEndpointsRequest(manifest);
            try
            {
                using var operationDeadline = new CancellationTokenSource(_operationTimeout);
                await session.Pipe.WriteAsync(request, operationDeadline.Token).ConfigureAwait(false);
                await session.Pipe.FlushAsync(operationDeadline.Token).ConfigureAwait(false);
                (bool success, string response) = await FirewallBrokerProtocol.ReadResponseAsync(
                    session.Pipe, operationDeadline.Token).ConfigureAwait(false);
                if (!success) { throw new InvalidOperationException(response); }
                // The lease keeps this session, so its close request goes to the broker that
                // opened the endpoints rather than to whatever session is current later.
                return new BrokerTemporaryEndpointLease(this, session, manifest);
            }
            catch (OperationCanceledException exception)
            {
                await RetireSessionAsync(session, poisonIfUnconfirmed: true).ConfigureAwait(false);
                // After a timeout the broker's state for these endpoints is unknown, so the error
                // is reported as unconfirmed cleanup and carries the manifest's profile IDs.
                throw CleanupUnconfirmed(manifest, "The elevated broker's temporary-port snapshot exceeded its cleanup deadline.", exception);
            }
            catch (IOException exception)
            {
                await RetireSessionAsync(session, poisonIfUnconfirmed: true).ConfigureAwait(false);
                throw CleanupUnconfirmed(manifest, "The elevated broker disconnected before it confirmed its temporary-port snapshot.", exception);
            }
        }
        finally { _ = _gate.Release(); }
    }

    /// <summary>
    /// This takes _gate, so the close exchange cannot overlap another transaction on the same
    /// pipe. The session is never retired here, even on timeout.
    /// </summary>
    private async ValueTask CloseTemporaryEndpointsAsync(BrokerSession session, TemporaryEndpointLeaseManifest manifest)
    {
        bool confirmed;
        // No cancellation token is used, so closing waits behind any running transaction. _gate is
        // not reentrant, so disposing a lease from code that already holds the gate would never
        // proceed.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            using var closeDeadline = new CancellationTokenSource(_operationTimeout);
            await session.Pipe.WriteAsync(FirewallBrokerProtocol.CreateCloseTemporaryEndpointsRequest(), closeDeadline.Token).ConfigureAwait(false);
            await session.Pipe.FlushAsync(closeDeadline.Token).ConfigureAwait(false);
            (confirmed, string response) = await FirewallBrokerProtocol.ReadResponseAsync(session.Pipe, closeDeadline.Token).ConfigureAwait(false);
            // A negative reply is reported as unconfirmed cleanup and uses the broker's own
            // message text.
            if (!confirmed) { throw CleanupUnconfirmed(manifest, response, new InvalidOperationException(response)); }
        }
        catch (OperationCanceledException exception)
        {
            throw CleanupUnconfirmed(manifest, "The elevated broker did not confirm cleanup before its deadline.", exception);
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException)
        {
            // ObjectDisposedException arises when the session was already retired by a timeout,
            // disconnect or runner disposal, because RetireSessionAsync disposed its pipe.
            throw CleanupUnconfirmed(manifest, "The elevated broker disconnected before confirming cleanup.", exception);
        }
        finally { _ = _gate.Release(); }
    }

    private static TemporaryEndpointCleanupUnconfirmedException CleanupUnconfirmed(
        TemporaryEndpointLeaseManifest manifest, string message, Exception exception) =>
        new([.. manifest.Challenges.Select(static challenge => challenge.ProfileId)], message, exception);

    private async Task<BrokerSession> EnsureSessionAsync(CancellationToken cancellationToken)
    {
        BrokerSession? existing = _session;
        // The existing session is reused while its process is alive and its pipe connected.
        // Otherwise it is retired before a new broker starts.
        if (existing is { Process.HasExited: false, Pipe.IsConnected: true }) { return existing; }
        // No transaction is in flight here, so the stale session is retired without poisoning. An
        // unconfirmed exit still throws from ConfirmTerminatedAsync and aborts this startup.
        if (existing is not null) { await RetireSessionAsync(existing, poisonIfUnconfirmed: false).ConfigureAwait(false); }

        // Both checks run before the pipe exists, so a missing executable or one reached through a
        // reparse point fails with nothing to clean up.
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, _executable);
        if (!File.Exists(_executable)) { throw new FileNotFoundException("The signed Peldedex Windows Firewall broker executable is missing.", _executable); }

        string pipeName = ElevationAuthorizationPipe.CreateName();
        // The server end is created before the broker starts. It is disposed in the outer catch if
        // any later startup step fails.
        NamedPipeServerStream pipe = ElevationAuthorizationPipe.CreateServer(pipeName);
        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = _executable,
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = Path.GetDirectoryName(_executable)!,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
        };
        // The broker is given the pipe name to connect back on and the data root directory.
        startInfo.ArgumentList.Add("--firewall-broker");
        startInfo.ArgumentList.Add("--authorization-pipe");
        startInfo.ArgumentList.Add(pipeName);
        startInfo.ArgumentList.Add("--home");
        startInfo.ArgumentList.Add(_paths.RootDirectory);

        IElevatedProcessHandle? process = null;
        bool authorizationGranted = false;
        bool throughTask = false;
        try
        {
            using var approvalDeadline = new CancellationTokenSource(_approvalTimeout);
            // Either the approval deadline or the caller's token ends the wait for launch and
            // authorization.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, approvalDeadline.Token);
            try
            {
                // Fast path: launch Peldedex's own registered task, which runs the SAME signed broker with no
                // consent prompt. A task that does not start the broker is NOT an error: it falls back to
                // ShellExecuteEx `runas` (the prompt path).
                if (_taskScheduler is not null)
                {
                    try
                    {
                        // A null result means the task did not start the broker, which falls
                        // through to the runas launch below.
                        process = _taskScheduler.TryRun(pipeName);
                        throughTask = process is not null;
                    }
#pragma warning disable CA1031 // A task that exists but cannot start must degrade to the standard prompt, never strand the broker.
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        _logger.LogWarning(
                            "The registered Windows task could not start the firewall broker ({ExceptionType}); asking Windows for approval instead",
                            exception.GetType().Name);
                        process = null;
                    }
#pragma warning restore CA1031
                }

                // The ??= assignment skips the runas launch whenever the task already produced a
                // process.
                process ??= await _processLauncher.LaunchAsync(startInfo, linked.Token).ConfigureAwait(false);
                await ElevationAuthorizationPipe.AuthorizeChildAsync(
                    pipe, linked.Token, () => authorizationGranted = true).ConfigureAwait(false);
                _validatePeer(pipe, _paths);
            }
            catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                throw new UnauthorizedAccessException("Administrator approval for Windows Firewall was cancelled. The server was not started and no rule was changed.", exception);
            }
            catch (OperationCanceledException exception) when (approvalDeadline.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException($"Windows did not authorize the firewall broker within {_approvalTimeout.TotalSeconds:0} seconds. The request was cancelled; try again when the UAC prompt is visible.", exception);
            }

            // The session is stored only after authorization and peer validation have both
            // succeeded.
            var session = new BrokerSession(pipe, process);
            _session = session;
            _logger.LogInformation("Authorized one session-scoped elevated Windows Firewall broker{How}", throughTask ? " through the registered Windows task, without a prompt" : string.Empty);
            return session;
        }
        catch
        {
            pipe.Dispose();
            if (process is not null)
            {
                // A process that already authorized must be killed and its exit confirmed,
                // poisoning the runner if confirmation fails. An unauthorized handle is only
                // disposed.
                if (authorizationGranted) { await ConfirmTerminatedAsync(process, poisonIfUnconfirmed: true).ConfigureAwait(false); }
                else { process.Dispose(); }
            }
            throw;
        }
    }

    private async Task RetireSessionAsync(BrokerSession session, bool poisonIfUnconfirmed)
    {
        // _session is cleared only if it still refers to this session, which leaves any newer
        // session in place.
        if (ReferenceEquals(_session, session)) { _session = null; }
        try
        {
            if (session.Pipe.IsConnected)
            {
                using var closeDeadline = new CancellationTokenSource(_terminationTimeout);
                // The "C" byte asks the broker to close, as a best effort under the termination
                // timeout. Pipe errors are ignored because the process is killed next regardless.
                await session.Pipe.WriteAsync("C"u8.ToArray(), closeDeadline.Token).ConfigureAwait(false);
                await session.Pipe.FlushAsync(closeDeadline.Token).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException) { }
        finally { session.Pipe.Dispose(); }
        await ConfirmTerminatedAsync(session.Process, poisonIfUnconfirmed).ConfigureAwait(false);
    }

    private async Task ConfirmTerminatedAsync(IElevatedProcessHandle process, bool poisonIfUnconfirmed)
    {
        Exception? killFailure = null;
        // InvalidOperationException is ignored only when the process has already exited. Any other
        // kill error is kept and still goes through the wait below.
        try { if (!process.HasExited) { process.Kill(entireProcessTree: true); } }
        catch (InvalidOperationException) when (process.HasExited)
        { }
#pragma warning disable CA1031 // Any kill-path failure is represented below; a prior failure must never prevent confirmation/disposal.
        catch (Exception exception) { killFailure = exception; }
#pragma warning restore CA1031

        // The whole tree gets one termination timeout to exit before the wait fails.
        var deadline = new CancellationTokenSource(_terminationTimeout);
        try
        {
            if (!process.HasExited) { await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false); }
            process.Dispose();
        }
        catch (Exception exception)
        {
#pragma warning disable CA1031 // A handle or kill error may itself have terminated the process; re-check it.
            // A failed wait or dispose is rechecked against HasExited. A process that did exit
            // counts as confirmed and is disposed.
            try
            {
                if (process.HasExited)
                {
                    process.Dispose();
                    return;
                }
            }
            catch (Exception processStateFailure) { exception = new AggregateException(exception, processStateFailure); }
#pragma warning restore CA1031

            // The kill error and the wait error are combined when both occurred.
            var failure = new ElevatedHelperTerminationUnconfirmedException(
                "Windows did not confirm that the authorized firewall broker exited. Peldedex blocked later firewall mutations for this Service session.",
                killFailure is null ? exception : new AggregateException(killFailure, exception));
            // The failure is thrown whether or not it poisons. Storing it only matters for calls
            // made after this one.
            if (poisonIfUnconfirmed) { Volatile.Write(ref _poisonFailure, failure); }
            throw failure;
        }
        finally { deadline.Dispose(); }
    }

    private void ThrowIfUnavailable()
    {
        if (_disposed) { throw new ObjectDisposedException(nameof(ElevatedFirewallBrokerRunner)); }
        // _poisonFailure is read through Volatile, matching the Volatile.Write that sets it.
        if (Volatile.Read(ref _poisonFailure) is { } failure)
        {
            throw new InvalidOperationException("Peldedex cannot perform another Windows Firewall mutation because Windows did not confirm that the prior authorized broker exited. Close Peldedex, verify Peldedex.Service is no longer running, and reopen it.", failure);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Waits without a token, so disposal lets any running transaction finish first. Repeated
        // calls return early.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed) { return; }
            _disposed = true;
            if (_session is { } session)
            {
                // Shutdown does not poison the runner. An unconfirmed exit or a pipe error is
                // logged rather than thrown.
                try { await RetireSessionAsync(session, false).ConfigureAwait(false); }
                catch (Exception exception) { _logger.LogWarning("Windows Firewall broker shutdown was not clean ({ExceptionType})", exception.GetType().Name); }
            }
        }
        finally { _ = _gate.Release(); }
    }

    private sealed record BrokerSession(NamedPipeServerStream Pipe, IElevatedProcessHandle Process);

    private sealed class BrokerTemporaryEndpointLease(
        ElevatedFirewallBrokerRunner owner, BrokerSession session, TemporaryEndpointLeaseManifest manifest) : ITemporaryEndpointHelperLease
    {
        /// <summary>
        /// Set to 1 by the first dispose, so the close request is sent at most once per lease.
        /// </summary>
        private int _disposed;
        public IReadOnlyList<TemporaryEndpointChallenge> Challenges => manifest.Challenges;
        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) { await owner.CloseTemporaryEndpointsAsync(session, manifest).ConfigureAwait(false); }
        }
    }
}
