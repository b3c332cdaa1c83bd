/*
 * Runs one elevated firewall helper process, launched when first needed and authorized over a
 * named pipe, and reuses it for later firewall requests until it fails or the runner is disposed.
 * Each public operation takes the one-slot gate and checks disposal and poison state. It then
 * calls EnsureSessionAsync, which either reuses a live session or retires the stale one and
 * launches a new helper through the task scheduler or the elevated launcher. Requests and replies
 * run under a per-operation deadline, and a deadline or pipe failure retires the session. Killing
 * the helper without confirming its exit can poison the runner, after which it refuses every later
 * operation. Opening temporary endpoints returns a lease whose disposal sends the matching close
 * request over the same session.
 */
using System.Diagnostics;
using System.IO.Pipes;
using Peldedex.Core.Paths;
using Peldedex.Core.WindowsIntegration;
using Peldedex.Service.Hosting;
using Peldedex.Service.RemotePortal;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Firewall;

/// <summary>
/// Authorizes one session-scoped helper for multiple exact rule mutations.
/// </summary>
internal sealed class ElevatedFirewallBrokerRunner : IAsyncDisposable, IElevatedBrokerWarmup
{
    /// <summary>
    /// Root paths, passed to the reparse-point check, the helper's --home argument and the peer
    /// validation and identification callbacks.
    /// </summary>
    private readonly PeldedexPaths _paths;
    private readonly IElevatedProcessLauncher _processLauncher;
    private readonly ILogger<ElevatedFirewallBrokerRunner> _logger;
    private readonly string _executable;
    /// <summary>
    /// Runs on the connected pipe right after authorization. An exception here fails session setup,
    /// and because authorization was already granted, the helper is then terminated.
    /// </summary>
    private readonly Action<NamedPipeServerStream, PeldedexPaths> _validatePeer;
    /// <summary>
    /// Returns the helper's process identity. When it returns non-null, the launch handle is
    /// wrapped so that exit is observed through that identity.
    /// </summary>
    private readonly Func<NamedPipeServerStream, PeldedexPaths, NamedPipePeerProcessIdentity?> _identifyPeer;
    private readonly TimeSpan _approvalTimeout;
    private readonly TimeSpan _operationTimeout;
    private readonly TimeSpan _terminationTimeout;
    /// <summary>
    /// Optional. When set, it is tried before the elevated launcher so that a registered task can
    /// start the helper without a prompt.
    /// </summary>
    private readonly IElevatedBrokerTaskScheduler? _taskScheduler;
    /// <summary>
    /// One-slot gate. Warm-up, requests, lease open and close, and disposal all take it, so only
    /// one exchange is ever in flight on the pipe and _session changes under one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The current authorized session, or null. It is assigned only after a session is fully
    /// authorized, and RetireSessionAsync clears it.
    /// </summary>
    private BrokerSession? _session;
    /// <summary>
    /// Set when a helper's exit could not be confirmed and poisoning was requested. Nothing here
    /// clears it, so from then on every gated operation fails in ThrowIfUnavailable.
    /// </summary>
    private Exception? _poisonFailure;
    private bool _disposed;

