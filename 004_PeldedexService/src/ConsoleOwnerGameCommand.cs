/*
 * Runs one retained stop-control actor per admitted game run: AdmitRunning registers it from a
 * Running receipt, and ServeConnectionAsync handles named-pipe clients one at a time through a
 * signed Hello, Challenge, Request and Status exchange. A connection can bind its peer as the
 * durable control peer, reserve and deliver a stop, or, for a finalize-stop request, read one
 * final Service acknowledgment on the same pipe. A delivered stop starts a background exit
 * observer, and a committed exit starts a quiescence observer that waits for the job and output
 * drains and then completes resource retirement. Only after the acknowledgment is accepted and
 * both observers have settled does TryBeginRetainedDOnceAsync issue a single DTicket, whose ledger
 * enforces thirteen ordered steps. The connection gate, the journal store and the monotonic Clock
 * are shared by all of these paths.
 */
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Peldedex.Service;

/// <summary>
/// Instances exist only through AdmitRunning, because the constructor is private, and each is
/// registered in Retained under its run id.
/// </summary>
internal sealed class ConsoleOwnerGameCommand
{
    /// <summary>
    /// Every read and write of Retained happens under this lock, so the capacity check and the
    /// duplicate check run atomically with the insert.
    /// </summary>
    private static readonly object RegistryGate = new();
    /// <summary>
    /// Keyed by plan.RunId and capped at 32 entries by AdmitRunning.
    /// </summary>
    private static readonly Dictionary<Guid, ConsoleOwnerGameCommand> Retained = new();
    private readonly ConsoleOwnerFrozenLaunchPlan plan;
    private readonly WindowsConsoleOwnerChild child;
    private readonly ConsoleOwnerGameSessionStore store;
    /// <summary>
    /// The peer identity returned by the one-time admission; Hello must name this peer while the
    /// journal has no control peer yet.
    /// </summary>
    private readonly ConsoleOwnerProcessIdentity expectedInitialPeer;
    /// <summary>
    /// The child identity recorded in the admitted receipt; RequireOwned rejects any later receipt
    /// whose Child differs from it.
    /// </summary>
    private readonly ConsoleOwnerGameChild actualChild;
    /// <summary>
    /// Serializes whole connections and the journal-touching sections of both observers and of D
    /// preparation, because all of them enter through EnterAsync.
    /// </summary>
    private readonly ConsoleOwnerGameConnectionGate connections = new();
    /// <summary>
    /// Holds the staged durable identity; ResolveDurablePeer needs its reconciled identity to also
    /// have a live lease in retainedPeers.
    /// </summary>
    private readonly ConsoleOwnerGamePeerRetention peerRetention = new();
    /// <summary>
    /// Leases kept alive after their connection ends, keyed by identity so that a reconnecting peer
    /// reuses its first lease.
    /// </summary>
    private readonly Dictionary<ConsoleOwnerProcessIdentity, ConsoleOwnerPeerLease> retainedPeers = new();
    /// <summary>
    /// Last tick value Clock returned; it starts at 0, so the first reading always passes.
    /// </summary>
    private ulong highWater;
    /// <summary>
    /// Set once to the running exit observer; observedStop is the Delivered receipt it was started
    /// from.
    /// </summary>
    private Task? exitObserver;
    private ConsoleOwnerGameReceipt? observedStop;
    /// <summary>
    /// Assigned once by BeginFinalization; a second finalize request throws instead of replacing
    /// it.
    /// </summary>
    private FinalizationAttempt? finalizationAttempt;
    /// <summary>
    /// Set once to the running quiescence observer; observedTerminal is the ExitedSaveUnverified
    /// receipt it was started from.
    /// </summary>
    private Task? quiescenceObserver;
    private ConsoleOwnerGameReceipt? observedTerminal;
    /// <summary>
    /// Filled only by the quiescence observer after a non-null retirement completion;
    /// BeginFinalization and DTicket both require it.
    /// </summary>
    private WindowsConsoleOwnerChild.CompletedResources? completedResources;
    private DTicket? dTicket;
    /// <summary>
    /// Stays 0 until TryBeginRetainedDOnceAsync flips it to 1 with CompareExchange, and it is never
    /// reset, which makes D preparation one-use.
    /// </summary>
    private int dPreparationAttempted;

    private ConsoleOwnerGameCommand(
        ConsoleOwnerFrozenLaunchPlan source,
        WindowsConsoleOwnerChild actual,
        ConsoleOwnerGameSessionStore journal,
        ConsoleOwnerProcessIdentity initial,
        ConsoleOwnerGameChild child)
    {
        plan = source;
        this.child = actual;
        store = journal;
        expectedInitialPeer = initial;
        actualChild = child;
    }

    /// <summary>
    /// Checks run before any registration: the plan is rechecked, the game must be running, and the
    /// stored receipt must match this plan in Running phase with no stop and no control peer. The
    /// admission then yields the exact initial peer, which is validated against the receipt's
    /// child.
    /// </summary>
    internal static ConsoleOwnerGameCommand AdmitRunning(
        ConsoleOwnerFrozenLaunchPlan plan,
        WindowsConsoleOwnerChild child,
        ConsoleOwnerGameSessionStore store,
        ConsoleOwnerGameOwnerLifetime.InitialAdmission admission)
    {
        ArgumentNullException.ThrowIfNull(admission);
        plan.Recheck();
        child.RequireOfficialGameRun(plan, requireRunning: true);
        var receipt = store.Read(plan.Binding);
        ConsoleOwnerGameContract.Validate(receipt);
        // Comparing the child against RecordIdentity ties the journal record to this exact live
        // child object, not only to the same plan.
        if (receipt.Owner != plan.Owner || receipt.RunId != plan.RunId ||
            receipt.PlanId != plan.PlanId ||
            receipt.Phase != ConsoleOwnerGamePhase.Running ||
            receipt.Stop is not null || receipt.ControlPeer is not null ||
            receipt.Child != ((IConsoleOwnerGameSaveExitChild)child).RecordIdentity())
            throw new InvalidDataException("Exact completed official game admission absent.");
        // Called only after every receipt check has passed, so a mismatched journal throws before
        // the admission is touched.
        var exact = admission.AdmitRunningOnce(plan, child, store);
        ConsoleOwnerGameContract.ValidatePeer(plan.Binding, plan.Owner,
            receipt.Child, exact);
        lock (RegistryGate)
        {
            // Example: with 32 commands retained, a 33rd run is refused even under a new run id,
            // and a second admission for a retained run id is refused at any count.
            if (Retained.Count >= 32 ||
                Retained.ContainsKey(plan.RunId))
                throw new InvalidOperationException(
                    "Game command already retained or capacity refused.");
            var command = new ConsoleOwnerGameCommand(plan, child, store, exact,
                receipt.Child);
            Retained.Add(plan.RunId, command);
            return command;
        }
    }

