/*
 * Drives the started game owner through its lifecycle. It launches the owner from the retained
 * Native payload and records its kernel identity. It then runs a signed hello, challenge and
 * admission exchange over a named pipe, and waits for the owner's session receipt before opening
 * one operational client. Finally it confirms that the original owner exited and reserves a
 * follow-up issuer. Each one-shot step is guarded by its own Interlocked flag, so a second call
 * throws even when the first one failed. Every failure is routed through Fault, after which
 * RequireClient refuses all further status or save calls. Shared fields are published under
 * stateGate so that later steps can read them.
 */
using System.Diagnostics;
using System.IO.Pipes;
using Peldedex.Service.ConsoleOwner;
using Peldedex.Service.Hosting;
using Peldedex.Service.Packages;

namespace Peldedex.Service.ConsoleOwnerGame;

internal sealed partial class ConsoleOwnerGameBootstrapIssuer
{
    /// <summary>Bound of the wait for the owner's signed session receipt after admission.</summary>
    internal static readonly TimeSpan OperationalOpenLimit = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Set while the owner is started and used again at finalization to wait for its exit and read
    /// its exit code; disposed only after a proven exit.
    /// </summary>
    private Process? ownerProcess;
    /// <summary>
    /// Opened right after Process.Start and then used to poll liveness during the operational wait
    /// and exit state at finalization. Finalization casts it to IKernelProcessExitIdentityHandle.
    /// </summary>
    private IKernelProcessIdentityHandle? ownerHandle;
    /// <summary>
    /// Snapshot of the started owner's identity. Being non-null is what later steps treat as proof
    /// that the start succeeded, although it is assigned before the executable-path check.
    /// </summary>
    private ConsoleOwnerProcessIdentity? ownerIdentity;
    private ConsoleOwnerProcessIdentity? serviceIdentity;
    private ConsoleOwnerGameClient? client;
    /// <summary>
    /// One flag per one-shot operation, each moved from 0 to 1 by CompareExchange: owner start,
    /// client open, finalization and next reservation.
    /// </summary>
    private int ownerStartAttempted, clientOpenAttempted, finalizeAttempted, nextReserveAttempted;

