/*
 * Admits one game connection per challenge against a retained owner receipt. The constructor
 * checks the receipt, hello and peer, then issues a challenge with a fresh random nonce that is
 * valid for 30000 ms from the admitted time. Consume may run once: it re-checks the current
 * receipt through RequireSameRun and maps the request's operation to observe, finalize or
 * reserve-and-deliver. RequireSameRun holds both the first receipt and the last accepted one, so
 * each later receipt must extend the run, its hold, its stop and its resource retirement rather
 * than rewrite them. The gate lets one connection through at a time, and the peer retention caps
 * and confirms staged peers.
 */
using System.Security.Cryptography;
using Peldedex.Service.ConsoleOwner;

namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>
/// Original is null only for an observe request; otherwise it carries the request's reservation or,
/// for a fresh stop, one rebuilt from the challenge.
/// </summary>
internal sealed record ConsoleOwnerGameFlowAdmission(ConsoleOwnerGameFlowDecision Decision, ConsoleOwnerGameReservation? Original);

internal sealed class ConsoleOwnerGameConnectionFlow
{
    /// <summary>
    /// Receipt seen at construction; run identity, hold, stop and control peer are compared against
    /// it for the life of the flow.
    /// </summary>
    private readonly ConsoleOwnerGameReceipt initial;
    /// <summary>
    /// Last receipt that passed RequireSameRun; revision and resource checks compare with it, and
    /// it advances only after every check passes.
    /// </summary>
    private ConsoleOwnerGameReceipt observed;
    /// <summary>
    /// Set to 1 by the first Consume; 0 means the challenge is still unused.
    /// </summary>
    private int consumed;
    internal ConsoleOwnerGameChallenge Challenge { get; }