    /// <summary>
    /// Builds "Peldedex.ConsoleOwner.Game.", then the first 32 characters of the binding hash, a
    /// dot, and the session id as 32 hex digits without hyphens. The range slice throws if the hash
    /// is shorter than 32 characters.
    /// </summary>
    internal static string PipeName(ConsoleOwnerBinding binding) =>
        "Peldedex.ConsoleOwner.Game." +
        ConsoleOwnerJson.BindingHash(binding)[..32] + "." +
        binding.SessionId.ToString("N");

    /// <summary>
    /// Handles one client from Hello to response. It returns HelloEof only when the client closes
    /// before sending Hello; every other failure propagates after marking any finalization attempt
    /// as failed.
    /// </summary>
    internal async Task<ConnectionDisposition> ServeConnectionAsync(
        NamedPipeServerStream pipe, CancellationToken token)
    {
        // Held until the method returns, so connections never interleave with each other or with
        // the observers' gated journal sections.
        using var serialized = await connections.EnterAsync(token)
            .ConfigureAwait(false);
        // Refuses new clients once a DTicket exists or a final acknowledgment has been accepted.
        RequireConnectionAdmissionOpen();
        // The caller's token plus a 30-second limit bounds the whole handshake, including waiting
        // for client EOF.
        using var deadline =
            CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        var connection = deadline.Token;
        plan.Recheck();
        child.RequireOfficialGameRun(plan, requireRunning: false);
        // The session key signs and verifies every frame of this connection and is disposed when
        // the method returns.
        using var key = store.OpenSessionKey(plan.Binding);
        RequireOwned(key.Receipt);
        byte[] helloFrame;
        try
        {
            // Frames are capped at 4096 bytes; only a clean end of stream before Hello is turned
            // into a disposition.
            helloFrame = await ConsoleOwnerGameProtocol
                .ReadFrameAsync(pipe, 4096,
                    connection).ConfigureAwait(false);
        }
        catch (EndOfStreamException)
        {
            return ConnectionDisposition.HelloEof;
        }
        var hello = ConsoleOwnerGameProtocol.Verify<ConsoleOwnerGameHello>(
            ConsoleOwnerGameMessageKind.Hello, helloFrame, key.Key);
        ConsoleOwnerGameProtocol.ValidateHello(hello, plan.Binding, plan.RunId,
            plan.PlanId);
        // The flag tells RequireInitialPeer whether a control peer is already durable; without
        // one, Hello must name expectedInitialPeer.
        ConsoleOwnerCommand.RequireInitialPeer(hello.Peer, expectedInitialPeer,
            key.Receipt.ControlPeer is not null);
        // Binds the pipe's actual client process to the identity Hello claims; the lease is
        // disposed in finally unless it was retained.
        var peer = ConsoleOwnerPeerLease.RequireClient(pipe, hello.Peer);
        var retained = false;
        FinalizationAttempt? finalization = null;
        try
        {
            // Re-read after the lease is taken, because the journal may have changed while Hello
            // was being read.
            var currentBeforeChallenge = store.Read(plan.Binding);
            RequireOwned(currentBeforeChallenge);
            // A previously retained candidate may be this exact Hello's later
            // takeover check; never let that replay become its own resolution key.
            ConsoleOwnerCommand.RequireInitialPeer(hello.Peer,
                expectedInitialPeer, currentBeforeChallenge.ControlPeer is not null);
            // Throws if the journal names a control peer for which this command holds no retained
            // lease.
            ResolveDurablePeer(currentBeforeChallenge.ControlPeer);
            // The flow captures the pre-challenge receipt and time; Consume later checks the
            // request against them.
            var flow = new ConsoleOwnerGameConnectionFlow(currentBeforeChallenge,
                hello, Clock());
            await ConsoleOwnerGameProtocol.WriteFrameAsync(pipe,
                ConsoleOwnerGameProtocol.Sign(
                    ConsoleOwnerGameMessageKind.Challenge, flow.Challenge,
                    key.Key), 4096,
                connection).ConfigureAwait(false);
            var requestFrame = await ConsoleOwnerGameProtocol.ReadFrameAsync(
                pipe, 4096, connection)
                .ConfigureAwait(false);
            var request = ConsoleOwnerGameProtocol.Verify<ConsoleOwnerGameRequest>(
                ConsoleOwnerGameMessageKind.Request, requestFrame, key.Key);
            // Rechecked after the client round trip, because the peer process could have changed
            // while the request was awaited.
            peer.Recheck();
            var current = store.Read(plan.Binding);
            RequireOwned(current);
            // Consume is checked against the fresh receipt and time and yields the decision that
            // selects the branch below.
            var flow0 = flow.Consume(request, current, Clock());
            var resolvedPeer = ResolveDurablePeer(current.ControlPeer);
            var changedPeer = false;
            if (current.Resources?.RetiredAtMilliseconds is not null)
            {
                // Once E/resource ownership begins, this actual Service may only
                // observe its exact retained completion; either kind of stranger
                // cannot acquire the now-tiny actor and cannot disturb reservations.
                if (flow0.Decision == ConsoleOwnerGameFlowDecision.FinalizeStop)
                {
                    // All three identities must be the same: durable lease, journal control peer
                    // and connecting peer.
                    if (resolvedPeer is null ||
                        current.ControlPeer != peer.Identity ||
                        resolvedPeer.Identity != peer.Identity)
                        throw new UnauthorizedAccessException(
                            "Only the already durable actual Service may finalize this stop.");
                    resolvedPeer.Recheck();
                    // RetainCandidate may hand back the lease already held for this identity, so
                    // peer is reassigned.
                    peer = RetainCandidate(peer);
                    retained = true;
                }
            }
            else
            {
                // A different prior peer is replaced only if ProveExited succeeds; a live or
                // unprovable one blocks the takeover.
                if (resolvedPeer is not null &&
                    resolvedPeer.Identity != peer.Identity &&
                    !resolvedPeer.ProveExited())
                    throw new UnauthorizedAccessException(
                        "Live or unknown prior Service cannot be replaced.");
                if (resolvedPeer is not null && resolvedPeer.Identity == peer.Identity)
                    resolvedPeer.Recheck();
                // The lease is retained before binding, so a durable control peer always has a
                // matching entry in retainedPeers.
                peer = RetainCandidate(peer);
                retained = true;
                peer.Recheck();
                connection.ThrowIfCancellationRequested();
                var commitmentTime = Clock();
                // Stays true when this peer is already the control peer; it becomes the bind
                // result only when binding is needed. In the retired-resources branch it stays
                // false, so no reservation can run.
                changedPeer = true;
                if (current.ControlPeer != peer.Identity)
                {
                    // Optimistic bind against the revision just read; the journal is re-read
                    // whatever the result, and the identity check below decides who won.
                    changedPeer = store.TryBindControlPeer(plan.Binding,
                        current.Revision, peer.Identity, resolvedPeer);
                    current = store.Read(plan.Binding);
                    RequireOwned(current);
                }
                ResolveDurablePeer(current.ControlPeer);
                if (current.ControlPeer != peer.Identity)
                    throw new UnauthorizedAccessException(
                        "Different peer won durable ownership.");
            }

            peer.Recheck();
            // Reservation happens only for a peer bound as control peer and only when the flow
            // asked to reserve and deliver.
            if (changedPeer && flow0.Decision ==
                               ConsoleOwnerGameFlowDecision.ReserveAndDeliver)
            {
                // Full-bytes transport ownership is insufficient. Running and
                // live game are both last-possible gates before reservation.
                child.RequireOfficialGameRun(plan, requireRunning: true);
                peer.Recheck();
                connection.ThrowIfCancellationRequested();
                // The value is discarded; the call advances highWater and throws
                // StopClockRegressed if time went backwards before the reservation is written.
                _ = Clock();
                var request0 = flow0.Original;
                // Revision-conditional; on false another writer changed the journal first, so the
                // receipt is only re-read and its status reported.
                if (store.TryReserveStop(plan.Binding, current.Revision,
                    request0.RequestId, request0.AdmittedMilliseconds))
                {
                    current = store.Read(plan.Binding);
                    RequireOwned(current);
                    var stop = current.Stop
                               ?? throw new InvalidDataException(
                                   "Exact durable original stop admission absent.");
                    // The stored stop must be freshly reserved and carry exactly this request's
                    // id, epoch, admission time and deadline.
                    if (stop.Stage != ConsoleOwnerGameStopStage.ReservedNotDelivered ||
                        request0 != new ConsoleOwnerGameReservation(stop.RequestId,
                            stop.OwnerEpoch, stop.AdmittedMilliseconds,
                            stop.DeadlineMilliseconds))
                        throw new InvalidDataException(
                            "Exact durable original stop admission absent.");
                    // The callback rechecks the peer and the running game before delivery
                    // proceeds; the returned receipt becomes current.
                    current = ConsoleOwnerGameSaveExitTransaction.DeliverReserved(
                        current, store, child, Clock, () =>
                        {
                            peer.Recheck();
                            child.RequireOfficialGameRun(plan, requireRunning: true);
                        }, connection);
                    // Starts the exit observer as soon as a stop is Delivered.
                    BeginRetainedExitObservation(current);
                }
                else
                {
                    current = store.Read(plan.Binding);
                    RequireOwned(current);
                }
            }

            flow.RequireSameRun(current);
            // Repeated on every path, so a client that finds an already Delivered or
            // ExitedSaveUnverified stop still gets its observer started. Existing observers are
            // not duplicated.
            BeginRetainedExitObservation(current);
            peer.Recheck();
            var clock = Clock();
            // A snapshot of the current receipt, stamped with the challenge's target and owner
            // epoch and a fresh clock reading.
            var status = new ConsoleOwnerGameStatus(plan.Binding.ProfileId,
                flow.Challenge.Target, current.Revision, current.Owner,
                current.Child, current.Phase, current.Hold, current.Stop,
                flow.Challenge.OwnerEpoch, clock, current.Resources);
            // Echoes the request id and nonce so the client can match the reply to its own
            // request.
            var reply = new ConsoleOwnerGameStatusReply(
                2, request.RequestId,
                request.Nonce, status);
            // Validated against the pre-challenge revision and the challenge's admission time
            // before being signed and sent.
            ConsoleOwnerGameProtocol.ValidateStatus(reply, flow.Challenge,
                plan.Binding, plan.Owner, plan.RunId, plan.PlanId,
                currentBeforeChallenge.Revision, flow.Challenge.AdmittedMilliseconds);
            FinalizationAttempt? createdFinalization = null;
            using var finalizationDeadline = CancellationTokenSource
                .CreateLinkedTokenSource(connection);
            if (flow0.Decision == ConsoleOwnerGameFlowDecision.FinalizeStop)
            {
                // Created before the status is written, so a missing completion or a context
                // mismatch throws and no finalizing status is ever sent.
                createdFinalization = BeginFinalization(request,
                    flow.Challenge, reply, current, peer, pipe);
                finalization = createdFinalization;
                // Tightens the status write and the acknowledgment read to the remaining
                // finalization window; the linked 30-second limit still applies.
                finalizationDeadline.CancelAfter(
                    ConsoleOwnerGameProtocol.FinalizationRemaining(flow.Challenge,
                        request.Reservation, Clock(), status.OwnerMilliseconds));
            }

            // Status frames may be up to 65536 bytes, unlike the 4096-byte client frames.
            await ConsoleOwnerGameProtocol.WriteFrameAsync(pipe,
                ConsoleOwnerGameProtocol.Sign(
                    ConsoleOwnerGameMessageKind.Status, reply, key.Key),
                65536,
                finalizationDeadline.Token).ConfigureAwait(false);
            // A finalizing client must send its acknowledgment on this pipe; any other client is
            // only waited on until it closes.
            if (createdFinalization is not null)
            {
                await createdFinalization.AcceptSamePipeAsync(key.Key,
                    finalizationDeadline.Token).ConfigureAwait(false);
            }
            else
            {
                await ConsoleOwnerGameResponseBoundary
                    .WaitForClientEofAsync(pipe, connection)
                    .ConfigureAwait(false);
            }

            return ConnectionDisposition.Handled;
        }
        catch
        {
            // Marks the attempt failed, so HasAcceptedPrivateAck throws from then on and D cannot
            // begin for this run.
            finalization?.Refuse();
            throw;
        }
        finally
        {
            try
            {
                // Fallback start of the exit observer from the latest receipt when the main path
                // failed before reaching it.
                if (exitObserver is null)
                {
                    var latest = store.Read(plan.Binding);
                    RequireOwned(latest);
                    BeginRetainedExitObservation(latest);
                }
            }
            catch
            {
                // Command admission refuses D until the exact retained observer
                // exists. A transient re-read cannot invalidate this response.
            }
            // A retained lease lives on as the durable peer; a lease that was not retained ends
            // with this connection.
            if (!retained) peer.Dispose();
        }
    }