    internal ElevatedFirewallBrokerRunner(
        PeldedexPaths paths,
        IElevatedProcessLauncher processLauncher,
        ILogger<ElevatedFirewallBrokerRunner> logger,
        string executable,
        Action<NamedPipeServerStream, PeldedexPaths>? validatePeer = null,
        TimeSpan? approvalTimeout = null,
        TimeSpan? operationTimeout = null,
        TimeSpan? terminationTimeout = null,
        IElevatedBrokerTaskScheduler? taskScheduler = null,
        Func<NamedPipeServerStream, PeldedexPaths, NamedPipePeerProcessIdentity?>? identifyPeer = null)
    {
        // The no-op defaults mean that without callbacks no peer check runs and the launch handle
        // is used unwrapped.
        _identifyPeer = identifyPeer ?? ((_, _) => null);
        _taskScheduler = taskScheduler;
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _processLauncher = processLauncher ?? throw new ArgumentNullException(nameof(processLauncher));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Resolved to an absolute path once, so the reparse-point check, the existence check and
        // the launch all use the same path.
        _executable = Path.GetFullPath(executable);
        _validatePeer = validatePeer ?? ((_, _) => { });
        _approvalTimeout = approvalTimeout ?? ElevatedHelperTiming.Approval;
        _operationTimeout = operationTimeout ?? ElevatedHelperTiming.FirewallOperation;
        _terminationTimeout = terminationTimeout ?? ElevatedProcessLifetime.TerminationConfirmationTimeout;
        // All three timeouts must be positive, since each one seeds a CancellationTokenSource
        // deadline. A zero or negative value for any of them is rejected here.
        if (_approvalTimeout <= TimeSpan.Zero || _operationTimeout <= TimeSpan.Zero ||
            _terminationTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(approvalTimeout));
        }
    }

    /// <summary>
    /// Uses the same liveness test that EnsureSessionAsync applies before reusing a session. It
    /// reads _session without taking the gate, so the answer can be stale by the time the caller
    /// acts on it.
    /// </summary>
    public bool IsAuthorized => _session is { } session &&
                                !session.Process.HasExited &&
                                session.Pipe.IsConnected;

    /// <summary>
    /// Process handle that answers exit questions through the peer-identity watch when that watch
    /// can observe the process, and falls back to the launch handle otherwise. Exit code and kill
    /// always go to the launch handle.
    /// </summary>
    internal sealed class PeerWatchedProcessHandle : IElevatedProcessHandle
    {
        private IElevatedProcessHandle _launch;
        private PeerProcessExitWatch _broker;

        public PeerWatchedProcessHandle(IElevatedProcessHandle launch, PeerProcessExitWatch broker)
        {
            _launch = launch;
            _broker = broker;
        }

        public bool HasExited => _broker.IsObservable ? _broker.HasExited : _launch.HasExited;

        public int ExitCode => _launch.ExitCode;

        public Task WaitForExitAsync(CancellationToken cancellationToken) =>
            _broker.IsObservable
                ? _broker.WaitAsync(cancellationToken)
                : _launch.WaitForExitAsync(cancellationToken);

        public void Kill(bool entireProcessTree) => _launch.Kill(entireProcessTree);

        /// <summary>
        /// Releases both the watch and the launch handle.
        /// </summary>
        public void Dispose()
        {
            _broker.Dispose();
            _launch.Dispose();
        }
    }

    /// <summary>
    /// Establishes or reuses a session without sending any request, so approval can happen before
    /// the first firewall command.
    /// </summary>
    public async Task WarmUpAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfUnavailable();
            await EnsureSessionAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RunAsync(FirewallMode mode, Guid profileId, CancellationToken cancellationToken)
    {
        FirewallBrokerProtocol.ToCommand(mode);
        // Rejected before the gate is taken, so an invalid call never launches or prompts for a
        // helper.
        if (profileId == Guid.Empty)
        {
            throw new ArgumentException("A non-empty profile ID is required.", nameof(profileId));
        }

        await SendRequestAsync(FirewallBrokerProtocol.ToCommand(mode), profileId, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Sends 'R' to register or 'U' to unregister, using the same 17-byte frame as firewall
    /// commands with an empty profile ID. It returns the helper's success message.
    /// </summary>
    public Task<string> RunElevationTaskCommandAsync(bool register, CancellationToken cancellationToken)
    {
        var command = register
            ? (byte)'R'
            : (byte)'U';
        return SendRequestAsync(command, Guid.Empty, cancellationToken);
    }

    /// <summary>
    /// Serialized request and reply on the current session. A refusal from the helper leaves the
    /// session alive, while a deadline or pipe failure retires it.
    /// </summary>
    private async Task<string> SendRequestAsync(byte command, Guid profileId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfUnavailable();
            var session = await EnsureSessionAsync(cancellationToken).ConfigureAwait(false);
            // Frame layout: byte 0 holds the command and bytes 1 to 16 hold the 16-byte profile
            // GUID written by TryWriteBytes.
            var request = new byte[17];
            request[0] = command;
            profileId.TryWriteBytes(request.AsSpan(1));
            // Last point at which the caller's token is honored. The write, flush and read below
            // observe only the operation deadline, so the exchange cannot be abandoned halfway by
            // caller cancellation.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // This deadline covers the write, flush and response read together, not each step
                // separately.
                using var operationDeadline = new CancellationTokenSource(_operationTimeout);
                await session.Pipe.WriteAsync(request, operationDeadline.Token).ConfigureAwait(false);
                await session.Pipe.FlushAsync(operationDeadline.Token).ConfigureAwait(false);
                var response = await FirewallBrokerProtocol.ReadResponseAsync(session.Pipe, operationDeadline.Token)
                    .ConfigureAwait(false);
                if (!response.Success)
                {
                    // A validated, authenticated helper refused the request. Keep its bounded error
                    // message instead of reporting a crashed helper.
                    throw new InvalidOperationException(response.Message);
                }

                return response.Message;
            }
            catch (OperationCanceledException exception)
            {
                // Completion of the child firewall enumeration/apply calls is not confirmed,
                // so the whole authorized process must be retired, not treated as idle.
                await RetireSessionAsync(session, poisonIfUnconfirmed: true).ConfigureAwait(false);
                // For example, with a 30-second operation timeout the message reads "hard
                // 30-second limit". The session is retired before this is thrown, and an
                // unconfirmed exit poisons the runner.
                throw new TimeoutException(
                    $"The elevated Windows Firewall transaction exceeded its hard {_operationTimeout.TotalSeconds:0}-second limit. " +
                    "The broker was terminated; try again.",
                    exception);
            }
            catch (IOException exception)
            {
                // A broken pipe means the helper's state is unknown, so the session is retired
                // with poisoning, just as for a timeout.
                await RetireSessionAsync(session, poisonIfUnconfirmed: true).ConfigureAwait(false);
                throw new InvalidOperationException(
                    "The elevated Windows Firewall broker disconnected. No further firewall action was attempted; " +
                    "try again to start a fresh authorized broker.",
                    exception);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Asks the helper to open every endpoint in the manifest and returns a lease that closes them
    /// later. If the open fails after the request may have reached the helper, a close request is
    /// sent before the error is rethrown.
    /// </summary>
    public async Task<ITemporaryEndpointHelperLease> OpenTemporaryEndpointsAsync(
        TemporaryEndpointLeaseManifest manifest,
        CancellationToken cancellationToken)
    {
        if (manifest.Challenges.Count == 0)
        {
            throw new ArgumentException("At least one temporary leased endpoint is required.", nameof(manifest));
        }
        // Each challenge must carry rule set version 3 or higher. For example, if 2 of 5
        // challenges have version 2, nothing is sent and the message starts with "2 firewall
        // endpoint(s)".
        var packageFailures = manifest.Challenges.Where(challenge => challenge.RuleSetVersion < 3).ToArray();
        if (packageFailures.Length != 0)
        {
            throw new TemporaryEndpointApprovalRequiredException(
                $"{packageFailures.Length} firewall endpoint(s) need the current Peldedex firewall engine and signed-binary authorizations. Reinstall or repair Peldedex, let the Service reconcile, then approve one temporary endpoint.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Tracks the session that may hold opened endpoints. It is set to null on paths that have
        // already retired the session, so the outer catch does not try to close over a disposed
        // pipe.
        BrokerSession? opened = null;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfUnavailable();
            opened = await EnsureSessionAsync(cancellationToken).ConfigureAwait(false);
            var request = FirewallBrokerProtocol.BuildTemporaryEndpointOpenRequest(manifest);
            try
            {
                using var operationDeadline = new CancellationTokenSource(_operationTimeout);
                await opened.Pipe.WriteAsync(request, operationDeadline.Token).ConfigureAwait(false);
                await opened.Pipe.FlushAsync(operationDeadline.Token).ConfigureAwait(false);
                var response = await FirewallBrokerProtocol.ReadResponseAsync(opened.Pipe, operationDeadline.Token).ConfigureAwait(false);
                if (!response.Success)
                {
                    // Lock or binary-access failures are reported as activation blocked. The outer
                    // catch still sends the close request because opened is non-null.
                    if (response.Message.Contains("ERROR_LOCK_VIOLATION", StringComparison.OrdinalIgnoreCase) ||
                        response.Message.Contains("cannot access the binary", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new TemporaryEndpointActivationBlockedException(response.Message);
                    }

                    // Stale rule ownership: the session is retired and, if that succeeds, a fresh
                    // helper is started. Any failure there is swallowed so the caller always gets
                    // the re-approval error.
                    if (response.Message.Contains("stale firewall-rule", StringComparison.OrdinalIgnoreCase))
                    {
                        var stale = opened;
                        // Cleared first so the outer catch does not send a close request over the
                        // retired session.
                        opened = null;
                        try
                        {
                            await RetireSessionAsync(stale, poisonIfUnconfirmed: true).ConfigureAwait(false);
                            await EnsureSessionAsync(cancellationToken).ConfigureAwait(false);
                        }
                        catch { /* Return the action-oriented lease error; firewall state is unchanged */ }
                        throw new TemporaryEndpointApprovalRequiredException(
                            "The Windows Firewall broker was refreshed, but Peldedex must re-verify the candidate-port firewall ownership. No app data changed; select this endpoint once more.");
                    }

                    // Any other refusal also reaches the outer catch, which sends the close
                    // request for this manifest.
                    throw new InvalidOperationException(response.Message);
                }
            }
            catch (OperationCanceledException exception)
            {
                var failed = opened;
                opened = null;
                // Passing true poisons the runner if the helper's exit cannot be confirmed.
                await RetireSessionAsync(failed, true).ConfigureAwait(false);
                throw new TimeoutException(
                    $"Pre-authorizing the temporary endpoint path exceeded its {_operationTimeout.TotalSeconds:0}-second limit. The broker was terminated. " +
                    "No firewall path was probed while one was pending.",
                    exception);
            }
            catch (IOException exception)
            {
                var failed = opened;
                opened = null;
                await RetireSessionAsync(failed, true).ConfigureAwait(false);
                throw new InvalidOperationException(
                    "The elevated Windows Firewall broker disconnected while preparing temporary endpoint approval. No candidate port was opened.",
                    exception);
            }

            // The lease captures this exact session. Its disposal closes the endpoints only if
            // that session is still the current one.
            return new BrokerTemporaryEndpointLease(this, opened, manifest);
        }
        catch (Exception exception) when (opened is not null && exception is not TimeoutException)
        {
            await CloseTemporaryEndpointsAsync(opened, manifest).ConfigureAwait(false);
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Sends the close request for the manifest on the given session. A refusal from the helper
    /// keeps the session alive, while a deadline or pipe failure retires it with poisoning.
    /// </summary>
    private async ValueTask CloseTemporaryEndpointsAsync(
        BrokerSession session,
        TemporaryEndpointLeaseManifest manifest)
    {
        try
        {
            using var operationDeadline = new CancellationTokenSource(_operationTimeout);
            await session.Pipe.WriteAsync(FirewallBrokerProtocol.BuildTemporaryEndpointCloseRequest(manifest),
                operationDeadline.Token).ConfigureAwait(false);
            await session.Pipe.FlushAsync(operationDeadline.Token).ConfigureAwait(false);
            var response = await FirewallBrokerProtocol.ReadResponseAsync(session.Pipe, operationDeadline.Token)
                .ConfigureAwait(false);
            if (!response.Success)
            {
                // Reports every profile in the manifest as possibly still open.
                throw CleanupUnconfirmed(manifest,
                    "Windows Firewall did not confirm closure of this Peldedex's temporary approval. Reopen Peldedex to retry cleanup before a future approval is trusted.",
                    new InvalidOperationException(response.Message));
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException)
        {
            await RetireSessionAsync(session, true).ConfigureAwait(false);
            throw CleanupUnconfirmed(manifest,
                "Peldedex could not confirm closure of its temporary Windows Firewall approval. The broker was terminated for retry on the next Peldedex launch.",
                exception);
        }
    }

    /// <summary>
    /// Builds the cleanup exception from each challenge's ProfileId, in manifest order.
    /// </summary>
    private static TemporaryEndpointCleanupUnconfirmedException CleanupUnconfirmed(
        TemporaryEndpointLeaseManifest manifest,
        string message,
        Exception exception) =>
        new(manifest.Challenges.Select(challenge => challenge.ProfileId).ToArray(), message, exception);

    /// <summary>
    /// Lease returned by OpenTemporaryEndpointsAsync. Disposing it sends the close request for its
    /// manifest over the session that opened it.
    /// </summary>
    private sealed class BrokerTemporaryEndpointLease : ITemporaryEndpointHelperLease
    {
        private ElevatedFirewallBrokerRunner _owner;
        private BrokerSession _session;
        private TemporaryEndpointLeaseManifest _manifest;
        /// <summary>
        /// Set to 1 by the first DisposeAsync through Interlocked.Exchange, so only one call ever
        /// attempts cleanup and later calls return immediately.
        /// </summary>
        private int _disposed;

        public BrokerTemporaryEndpointLease(
            ElevatedFirewallBrokerRunner owner,
            BrokerSession session,
            TemporaryEndpointLeaseManifest manifest)
        {
            _owner = owner;
            _session = session;
            _manifest = manifest;
        }

        public IReadOnlyList<TemporaryEndpointChallenge> Challenges => _manifest.Challenges;

        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                // Takes the owner's gate without cancellation, so cleanup waits behind any request
                // already in flight.
                await _owner._gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // A retired session's pipe is already disposed, so closure cannot be confirmed over it.
                    if (!ReferenceEquals(_owner._session, _session))
                    {
                        // This also happens after the runner is disposed, because disposal retires
                        // the session and clears _session.
                        throw CleanupUnconfirmed(_manifest,
                            "Peldedex could not confirm closure of its temporary Windows Firewall approval. The broker was terminated for retry on the next Peldedex launch.",
                            new ObjectDisposedException(nameof(BrokerSession)));
                    }

                    await _owner.CloseTemporaryEndpointsAsync(_session, _manifest).ConfigureAwait(false);
                }
                finally
                {
                    _owner._gate.Release();
                }
            }
        }
    }

    /// <summary>
    /// Must be called while holding the gate. It returns the live session, or retires the stale one
    /// and launches, authorizes and validates a new helper, storing it only after every step
    /// succeeds.
    /// </summary>
    private async Task<BrokerSession> EnsureSessionAsync(CancellationToken cancellationToken)
    {
        if (_session is { } existing && !existing.Process.HasExited && existing.Pipe.IsConnected)
        {
            return existing;
        }

        if (_session is { } stale)
        {
            // A stale session is retired without poisoning. An unconfirmed exit still throws here,
            // but later calls are not blocked.
            await RetireSessionAsync(stale, poisonIfUnconfirmed: false).ConfigureAwait(false);
        }

        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, _executable);
        if (!File.Exists(_executable))
        {
            throw new FileNotFoundException(
                "The signed Peldedex Windows Firewall broker executable is missing.", _executable);
        }

        // The pipe server is created before launch so the helper can connect to the name passed in
        // its arguments.
        var pipeName = ElevationAuthorizationPipe.CreateName();
        var pipe = ElevationAuthorizationPipe.CreateServer(pipeName);
        var startInfo = new ProcessStartInfo
        {
            FileName = _executable,
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = PeldedexHelperProcesses.NeutralWorkingDirectory,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        startInfo.ArgumentList.Add("--firewall-broker");
        startInfo.ArgumentList.Add("--authorization-pipe");
        startInfo.ArgumentList.Add(pipeName);
        startInfo.ArgumentList.Add("--home");
        startInfo.ArgumentList.Add(_paths.RootDirectory);
        IElevatedProcessHandle? process = null;
        // Set by AuthorizeChildAsync's callback. It decides whether a failed setup must kill the
        // helper and confirm its exit, or only dispose the handle.
        var authorizationGranted = false;
        var throughTask = false;

        try
        {
            // The approval deadline and the caller's token are linked, so either one cancels the
            // launch and authorization.
            using var approvalDeadline = new CancellationTokenSource(_approvalTimeout);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, approvalDeadline.Token);
            try
            {
                if (_taskScheduler is not null)
                {
                    try
                    {
                        // A null return means no task started the helper, so the ??= below falls
                        // back to the elevated launcher.
                        process = _taskScheduler.TryRun(pipeName);
                        throughTask = process is not null;
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        // Only the exception type name is logged, and the launcher is tried next.
                        _logger.LogWarning(
                            "The registered Windows task could not start the firewall broker ({ExceptionType}); asking Windows for approval instead",
                            exception.GetType().Name);
                        process = null;
                    }
                }
                process ??= await _processLauncher.LaunchAsync(startInfo, linked.Token).ConfigureAwait(false);
                await ElevationAuthorizationPipe.AuthorizeChildAsync(
                    pipe, linked.Token, () => authorizationGranted = true).ConfigureAwait(false);
                // The token exists only after authorization, so authorize identity immediately and
                // before any firewall snapshot or mutation can be requested.
                _validatePeer(pipe, _paths);
                var brokerPeerIdentity = _identifyPeer(pipe, _paths);
                if (brokerPeerIdentity is not null)
                {
                    // checked throws OverflowException if the reported process ID does not fit in
                    // an int. That failure comes after authorization, so the catch below
                    // terminates the helper.
                    process = new PeerWatchedProcessHandle(
                        process,
                        PeerProcessExitWatch.Start(
                            checked((int)brokerPeerIdentity.ProcessId),
                            brokerPeerIdentity.StartedAtUtc.UtcDateTime));
                }
            }
            catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223) // ERROR_CANCELLED
            {
                throw new UnauthorizedAccessException(
                    "Administrator approval for Windows Firewall was cancelled. The server was not started and no rule was changed.",
                    exception);
            }
            catch (OperationCanceledException exception) when (
                approvalDeadline.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException(
                    $"Windows did not authorize the firewall broker within {_approvalTimeout.TotalSeconds:0} seconds. " +
                    "The request was cancelled; try again when the UAC prompt is visible.",
                    exception);
            }

            var session = new BrokerSession(pipe, process);
            _session = session;
            _logger.LogInformation(
                "Authorized one session-scoped elevated Windows Firewall broker{How}",
                throughTask ? " through the registered Windows task, without a prompt" : string.Empty);
            return session;
        }
        catch
        {
            // Disposed on every failure path, because the pipe is stored only in a successful
            // session.
            pipe.Dispose();
            if (process is not null)
            {
                if (authorizationGranted)
                {
                    await ConfirmTerminatedAsync(process, poisonIfUnconfirmed: true).ConfigureAwait(false);
                }
                else
                {
                    process.Dispose();
                }
            }
            throw;
        }
    }

    /// <summary>
    /// Clears _session only if this is still the current session. It sends a single 'C' close byte
    /// when the pipe is connected, disposes the pipe, then confirms that the process exited.
    /// </summary>
    private async Task RetireSessionAsync(BrokerSession session, bool poisonIfUnconfirmed)
    {
        if (ReferenceEquals(_session, session))
        {
            _session = null;
        }

        try
        {
            if (session.Pipe.IsConnected)
            {
                // The close byte gets the termination timeout. Its failures are ignored because
                // the exit check below decides the outcome.
                using var closeDeadline = new CancellationTokenSource(_terminationTimeout);
                await session.Pipe.WriteAsync(new byte[] { (byte)'C' }, closeDeadline.Token)
                    .ConfigureAwait(false);
                await session.Pipe.FlushAsync(closeDeadline.Token).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // The bounded process-confirmation below is authoritative.
        }
        finally
        {
            // Disposed even when the close fails, so a retired session's pipe is never reused.
            session.Pipe.Dispose();
        }

        await ConfirmTerminatedAsync(session.Process, poisonIfUnconfirmed).ConfigureAwait(false);
    }

    /// <summary>
    /// Kills the process tree if it is still running, then waits up to the termination timeout. It
    /// returns normally whenever exit is observed, even if the kill call itself failed.
    /// </summary>
    private async Task ConfirmTerminatedAsync(IElevatedProcessHandle process, bool poisonIfUnconfirmed)
    {
        Exception? killFailure = null;
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException) when (process.HasExited)
        {
            // The process exited before the kill request was observed.
        }
        catch (Exception exception)
        {
            // Recorded instead of thrown. If the process still exits within the deadline, this
            // failure is dropped.
            killFailure = exception;
        }

        using var deadline = new CancellationTokenSource(_terminationTimeout);
        try
        {
            if (!process.HasExited)
            {
                await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            }
            process.Dispose();
        }
        catch (Exception exception)
        {
            try
            {
                // HasExited confirms only after the native handle has actually observed exit.
                if (process.HasExited)
                {
                    process.Dispose();
                    return;
                }
            }
            catch (Exception stateFailure)
            {
                // A failure while reading HasExited is combined with the wait failure, and exit
                // counts as unconfirmed.
                exception = new AggregateException(exception, stateFailure);
            }

            var unconfirmed = new ElevatedHelperTerminationUnconfirmedException(
                "Windows did not confirm that the authorized firewall broker exited. " +
                "Peldedex blocked later firewall mutations for this Service session.",
                killFailure is null ? exception : new AggregateException(killFailure, exception));
            if (poisonIfUnconfirmed)
            {
                // Written with Volatile so ThrowIfUnavailable's Volatile.Read sees it.
                Volatile.Write(ref _poisonFailure, unconfirmed);
            }
            throw unconfirmed;
        }
    }

    /// <summary>
    /// Called under the gate at the start of each operation. Disposal is checked before poison, and
    /// a poisoned runner includes the original termination failure as the inner exception.
    /// </summary>
    private void ThrowIfUnavailable()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ElevatedFirewallBrokerRunner));
        }

        var poison = Volatile.Read(ref _poisonFailure);
        if (poison is not null)
        {
            throw new InvalidOperationException(
                "Peldedex cannot perform another Windows Firewall mutation because Windows did not confirm that the prior authorized broker exited. " +
                "Close Peldedex, verify Peldedex.Service is no longer running, and reopen it.",
                poison);
        }
    }

    /// <summary>
    /// Idempotent. It marks the runner disposed under the gate, then retires any session without
    /// poisoning and logs a failed shutdown instead of throwing.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (_session is { } session)
            {
                try
                {
                    // A graceful close prevents even a backlogged request from being accepted. The
                    // bounded termination confirmation remains authoritative.
                    await RetireSessionAsync(session, poisonIfUnconfirmed: false).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // Only the exception type name is logged, matching the other warnings in this
                    // class.
                    _logger.LogWarning(
                        "Windows Firewall broker shutdown was not clean ({ExceptionType})",
                        exception.GetType().Name);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Pairs the pipe with its helper process. Sessions are compared with ReferenceEquals, so two
    /// records with equal members still count as different sessions.
    /// </summary>
    private sealed record BrokerSession(NamedPipeServerStream Pipe, IElevatedProcessHandle Process);
}
