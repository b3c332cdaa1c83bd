/*
 * Admits one running game run per run id into a process-wide registry of at most 32 commands. It
 * then serves a signed hello, challenge, request and status exchange over a named pipe that
 * durably binds a control peer, reserves and delivers a stop, or finalizes it. The connection
 * handler and two background observers (child exit, then output drain and job quiescence) take the
 * connections gate before reading the session store or changing observer fields, and they recheck
 * plan, child and peer between steps. Observer failures write a hold to the store. After a final
 * acknowledgment is accepted and both observers succeed, one DTicket can be issued, and its
 * thirteen DStep values must run strictly in order.
 */
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Peldedex.Service.ConsoleOwner;

namespace Peldedex.Service.ConsoleOwnerGame;

sealed class ConsoleOwnerGameCommand
{
    /// <summary>
    /// Serializes admission, so the capacity check, the duplicate run-id check and the Add happen
    /// as one step.
    /// </summary>
    private static readonly object RegistryGate = new();
    /// <summary>
    /// Process-wide map from run id to admitted command. Nothing in this class removes entries, so
    /// a run id is admitted at most once per process and at most 32 commands are ever held.
    /// </summary>
    private static readonly Dictionary<Guid, ConsoleOwnerGameCommand> Retained = new();

    /// <summary>
    /// Every connection and every observer store step enters this gate, so a connection's exchange
    /// never interleaves with an observer's reads and writes of the receipt or of the observer
    /// fields.
    /// </summary>
    private readonly ConsoleOwnerGameConnectionGate connections = new();
    /// <summary>
    /// Staged identities and their live leases are kept together: ResolveDurablePeer maps the
    /// store's durable control peer through peerRetention to a lease in retainedPeers, and refuses
    /// when the lease is missing.
    /// </summary>
    private readonly ConsoleOwnerGamePeerRetention peerRetention = new();
    private readonly Dictionary<ConsoleOwnerProcessIdentity, ConsoleOwnerPeerLease>
        retainedPeers = new();
    private readonly ConsoleOwnerFrozenLaunchPlan plan;
    private readonly WindowsConsoleOwnerChild child;
    private readonly ConsoleOwnerGameSessionStore store;
    /// <summary>
    /// Peer identity returned by the one-time admission; each hello's peer is checked against it.
    /// </summary>
    private readonly ConsoleOwnerProcessIdentity expectedInitialPeer;
    private readonly ConsoleOwnerGameChild actualChild;
    /// <summary>
    /// Last tick value handed out by Clock; a smaller reading afterwards is treated as clock
    /// regression.
    /// </summary>
    private ulong highWater;
    /// <summary>
    /// Set together with observedStop exactly once; later calls compare new receipts against
    /// observedStop instead of starting a second observer.
    /// </summary>
    private Task? exitObserver;
    private ConsoleOwnerGameReceipt? observedStop;
    private FinalizationAttempt? finalizationAttempt;
    /// <summary>
    /// Set together with observedTerminal exactly once by BeginRetainedQuiescenceObservation,
    /// mirroring the exit observer pair.
    /// </summary>
    private Task? quiescenceObserver;
    private ConsoleOwnerGameReceipt? observedTerminal;
    /// <summary>
    /// Assigned only by the quiescence observer once resource retirement completes;
    /// BeginFinalization and DTicket require this exact object.
    /// </summary>
    private WindowsConsoleOwnerChild.CompletedResources? completedResources;
    /// <summary>
    /// Once dTicket is set, new connections are refused. dPreparationAttempted moves from 0 to 1 by
    /// compare-exchange, so D preparation happens at most once.
    /// </summary>
    private DTicket? dTicket;
    private int dPreparationAttempted;

    private ConsoleOwnerGameCommand(
        ConsoleOwnerFrozenLaunchPlan plan,
        WindowsConsoleOwnerChild child,
        ConsoleOwnerGameSessionStore store,
        ConsoleOwnerProcessIdentity initialPeer,
        ConsoleOwnerGameChild actualChild)
    {
        this.plan = plan;
        this.child = child;
        this.store = store;
        expectedInitialPeer = initialPeer;
        this.actualChild = actualChild;
    }

    /// <summary>
    /// Before any registry change, the plan is rechecked, the child must be the official run with
    /// an active job, and the stored receipt must be Running with no stop and no control peer for
    /// this exact owner, run, plan and child. A mismatch throws InvalidDataException; a duplicate
    /// run id or a full registry throws InvalidOperationException.
    /// </summary>
    internal static ConsoleOwnerGameCommand AdmitRunning(
        ConsoleOwnerFrozenLaunchPlan plan,
        WindowsConsoleOwnerChild child,
        ConsoleOwnerGameSessionStore store,
        ConsoleOwnerGameOwnerLifetime.InitialAdmission admission)
    {
        ArgumentNullException.ThrowIfNull(admission);
        plan.Recheck();
        child.RequireOfficialGameRun(plan, requireActiveJob: true);
        var receipt = store.Read(plan.Binding);
        ConsoleOwnerGameContract.Validate(receipt);
        if (receipt.Owner != plan.Owner || receipt.RunId != plan.RunId || receipt.PlanId != plan.PlanId
            || receipt.Phase != ConsoleOwnerGamePhase.Running || receipt.Stop is not null
            || receipt.ControlPeer is not null
            || receipt.Child != ((IConsoleOwnerGameSaveExitChild)child).RecordIdentity())
            throw new InvalidDataException("Exact completed official game admission absent.");
        // The admission is consumed before the registry lock is taken, so a later capacity or
        // duplicate refusal still happens after AdmitRunningOnce has run.
        var peer = admission.AdmitRunningOnce(plan, child, store);
        ConsoleOwnerGameContract.ValidatePeer(plan.Binding, plan.Owner, receipt.Child, peer);
        lock (RegistryGate)
        {
            // The limit of 32 and the duplicate check are evaluated under RegistryGate, so two
            // concurrent admissions of one run id cannot both succeed.
            if (Retained.Count >= 32
                || Retained.ContainsKey(plan.RunId))
                throw new InvalidOperationException("Game command already retained or capacity refused.");
            var command = new ConsoleOwnerGameCommand(plan, child, store, peer, receipt.Child);
            Retained.Add(plan.RunId, command);
            return command;
        }
    }