    /// <summary>
    /// Starts the owner from the bound Native generation with this admission, then answers its
    /// bootstrap challenge over the admission pipe within the bootstrap's own budget.
    /// </summary>
    internal async Task StartOwnerAndAuthenticateAsync(CancellationToken token)
    {
        // Only the first caller sees 0 and proceeds. Any later call throws, including a retry
        // after a failed first attempt.
        if (Interlocked.CompareExchange(ref ownerStartAttempted, 1, 0) != 0)
            throw new InvalidOperationException("Console-owner start cannot be replayed.");
        // Declared outside the try so that the catch can pass its token to Fault and the finally
        // can dispose it; it stays null if the failure happens before it is created.
        CancellationTokenSource? deadline = null;
        try
        {
            Enter(IssuerPhase.OwnerStart);
            // Requires ReserveAndPublishCoreAsync to have stored the bootstrap; a start without a
            // prior reservation fails here.
            var store = bootstrap ?? throw new InvalidOperationException("Game bootstrap was not published.");
            var updateEndpoint = endpoint ?? throw new InvalidOperationException("Native update endpoint absent.");
            var body = store.Read(ConsoleOwnerStatusClock.Now());
            try
            {
                deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                // The whole launch and handshake shares one budget: whatever the bootstrap policy
                // says remains of the bootstrap since it was issued. A caller's cancellation also
                // ends it through the linked token.
                deadline.CancelAfter(ConsoleOwnerGameBootstrapPolicy.Remaining(body, body.IssuedMilliseconds, ConsoleOwnerStatusClock.Now()));
                var reader = new WindowsKernelProcessIdentityReader();
                // The payload is opened against the selection's Native generation hash and
                // disposed once the started process has been checked, before any pipe traffic
                // begins.
                using (var payload = ConsoleOwnerPayloadStore.OpenRetained(paths, Selection.NativeGenerationSha256, updateEndpoint, deadline.Token))
                {
                    var start = new ProcessStartInfo(payload.Executable)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WorkingDirectory = Path.GetDirectoryName(payload.Executable)!,
                    };
                    // Passes the home directory and the admission id in N format (32 hex digits,
                    // no dashes), and the owner uses that id to find its bootstrap.
                    foreach (var argument in new[] { "--console-owner-game", "--home", paths.RootDirectory, "--console-admission", store.AdmissionId.ToString("N") })
                        start.ArgumentList.Add(argument);
                    ownerProcess = Process.Start(start) ?? throw new InvalidOperationException("Console owner did not start.");
                    // Process.Id is an int, and checked makes an out-of-range value throw instead
                    // of wrapping when it is cast to uint.
                    ownerHandle = reader.Open(checked((uint)ownerProcess.Id));
                    var observed = ownerHandle.ReadIdentity();
                    // Recorded before the check below, so ownerIdentity and ownerHandle are both
                    // set even when the check throws.
                    ownerIdentity = new ConsoleOwnerProcessIdentity(observed.ProcessId, observed.StartedAtFileTimeUtc, observed.SessionId, observed.ExecutablePath);
                    // The process must still be running, and its kernel-reported executable path
                    // must equal the payload path, ignoring case.
                    if (!observed.IsRunning || !string.Equals(observed.ExecutablePath, payload.Executable, StringComparison.OrdinalIgnoreCase))
                        throw new UnauthorizedAccessException("Started console owner is not the bound Native generation.");
                }
                serviceIdentity = body.ExpectedService;
                Enter(IssuerPhase.Hello);
                // CurrentUserOnly makes the connection fail unless the pipe belongs to the current
                // user; the pipe name is derived from the selection and the admission id.
                await using var pipe = new NamedPipeClientStream(
                    ".", ConsoleOwnerGameBootstrapProtocol.PipeName(Selection, store.AdmissionId),
                    PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.ConnectAsync(deadline.Token).ConfigureAwait(false);
                // Checks the pipe server against the recorded owner identity, and the lease is
                // rechecked after the challenge and again after the admission is flushed.
                using var owner = ConsoleOwnerPeerLease.RequireServer(pipe, ownerIdentity);
                // A fresh request id is generated here, and ValidateChallenge later requires the
                // challenge to carry it back.
                var hello = new ConsoleOwnerGameBootstrapHello(2, ConsoleOwnerGameBootstrapProtocol.Target(body), Guid.NewGuid(), body.ExpectedService);
                await ConsoleOwnerProtocol.WriteFrameAsync(
                    pipe, ConsoleOwnerGameBootstrapProtocol.Sign(ConsoleOwnerGameBootstrapKind.Hello, hello, body.BootstrapKey),
                    ConsoleOwnerGameBootstrapProtocol.MaximumFrameBytes, deadline.Token).ConfigureAwait(false);
                Enter(IssuerPhase.Challenge);
                // The frame is verified with the bootstrap key before anything else in the
                // challenge is trusted.
                var challenge = ConsoleOwnerGameBootstrapProtocol.Verify<ConsoleOwnerGameBootstrapChallenge>(
                    ConsoleOwnerGameBootstrapKind.Challenge,
                    await ConsoleOwnerProtocol.ReadFrameAsync(pipe, ConsoleOwnerGameBootstrapProtocol.MaximumFrameBytes, deadline.Token).ConfigureAwait(false),
                    body.BootstrapKey);
                owner.Recheck();
                // Checks the challenge against the body, the started owner's identity, the hello's
                // request id and the current clock.
                ConsoleOwnerGameBootstrapProtocol.ValidateChallenge(challenge, body, ownerIdentity, hello.RequestId, ConsoleOwnerStatusClock.Now());
                Enter(IssuerPhase.Admission);
                // The admission repeats every challenge field unchanged.
                var admission = new ConsoleOwnerGameBootstrapAdmission(
                    2, challenge.Target, challenge.RequestId, challenge.Nonce, challenge.Owner, challenge.Service,
                    challenge.IssuedMilliseconds, challenge.DeadlineMilliseconds);
                await ConsoleOwnerProtocol.WriteFrameAsync(
                    pipe, ConsoleOwnerGameBootstrapProtocol.Sign(ConsoleOwnerGameBootstrapKind.Admission, admission, body.BootstrapKey),
                    ConsoleOwnerGameBootstrapProtocol.MaximumFrameBytes, deadline.Token).ConfigureAwait(false);
                // Flushes so that the admission reaches the owner before the final recheck and
                // before the body is cleared.
                await pipe.FlushAsync(deadline.Token).ConfigureAwait(false);
                owner.Recheck();
            }
            finally { ConsoleOwnerGameBootstrapStore.Clear(body); }
        }
        catch { Fault(token, deadline?.Token); throw; }
        finally { deadline?.Dispose(); }
    }