    internal ConsoleOwnerGameConnectionFlow(ConsoleOwnerGameReceipt receipt, ConsoleOwnerGameHello hello, ulong admitted)
    {
        ConsoleOwnerGameContract.Validate(receipt);
        ConsoleOwnerGameProtocol.ValidateHello(hello, receipt.Binding, receipt.RunId, receipt.PlanId);
        ConsoleOwnerGameContract.ValidatePeer(receipt.Binding, receipt.Owner, receipt.Child, hello.Peer);
        // Only a Running or Held run with a child can connect; the bound on admitted keeps
        // admitted + 30000 from wrapping.
        if (receipt.Phase is not (ConsoleOwnerGamePhase.Running or ConsoleOwnerGamePhase.Held) || receipt.Child is null || admitted > ulong.MaxValue - 30000UL)
        {
            throw new InvalidDataException("Completed retained game admission required.");
        }
        initial = receipt;
        observed = receipt;
        // The challenge window is admitted to admitted + 30000, so admitted 1000 gives an expiry
        // of 31000; the nonce is 32 random bytes written as 64 lowercase hex characters.
        Challenge = new ConsoleOwnerGameChallenge(
            2,
            hello.Target,
            hello.RequestId,
            Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)),
            ConsoleOwnerJson.OwnerEpoch(receipt.Binding, receipt.Owner),
            admitted,
            admitted + 30000UL,
            receipt.Owner);
    }

    internal ConsoleOwnerGameFlowAdmission Consume(ConsoleOwnerGameRequest request, ConsoleOwnerGameReceipt current, ulong now)
    {
        // Exchange marks the challenge used before any validation, so a failed Consume still
        // spends it and two concurrent callers cannot both pass.
        if (Interlocked.Exchange(ref consumed, 1) != 0)
        {
            throw new InvalidDataException("Game connection challenge already consumed.");
        }
        ConsoleOwnerGameProtocol.ValidateRequest(request, Challenge, now);
        RequireSameRun(current);
        // The control peer is compared with the construction-time receipt, not with the last
        // observed one.
        if (current.ControlPeer != initial.ControlPeer)
        {
            throw new InvalidDataException("Game control peer changed during challenge.");
        }
        if (request.Operation == ConsoleOwnerGameOperation.Observe)
        {
            return new ConsoleOwnerGameFlowAdmission(ConsoleOwnerGameFlowDecision.ObserveOnly, null);
        }
        ConsoleOwnerGameReservation? original = request.Reservation;
        if (request.Operation == ConsoleOwnerGameOperation.FinalizeStop)
        {
            // The status mixes the current receipt's state with the challenge's target and owner
            // epoch, stamped with now, for the finalizable check.
            ConsoleOwnerGameProtocol.RequireFinalizableStatus(new ConsoleOwnerGameStatus(
                current.Binding.ProfileId,
                Challenge.Target,
                current.Revision,
                current.Owner,
                current.Child,
                current.Phase,
                current.Hold,
                current.Stop,
                Challenge.OwnerEpoch,
                now,
                current.Resources), original!);
            return new ConsoleOwnerGameFlowAdmission(ConsoleOwnerGameFlowDecision.FinalizeStop, original!);
        }
        // An existing stop makes this a retry: the request must restate that stop's exact
        // reservation, and the result is observe-only with no new reservation.
        if (current.Stop is not null)
        {
            ConsoleOwnerGameReservation reserved = new(current.Stop.RequestId, current.Stop.OwnerEpoch, current.Stop.AdmittedMilliseconds, current.Stop.DeadlineMilliseconds);
            if (original != reserved)
            {
                throw new InvalidDataException("Original stop reservation changed.");
            }
            return new ConsoleOwnerGameFlowAdmission(ConsoleOwnerGameFlowDecision.ObserveOnly, original!);
        }
        // A fresh stop needs no stop at construction, a Running phase, and a reservation whose
        // deadline is exactly 60000 ms after the challenge's admitted time; admitted 1000 requires
        // deadline 61000.
        if (initial.Stop is not null || current.Phase != ConsoleOwnerGamePhase.Running || original!.AdmittedMilliseconds != Challenge.AdmittedMilliseconds || original.DeadlineMilliseconds != Challenge.AdmittedMilliseconds + 60000UL)
        {
            throw new InvalidDataException("Fresh owner-clock stop admission differs.");
        }
        // The reservation takes its owner epoch from the challenge, not from the request.
        return new ConsoleOwnerGameFlowAdmission(
            ConsoleOwnerGameFlowDecision.ReserveAndDeliver,
            new ConsoleOwnerGameReservation(original.RequestId, Challenge.OwnerEpoch, Challenge.AdmittedMilliseconds, Challenge.AdmittedMilliseconds + 60000UL));
    }

    internal void RequireSameRun(ConsoleOwnerGameReceipt receipt)
    {
        ConsoleOwnerGameContract.Validate(receipt);
        // Identity fields must match the first receipt exactly; the revision may only grow, and
        // the phase must still be Running or Held.
        if (receipt.Binding != initial.Binding || receipt.Owner != initial.Owner || receipt.RunId != initial.RunId || receipt.PlanId != initial.PlanId || receipt.Child != initial.Child || receipt.ProtectedLaunchPlan != initial.ProtectedLaunchPlan || receipt.ProtectedSessionKey != initial.ProtectedSessionKey || receipt.Revision < initial.Revision || receipt.Phase is not (ConsoleOwnerGamePhase.Running or ConsoleOwnerGamePhase.Held))
        {
            throw new InvalidDataException("Retained game run changed.");
        }
        // A run that was held at construction must stay held with the same hold.
        if (initial.Phase == ConsoleOwnerGamePhase.Held && (receipt.Phase != ConsoleOwnerGamePhase.Held || receipt.Hold != initial.Hold))
        {
            throw new InvalidDataException("Retained game hold cannot clear.");
        }
        // A stop present at construction must persist with a fixed id, epoch and times; high-water
        // and stage may only grow, and a recorded exit cannot change.
        if (initial.Stop is { } stop && (receipt.Stop is not { } current || current.RequestId != stop.RequestId || current.OwnerEpoch != stop.OwnerEpoch || current.AdmittedMilliseconds != stop.AdmittedMilliseconds || current.DeadlineMilliseconds != stop.DeadlineMilliseconds || current.HighWaterMilliseconds < stop.HighWaterMilliseconds || current.Stage < stop.Stage || (stop.Exit is not null && current.Exit != stop.Exit)))
        {
            throw new InvalidDataException("Original game stop cannot disappear, regress or change.");
        }
        // Once resources are seen they must stay, with fixed fields; a retirement time, once set,
        // cannot change.
        if (observed.Resources is { } previous && (receipt.Resources is not { } retained || retained.TicketId != previous.TicketId || retained.StopRequestId != previous.StopRequestId || retained.OwnerEpoch != previous.OwnerEpoch || retained.ObservedMilliseconds != previous.ObservedMilliseconds || (previous.RetiredAtMilliseconds is not null && retained.RetiredAtMilliseconds != previous.RetiredAtMilliseconds)))
        {
            throw new InvalidDataException("Original resource retirement cannot disappear, regress or change.");
        }
        // With resources observed, a stop must exist before and after and stay unchanged, except
        // that high-water may grow; the stage must stay equal.
        if (observed.Resources is not null && (observed.Stop is not { } stopBeforeRetirement || receipt.Stop is not { } stopAfterRetirement || stopAfterRetirement.RequestId != stopBeforeRetirement.RequestId || stopAfterRetirement.OwnerEpoch != stopBeforeRetirement.OwnerEpoch || stopAfterRetirement.AdmittedMilliseconds != stopBeforeRetirement.AdmittedMilliseconds || stopAfterRetirement.DeadlineMilliseconds != stopBeforeRetirement.DeadlineMilliseconds || stopAfterRetirement.HighWaterMilliseconds < stopBeforeRetirement.HighWaterMilliseconds || stopAfterRetirement.Stage != stopBeforeRetirement.Stage || stopAfterRetirement.Exit != stopBeforeRetirement.Exit))
        {
            throw new InvalidDataException("Observed resource retirement cannot change its original stop.");
        }
        // The revision must not drop below the last accepted one, and any change to resources
        // needs a strictly newer revision.
        if (receipt.Revision < observed.Revision || (receipt.Resources != observed.Resources && receipt.Revision <= observed.Revision))
        {
            throw new InvalidDataException("Resource retirement changed without a newer durable revision.");
        }
        observed = receipt;
    }
}