    /// <summary>
    /// Builds the prefix "Peldedex.ConsoleOwner.Game." (27 characters), the first 32 characters of
    /// the binding hash, a dot, and the session id in "N" format (32 hex digits without hyphens).
    /// That gives 27 + 32 + 1 + 32 = 92 characters. A hash shorter than 32 characters makes the
    /// range slice throw ArgumentOutOfRangeException.
    /// </summary>
    internal static string PipeName(ConsoleOwnerBinding binding)
    {
        var hash = ConsoleOwnerJson.BindingHash(binding)[..32];
        return "Peldedex.ConsoleOwner.Game." + hash + "." + binding.SessionId.ToString("N");
    }

    /// <summary>
    /// HelloEof reports a client that closed before sending its hello frame, as opposed to a
    /// completed exchange.
    /// </summary>
    internal enum ConnectionDisposition { Handled, HelloEof }

    /// <summary>
    /// Runs one exchange: hello, signed challenge, signed request, then a signed status reply,
    /// followed by either a final acknowledgment on the same pipe or a wait for client EOF. The
    /// receipt is re-read and ownership-checked after each await because observers or other writers
    /// may have changed it meanwhile.
    /// </summary>
    internal async Task<ConnectionDisposition> ServeConnectionAsync(
        NamedPipeServerStream pipe,
        CancellationToken token)
    {
        // The lease is held until the method returns, so observers wait for this connection's
        // whole exchange before their next store step.
        using var connectionLease = await connections.EnterAsync(token).ConfigureAwait(false);
        // Refuses the connection once a DTicket exists or a final acknowledgment has already been
        // accepted.
        RequireConnectionAdmissionOpen();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The 30-second limit covers the whole exchange. The finalization deadline below is linked
        // to this token, so it can only be shorter.
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        var connection = deadline.Token;
        plan.Recheck();
        child.RequireOfficialGameRun(plan, requireActiveJob: false);
        using var key = store.OpenSessionKey(plan.Binding);
        RequireOwned(key.Receipt);
        byte[] helloBytes;
        try
        {
            // Client frames are capped at 4096 bytes. EOF before any hello returns HelloEof before
            // a peer lease exists, so nothing needs disposing.
            helloBytes = await ConsoleOwnerGameProtocol.ReadFrameAsync(
                pipe, 4096, connection).ConfigureAwait(false);
        }
        catch (EndOfStreamException)
        {
            return ConnectionDisposition.HelloEof;
        }
        var hello = ConsoleOwnerGameProtocol.Verify<ConsoleOwnerGameHello>(
            ConsoleOwnerGameMessageKind.Hello, helloBytes, key.Key);
        ConsoleOwnerGameProtocol.ValidateHello(hello, plan.Binding, plan.RunId, plan.PlanId);
        // Passes whether a control peer is already durable, so the initial-peer rule can differ
        // between the first binding and later connections.
        ConsoleOwnerCommand.RequireInitialPeer(
            hello.Peer, expectedInitialPeer, key.Receipt.ControlPeer is not null);
        // Ties the pipe's actual client to the identity the hello claims. The finally block
        // disposes this lease unless it was retained.
        var peer = ConsoleOwnerPeerLease.RequireClient(pipe, hello.Peer);
        var retained = false;
        FinalizationAttempt? finalization = null;
        try
        {
            // The receipt is read again because it may have changed while the hello was awaited;
            // ownership and the initial-peer rule are rechecked against the fresh copy.
            var before = store.Read(plan.Binding);
            RequireOwned(before);
            ConsoleOwnerCommand.RequireInitialPeer(
                hello.Peer, expectedInitialPeer, before.ControlPeer is not null);
            // Called early only for its check: a durable peer without a retained lease refuses the
            // connection before a challenge is sent.
            ResolveDurablePeer(before.ControlPeer);
            // The flow captures the pre-challenge receipt and clock; its challenge target and
            // owner epoch are reused in the status reply and in finalization.
            var flow = new ConsoleOwnerGameConnectionFlow(before, hello, Clock());
            await ConsoleOwnerGameProtocol.WriteFrameAsync(
                pipe,
                ConsoleOwnerGameProtocol.Sign<ConsoleOwnerGameChallenge>(
                    ConsoleOwnerGameMessageKind.Challenge, flow.Challenge, key.Key),
                4096,
                connection).ConfigureAwait(false);
            var requestBytes = await ConsoleOwnerGameProtocol.ReadFrameAsync(
                pipe, 4096, connection).ConfigureAwait(false);
            var request = ConsoleOwnerGameProtocol.Verify<ConsoleOwnerGameRequest>(
                ConsoleOwnerGameMessageKind.Request, requestBytes, key.Key);
            // The peer and the receipt are rechecked after the request arrives, and Consume
            // decides the operation against the current receipt rather than the one the challenge
            // was built from.
            peer.Recheck();
            var current = store.Read(plan.Binding);
            RequireOwned(current);
            var admission = flow.Consume(request, current, Clock());
            var retainedPeer = ResolveDurablePeer(current.ControlPeer);
            bool first = false;
            // Before retirement, this connection must become (or already be) the durable control
            // peer. After retirement, only a FinalizeStop from the same durable peer retains
            // anything; other requests just receive status.
            if (current.Resources?.RetiredAtMilliseconds is null)
            {
                // Replacing a different prior peer requires proof that it has exited. A live or
                // unprovable prior peer refuses the connection.
                if (retainedPeer is not null && retainedPeer.Identity != peer.Identity
                    && !retainedPeer.ProveExited())
                    throw new UnauthorizedAccessException("Live or unknown prior Service cannot be replaced.");
                if (retainedPeer is not null && retainedPeer.Identity == peer.Identity)
                    retainedPeer.Recheck();
                // May return an already retained lease for the same identity and dispose this one;
                // setting retained keeps the finally block from disposing what is now owned by
                // retainedPeers.
                peer = RetainCandidate(peer);
                retained = true;
                peer.Recheck();
                connection.ThrowIfCancellationRequested();
                // Advances the high-water mark just before the durable write, so a clock
                // regression throws StopClockRegressed instead of binding.
                _ = Clock();
                first = true;
                // first stays true when this peer is already durable. Otherwise it becomes the
                // result of a revision-conditional bind, and the receipt is re-read whether or not
                // the bind won.
                if (current.ControlPeer != peer.Identity)
                {
                    first = store.TryBindControlPeer(
                        plan.Binding,
                        current.Revision,
                        peer.Identity,
                        retainedPeer);
                    current = store.Read(plan.Binding);
                    RequireOwned(current);
                }
                ResolveDurablePeer(current.ControlPeer);
                // If another peer's bind won the revision race, this connection is refused.
                if (current.ControlPeer != peer.Identity)
                    throw new UnauthorizedAccessException("Different peer won durable ownership.");
            }
            else if (admission.Decision == ConsoleOwnerGameFlowDecision.FinalizeStop)
            {
                // Finalizing requires the durable control peer, the retained lease and this
                // connection to be the same identity.
                if (retainedPeer is null
                    || current.ControlPeer != peer.Identity
                    || retainedPeer.Identity != peer.Identity)
                    throw new UnauthorizedAccessException(
                        "Only the already durable actual Service may finalize this stop.");
                retainedPeer.Recheck();
                peer = RetainCandidate(peer);
                retained = true;
            }
            peer.Recheck();
            // A stop is reserved and delivered only by a connection that holds the binding and
            // whose request was admitted as ReserveAndDeliver.
            if (first && admission.Decision == ConsoleOwnerGameFlowDecision.ReserveAndDeliver)
            {
                child.RequireOfficialGameRun(plan, requireActiveJob: true);
                peer.Recheck();
                connection.ThrowIfCancellationRequested();
                _ = Clock();
                var reservation = admission.Original;
                // Reservation is conditional on the revision just read. When it loses, the re-read
                // receipt below is reported as status instead.
                if (store.TryReserveStop(
                        plan.Binding,
                        current.Revision,
                        reservation.RequestId,
                        reservation.AdmittedMilliseconds))
                {
                    current = store.Read(plan.Binding);
                    RequireOwned(current);
                    var durable = current.Stop ?? throw new InvalidDataException(
                        "Exact durable original stop admission absent.");
                    // The read-back stop must be in the Reserved stage and equal the reservation
                    // field by field; anything else throws before delivery.
                    if (durable.Stage != ConsoleOwnerGameStopStage.Reserved
                        || reservation != new ConsoleOwnerGameReservation(
                            durable.RequestId,
                            durable.OwnerEpoch,
                            durable.AdmittedMilliseconds,
                            durable.DeadlineMilliseconds))
                        throw new InvalidDataException("Exact durable original stop admission absent.");
                    // The callback passed in lets the delivery transaction re-verify the peer and
                    // the active job at its own checkpoints.
                    current = ConsoleOwnerGameSaveExitTransaction.DeliverReserved(
                        current,
                        store,
                        child,
                        Clock,
                        () =>
                        {
                            peer.Recheck();
                            child.RequireOfficialGameRun(plan, requireActiveJob: true);
                        },
                        connection);
                    // Starts the exit observer right after delivery. The later call on every path
                    // is then a CanObserve check against observedStop.
                    BeginRetainedExitObservation(current);
                }
                else
                {
                    current = store.Read(plan.Binding);
                    RequireOwned(current);
                }
            }
            // Refuses status for a receipt belonging to a different run than the one the challenge
            // was built from.
            flow.RequireSameRun(current);
            BeginRetainedExitObservation(current);
            peer.Recheck();
            // Status reflects the receipt after every change above, stamped with a fresh Clock
            // reading.
            var status = new ConsoleOwnerGameStatus(
                plan.Binding.ProfileId, flow.Challenge.Target, current.Revision,
                current.Owner, current.Child, current.Phase, current.Hold,
                current.Stop, flow.Challenge.OwnerEpoch, Clock(), current.Resources);
            // Echoes the request id and nonce so the client can match this reply to its request.
            var replyBody = new ConsoleOwnerGameStatusReply(
                2, request.RequestId, request.Nonce, status);
            // Validated against the pre-challenge revision and the challenge's admission time, so
            // a reply inconsistent with the exchange throws before it is written.
            ConsoleOwnerGameProtocol.ValidateStatus(
                replyBody, flow.Challenge, plan.Binding, plan.Owner, plan.RunId,
                plan.PlanId, before.Revision, flow.Challenge.AdmittedMilliseconds);
            using var finalizationDeadline = CancellationTokenSource.CreateLinkedTokenSource(connection);
            if (admission.Decision == ConsoleOwnerGameFlowDecision.FinalizeStop)
            {
                // Finalization is set up before the reply is written, so a context mismatch throws
                // before the client receives a finalizable status.
                finalization = BeginFinalization(
                    request, flow.Challenge, replyBody, current, peer, pipe);
                // Shortens the deadline to the time left for the reserved stop, measured from the
                // status's owner time.
                finalizationDeadline.CancelAfter(
                    ConsoleOwnerGameProtocol.FinalizationRemaining(
                        flow.Challenge,
                        request.Reservation,
                        Clock(),
                        status.OwnerMilliseconds));
            }
            // The reply may be up to 65536 bytes, compared with 4096 for client frames.
            await ConsoleOwnerGameProtocol.WriteFrameAsync(
                pipe,
                ConsoleOwnerGameProtocol.Sign<ConsoleOwnerGameStatusReply>(
                    ConsoleOwnerGameMessageKind.Status, replyBody, key.Key),
                65536,
                finalizationDeadline.Token).ConfigureAwait(false);
            // Finalization reads the acknowledgment on the same pipe under the shortened deadline.
            // Other requests wait for the client to close its end.
            if (finalization is not null)
                await finalization.AcceptSamePipeAsync(
                    key.Key, finalizationDeadline.Token).ConfigureAwait(false);
            else
                await ConsoleOwnerGameResponseBoundary.WaitForClientEofAsync(
                    pipe, connection).ConfigureAwait(false);
            return ConnectionDisposition.Handled;
        }
        catch
        {
            // Marks any pending finalization failed, so HasAcceptedPrivateAck later throws and D
            // cannot begin.
            finalization?.Refuse();
            throw;
        }
        finally
        {
            try
            {
                // On every exit, including failure, an exit observer is started from the current
                // receipt if none exists yet. Errors here are swallowed so they do not replace the
                // original exception.
                if (exitObserver is null)
                {
                    var current = store.Read(plan.Binding);
                    RequireOwned(current);
                    BeginRetainedExitObservation(current);
                }
            }
            catch { }
            if (!retained) peer.Dispose();
        }
    }