    /// <summary>
    /// Opens the one operational client once the owner has published its signed session receipt,
    /// and requires it to correlate with the started owner and this Service.
    /// </summary>
    internal async Task OpenAndRetainOperationalClientOnceAsync(CancellationToken token)
    {
        // Only one open is ever attempted. A client is published only when the whole open
        // succeeds, so a failed open leaves the issuer without a client.
        if (Interlocked.CompareExchange(ref clientOpenAttempted, 1, 0) != 0)
            throw new InvalidOperationException("Operational client open cannot be replayed.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            Enter(IssuerPhase.OperationalOpen);
            // Requires a prior owner start; ownerIdentity is assigned right after ownerHandle, so
            // the handle dereference in the loop is backed by this check.
            var owner = ownerIdentity ?? throw new InvalidOperationException("Console owner not authenticated.");
            var updateEndpoint = endpoint ?? throw new InvalidOperationException("Native update endpoint absent.");
            // With OperationalOpenLimit at two minutes and a 100 ms poll, the loop makes roughly
            // 1,200 attempts before the deadline cancels it.
            deadline.CancelAfter(OperationalOpenLimit);
            // The receipt appears once the owner has prepared its run; until then the session key
            // cannot open. An owner that exited meanwhile ends the wait.
            while (true)
            {
                deadline.Token.ThrowIfCancellationRequested();
                // Polls the kernel handle on each pass, so that an owner that died ends the wait
                // at once instead of at the deadline.
                if (ownerHandle!.ReadIdentity() is { IsRunning: false })
                    throw new InvalidOperationException("Console owner exited before its operational session.");
                try
                {
                    using var probe = sessions.OpenSessionKey(Selection);
                    // A receipt from some other owner keeps the loop going; only a receipt naming
                    // this started owner breaks out.
                    if (probe.Receipt.Owner == owner) break;
                }
                catch (Exception error) when (error is IOException or InvalidDataException) { }
                await Task.Delay(100, deadline.Token).ConfigureAwait(false);
            }
            // Opens under the same deadline, so the time spent polling counts against the
            // two-minute limit.
            var opened = ConsoleOwnerGameClient.Open(paths, Selection, updateEndpoint, deadline.Token);
            // The client must correlate with the selection, the started owner and the Service
            // identity recorded during the start.
            opened.RequireOperationalCorrelation(Selection, owner, serviceIdentity ?? throw new InvalidOperationException("Service identity absent."));
            // Published under stateGate, which is also where RequireClient reads it.
            lock (stateGate) client = opened;
        }
        catch { Fault(token, deadline.Token); throw; }
    }

    /// <summary>
    /// Can be called repeatedly. Any failure, including cancellation, faults the issuer, so every
    /// later RequireClient call throws.
    /// </summary>
    internal async Task<ConsoleOwnerGameStatus> GetGameStatusAsync(CancellationToken token)
    {
        var current = RequireClient();
        Enter(IssuerPhase.Status);
        try { return await current.GetStatusAsync(token).ConfigureAwait(false); }
        catch { Fault(token, null); throw; }
    }

    /// <summary>
    /// Returns the status reported by the owner's client; a failure faults the issuer in the same
    /// way as a status query.
    /// </summary>
    internal async Task<ConsoleOwnerGameStatus> RequestGameSaveAndExitAsync(CancellationToken token)
    {
        var current = RequireClient();
        Enter(IssuerPhase.SaveExit);
        try { return await current.RequestSaveAndExitAsync(token).ConfigureAwait(false); }
        catch { Fault(token, null); throw; }
    }