internal sealed class ConsoleOwnerGameConnectionGate
{
    /// <summary>
    /// A single permit means at most one lease is held at a time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    internal async Task<IDisposable> EnterAsync(CancellationToken token)
    {
        // Cancellation throws here before a lease exists, so nothing needs releasing.
        await gate.WaitAsync(token).ConfigureAwait(false);
        return new Lease(gate);
    }

    private sealed class Lease : IDisposable
    {
        private SemaphoreSlim? held;
        public Lease(SemaphoreSlim value) { held = value; }
        /// <summary>
        /// Exchanging to null makes Dispose release the permit at most once, even if it is called
        /// twice.
        /// </summary>
        public void Dispose() { Interlocked.Exchange(ref held, null)?.Release(); }
    }
}

internal sealed class ConsoleOwnerGamePeerRetention
{
    internal const int MaximumPeers = 32;
    private readonly HashSet<ConsoleOwnerProcessIdentity> candidates = new();
    internal void Stage(ConsoleOwnerProcessIdentity peer)
    {
        ConsoleOwnerJson.Validate(peer);
        // A peer that is already staged returns early, so restaging succeeds even at capacity.
        if (candidates.Contains(peer))
        {
            return;
        }
        if (candidates.Count >= MaximumPeers)
        {
            throw new InvalidDataException("Retained game peer capacity refused.");
        }
        candidates.Add(peer);
    }

    internal ConsoleOwnerProcessIdentity? Reconcile(ConsoleOwnerProcessIdentity? durable)
    {
        // A null durable peer passes through as null; a non-null peer must have been staged,
        // otherwise access is refused.
        if (durable is null)
        {
            return null;
        }
        ConsoleOwnerJson.Validate(durable);
        if (!candidates.Contains(durable))
        {
            throw new UnauthorizedAccessException("Durable game peer has no retained exact lease.");
        }
        return durable;
    }
}