    /// <summary>
    /// Keeps one lease per identity. When the identity is already retained, both leases are
    /// rechecked, the new one is disposed and the existing one is returned. A new identity is
    /// staged and then stored.
    /// </summary>
    private ConsoleOwnerPeerLease RetainCandidate(ConsoleOwnerPeerLease candidate)
    {
        if (retainedPeers.TryGetValue(candidate.Identity, out var exact))
        {
            exact.Recheck();
            candidate.Recheck();
            candidate.Dispose();
            return exact;
        }
        // Stage before retaining this exact connection.
        peerRetention.Stage(candidate.Identity);
        retainedPeers.Add(candidate.Identity, candidate);
        return candidate;
    }

    /// <summary>
    /// Routes by receipt: Running with ExitedSaveUnverified goes to quiescence observation; Running
    /// with Delivered starts the exit observer once; every other state does nothing.
    /// </summary>
    private void BeginRetainedExitObservation(ConsoleOwnerGameReceipt current)
    {
        if (current.Phase == ConsoleOwnerGamePhase.Running
            && current.Stop?.Stage == ConsoleOwnerGameStopStage.ExitedSaveUnverified)
        {
            BeginRetainedQuiescenceObservation(current);
            return;
        }
        if (current.Phase != ConsoleOwnerGamePhase.Running
            || current.Stop?.Stage != ConsoleOwnerGameStopStage.Delivered)
            return;
        if (exitObserver is not null)
        {
            // The boolean result is discarded; only an exception from the comparison matters here.
            ConsoleOwnerGameExitTransaction.CanObserve(observedStop!, current);
            return;
        }
        observedStop = current;
        // The async method runs synchronously up to its first incomplete await, so the exit wait
        // has already started when this assignment completes.
        exitObserver = ObserveRetainedExitAsync(current);
    }