    /// <summary>
    /// Example: a peer reconnecting with the identity it already holds gets its original lease back
    /// after both leases are rechecked, and the new duplicate is disposed. A new identity is staged
    /// and then stored.
    /// </summary>
    private ConsoleOwnerPeerLease RetainCandidate(ConsoleOwnerPeerLease candidate)
    {
        if (retainedPeers.TryGetValue(candidate.Identity, out var retained))
        {
            retained.Recheck();
            candidate.Recheck();
            candidate.Dispose();
            return retained;
        }
        peerRetention.Stage(candidate.Identity);
        retainedPeers.Add(candidate.Identity, candidate);
        return candidate;
    }

    /// <summary>
    /// Routes by receipt: a Running receipt with ExitedSaveUnverified goes straight to quiescence
    /// observation, a Running receipt with Delivered starts the exit observer, and anything else is
    /// ignored.
    /// </summary>
    private void BeginRetainedExitObservation(ConsoleOwnerGameReceipt current)
    {
        if (current.Phase == ConsoleOwnerGamePhase.Running &&
            current.Stop?.Stage == ConsoleOwnerGameStopStage.ExitedSaveUnverified)
        {
            BeginRetainedQuiescenceObservation(current);
            return;
        }
        if (current.Phase != ConsoleOwnerGamePhase.Running ||
            current.Stop?.Stage != ConsoleOwnerGameStopStage.Delivered)
            return;
        if (exitObserver is not null)
        {
            // Only the check's exceptions matter here; a receipt that cannot be observed from the
            // original stop throws.
            _ = ConsoleOwnerGameExitTransaction.CanObserve(observedStop!, current);
            return;
        }

        observedStop = current;
        exitObserver = ObserveRetainedExitAsync(current);
    }