    /// <summary>
    /// Finalizes the stop once, then waits within the stop reservation for the original owner to
    /// exit with zero and retires the client on that proven exit.
    /// </summary>
    internal async Task<OriginalOwnerExitGrant> FinalizeAndObserveOriginalOwnerOnceAsync(CancellationToken token)
    {
        // Runs only once, and it needs a live client, which means the client must not have
        // faulted.
        if (Interlocked.CompareExchange(ref finalizeAttempted, 1, 0) != 0)
            throw new InvalidOperationException("Original owner finalization cannot be replayed.");
        var current = RequireClient();
        try
        {
            Enter(IssuerPhase.Finalize);
            await current.FinalizeStopAsync(token).ConfigureAwait(false);
            var observation = current.ReadOriginalFinalizationObservation()
                ?? throw new InvalidDataException("Original finalization request absent.");
            // Both a verified completion and an invoked acknowledgement write are required before
            // waiting on the exit.
            if (observation.VerifiedCompletion is null || !observation.AckWriteInvoked)
                throw new InvalidDataException("Original finalization completion absent.");
            Enter(IssuerPhase.OwnerExit);
            var owner = ownerIdentity!;
            // The cast throws InvalidCastException if the handle does not also expose exit
            // identity.
            var exitHandle = (IKernelProcessExitIdentityHandle)ownerHandle!;
            var previous = ConsoleOwnerStatusClock.Now();
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The first budget is computed with previous and now equal, from the claimed request
            // in the observation.
            deadline.CancelAfter(ConsoleOwnerOriginalOwnerRetirementPolicy.Remaining(observation.ClaimedRequest, previous, previous));
            while (!exitHandle.ReadExitIdentity().Signaled)
            {
                await Task.Delay(100, deadline.Token).ConfigureAwait(false);
                var now = ConsoleOwnerStatusClock.Now();
                // Called on every pass with the interval since the previous reading; the result is
                // discarded, so only the call's own checks take effect, and previous then moves
                // forward.
                ConsoleOwnerOriginalOwnerRetirementPolicy.Remaining(observation.ClaimedRequest, previous, now);
                previous = now;
            }
            // Waits until the Process object itself has observed the exit, so that ExitCode can be
            // read below.
            await ownerProcess!.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            var first = exitHandle.ReadExitIdentity();
            // The unchecked cast keeps the bit pattern: an exit code of -1 reads as 4294967295.
            var firstCode = unchecked((uint)ownerProcess.ExitCode);
            var second = exitHandle.ReadExitIdentity();
            var secondCode = unchecked((uint)ownerProcess.ExitCode);
            // Two reads each of the exit identity and the exit code are handed over together with
            // the owner identity for the policy to check.
            ConsoleOwnerOriginalOwnerRetirementPolicy.RequirePositiveZero(first, second, owner, firstCode, secondCode);
            if (!await current.TryRetireAfterPositiveOwnerExitAsync(deadline.Token).ConfigureAwait(false))
                throw new InvalidDataException("Operational client retirement was not proven.");
            var grant = new OriginalOwnerExitGrant(Selection, observation, (int)firstCode);
            // The grant is published under stateGate before the owner handle and Process object
            // are disposed.
            lock (stateGate) ownerExit = grant;
            ownerHandle!.Dispose();
            ownerProcess.Dispose();
            return grant;
        }
        catch { Fault(token, null); throw; }
    }

    /// <summary>
    /// Reserves the next session of the same profile and generation once, only from this issuer's
    /// archived session with its stopped seal published.
    /// </summary>
    internal async Task<ConsoleOwnerGameBootstrapIssuer> ReserveNextOwnerOnceAsync(
        GameAdapterRepositoryV2ActivationCoordinator activation, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(activation);
        if (Interlocked.CompareExchange(ref nextReserveAttempted, 1, 0) != 0)
            throw new InvalidOperationException("Next console owner reservation cannot be replayed.");
        RestartGrant grant;
        // Needs the archive grant that was set elsewhere on this issuer; without it nothing new is
        // created.
        lock (stateGate) grant = archive ?? throw new InvalidOperationException("Original session not archived.");
        grant.RequireRetainedForStopped(this);
        // The new issuer copies the paths and selection with a fresh session id, inherits this
        // endpoint, and starts with all of its own one-shot flags cleared.
        var next = new ConsoleOwnerGameBootstrapIssuer(paths, Selection with { SessionId = Guid.NewGuid() })
        {
            endpoint = endpoint ?? throw new InvalidOperationException("Native update endpoint absent."),
        };
        // Runs the full reservation for the new issuer; if that fails, this issuer's reservation
        // flag stays set.
        await next.ReserveAndPublishCoreAsync(activation, token).ConfigureAwait(false);
        return next;
    }

    private ConsoleOwnerGameClient RequireClient()
    {
        // Refuses once the issuer has faulted, even when a client had already been published.
        lock (stateGate)
            return !faulted && client is { } current
                ? current
                : throw new InvalidOperationException("Console-owner operational client unavailable.");
    }
}