    /// <summary>
    /// Starts the exit wait, then under the gate confirms the receipt is still observable and
    /// computes the remaining stop time. It waits outside the gate with that timeout and commits
    /// the observed exit under the gate again, starting quiescence observation when a completion is
    /// returned. failureHold records JournalUncertain around store work and
    /// ChildIdentityUnavailable around child waits.
    /// </summary>
    private async Task ObserveRetainedExitAsync(ConsoleOwnerGameReceipt original)
    {
        var failureHold = ConsoleOwnerGameHold.ChildIdentityUnavailable;
        try
        {
            var exactExit = child.WaitForRetainedGameExitAsync();
            // The continuation reads Exception, so a faulted exit task is observed even when this
            // method returns before awaiting it.
            _ = exactExit.ContinueWith(
                completed => completed.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            TimeSpan remaining;
            using (await connections.EnterAsync(CancellationToken.None).ConfigureAwait(false))
            {
                failureHold = ConsoleOwnerGameHold.JournalUncertain;
                var current = store.Read(plan.Binding);
                RequireOwned(current);
                if (!ConsoleOwnerGameExitTransaction.CanObserve(original, current))
                    return;
                remaining = ConsoleOwnerGameExitTransaction.Remaining(current, Clock());
            }
            failureHold = ConsoleOwnerGameHold.ChildIdentityUnavailable;
            // WaitAsync throws TimeoutException once remaining elapses, which the catch block maps
            // to StopDeadlineExceeded.
            var observed = await exactExit.WaitAsync(remaining).ConfigureAwait(false);
            using (await connections.EnterAsync(CancellationToken.None).ConfigureAwait(false))
            {
                failureHold = ConsoleOwnerGameHold.JournalUncertain;
                var completion = ConsoleOwnerGameExitTransaction.CommitObserved(
                    original, store, observed, Clock);
                if (completion is not null)
                    BeginRetainedQuiescenceObservation(completion);
            }
        }
        catch (Exception exception)
        {
            var refusal = exception as ConsoleOwnerGameWriteRefusal;
            // A write refusal supplies its own hold, a timeout becomes StopDeadlineExceeded, and
            // anything else uses failureHold. For example, a fault while reading the store under
            // the gate records JournalUncertain.
            var reason = refusal?.Hold
                ?? (exception is TimeoutException
                    ? ConsoleOwnerGameHold.StopDeadlineExceeded
                    : failureHold);
            try
            {
                using var _ = await connections.EnterAsync(CancellationToken.None).ConfigureAwait(false);
                // A failure to write the hold is swallowed, leaving the receipt as it was.
                ConsoleOwnerGameExitTransaction.TryHoldDelivered(original, store, reason);
            }
            catch { }
        }
        finally
        {
            // Also runs after the early return and after a hold, so quiescence observation starts
            // whenever the current receipt has reached ExitedSaveUnverified. Any error stops that
            // quietly.
            try
            {
                using var _ = await connections.EnterAsync(CancellationToken.None).ConfigureAwait(false);
                var current = store.Read(plan.Binding);
                RequireOwned(current);
                ConsoleOwnerGameExitTransaction.CanObserve(original, current);
                BeginRetainedQuiescenceObservation(current);
            }
            catch { }
        }
    }


    /// <summary>
    /// Returns null when no identity is staged for the durable peer. A staged identity without a
    /// retained lease throws instead of returning null.
    /// </summary>
    private ConsoleOwnerPeerLease? ResolveDurablePeer(ConsoleOwnerProcessIdentity? identity)
    {
        var staged = peerRetention.Reconcile(identity);
        if (staged is null) return null;
        if (!retainedPeers.TryGetValue(staged, out var retained))
            throw new UnauthorizedAccessException("Durable exact peer lease unavailable.");
        return retained;
    }
    /// <summary>
    /// Only Running or StopComplete receipts for this exact plan, run and child are accepted, and the
    /// job must still match the plan.
    /// </summary>
    private void RequireOwned(ConsoleOwnerGameReceipt receipt)
    {
        ConsoleOwnerGameContract.Validate(receipt);
        if (receipt.Binding != plan.Binding || receipt.Owner != plan.Owner
            || receipt.RunId != plan.RunId || receipt.PlanId != plan.PlanId
            || receipt.Child != actualChild
            || receipt.Phase is not (ConsoleOwnerGamePhase.Running
                or ConsoleOwnerGamePhase.StopComplete))
            throw new InvalidDataException("Concrete game command run differs.");
        // The job need not be active here, so ownership checks still pass after the game has
        // exited.
        child.RequireOfficialGameRun(plan, requireActiveJob: false);
    }
    /// <summary>
    /// Returns tick milliseconds and never lower than the previous value. For example, with
    /// highWater 5000, a reading of 4990 throws StopClockRegressed, while 5000 is accepted.
    /// </summary>
    private ulong Clock()
    {
        var value = GetTickCount64();
        if (value < highWater)
            throw new ConsoleOwnerGameWriteRefusal(ConsoleOwnerGameHold.StopClockRegressed);
        highWater = value;
        return value;
    }

    /// <summary>
    /// At most one attempt per command: the attempt is stored before RequirePending runs, so a
    /// failed validation still leaves it in place, and any later call throws "cannot be retried".
    /// </summary>
    private FinalizationAttempt BeginFinalization(
        ConsoleOwnerGameRequest request,
        ConsoleOwnerGameChallenge challenge,
        ConsoleOwnerGameStatusReply reply,
        ConsoleOwnerGameReceipt completion,
        ConsoleOwnerPeerLease peer,
        NamedPipeServerStream pipe)
    {
        if (finalizationAttempt is not null)
            throw new InvalidOperationException("Stop finalization cannot be retried.");
        var resources = completedResources
            ?? throw new InvalidDataException("Actual completed resources absent.");
        resources.RequireRetained(child, plan, store);
        finalizationAttempt = new FinalizationAttempt(
            this, resources, peer, pipe, request, challenge, reply, completion);
        return finalizationAttempt.RequirePending();
    }
    /// <summary>
    /// Starts only for a Running receipt whose stop is ExitedSaveUnverified and whose Resources are
    /// still unset. Repeat calls compare the receipt against observedTerminal.
    /// </summary>
    private void BeginRetainedQuiescenceObservation(ConsoleOwnerGameReceipt current)
    {
        if (current.Phase != ConsoleOwnerGamePhase.Running || current.Resources is not null
            || current.Stop?.Stage != ConsoleOwnerGameStopStage.ExitedSaveUnverified)
            return;
        if (quiescenceObserver is not null)
        {
            ConsoleOwnerGameQuiescenceObservationPolicy.CanObserve(observedTerminal!, current);
            return;
        }
        RequireOwned(current);
        ConsoleOwnerGameQuiescencePolicy.RequireOriginal(current);
        observedTerminal = current;
        quiescenceObserver = ObserveRetainedQuiescenceAsync(current);
        // Prevents an unobserved fault from the observer task when nothing awaits it before D.
        ObserveQuiescenceFault(quiescenceObserver);
    }
    /// <summary>
    /// Loops under the gate reading job hint, accounting and drain facts. Once no process is active
    /// and both streams reached NormalEof, it acknowledges quiescence, starts monitor retirement,
    /// waits for it outside the gate, and under the gate records the completed resources. Until
    /// then, it waits for any pending wakeup within the original deadline and checks again.
    /// </summary>
    private async Task ObserveRetainedQuiescenceAsync(ConsoleOwnerGameReceipt original)
    {
        var failureHold = ConsoleOwnerGameHold.ChildIdentityUnavailable;
        try
        {
            // The drain tasks are only used as wakeups, so their faults are observed here.
            var drains = child.GetPrivateOutputCompletion();
            ObserveQuiescenceFault(drains.Stdout);
            ObserveQuiescenceFault(drains.Stderr);
            while (true)
            {
                Task? retiringMonitor = null;
                TimeSpan remaining;
                Task[] waits;
                using (await connections.EnterAsync(CancellationToken.None).ConfigureAwait(false))
                {
                    failureHold = ConsoleOwnerGameHold.JournalUncertain;
                    var current = store.Read(plan.Binding);
                    RequireOwned(current);
                    if (!ConsoleOwnerGameQuiescenceObservationPolicy.CanObserve(original, current))
                        return;
                    remaining = ConsoleOwnerGameQuiescenceObservationPolicy.Remaining(
                        original, current, Clock());
                    failureHold = ConsoleOwnerGameHold.ChildIdentityUnavailable;
                    var hint = child.ReadOfficialJobHint(plan);
                    var accounting = child.ReadOfficialJobAccounting(plan);
                    var facts = child.ReadOfficialDrainFacts(plan);
                    var outputStage = facts.Output.Stage;
                    // A stream still NotStarted or Failed means the retained drain was never admitted
                    // or broke, which ends observation with a hold.
                    if (outputStage
                            is ConsoleOwnerOfficialDrainStage.NotStarted
                            or ConsoleOwnerOfficialDrainStage.Failed
                        || facts.Error.Stage
                            is ConsoleOwnerOfficialDrainStage.NotStarted
                            or ConsoleOwnerOfficialDrainStage.Failed)
                        throw new InvalidDataException(
                            "Actual retained output drain failed or was never admitted.");
                    // For example, ActiveProcesses 0 with both streams at NormalEof proceeds to
                    // acknowledgment; ActiveProcesses 1, or either stream not yet at EOF, waits
                    // for another wakeup.
                    if (accounting.ActiveProcesses == 0 && facts.Output.Stage
                            == ConsoleOwnerOfficialDrainStage.NormalEof
                        && facts.Error.Stage
                            == ConsoleOwnerOfficialDrainStage.NormalEof)
                    {
                        failureHold = ConsoleOwnerGameHold.JournalUncertain;
                        // A false result ends observation without writing a hold.
                        if (!child.TryAcknowledgeOfficialQuiescence(plan, store))
                            return;
                        retiringMonitor = child.BeginAcknowledgedMonitorRetirement(plan, store);
                        ObserveQuiescenceFault(retiringMonitor);
                        current = store.Read(plan.Binding);
                        RequireOwned(current);
                        ConsoleOwnerGameQuiescenceObservationPolicy.CanObserve(original, current);
                        // After acknowledgment, the remaining time comes from the resource-close
                        // policy rather than the original quiescence deadline.
                        remaining = ConsoleOwnerGameResourceClosePolicy.Remaining(current, Clock());
                        waits = Array.Empty<Task>();
                    }
                    else
                    {
                        waits = ConsoleOwnerGameQuiescenceObservationPolicy.PendingWakeups(
                            hint, facts, drains.Stdout, drains.Stderr);
                        remaining = ConsoleOwnerGameQuiescenceObservationPolicy.Remaining(
                            original, current, Clock());
                    }
                }
                failureHold = ConsoleOwnerGameHold.ChildIdentityUnavailable;
                if (retiringMonitor is not null)
                {
                    await retiringMonitor.WaitAsync(remaining).ConfigureAwait(false);
                    using (await connections.EnterAsync(
                               CancellationToken.None).ConfigureAwait(false))
                    {
                        failureHold = ConsoleOwnerGameHold.JournalUncertain;
                        var resources = child.CompleteAcknowledgedResourceRetirement(
                            plan, store);
                        // A null result leaves completedResources unset while the loop still ends,
                        // so BeginFinalization later throws "Actual completed resources absent."
                        if (resources is not null)
                        {
                            completedResources = resources;
                            completedResources.RequireRetained(child, plan, store);
                        }
                    }
                    break;
                }
                // With no event to wait for, the observer sleeps for the rest of the deadline and
                // then fails with a timeout, which becomes StopDeadlineExceeded.
                if (waits.Length == 0)
                {
                    await Task.Delay(remaining).ConfigureAwait(false);
                    throw new TimeoutException("Original quiescence deadline elapsed without an available retained event.");
                }
                // WhenAny completes when any wait finishes, faulted or not; the next iteration
                // re-reads the facts to decide.
                await Task.WhenAny(waits).WaitAsync(remaining).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            var refusal = exception as ConsoleOwnerGameWriteRefusal;
            var reason = refusal?.Hold
                ?? (exception is TimeoutException
                    ? ConsoleOwnerGameHold.StopDeadlineExceeded
                    : failureHold);
            try
            {
                using var _ = await connections.EnterAsync(CancellationToken.None).ConfigureAwait(false);
                // Retirement is marked uncertain before the hold is written. A failure of either
                // is swallowed.
                child.MarkOfficialResourceRetirementUncertain(plan, store);
                ConsoleOwnerGameQuiescenceObservationPolicy.TryHold(original, store, reason);
            }
            catch { }
        }
    }
    /// <summary>
    /// Reading Exception in a continuation that runs only on faults marks the fault observed
    /// without awaiting the task.
    /// </summary>
    private static void ObserveQuiescenceFault(Task task)
        => _ = task.ContinueWith(
            completed => completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion
            | TaskContinuationOptions.NotOnCanceled
            | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

    private void RequireConnectionAdmissionOpen()
    {
        if (dTicket is not null)
            throw new InvalidOperationException("Owner resource retirement has begun.");
        finalizationAttempt?.RefuseConnectionAfterAcceptance();
    }

    /// <summary>
    /// Returns null, without consuming the one-time flag, while no acknowledgment has been
    /// accepted, so it can be called again. Otherwise, under the gate, it checks lifetime and
    /// remaining stop time, sets the flag once and captures both observers. It waits outside the
    /// gate for both to finish and then reissues the checks under the gate. Any failure after that
    /// point marks finalization refused, so later calls throw.
    /// </summary>
    internal async Task<DTicket?> TryBeginRetainedDOnceAsync(
        ConsoleOwnerGameOwnerLifetime lifetime)
    {
        Task actualExit, actualQuiescence;
        TimeSpan remainingSettlement;
        using (await connections.EnterAsync(CancellationToken.None).ConfigureAwait(false))
        {
            if (dTicket is not null || dPreparationAttempted != 0)
                throw new InvalidOperationException(
                    "Owner resource retirement cannot be retried.");
            var attempt = finalizationAttempt;
            if (attempt is null || !attempt.HasAcceptedPrivateAck())
                return null;
            lifetime.RequireDCommand(this, plan, child, store);
            remainingSettlement = attempt.RequireAcceptedBeforeD();
            // The flag is set only after the lifetime and acceptance checks pass. A refusal before
            // this point still marks the attempt failed through RequireAcceptedBeforeD.
            if (Interlocked.CompareExchange(ref dPreparationAttempted, 1, 0) != 0)
                throw new InvalidOperationException("Owner resource retirement already attempted.");
            actualExit = exitObserver
                ?? throw new InvalidDataException("Actual original exit observer absent.");
            actualQuiescence = quiescenceObserver
                ?? throw new InvalidDataException("Actual original resource observer absent.");
        }
        try
        {
            // The real observers may legitimately be retained while the
            // process is alive. A settlement deadline refuses D; it never
            // forces completion.
            await Task.WhenAll(new Task[] { actualExit, actualQuiescence })
                .WaitAsync(remainingSettlement)
                .ConfigureAwait(false);
            // Time left is recomputed after waiting and used to bound entry into the gate; an
            // expired stop throws here.
            using var deadline = new CancellationTokenSource(finalizationAttempt!.RequireAcceptedBeforeD());
            using var fence = await connections.EnterAsync(
                deadline.Token).ConfigureAwait(false);
            // The observers must be the same task objects captured earlier and must have completed
            // successfully. A faulted or replaced observer refuses D.
            if (!ReferenceEquals(exitObserver, actualExit)
                || !ReferenceEquals(quiescenceObserver, actualQuiescence)
                || !actualExit.IsCompletedSuccessfully
                || !actualQuiescence.IsCompletedSuccessfully)
                throw new InvalidDataException("Original owner observers did not settle.");
            return DTicket.Issue(this, lifetime);
        }
        catch
        {
            finalizationAttempt!.Refuse();
            throw;
        }
    }

    /// <summary>
    /// Holds the context of one finalization. failed is sticky: any failed check sets it, after
    /// which every Require method throws. acceptedAck is set only after RequirePending passes
    /// before the read, after verification and after validation.
    /// </summary>
    private sealed class FinalizationAttempt
    {
        private readonly ConsoleOwnerGameCommand command;
        private readonly WindowsConsoleOwnerChild.CompletedResources resources;
        private readonly ConsoleOwnerPeerLease service;
        private readonly NamedPipeServerStream pipe;
        private readonly ConsoleOwnerGameRequest request;
        private readonly ConsoleOwnerGameChallenge challenge;
        private readonly ConsoleOwnerGameStatusReply reply;
        private readonly ConsoleOwnerGameReceipt completion;
        private ConsoleOwnerGameFinalServiceAck? acceptedAck;
        private bool readAttempted, failed;

        internal FinalizationAttempt(
            ConsoleOwnerGameCommand command,
            WindowsConsoleOwnerChild.CompletedResources resources,
            ConsoleOwnerPeerLease service,
            NamedPipeServerStream pipe,
            ConsoleOwnerGameRequest request,
            ConsoleOwnerGameChallenge challenge,
            ConsoleOwnerGameStatusReply reply,
            ConsoleOwnerGameReceipt completion)
        {
            this.command = command;
            this.resources = resources;
            this.service = service;
            this.pipe = pipe;
            this.request = request;
            this.challenge = challenge;
            this.reply = reply;
            this.completion = completion;
        }

        /// <summary>
        /// Checks that this attempt, its resources and its durable peer are still the command's
        /// own. It checks that the pipe's client is still the service identity, that the store
        /// still equals the completion receipt, and that the request, status and remaining time are
        /// valid.
        /// </summary>
        internal FinalizationAttempt RequirePending()
        {
            try
            {
                if (failed || acceptedAck is not null
                    || !ReferenceEquals(command.finalizationAttempt, this)
                    || !ReferenceEquals(command.completedResources, resources)
                    || !ReferenceEquals(command.ResolveDurablePeer(completion.ControlPeer), service)
                    || completion.ControlPeer != service.Identity
                    || request.Operation != ConsoleOwnerGameOperation.FinalizeStop)
                    throw new UnauthorizedAccessException(
                        "Actual finalization actor context differs or is uncertain.");
                resources.RequireRetained(command.child, command.plan, command.store);
                service.Recheck();
                // A fresh lease on the pipe for the service identity confirms the connected client
                // still matches; the lease is disposed when this method returns.
                using var validationPeer = ConsoleOwnerPeerLease.RequireClient(pipe, service.Identity);
                validationPeer.Recheck();
                if (!command.store.Read(command.plan.Binding).Equals(completion))
                    throw new InvalidDataException("Actual completed stop changed before final Service acknowledgment.");
                var at = command.Clock();
                ConsoleOwnerGameProtocol.ValidateRequest(request, challenge, at);
                ConsoleOwnerGameProtocol.ValidateStatus(
                    reply,
                    challenge,
                    command.plan.Binding,
                    command.plan.Owner,
                    command.plan.RunId,
                    command.plan.PlanId,
                    completion.Revision,
                    challenge.AdmittedMilliseconds);
                ConsoleOwnerGameProtocol.RequireFinalizableStatus(
                    reply.Status, request.Reservation);
                // The status sent to the client must equal the completion receipt in revision,
                // stop, resources, child, phase and hold.
                if (reply.Status.ReceiptRevision != completion.Revision
                    || reply.Status.Stop != completion.Stop
                    || reply.Status.Resources != completion.Resources
                    || reply.Status.Child != completion.Child
                    || reply.Status.Phase != completion.Phase
                    || reply.Status.Hold != completion.Hold)
                    throw new InvalidDataException(
                        "Finalization status does not represent the exact retained completion.");
                // Called only for its exception when the finalization window has closed; the
                // returned time is not needed here.
                ConsoleOwnerGameProtocol.FinalizationRemaining(
                    challenge,
                    request.Reservation,
                    at,
                    reply.Status.OwnerMilliseconds);
                return this;
            }
            catch
            {
                failed = true;
                throw;
            }
        }

        /// <summary>
        /// Reads exactly one acknowledgment frame, even if the read fails, so a second call always
        /// throws.
        /// </summary>
        internal async Task AcceptSamePipeAsync(byte[] key, CancellationToken token)
        {
            if (readAttempted)
                throw new InvalidOperationException("Final Service acknowledgment cannot be read twice.");
            readAttempted = true;
            try
            {
                RequirePending();
                token.ThrowIfCancellationRequested();
                var bytes = await ConsoleOwnerGameProtocol.ReadFrameAsync(
                    pipe,
                    4096,
                    token).ConfigureAwait(false);
                var incoming = ConsoleOwnerGameProtocol.Verify<ConsoleOwnerGameFinalServiceAck>(
                    ConsoleOwnerGameMessageKind.FinalServiceAck,
                    bytes,
                    key);
                RequirePending();
                token.ThrowIfCancellationRequested();
                ConsoleOwnerGameProtocol.ValidateFinalServiceAck(
                    incoming,
                    challenge,
                    reply,
                    command.plan.Binding,
                    command.plan.Owner,
                    command.plan.RunId,
                    command.plan.PlanId,
                    request.Reservation,
                    service.Identity,
                    command.Clock());
                RequirePending();
                token.ThrowIfCancellationRequested();
                acceptedAck = incoming;
            }
            catch
            {
                failed = true;
                throw;
            }
        }

        internal void Refuse() => failed = true;

        /// <summary>
        /// Throws instead of returning false after a failure, so callers can tell an uncertain
        /// acknowledgment from one not yet received.
        /// </summary>
        internal bool HasAcceptedPrivateAck()
        {
            if (failed)
                throw new InvalidDataException(
                    "Final acknowledgment is uncertain; owner resources remain held.");
            return acceptedAck is not null;
        }

        /// <summary>
        /// Once an acknowledgment has been accepted, any new connection is refused.
        /// </summary>
        internal void RefuseConnectionAfterAcceptance()
        {
            if (acceptedAck is not null)
                throw new InvalidOperationException(
                    "Final Service acknowledgment already accepted.");
        }

        /// <summary>
        /// Returns how long the original stop still has. Any failed check marks the attempt failed.
        /// </summary>
        internal TimeSpan RequireAcceptedBeforeD()
        {
            try
            {
                RequireAcceptedReferences();
                resources.RequireRetained(command.child, command.plan, command.store);
                return RemainingOriginalStop();
            }
            catch
            {
                failed = true;
                throw;
            }
        }

        /// <summary>
        /// Used on every DTicket progress check: it revalidates acceptance and lets the resources
        /// observe the original stop for this ticket, and its remaining-time call throws once that
        /// stop has expired.
        /// </summary>
        internal void RequireAcceptedDProgress(DTicket ticket)
        {
            try
            {
                RequireAcceptedReferences();
                resources.ObserveOriginalStopForD(ticket);
                _ = RemainingOriginalStop();
            }
            catch
            {
                failed = true;
                throw;
            }
        }

        private void RequireAcceptedReferences()
        {
            // Every accepted-state check requires an actual accepted read, the same attempt,
            // resources and peer objects, a live service lease and an unchanged store receipt.
            if (failed || !readAttempted || acceptedAck is null
                || !ReferenceEquals(command.finalizationAttempt, this)
                || !ReferenceEquals(command.completedResources, resources)
                || !ReferenceEquals(command.ResolveDurablePeer(completion.ControlPeer), service)
                || completion.ControlPeer != service.Identity)
                throw new UnauthorizedAccessException(
                    "Actual accepted finalization context differs or is uncertain.");
            service.Recheck();
            if (!command.store.Read(command.plan.Binding).Equals(completion))
                throw new InvalidDataException("Actual accepted resource completion changed.");
        }

        /// <summary>
        /// For example, with HighWaterMilliseconds 1000, DeadlineMilliseconds 31000 and now 21000,
        /// 10000 ms remain. A now of 31000 or of 900 throws.
        /// </summary>
        private TimeSpan RemainingOriginalStop()
        {
            var stop = completion.Stop
                ?? throw new InvalidDataException("Original accepted stop absent.");
            var now = command.Clock();
            if (now < stop.HighWaterMilliseconds || now >= stop.DeadlineMilliseconds)
                throw new InvalidDataException("Original accepted stop clock expired/regressed.");
            return TimeSpan.FromMilliseconds((double)(stop.DeadlineMilliseconds - now));
        }
    }

    /// <summary>
    /// The values are numbered 1 through 13 without gaps. BeginStep requires step == completed + 1,
    /// so steps run in declaration order, and RequireComplete's check of 13 means PlanPins has
    /// completed.
    /// </summary>
    internal enum DStep
    {
        ConfigurationSecrets = 1, BaseConfigurationPin, StagePublicationPins,
        PreviousPublicationPins, ConfigurationParents, ConfigurationLease, WorldPins, WorldParents,
        WorldLease, BootstrapSecrets, BootstrapPipe, PlanSnapshot, PlanPins,
    }

    /// <summary>
    /// One-use ledger for D, tied to one command, lifetime, accepted finalization and resources
    /// object. Each state change takes gate and revalidates progress, and any failure inside those
    /// guarded blocks sets failed, after which every further check throws.
    /// </summary>
    internal sealed class DTicket
    {
        private readonly object gate = new();
        private readonly ConsoleOwnerGameCommand command;
        private readonly ConsoleOwnerGameOwnerLifetime lifetime;
        private readonly FinalizationAttempt accepted;
        private readonly WindowsConsoleOwnerChild.CompletedResources resources;
        private bool begun, failed;
        private int completed;
        private DStep? active;
        private DTicket(
            ConsoleOwnerGameCommand command,
            ConsoleOwnerGameOwnerLifetime lifetime,
            FinalizationAttempt accepted,
            WindowsConsoleOwnerChild.CompletedResources resources)
        {
            this.command = command;
            this.lifetime = lifetime;
            this.accepted = accepted;
            this.resources = resources;
        }
        /// <summary>
        /// Requires the flag set by TryBeginRetainedDOnceAsync, no existing ticket, both observers
        /// completed successfully, a matching lifetime and an accepted finalization.
        /// </summary>
        internal static DTicket Issue(
            ConsoleOwnerGameCommand command, ConsoleOwnerGameOwnerLifetime lifetime)
        {
            ArgumentNullException.ThrowIfNull(command);
            ArgumentNullException.ThrowIfNull(lifetime);
            if (command.dPreparationAttempted != 1 || command.dTicket is not null
                || command.exitObserver is not { IsCompletedSuccessfully: true }
                || command.quiescenceObserver is not { IsCompletedSuccessfully: true })
                throw new InvalidOperationException("Actual one-use settled D admission absent.");
            lifetime.RequireDCommand(command, command.plan, command.child, command.store);
            var accepted = command.finalizationAttempt
                ?? throw new InvalidDataException("Actual accepted context absent.");
            accepted.RequireAcceptedBeforeD();
            var resources = command.completedResources
                ?? throw new InvalidDataException("Actual completed resources absent.");
            var ticket = new DTicket(command, lifetime, accepted, resources);
            // Assigned before RequireProgress because that check requires command.dTicket to be
            // this ticket. The assignment also closes connection admission.
            command.dTicket = ticket;
            ticket.RequireProgress();
            return ticket;
        }
        internal void RequireLifetime(ConsoleOwnerGameOwnerLifetime exact)
        {
            if (!ReferenceEquals(lifetime, exact))
                throw new UnauthorizedAccessException("D lifetime differs.");
            RequireProgress();
        }

        /// <summary>
        /// Performs only a reference check and does not revalidate progress or mark the ticket
        /// failed.
        /// </summary>
        internal void RequireCompletedResourceReference(
            WindowsConsoleOwnerChild.CompletedResources exact)
        {
            if (!ReferenceEquals(resources, exact)
                || !ReferenceEquals(command.completedResources, exact))
                throw new UnauthorizedAccessException("D completed resource object differs.");
        }

        internal void RequireConfiguration(
            ConsoleOwnerGameOwnerLifetime.TerrariaConsoleLaunchAdmission exact)
        {
            RequireProgress();
            lifetime.RequireDConfiguration(this, exact);
        }
        internal void RequireHelper(TerrariaConfigurationPublicationPin exact)
        {
            RequireProgress();
            lifetime.RequireDHelper(this, exact);
        }
        internal void RequireWorld(TerrariaWorldCreationAdmissionStore exact)
        {
            RequireProgress();
            lifetime.RequireDWorld(this, exact);
        }
        internal void RequirePlan(ConsoleOwnerFrozenLaunchPlan exact)
        {
            RequireProgress(); lifetime.RequireDPlan(this, exact);
        }
        /// <summary>
        /// D can begin once. A second call throws and sets failed, so the ticket cannot be used
        /// afterwards.
        /// </summary>
        internal void BeginD()
        { lock (gate) { try { RequireProgress(); if (begun) throw new InvalidOperationException("D already begun."); begun = true; } catch { failed = true; throw; } } }
        /// <summary>
        /// For example, with completed 0 and no active step, BeginStep(ConfigurationSecrets)
        /// succeeds. Calling BeginStep(BaseConfigurationPin) instead throws and sets failed.
        /// </summary>
        internal void BeginStep(DStep step)
        {
            lock (gate) { try { RequireProgress(); if (!begun || active is not null || (int)step != completed + 1 || !Enum.IsDefined(step)) throw new InvalidOperationException("Exact D step cannot be skipped or replayed."); active = step; } catch { failed = true; throw; } }
        }
        internal void CompleteStep(DStep step)
        {
            // Completes only the active step. completed then equals the step number and a new step
            // can begin.
            lock (gate) { try { RequireProgress(); if (active != step || (int)step != completed + 1) throw new InvalidOperationException("Different D step completion."); completed = (int)step; active = null; } catch { failed = true; throw; } }
        }
        /// <summary>
        /// The ledger is complete only after begin, with no active step and with completed equal to
        /// 13. This throw alone does not set failed.
        /// </summary>
        internal void RequireComplete() { lock (gate) { RequireProgress(); if (!begun || active is not null || completed != 13) throw new InvalidDataException("Actual fixed D ledger is incomplete."); } }
        internal void Refuse() { lock (gate) failed = true; }
        /// <summary>
        /// Under gate, checks that this ticket and the accepted attempt are still the command's,
        /// revalidates the lifetime, and has the accepted attempt recheck its peer, receipt and
        /// remaining stop time.
        /// </summary>
        internal void RequireProgress()
        {
            lock (gate)
            {
                try
                {
                    if (failed || !ReferenceEquals(command.dTicket, this)
                        || !ReferenceEquals(command.finalizationAttempt, accepted))
                        throw new InvalidDataException(
                            "Actual D context unavailable or uncertain.");
                    lifetime.RequireDCommand(command, command.plan, command.child, command.store);
                    accepted.RequireAcceptedDProgress(this);
                }
                catch
                {
                    failed = true;
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Returns milliseconds since system start as a 64-bit count, loaded only from the System32
    /// directory.
    /// </summary>
    [DllImport("kernel32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern ulong GetTickCount64();
}