    /// <summary>
    /// Waits for the child's exit outside the gate and commits it under the gate. failureHold
    /// follows the current phase, so an unexpected exception is held as child-identity uncertainty
    /// during waits and as journal uncertainty during journal work.
    /// </summary>
    private async Task ObserveRetainedExitAsync(
        ConsoleOwnerGameReceipt original)
    {
        var failureHold = ConsoleOwnerGameHold.ChildIdentityUnavailable;
        try
        {
            // Started before entering the gate, so the exit is captured even while a connection
            // holds the gate.
            var exactExit = child.WaitForRetainedGameExitAsync();
            // Reads the exception of a faulted wait, so an abandoned failed task does not surface
            // as an unobserved exception.
            _ = exactExit.ContinueWith(static task => task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion |
                TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            TimeSpan remainingBeforeWait;
            using (await connections.EnterAsync(CancellationToken.None)
                       .ConfigureAwait(false))
            {
                failureHold = ConsoleOwnerGameHold.JournalUncertain;
                var current = store.Read(plan.Binding);
                RequireOwned(current);
                // Returns without a hold if the journal moved beyond the original stop, for
                // example to a later stage or a hold.
                if (!ConsoleOwnerGameExitTransaction.CanObserve(original, current))
                    return;
                // Remaining time until the stop's deadline, computed with the monotonic clock.
                remainingBeforeWait = ConsoleOwnerGameExitTransaction
                    .Remaining(current, Clock());
            }
            failureHold = ConsoleOwnerGameHold.ChildIdentityUnavailable;
            // Times out with TimeoutException, which the catch maps to StopDeadlineExceeded.
            var observed = await exactExit.WaitAsync(remainingBeforeWait)
                .ConfigureAwait(false);
            using (await connections.EnterAsync(CancellationToken.None)
                       .ConfigureAwait(false))
            {
                failureHold = ConsoleOwnerGameHold.JournalUncertain;
                // Returns the updated receipt only when the exit was committed; that receipt
                // starts quiescence observation.
                var delivered = ConsoleOwnerGameExitTransaction.CommitObserved(
                    original, store, observed, Clock);
                if (delivered is not null)
                    BeginRetainedQuiescenceObservation(delivered);
                return;
            }
        }
        catch (Exception exception)
        {
            // A write refusal carries its own hold; a timeout means the deadline passed; anything
            // else uses the phase-dependent failureHold.
            var reason = exception is ConsoleOwnerGameWriteRefusal refusal
                ? refusal.Hold
                : exception is TimeoutException
                    ? ConsoleOwnerGameHold.StopDeadlineExceeded
                    : failureHold;
            try
            {
                using (await connections.EnterAsync(CancellationToken.None)
                           .ConfigureAwait(false))
                {
                    // Failures while recording the hold are swallowed, so the finally block still
                    // runs.
                    ConsoleOwnerGameExitTransaction.TryHoldDelivered(
                        original, store, reason);
                }
            }
            catch
            {
            }
        }
        finally
        {
            try
            {
                // Runs after success, early return or failure alike, so a journal that reached
                // ExitedSaveUnverified by any route still gets its quiescence observer.
                using (await connections.EnterAsync(CancellationToken.None)
                           .ConfigureAwait(false))
                {
                    var current = store.Read(plan.Binding);
                    RequireOwned(current);
                    _ = ConsoleOwnerGameExitTransaction.CanObserve(original,
                        current);
                    BeginRetainedQuiescenceObservation(current);
                }
            }
            catch
            {
                // A transient read or connection barrier must not erase the
                // already-started surviving observer or outer owner shutdown.
            }
        }
    }

    /// <summary>
    /// Returns null when no peer is durable; otherwise the lease for the reconciled identity, or
    /// throws if none is retained.
    /// </summary>
    private ConsoleOwnerPeerLease? ResolveDurablePeer(
        ConsoleOwnerProcessIdentity? identity)
    {
        var durable = peerRetention.Reconcile(identity);
        if (durable is null)
            return null;
        if (!retainedPeers.TryGetValue(durable, out var lease))
            throw new UnauthorizedAccessException(
                "Durable exact peer lease unavailable.");
        return lease;
    }

    /// <summary>
    /// Every receipt used here must match this run's binding, owner, run id, plan id and admitted
    /// child and be Running or Stopped; the child run is then rechecked without requiring it to be
    /// running.
    /// </summary>
    private void RequireOwned(ConsoleOwnerGameReceipt receipt)
    {
        ConsoleOwnerGameContract.Validate(receipt);
        if (receipt.Binding != plan.Binding || receipt.Owner != plan.Owner ||
            receipt.RunId != plan.RunId ||
            receipt.PlanId != plan.PlanId ||
            receipt.Child != actualChild ||
            receipt.Phase is not (ConsoleOwnerGamePhase.Running or
                ConsoleOwnerGamePhase.Stopped))
            throw new InvalidDataException("Concrete game command run differs.");
        child.RequireOfficialGameRun(plan, requireRunning: false);
    }

    /// <summary>
    /// Milliseconds since system start, guarded against regression. Example: highWater 5000 and a
    /// reading of 4999 throws StopClockRegressed; a reading of 5000 passes, because equal values
    /// are allowed.
    /// </summary>
    private ulong Clock()
    {
        var current = GetTickCount64();
        if (current < highWater)
            throw new ConsoleOwnerGameWriteRefusal(
                ConsoleOwnerGameHold.StopClockRegressed);
        highWater = current;
        return current;
    }

    /// <summary>
    /// Loaded only from System32, which keeps the search path fixed.
    /// </summary>
    [DllImport("kernel32.dll",
        CallingConvention = CallingConvention.Winapi,
        SetLastError = false)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern ulong GetTickCount64();

    /// <summary>
    /// Called first in every connection, while the gate is held.
    /// </summary>
    private void RequireConnectionAdmissionOpen()
    {
        if (dTicket is not null)
            throw new InvalidOperationException(
                "Owner resource retirement has begun.");
        finalizationAttempt?.RefuseConnectionAfterAcceptance();
    }

    /// <summary>
    /// One-use ledger for D. Any failure in its checks or steps sets failed, which is never
    /// cleared, so every later call throws through RequireProgress.
    /// </summary>
    internal sealed class DTicket
    {
        private readonly ConsoleOwnerGameCommand command;
        private readonly ConsoleOwnerGameOwnerLifetime lifetime;
        private readonly FinalizationAttempt accepted;
        private readonly WindowsConsoleOwnerChild.CompletedResources resources;
        /// <summary>
        /// Guards begun, failed, completed and active; RequireProgress takes it again inside the
        /// other locked methods, which works because C# locks are re-entrant on the same thread.
        /// </summary>
        private readonly object gate = new();
        private bool begun, failed;
        /// <summary>
        /// Number of the last completed step, from 0 to 13.
        /// </summary>
        private int completed;
        private DStep? active;
        private DTicket(ConsoleOwnerGameCommand command,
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
        /// Preconditions: preparation attempted exactly once, no ticket yet, and both observers
        /// completed successfully. The lifetime and accepted finalization are checked, and
        /// completed resources must be present.
        /// </summary>
        internal static DTicket Issue(ConsoleOwnerGameCommand command,
            ConsoleOwnerGameOwnerLifetime lifetime)
        {
            ArgumentNullException.ThrowIfNull(command);
            ArgumentNullException.ThrowIfNull(lifetime);
            if (command.dPreparationAttempted != 1 || command.dTicket is not null ||
                command.exitObserver is not { IsCompletedSuccessfully: true } ||
                command.quiescenceObserver is not { IsCompletedSuccessfully: true })
                throw new InvalidOperationException(
                    "Actual one-use settled D admission absent.");
            // Fail before side effects if this command has drifted from the
            // exact Running owner record or retained connection barrier.
            lifetime.RequireDCommand(command, command.plan, command.child,
                command.store);
            var current = command.finalizationAttempt
                          ?? throw new InvalidDataException(
                              "Actual accepted context absent.");
            _ = current.RequireAcceptedBeforeD();
            var completedResources = command.completedResources
                                     ?? throw new InvalidDataException(
                                         "Actual completed resources absent.");
            // Assigned to the command before RequireProgress, which requires command.dTicket to be
            // this ticket. If that check throws, the failed ticket stays assigned and connection
            // admission remains closed.
            var issued = command.dTicket = new DTicket(command, lifetime,
                current, completedResources);
            issued.RequireProgress();
            return issued;
        }

        internal void RequireLifetime(ConsoleOwnerGameOwnerLifetime exact)
        {
            if (lifetime != exact)
                throw new UnauthorizedAccessException("D lifetime differs.");
            RequireProgress();
        }

        /// <summary>
        /// Reference checks only; unlike the other Require methods this one does not call
        /// RequireProgress.
        /// </summary>
        internal void RequireCompletedResourceReference(
            WindowsConsoleOwnerChild.CompletedResources exact)
        {
            if (resources != exact || command.completedResources != exact)
                throw new UnauthorizedAccessException(
                    "D completed resource object differs.");
        }

        internal void RequireConfiguration(
            ConsoleOwnerGameOwnerLifetime.TerrariaConsoleLaunchAdmission exact)
        {
            RequireProgress();
            lifetime.RequireDConfiguration(this, exact);
        }

        internal void RequireHelper(
            TerrariaConfigurationPublicationPin exact)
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
            RequireProgress();
            lifetime.RequireDPlan(this, exact);
        }

        /// <summary>
        /// Allowed once; a second call throws and poisons the ticket.
        /// </summary>
        internal void BeginD()
        {
            lock (gate)
                try
                {
                    RequireProgress();
                    if (begun) throw new InvalidOperationException("D already begun.");
                    begun = true;
                }
                catch
                {
                    failed = true;
                    throw;
                }
        }

        /// <summary>
        /// Steps must run strictly in sequence, one at a time. Example: with completed at 3, only
        /// PreviousPublicationPins (4) may begin; repeating 3 or skipping to 5 throws and marks the
        /// ticket failed. IsDefined rejects values beyond 13.
        /// </summary>
        internal void BeginStep(DStep step)
        {
            lock (gate)
                try
                {
                    RequireProgress();
                    if (!begun || active is not null || (int)step != completed + 1 ||
                        !Enum.IsDefined(step))
                        throw new InvalidOperationException(
                            "Exact D step cannot be skipped or replayed.");
                    active = step;
                }
                catch
                {
                    failed = true;
                    throw;
                }
        }

        /// <summary>
        /// Must name the active step, which is also the next in sequence; completing it advances
        /// completed and frees the slot for the next BeginStep.
        /// </summary>
        internal void CompleteStep(DStep step)
        {
            lock (gate)
                try
                {
                    RequireProgress();
                    if (active != step || (int)step != completed + 1)
                        throw new InvalidOperationException(
                            "Different D step completion.");
                    completed = (int)step;
                    active = null;
                }
                catch
                {
                    failed = true;
                    throw;
                }
        }

        /// <summary>
        /// Complete means D begun, no step open, and the last step, PlanPins (13), finished.
        /// </summary>
        internal void RequireComplete()
        {
            lock (gate)
            {
                RequireProgress();
                if (!begun || active is not null || completed != 13)
                    throw new InvalidDataException(
                        "Actual fixed D ledger is incomplete.");
            }
        }

        internal void Refuse()
        {
            lock (gate) failed = true;
        }

        /// <summary>
        /// Each call re-proves the whole context: the ticket and accepted attempt are still the
        /// command's own, the lifetime still accepts this command, and the accepted attempt still
        /// observes the original stop.
        /// </summary>
        internal void RequireProgress()
        {
            lock (gate)
                try
                {
                    if (failed || command.dTicket != this ||
                        command.finalizationAttempt != accepted)
                        throw new InvalidDataException(
                            "Actual D context unavailable or uncertain.");
                    lifetime.RequireDCommand(command, command.plan, command.child,
                        command.store);
                    accepted.RequireAcceptedDProgress(this);
                }
                catch
                {
                    failed = true;
                    throw;
                }
        }
    }

    /// <summary>
    /// Starts only for a Running receipt with ExitedSaveUnverified and no resources yet. A second
    /// call only checks the receipt against the original, then returns.
    /// </summary>
    private void BeginRetainedQuiescenceObservation(ConsoleOwnerGameReceipt current)
    {
        if (current.Phase != ConsoleOwnerGamePhase.Running ||
            current.Resources is not null ||
            current.Stop?.Stage !=
            ConsoleOwnerGameStopStage.ExitedSaveUnverified)
            return;
        if (quiescenceObserver is not null)
        {
            _ = ConsoleOwnerGameQuiescenceObservationPolicy.CanObserve(
                observedTerminal!, current);
            return;
        }
        // Ownership and the original-terminal policy are checked before the observer is stored, so
        // a rejected receipt leaves quiescenceObserver unset.
        RequireOwned(current);
        ConsoleOwnerGameQuiescencePolicy.RequireOriginal(current);
        observedTerminal = current;
        quiescenceObserver = ObserveRetainedQuiescenceAsync(current);
        ObserveQuiescenceFault(quiescenceObserver);
    }

    /// <summary>
    /// Loops under the original stop's deadline until the job has no active processes and both
    /// output and error drains reached NormalEof. It then acknowledges quiescence, waits for
    /// monitor retirement and records the completed resources. Failures become a hold plus a
    /// retirement-uncertain mark.
    /// </summary>
    private async Task ObserveRetainedQuiescenceAsync(
        ConsoleOwnerGameReceipt original)
    {
        var failureHold = ConsoleOwnerGameHold.ChildIdentityUnavailable;
        try
        {
            // The drain completion tasks are fetched once and reused as wake-up sources on every
            // pass.
            var (outputComplete, errorComplete) = child.GetPrivateOutputCompletion();
            ObserveQuiescenceFault(outputComplete);
            ObserveQuiescenceFault(errorComplete);
            while (true)
            {
                Task? retiringMonitor = null;
                Task[] pending;
                TimeSpan waitDelay;
                using (await connections.EnterAsync(CancellationToken.None)
                           .ConfigureAwait(false))
                {
                    failureHold = ConsoleOwnerGameHold.JournalUncertain;
                    var current = store.Read(plan.Binding);
                    RequireOwned(current);
                    if (!ConsoleOwnerGameQuiescenceObservationPolicy.CanObserve(
                            original, current))
                        return;
                    waitDelay = ConsoleOwnerGameQuiescenceObservationPolicy
                        .Remaining(original, current, Clock());

                    failureHold = ConsoleOwnerGameHold.ChildIdentityUnavailable;
                    var hints = child.ReadOfficialJobHint(plan);
                    var accounting = child.ReadOfficialJobAccounting(plan);
                    var drains = child.ReadOfficialDrainFacts(plan);
                    // A drain that failed or never started can never reach NormalEof, so waiting
                    // would only run out the deadline.
                    if (drains.Output.Stage is ConsoleOwnerOfficialDrainStage.NotStarted or
                            ConsoleOwnerOfficialDrainStage.Failed ||
                        drains.Error.Stage is ConsoleOwnerOfficialDrainStage.NotStarted or
                            ConsoleOwnerOfficialDrainStage.Failed)
                        throw new InvalidDataException(
                            "Actual retained output drain failed or was never admitted.");
                    if (accounting.ActiveProcesses == 0 &&
                        drains.Output.Stage == ConsoleOwnerOfficialDrainStage.NormalEof &&
                        drains.Error.Stage == ConsoleOwnerOfficialDrainStage.NormalEof)
                    {
                        // One exact Job/PID transaction, then at most one exact
                        // transient D monitor for this retained Running child.
                        failureHold = ConsoleOwnerGameHold.JournalUncertain;
                        // False ends observation without a hold; the method returns right away.
                        if (!child.TryAcknowledgeOfficialQuiescence(plan, store))
                            return;
                        retiringMonitor =
                            child.BeginAcknowledgedMonitorRetirement(plan, store);
                        ObserveQuiescenceFault(retiringMonitor);
                        current = store.Read(plan.Binding);
                        RequireOwned(current);
                        _ = ConsoleOwnerGameQuiescenceObservationPolicy
                            .CanObserve(original, current);
                        // After acknowledgment the wait is bounded by the resource-close policy
                        // instead of the original quiescence window.
                        waitDelay = ConsoleOwnerGameResourceClosePolicy
                            .Remaining(current, Clock());
                        pending = Array.Empty<Task>();
                    }
                    else
                    {
                        // Tasks whose completion may change the facts; the loop wakes on the first
                        // one and re-reads everything.
                        pending =
                            ConsoleOwnerGameQuiescenceObservationPolicy.PendingWakeups(
                                hints, drains, outputComplete, errorComplete);
                        waitDelay = ConsoleOwnerGameQuiescenceObservationPolicy
                            .Remaining(original, current, Clock());
                    }
                }

                failureHold = ConsoleOwnerGameHold.ChildIdentityUnavailable;
                if (retiringMonitor is not null)
                {
                    // The monitor is awaited outside the gate so connections can proceed;
                    // exceeding waitDelay raises TimeoutException.
                    await retiringMonitor.WaitAsync(waitDelay)
                        .ConfigureAwait(false);
                    using (await connections.EnterAsync(CancellationToken.None)
                               .ConfigureAwait(false))
                    {
                        failureHold = ConsoleOwnerGameHold.JournalUncertain;
                        var completion = child.CompleteAcknowledgedResourceRetirement(
                            plan, store);
                        if (completion is not null)
                        {
                            // Stored before RequireRetained; if that check throws, the catch still
                            // marks retirement uncertain and holds the stop.
                            completedResources = completion;
                            completedResources.RequireRetained(child, plan, store);
                        }
                        return;
                    }
                }
                // With nothing to wake on, the only outcome is waiting out the deadline and then
                // failing with a timeout.
                if (pending.Length == 0)
                {
                    await Task.Delay(waitDelay).ConfigureAwait(false);
                    throw new TimeoutException(
                        "Original quiescence deadline elapsed without an available retained event.");
                }
                // Any wake-up or the deadline ends this wait; a timeout throws, otherwise the loop
                // re-reads the journal and facts.
                _ = await Task.WhenAny(pending).WaitAsync(waitDelay)
                    .ConfigureAwait(false);
                retiringMonitor = null;
            }
        }
        catch (Exception exception)
        {
            var reason = exception is ConsoleOwnerGameWriteRefusal refusal
                ? refusal.Hold
                : exception is TimeoutException
                    ? ConsoleOwnerGameHold.StopDeadlineExceeded
                    : failureHold;
            try
            {
                using (await connections.EnterAsync(CancellationToken.None)
                           .ConfigureAwait(false))
                {
                    // Runs before the hold under the same gate entry; any failure in either call
                    // is swallowed.
                    child.MarkOfficialResourceRetirementUncertain(plan, store);
                    ConsoleOwnerGameQuiescenceObservationPolicy.TryHold(
                        original, store, reason);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Attaches a continuation that reads the Exception of a faulted task so it counts as observed;
    /// the task itself is left unchanged.
    /// </summary>
    private static void ObserveQuiescenceFault(Task task) => _ = task
        .ContinueWith(static completed => completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion |
            TaskContinuationOptions.NotOnCanceled |
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

    /// <summary>
    /// D may begin only after THE original exit observer and THE original
    /// resource observer observe their own durable facts. The returned ticket is
    /// non-cloneable proof for D's owner-lifetime gate; it creates no cancellable
    /// side-effect reservation and cannot be encoded in status or Hold state.
    /// </summary>
    internal async Task<DTicket?> TryBeginRetainedDOnceAsync(
        ConsoleOwnerGameOwnerLifetime lifetime)
    {
        // Values captured under the gate and used after it is released.
        TimeSpan maximum;
        Task actualExit;
        Task actualQuiescence;
        // Without this narrow serialization two internal callers could both pass
        // the first one-use gate before either executes and reports success.
        using (await connections.EnterAsync(CancellationToken.None).ConfigureAwait(false))
        {
            // A thrown refusal rather than null, because after the first real attempt the one-use
            // flag is already spent.
            if (dTicket is not null || dPreparationAttempted != 0)
                throw new InvalidOperationException(
                    "Owner resource retirement cannot be retried.");
            // Null means no acknowledgment has been accepted yet, and the flag is not spent, so
            // the caller may try again later. HasAcceptedPrivateAck throws instead if the attempt
            // failed.
            if (finalizationAttempt is not { } current || !current.HasAcceptedPrivateAck())
                return null;
            lifetime.RequireDCommand(this, plan, child, store);
            // Remaining time to the original stop deadline; it also bounds the wait for both
            // observers.
            maximum = current.RequireAcceptedBeforeD();
            if (Interlocked.CompareExchange(ref dPreparationAttempted, 1, 0) != 0)
                throw new InvalidOperationException(
                    "Owner resource retirement already attempted.");
            actualExit = exitObserver
                         ?? throw new InvalidDataException(
                             "Actual original exit observer absent.");
            actualQuiescence = quiescenceObserver
                               ?? throw new InvalidDataException(
                                   "Actual original resource observer absent.");
        }

        // Both observers must settle within the remaining original stop
        // deadline, then still be settled just before this method can create D.
        try
        {
            // Exceeding the remaining stop time raises TimeoutException, which the catch turns
            // into a refused attempt.
            await Task.WhenAll(actualExit, actualQuiescence).WaitAsync(maximum)
                .ConfigureAwait(false);
            // Recomputed after the wait, so the gate entry is bounded by whatever stop time is
            // left; if none is left this call throws.
            using var deadlineFailure = new CancellationTokenSource(
                finalizationAttempt.RequireAcceptedBeforeD());
            using (await connections.EnterAsync(deadlineFailure.Token).ConfigureAwait(false))
            {
                // The actor is available here, so any failed, cancelled, unexpected,
                // or no-longer-settled observer becomes a retained uncertainty rather
                // than being mislabelled by D's short separate cancellation token.
                if (!ReferenceEquals(exitObserver, actualExit) ||
                    !ReferenceEquals(quiescenceObserver, actualQuiescence) ||
                    !actualExit.IsCompletedSuccessfully ||
                    !actualQuiescence.IsCompletedSuccessfully)
                    throw new InvalidDataException(
                        "Original owner observers did not settle.");
                // Issued while the gate is still held, so no connection or observer section can
                // run between the final checks and ticket creation.
                return DTicket.Issue(this, lifetime);
            }
        }
        catch
        {
            // Marks the accepted attempt failed; since dPreparationAttempted stays 1, D can never
            // be retried for this command.
            finalizationAttempt.Refuse();
            throw;
        }
    }

    /// <summary>
    /// Allowed once per command and only after retirement completed. The attempt is assigned before
    /// RequirePending, because RequirePending checks that the command references it.
    /// </summary>
    private FinalizationAttempt BeginFinalization(
        ConsoleOwnerGameRequest request, ConsoleOwnerGameChallenge challenge,
        ConsoleOwnerGameStatusReply reply, ConsoleOwnerGameReceipt completion,
        ConsoleOwnerPeerLease peer, NamedPipeServerStream pipe)
    {
        if (finalizationAttempt is not null)
            throw new InvalidOperationException(
                "Stop finalization cannot be retried.");
        var resources = completedResources
                        ?? throw new InvalidDataException(
                            "Actual completed resources absent.");
        resources.RequireRetained(child, plan, store);
        // If RequirePending throws, the failed attempt stays assigned, so any later finalization
        // or D for this run is refused.
        return (finalizationAttempt = new FinalizationAttempt(this,
            resources, peer,
            pipe, request, challenge, reply,
            completion)).RequirePending();
    }

    /// <summary>
    /// HelloEof means the client closed before sending Hello; Handled covers every completed
    /// exchange.
    /// </summary>
    internal enum ConnectionDisposition { Handled, HelloEof }

    /// <summary>
    /// Values are consecutive from 1 to 13; BeginStep requires them in this numeric order.
    /// </summary>
    internal enum DStep
    {
        ConfigurationSecrets = 1,
        BaseConfigurationPin = 2,
        StagePublicationPins = 3,
        PreviousPublicationPins = 4,
        ConfigurationParents = 5,
        ConfigurationLease = 6,
        WorldPins = 7,
        WorldParents = 8,
        WorldLease = 9,
        BootstrapSecrets = 10,
        BootstrapPipe = 11,
        PlanSnapshot = 12,
        PlanPins = 13
    }

    /// <summary>
    /// Holds everything needed to re-prove one finalize-stop exchange. Its failed flag is sticky,
    /// and the accepted acknowledgment is what lets D begin.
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
        /// <summary>
        /// Set only after the acknowledgment passes every check; it also closes connection
        /// admission.
        /// </summary>
        private ConsoleOwnerGameFinalServiceAck? acceptedAck;
        private bool readAttempted;
        private bool failed;

        internal FinalizationAttempt(
            ConsoleOwnerGameCommand command,
            WindowsConsoleOwnerChild.CompletedResources resources,
            ConsoleOwnerPeerLease service,
            NamedPipeServerStream pipe, ConsoleOwnerGameRequest request,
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
        /// Re-proves the finalization context: same attempt and resources, durable peer unchanged,
        /// the pipe client still that peer, and the journal still equal to the completion. Request
        /// and status are revalidated with a fresh clock, and any failure marks the attempt failed.
        /// </summary>
        internal FinalizationAttempt RequirePending()
        {
            try
            {
                if (failed || acceptedAck is not null ||
                    !ReferenceEquals(command.finalizationAttempt, this) ||
                    !ReferenceEquals(command.completedResources, resources) ||
                    !ReferenceEquals(
                        command.ResolveDurablePeer(completion.ControlPeer), service) ||
                    completion.ControlPeer != service.Identity ||
                    request.Operation != ConsoleOwnerGameOperation.FinalizeStop)
                    throw new UnauthorizedAccessException(
                        "Actual finalization actor context differs or is uncertain.");
                resources.RequireRetained(command.child, command.plan,
                    command.store);
                service.Recheck();
                // A fresh lease per check, disposed at the end of the block, proving the pipe's
                // client is still the Service identity.
                using var transport =
                    ConsoleOwnerPeerLease.RequireClient(pipe, service.Identity);
                transport.Recheck();
                if (command.store.Read(command.plan.Binding) != completion)
                    throw new InvalidDataException(
                        "Actual completed stop changed before final Service acknowledgment.");
                var now = command.Clock();
                ConsoleOwnerGameProtocol.ValidateRequest(request, challenge, now);
                ConsoleOwnerGameProtocol.ValidateStatus(reply, challenge,
                    command.plan.Binding, command.plan.Owner, command.plan.RunId,
                    command.plan.PlanId, completion.Revision,
                    challenge.AdmittedMilliseconds);
                ConsoleOwnerGameProtocol.RequireFinalizableStatus(reply.Status,
                    request.Reservation);
                // The sent status must mirror the retained completion field by field, so the
                // acknowledgment can only refer to that exact state.
                if (reply.Status.ReceiptRevision != completion.Revision ||
                    reply.Status.Stop != completion.Stop ||
                    reply.Status.Resources != completion.Resources ||
                    reply.Status.Child != completion.Child ||
                    reply.Status.Phase != completion.Phase ||
                    reply.Status.Hold != completion.Hold)
                    throw new InvalidDataException(
                        "Finalization status does not represent the exact retained completion.");
                // Only the check matters; the call's result is discarded and an expired window
                // throws.
                _ = ConsoleOwnerGameProtocol.FinalizationRemaining(challenge,
                    request.Reservation, now, reply.Status.OwnerMilliseconds);
                return this;
            }
            catch
            {
                failed = true;
                throw;
            }
        }

        internal async Task AcceptSamePipeAsync(byte[] key,
            CancellationToken token)
        {
            // readAttempted is set before the try, so even a failed read can never be repeated.
            if (readAttempted)
                throw new InvalidOperationException(
                    "Final Service acknowledgment cannot be read twice.");
            readAttempted = true;
            try
            {
                // Context is re-proved before the read, after verification and after validation,
                // so a change during any await is caught before the acknowledgment is stored.
                RequirePending();
                token.ThrowIfCancellationRequested();
                var frame = await ConsoleOwnerGameProtocol.ReadFrameAsync(pipe,
                    4096, token)
                    .ConfigureAwait(false);
                var ack = ConsoleOwnerGameProtocol.Verify<
                    ConsoleOwnerGameFinalServiceAck>(
                    ConsoleOwnerGameMessageKind.FinalServiceAck, frame, key);
                RequirePending();
                token.ThrowIfCancellationRequested();
                ConsoleOwnerGameProtocol.ValidateFinalServiceAck(ack, challenge,
                    reply, command.plan.Binding, command.plan.Owner,
                    command.plan.RunId, command.plan.PlanId,
                    request.Reservation, service.Identity, command.Clock());
                RequirePending();
                token.ThrowIfCancellationRequested();
                // Stored last; only now does HasAcceptedPrivateAck return true and new connections
                // get refused.
                acceptedAck = ack;
            }
            catch
            {
                failed = true;
                throw;
            }
        }

        internal void Refuse() => failed = true;

        /// <summary>
        /// Throws rather than returning false after a failure, so a failed attempt blocks D for
        /// good instead of looking merely pending.
        /// </summary>
        internal bool HasAcceptedPrivateAck()
        {
            if (failed)
                throw new InvalidDataException(
                    "Final acknowledgment is uncertain; owner resources remain held.");
            return acceptedAck is not null;
        }

        internal void RefuseConnectionAfterAcceptance()
        {
            if (acceptedAck is not null)
                throw new InvalidOperationException(
                    "Final Service acknowledgment already accepted.");
        }

        /// <summary>
        /// Re-proves the accepted references and retained resources and returns the time left
        /// before the original stop deadline.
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
        /// Per-step D check: the accepted context still holds, the resources observe the original
        /// stop for this ticket, and the deadline has not passed.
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

        /// <summary>
        /// Like RequirePending's context check, but it also requires that the acknowledgment was
        /// read and accepted.
        /// </summary>
        private void RequireAcceptedReferences()
        {
            if (failed || !readAttempted || acceptedAck is null ||
                !ReferenceEquals(command.finalizationAttempt, this) ||
                !ReferenceEquals(command.completedResources, resources) ||
                !ReferenceEquals(
                    command.ResolveDurablePeer(completion.ControlPeer), service) ||
                completion.ControlPeer != service.Identity)
                throw new UnauthorizedAccessException(
                    "Actual accepted finalization context differs or is uncertain.");
            service.Recheck();
            if (command.store.Read(command.plan.Binding) != completion)
                throw new InvalidDataException(
                    "Actual accepted resource completion changed.");
        }

        /// <summary>
        /// Example: HighWaterMilliseconds 10000, DeadlineMilliseconds 40000 and a clock of 25000
        /// give 15 seconds. A clock of 40000 or more, or below 10000, throws.
        /// </summary>
        private TimeSpan RemainingOriginalStop()
        {
            var stop = completion.Stop
                       ?? throw new InvalidDataException(
                           "Original accepted stop absent.");
            var current = command.Clock();
            if (current < stop.HighWaterMilliseconds ||
                current >= stop.DeadlineMilliseconds)
                throw new InvalidDataException(
                    "Original accepted stop clock expired/regressed.");
            return TimeSpan.FromMilliseconds(
                stop.DeadlineMilliseconds - current);
        }
    }
}
