/*
 * Builds and checks the signed frames of a game exchange between a console owner and the service,
 * then checks what each message means. Sign turns a body into JSON and bounds its size. It then
 * wraps the body in an envelope holding the revision, the message kind, the base64 body and an
 * HMAC-SHA256 over kind and body. Verify undoes these steps and deserializes the body only after
 * the MAC matches. The Validate methods tie each decoded message to the same target, owner epoch,
 * nonce and challenge window, and the status and final acknowledgment checks build on the
 * challenge checks. A second class decides whether an exited run may still be watched for
 * quiescence, and records a hold when that watch is lost.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Peldedex.Service;

static class ConsoleOwnerGameProtocol
{
    /// <summary>
    /// This value is checked on the envelope and on every message body, and any mismatch is
    /// refused.
    /// </summary>
    internal const int Revision = 2;
    /// <summary>
    /// DeadlineMilliseconds must equal AdmittedMilliseconds plus this length, so a challenge
    /// admitted at 1000 expires at 31000.
    /// </summary>
    internal const ulong ChallengeMilliseconds = 30_000UL;
    /// <summary>
    /// Only Status frames may use the 64 KiB envelope limit; every other kind is held to 4096 bytes
    /// (see Maximum).
    /// </summary>
    internal const int MaximumRequestFrame = 4096;
    internal const int MaximumStatusFrame = 64 * 1024;
    /// <summary>
    /// T must be the body type for the kind, and the key must be 32 bytes, before anything is
    /// serialized. The body is bounded before wrapping, and the envelope is bounded again
    /// afterward, because base64 growth plus the envelope fields can pass the frame limit even when
    /// the body fits.
    /// </summary>
    internal static byte[] Sign<T>(ConsoleOwnerGameMessageKind kind, T value, byte[] key)
    {
        RequireType<T>(kind);
        RequireKey(key);
        if (value is null)
        {
            throw new InvalidDataException("Game protocol body absent.");
        }
        var body = ConsoleOwnerJson.Write(value);
        if (body.Length > BodyMaximum(kind))
        {
            throw new InvalidDataException("Game protocol body exceeded bound.");
        }
        // The MAC covers the raw JSON bytes, not the base64 text, so Verify must decode before it
        // can authenticate.
        var envelope = new ConsoleOwnerGameSignedMessage(
            Revision,
            kind,
            Convert.ToBase64String(body),
            Mac(kind, body, key));
        var bytes = ConsoleOwnerJson.Write(envelope);
        if (bytes.Length > Maximum(kind))
        {
            throw new InvalidDataException("Game protocol frame exceeded bound.");
        }
        return bytes;
    }

    /// <summary>
    /// The envelope is read with the frame limit of the expected kind, so a Status-sized frame is
    /// refused where a smaller kind is expected. The base64 is decoded only after revision, kind,
    /// MAC shape and body length pass, and the body is deserialized last.
    /// </summary>
    internal static T Verify<T>(
        ConsoleOwnerGameMessageKind kind,
        ReadOnlySpan<byte> bytes,
        byte[] key)
    {
        RequireType<T>(kind);
        RequireKey(key);
        var envelope = ConsoleOwnerJson.Read<ConsoleOwnerGameSignedMessage>(bytes, Maximum(kind));
        // The caps are the base64 lengths of the body limits: 32768 bytes encode to
        // ceil(32768/3)*4 = 43692 characters, and 2048 bytes to ceil(2048/3)*4 = 2732. The minimum
        // of 4 is one base64 quantum, so an empty body is refused.
        if (envelope.Revision != Revision
            || envelope.Kind != kind
            || !ConsoleOwnerJson.Hash(envelope.Mac)
            || envelope.Body is not { Length: >= 4 }
            || envelope.Body.Length > (kind == ConsoleOwnerGameMessageKind.Status ? 43_692 : 2_732))
        {
            throw new InvalidDataException("Game protocol frame domain/field mismatch.");
        }
        byte[] body;
        try
        {
            // A malformed string makes FromBase64String throw FormatException, which is rethrown
            // as InvalidDataException so callers see a single failure type.
            body = Convert.FromBase64String(envelope.Body);
        }
        catch (FormatException)
        {
            throw new InvalidDataException("Game protocol encoding invalid.");
        }
        // Re-encoding the decoded bytes and comparing them to the received text refuses any
        // non-canonical base64 spelling, so only one body string fits a given MAC. The MAC is
        // recomputed for this kind and compared as bytes with FixedTimeEquals, so the time taken
        // does not depend on where the first difference lies.
        if (body.Length > BodyMaximum(kind)
            || Convert.ToBase64String(body) != envelope.Body
            || !CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(envelope.Mac),
                Convert.FromHexString(Mac(kind, body, key))))
        {
            throw new InvalidDataException("Game protocol authentication failed.");
        }
        // The body limit is passed again as the deserializer's own bound.
        return ConsoleOwnerJson.Read<T>(body, BodyMaximum(kind));
    }

    /// <summary>
    /// Framing and its length limit are handed on unchanged to ConsoleOwnerProtocol.
    /// </summary>
    internal static Task<byte[]> ReadFrameAsync(
        Stream stream,
        int maximum,
        CancellationToken token) => ConsoleOwnerProtocol.ReadFrameAsync(stream, maximum, token);

    internal static Task WriteFrameAsync(
        Stream stream,
        byte[] bytes,
        int maximum,
        CancellationToken token) => ConsoleOwnerProtocol.WriteFrameAsync(stream, bytes, maximum, token);

    /// <summary>
    /// A hello must target this binding, run and plan, and carry a nonzero request id. It must come
    /// from a peer in the binding's Windows session whose image equals
    /// Root\App\Service\Peldedex.Service.exe, compared without regard to case.
    /// </summary>
    internal static void ValidateHello(
        ConsoleOwnerGameHello hello,
        ConsoleOwnerBinding binding,
        Guid runId,
        Guid planId)
    {
        if (hello is null)
        {
            throw new InvalidDataException("Game hello absent.");
        }
        RequireTarget(hello.Target, binding, runId, planId);
        ConsoleOwnerJson.Validate(hello.Peer);
        if (hello.Revision != Revision || hello.RequestId == Guid.Empty
            || hello.Peer.WindowsSession != binding.WindowsSession
            || !string.Equals(
                hello.Peer.Image,
                Path.Combine(binding.Root, "App", "Service", "Peldedex.Service.exe"),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Game hello peer/binding mismatch.");
        }
    }

    /// <summary>
    /// The challenge must be live at now and target this run. Its owner's image and session must
    /// fit the binding, and it must echo the caller's nonzero requestId. It must also carry the
    /// owner epoch that ConsoleOwnerJson derives from binding and owner.
    /// </summary>
    internal static void ValidateChallenge(
        ConsoleOwnerGameChallenge challenge,
        ConsoleOwnerBinding binding,
        ConsoleOwnerProcessIdentity owner,
        Guid runId,
        Guid planId,
        Guid requestId,
        ulong now)
    {
        RequireChallenge(challenge, now);
        RequireTarget(challenge.Target, binding, runId, planId);
        RequireOwner(owner, binding);
        if (requestId == Guid.Empty
            || challenge.RequestId != requestId
            || challenge.Owner != owner
            || challenge.OwnerEpoch != ConsoleOwnerJson.OwnerEpoch(binding, owner))
        {
            throw new InvalidDataException("Game challenge identity mismatch.");
        }
    }

    /// <summary>
    /// A request must copy every field of the challenge it answers. Comparing the two booleans
    /// makes a reservation required for every operation except GetStatus, and forbidden for
    /// GetStatus. A reservation that is present must use the challenge's owner epoch and be live at
    /// now: admitted at 5000 gives a deadline of 65000, so now 64999 passes and 65000 fails.
    /// </summary>
    internal static void ValidateRequest(
        ConsoleOwnerGameRequest request,
        ConsoleOwnerGameChallenge challenge,
        ulong now)
    {
        RequireChallenge(challenge, now);
        if (request is null || request.Revision != Revision
            || request.Target != challenge.Target
            || request.RequestId != challenge.RequestId
            || request.Nonce != challenge.Nonce
            || request.OwnerEpoch != challenge.OwnerEpoch
            || request.AdmittedMilliseconds != challenge.AdmittedMilliseconds
            || request.DeadlineMilliseconds != challenge.DeadlineMilliseconds
            || !Enum.IsDefined(request.Operation)
            || (request.Operation == ConsoleOwnerGameOperation.GetStatus)
                != (request.Reservation is null))
        {
            throw new InvalidDataException("Game request changed/unknown.");
        }
        if (request.Reservation is not null)
        {
            RequireReservation(request.Reservation, challenge.OwnerEpoch);
            if (now < request.Reservation.AdmittedMilliseconds
                || now >= request.Reservation.DeadlineMilliseconds)
            {
                throw new InvalidDataException("Original game stop budget expired/regressed.");
            }
        }
    }

    /// <summary>
    /// The owner's clock from the status, not the caller's clock, serves as now for the challenge
    /// window, so a reply passes only if the owner reports a time inside the challenge.
    /// minimumRevision and minimumOwnerClock let a caller refuse replies older than one already
    /// seen, and the receipt revision must be at least 1.
    /// </summary>
    internal static void ValidateStatus(
        ConsoleOwnerGameStatusReply reply,
        ConsoleOwnerGameChallenge challenge,
        ConsoleOwnerBinding binding,
        ConsoleOwnerProcessIdentity owner,
        Guid runId,
        Guid planId,
        long minimumRevision,
        ulong minimumOwnerClock)
    {
        var status = reply?.Status
            ?? throw new InvalidDataException("Game status absent.");
        RequireChallenge(challenge, status.OwnerMilliseconds);
        ValidateChallenge(
            challenge,
            binding,
            owner,
            runId,
            planId,
            challenge.RequestId,
            status.OwnerMilliseconds);
        RequireTarget(status.Target, binding, runId, planId);
        RequireOwner(status.Owner, binding);
        // The phase rules are: Held exactly when Hold is not None, no child in NotStarted, and a
        // child in every phase after NotStarted up to and including Running, by enum order.
        if (reply.Revision != Revision || reply.RequestId != challenge.RequestId
            || reply.Nonce != challenge.Nonce
            || status.ProfileId != binding.ProfileId
            || status.Owner != owner || status.OwnerEpoch != challenge.OwnerEpoch
            || status.ReceiptRevision < 1
            || status.ReceiptRevision < minimumRevision
            || status.OwnerMilliseconds < minimumOwnerClock
            || !Enum.IsDefined(status.Phase)
            || !Enum.IsDefined(status.Hold)
            || (status.Phase == ConsoleOwnerGamePhase.Held) != (status.Hold != ConsoleOwnerGameHold.None)
            || (status.Phase == ConsoleOwnerGamePhase.NotStarted && status.Child is not null)
            || (status.Phase is > ConsoleOwnerGamePhase.NotStarted and <= ConsoleOwnerGamePhase.Running
                && status.Child is null))
        {
            throw new InvalidDataException("Game status replay/phase mismatch.");
        }
        // A child must be a different process from the owner, in the binding's session, with an
        // image under binding.Root plus a separator, so a sibling folder whose name merely begins
        // with Root does not match. Its primary thread id must be nonzero and fit in int.
        if (status.Child is { } child)
        {
            ConsoleOwnerJson.Validate(child.Process);
            ConsoleOwnerGameContract.Validate(child.File);
            var primaryThreadId = child.PrimaryThreadId;
            if (primaryThreadId is > int.MaxValue or 0
                || child.Process.Pid == owner.Pid
                || child.Process.WindowsSession != binding.WindowsSession
                || !child.Process.Image.StartsWith(
                    binding.Root + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Game status child mismatch.");
            }
        }
        // A stop is allowed only for a Running or Held status with a child. Its high-water mark
        // stays within [admitted, deadline), and while the status is Running the mark may not be
        // ahead of the status clock. An exit record is present exactly when the stage is
        // ExitedSaveUnverified.
        if (status.Stop is { } stop)
        {
            RequireReservation(
                new(stop.RequestId, stop.OwnerEpoch, stop.AdmittedMilliseconds, stop.DeadlineMilliseconds),
                challenge.OwnerEpoch);
            if ((status.Phase is not (ConsoleOwnerGamePhase.Running or ConsoleOwnerGamePhase.Held))
                || status.Child is null
                || stop.HighWaterMilliseconds < stop.AdmittedMilliseconds
                || stop.HighWaterMilliseconds >= stop.DeadlineMilliseconds
                || (status.Phase == ConsoleOwnerGamePhase.Running && stop.HighWaterMilliseconds > status.OwnerMilliseconds)
                || !Enum.IsDefined(stop.Stage)
                || (stop.Stage == ConsoleOwnerGameStopStage.ExitedSaveUnverified) != (stop.Exit is not null))
            {
                throw new InvalidDataException("Game status stop mismatch.");
            }
            if (stop.Exit is { } exit)
            {
                // The exit time may not come before the child's start time and must fit as a
                // DateTimeOffset file time.
                if (exit.ExitedAtFileTimeUtc < status.Child.Process.StartedAtFileTimeUtc
                    || exit.ExitedAtFileTimeUtc > DateTimeOffset.MaxValue.ToFileTime())
                {
                    throw new InvalidDataException("Game status exit mismatch.");
                }
            }
        }
        // Resource consistency with phase, child and stop is checked last.
        ConsoleOwnerGameResourceContract.Validate(
            status.Phase,
            status.Child,
            status.Stop,
            status.Resources);
    }

    /// <summary>
    /// Returns the time left before the earlier of the challenge and reservation deadlines. now is
    /// first shown to lie before both deadlines, so the subtraction cannot underflow. Example:
    /// challenge 1000..31000, reservation 5000..65000, now 20000 gives min(31000, 65000) - 20000 =
    /// 11000 ms.
    /// </summary>
    internal static TimeSpan FinalizationRemaining(
        ConsoleOwnerGameChallenge challenge,
        ConsoleOwnerGameReservation reservation,
        ulong now,
        ulong minimumOwnerClock)
    {
        RequireChallenge(challenge, now);
        if (reservation is null)
        {
            throw new InvalidDataException("Original finalization reservation absent.");
        }
        RequireReservation(reservation, challenge.OwnerEpoch);
        if (now < minimumOwnerClock
            || now < reservation.AdmittedMilliseconds
            || now >= reservation.DeadlineMilliseconds)
        {
            throw new InvalidDataException("Original finalization budget expired/regressed.");
        }
        return TimeSpan.FromMilliseconds(
            Math.Min(challenge.DeadlineMilliseconds, reservation.DeadlineMilliseconds) - now);
    }

    /// <summary>
    /// Accepts only a status showing the reserved stop fully done. It must be Running with no hold,
    /// have stop stage ExitedSaveUnverified and a retirement time in Resources, and have a stop
    /// whose request id, epoch and window equal the reservation's.
    /// </summary>
    internal static void RequireFinalizableStatus(
        ConsoleOwnerGameStatus status,
        ConsoleOwnerGameReservation reservation)
    {
        if (status is null
            || reservation is null
            || status.Phase != ConsoleOwnerGamePhase.Running
            || status.Hold != ConsoleOwnerGameHold.None
            || status.Stop is not
            {
                Stage: ConsoleOwnerGameStopStage.ExitedSaveUnverified
            } stop
            || status.Resources is not
            {
                RetiredAtMilliseconds: not null
            }
            || stop.RequestId != reservation.RequestId
            || stop.OwnerEpoch != reservation.OwnerEpoch
            || stop.AdmittedMilliseconds != reservation.AdmittedMilliseconds
            || stop.DeadlineMilliseconds != reservation.DeadlineMilliseconds)
        {
            throw new InvalidDataException("Exact completed original stop projection absent.");
        }
        ConsoleOwnerGameResourceContract.Validate(
            status.Phase,
            status.Child,
            status.Stop,
            status.Resources);
    }

    /// <summary>
    /// The completed status is revalidated with its own revision and clock passed as the minimums,
    /// so those two floors are met by construction. It must then be finalizable and still within
    /// budget at now; the returned time is discarded and only the check counts. Last, every ack
    /// field must equal the matching value from the challenge, reservation, completed status,
    /// retirement record or the observed service identity.
    /// </summary>
    internal static void ValidateFinalServiceAck(
        ConsoleOwnerGameFinalServiceAck ack,
        ConsoleOwnerGameChallenge challenge,
        ConsoleOwnerGameStatusReply completed,
        ConsoleOwnerBinding binding,
        ConsoleOwnerProcessIdentity owner,
        Guid runId,
        Guid planId,
        ConsoleOwnerGameReservation reservation,
        ConsoleOwnerProcessIdentity actualService,
        ulong now)
    {
        if (ack is null)
        {
            throw new InvalidDataException("Final Service acknowledgment absent.");
        }
        var status = completed?.Status
            ?? throw new InvalidDataException("Final Service acknowledgment absent.");
        ValidateStatus(
            completed,
            challenge,
            binding,
            owner,
            runId,
            planId,
            status.ReceiptRevision,
            status.OwnerMilliseconds);
        RequireFinalizableStatus(status, reservation);
        // RequireFinalizableStatus has already refused a null Resources, so this access cannot
        // fail.
        var retirement = status.Resources!;
        FinalizationRemaining(challenge, reservation, now, status.OwnerMilliseconds);
        ConsoleOwnerGameContract.ValidatePeer(binding, owner, status.Child, actualService);
        if (ack.Revision != Revision
            || ack.Target != challenge.Target
            || ack.RequestId != challenge.RequestId
            || ack.Nonce != challenge.Nonce
            || ack.OwnerEpoch != challenge.OwnerEpoch
            || ack.AdmittedMilliseconds != challenge.AdmittedMilliseconds
            || ack.DeadlineMilliseconds != challenge.DeadlineMilliseconds
            || ack.Reservation != reservation
            || ack.CompletedReceiptRevision != status.ReceiptRevision
            || ack.TicketId != retirement.TicketId
            || ack.RetiredAtMilliseconds != retirement.RetiredAtMilliseconds
            || ack.Service != actualService)
        {
            throw new InvalidDataException("Final Service acknowledgment changed its exact exchange/completion/peer.");
        }
    }

    /// <summary>
    /// Reservations use a fixed window of 60000 ms. The first bound, checked before the sum thanks
    /// to short-circuiting, keeps AdmittedMilliseconds + 60000 from wrapping in unsigned
    /// arithmetic, where a wrapped deadline could otherwise compare equal.
    /// </summary>
    static void RequireReservation(ConsoleOwnerGameReservation stop, string epoch)
    {
        if (stop.RequestId == Guid.Empty
            || stop.OwnerEpoch != epoch
            || stop.AdmittedMilliseconds > ulong.MaxValue - 60_000
            || stop.DeadlineMilliseconds != stop.AdmittedMilliseconds + 60_000)
        {
            throw new InvalidDataException("Original game stop reservation invalid.");
        }
    }

    /// <summary>
    /// This checks shape and liveness only, not the binding. Revision, a nonzero request id, a
    /// nonce and epoch accepted by ConsoleOwnerJson.Hash, and a 30000 ms window whose sum cannot
    /// overflow are all required. now must lie in [admitted, deadline), so now equal to the
    /// deadline is already expired.
    /// </summary>
    static void RequireChallenge(ConsoleOwnerGameChallenge challenge, ulong now)
    {
        if (challenge is null)
        {
            throw new InvalidDataException("Game challenge absent.");
        }
        RequireTargetShape(challenge.Target);
        ConsoleOwnerJson.Validate(challenge.Owner);
        if (challenge.Revision != Revision
            || challenge.RequestId == Guid.Empty
            || !ConsoleOwnerJson.Hash(challenge.Nonce)
            || !ConsoleOwnerJson.Hash(challenge.OwnerEpoch)
            || challenge.AdmittedMilliseconds > ulong.MaxValue - ChallengeMilliseconds
            || challenge.DeadlineMilliseconds != challenge.AdmittedMilliseconds + ChallengeMilliseconds
            || now < challenge.AdmittedMilliseconds
            || now >= challenge.DeadlineMilliseconds)
        {
            throw new InvalidDataException("Game challenge expired/regressed/changed.");
        }
    }

    /// <summary>
    /// Beyond shape, the target must match the binding's session id and binding hash and the
    /// caller's nonzero run and plan ids.
    /// </summary>
    static void RequireTarget(
        ConsoleOwnerGameTarget target,
        ConsoleOwnerBinding binding,
        Guid runId,
        Guid planId)
    {
        RequireTargetShape(target);
        ConsoleOwnerJson.Validate(binding);
        if (runId == Guid.Empty || planId == Guid.Empty
            || target.SessionId != binding.SessionId
            || target.BindingSha256 != ConsoleOwnerJson.BindingHash(binding)
            || target.RunId != runId
            || target.PlanId != planId)
        {
            throw new InvalidDataException("Game target binding mismatch.");
        }
    }

    /// <summary>
    /// All three ids must be nonzero and the binding hash must pass ConsoleOwnerJson.Hash.
    /// </summary>
    static void RequireTargetShape(ConsoleOwnerGameTarget target)
    {
        if (target is null || target.SessionId == Guid.Empty || target.RunId == Guid.Empty
            || target.PlanId == Guid.Empty || !ConsoleOwnerJson.Hash(target.BindingSha256))
        {
            throw new InvalidDataException("Game target invalid.");
        }
    }

    /// <summary>
    /// The owner image is pinned to a payload folder named by the binding's NativeGenerationSha256
    /// under Root\Runtime\ConsoleOwners\Payloads, and the owner must share the binding's Windows
    /// session.
    /// </summary>
    static void RequireOwner(ConsoleOwnerProcessIdentity owner, ConsoleOwnerBinding binding)
    {
        ConsoleOwnerJson.Validate(binding);
        ConsoleOwnerJson.Validate(owner);
        if (owner.WindowsSession != binding.WindowsSession
            || !string.Equals(
                owner.Image,
                Path.Combine(
                    binding.Root,
                    "Runtime",
                    "ConsoleOwners",
                    "Payloads",
                    binding.NativeGenerationSha256,
                    "Service",
                    "Peldedex.Service.exe"),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Game owner mismatch.");
        }
    }

    /// <summary>
    /// Each kind maps to exactly one body type; an unmapped kind or another T is refused, so no
    /// kind can be signed or verified with another kind's body.
    /// </summary>
    static void RequireType<T>(ConsoleOwnerGameMessageKind kind)
    {
        var expected = kind switch
        {
            ConsoleOwnerGameMessageKind.Hello => typeof(ConsoleOwnerGameHello),
            ConsoleOwnerGameMessageKind.Challenge => typeof(ConsoleOwnerGameChallenge),
            ConsoleOwnerGameMessageKind.Request => typeof(ConsoleOwnerGameRequest),
            ConsoleOwnerGameMessageKind.Status => typeof(ConsoleOwnerGameStatusReply),
            ConsoleOwnerGameMessageKind.FinalServiceAck => typeof(ConsoleOwnerGameFinalServiceAck),
            _ => null
        };
        if (expected is null || typeof(T) != expected)
        {
            throw new InvalidDataException("Unknown game protocol kind/body type.");
        }
    }

    /// <summary>
    /// The MAC input is the ASCII prefix, the enum name of kind and a NUL, followed by the body
    /// bytes. Because the kind is included, a frame signed for one kind fails verification as
    /// another. The result is lowercase hex.
    /// </summary>
    static string Mac(
        ConsoleOwnerGameMessageKind kind,
        byte[] body,
        byte[] key)
    {
        var frame = Encoding.ASCII.GetBytes(
            "Peldedex.ConsoleOwner.GameFrame.v2\0" + kind + "\0");
        return Convert.ToHexStringLower(
            HMACSHA256.HashData(key, [.. frame, .. body]));
    }

    static int Maximum(ConsoleOwnerGameMessageKind kind) =>
        kind == ConsoleOwnerGameMessageKind.Status
            ? MaximumStatusFrame
            : MaximumRequestFrame;

    /// <summary>
    /// Body limits are 32 KiB for Status and 2 KiB for the rest; the base64 caps in Verify are
    /// derived from these two values.
    /// </summary>
    static int BodyMaximum(ConsoleOwnerGameMessageKind kind) =>
        kind == ConsoleOwnerGameMessageKind.Status
            ? 32 * 1024
            : 2 * 1024;

    static void RequireKey(byte[] key)
    {
        if (key is null || key.Length != 32)
        {
            throw new InvalidDataException("Game session key invalid.");
        }
    }
}

/// <summary>
/// An observer may keep watching an exited run only while the journal shows the same terminal run
/// and stop, still Running and not yet retired.
/// </summary>
static class ConsoleOwnerGameQuiescenceObservationPolicy
{
    internal static bool CanObserve(
        ConsoleOwnerGameReceipt original,
        ConsoleOwnerGameReceipt current)
    {
        RequireSameTerminal(original, current);
        return current.Phase is ConsoleOwnerGamePhase.Running && current.Resources is null;
    }

    /// <summary>
    /// The remaining time is measured against the original stop deadline. RequireSameTerminal, run
    /// inside CanObserve, ensures the current stop has that same deadline and a high-water mark at
    /// least the original's. RequireClock then uses that mark as the earliest acceptable now.
    /// </summary>
    internal static TimeSpan Remaining(
        ConsoleOwnerGameReceipt original,
        ConsoleOwnerGameReceipt current,
        ulong now)
    {
        if (!CanObserve(original, current))
        {
            throw new InvalidDataException(
                "Quiescence observer is held or already attempted.");
        }
        ConsoleOwnerGameQuiescencePolicy.RequireClock(
            original,
            current.Stop!.HighWaterMilliseconds,
            now);
        return TimeSpan.FromMilliseconds(original.Stop!.DeadlineMilliseconds - now);
    }

    /// <summary>
    /// Gathers at most three tasks to wait on: the hint's change task when available, and the
    /// output or error task whose drain is still Pending. The array is empty when none apply.
    /// </summary>
    internal static Task[] PendingWakeups(
        ConsoleOwnerRetainedJobHint hint,
        ConsoleOwnerOfficialDrainFacts facts,
        Task output,
        Task error)
    {
        var value = new List<Task>(3);
        if (hint.Available)
        {
            value.Add(hint.Changed);
        }
        if (facts.Output.Stage == ConsoleOwnerOfficialDrainStage.Pending)
        {
            value.Add(output);
        }
        if (facts.Error.Stage == ConsoleOwnerOfficialDrainStage.Pending)
        {
            value.Add(error);
        }
        return [.. value];
    }

    /// <summary>
    /// Only the four observation holds are accepted. The journal is read again so the hold is
    /// written against its current revision, and only while the run is still Running; a run that is
    /// already held is left alone. Any failure while reading or advancing is swallowed.
    /// </summary>
    internal static void TryHold(
        ConsoleOwnerGameReceipt original,
        IConsoleOwnerGameJournal journal,
        ConsoleOwnerGameHold hold)
    {
        if (hold is not (ConsoleOwnerGameHold.StopClockRegressed
            or ConsoleOwnerGameHold.StopDeadlineExceeded
            or ConsoleOwnerGameHold.QuiescenceObservationFailure
            or ConsoleOwnerGameHold.QuiescenceObservationOutcomeUncertain))
        {
            throw new InvalidDataException("Unknown quiescence observation hold.");
        }
        try
        {
            var current = journal.Read(original.Binding);
            RequireSameTerminal(original, current);
            if (current.Phase == ConsoleOwnerGamePhase.Running)
            {
                journal.TryAdvance(
                    current.Binding,
                    current.Revision,
                    ConsoleOwnerGamePhase.Held,
                    null,
                    hold);
            }
        }
        catch
        {
            // The typed observer loss remains authoritative.
        }
    }

    /// <summary>
    /// The current receipt must be the same run with the same binding, owner, child, plan and
    /// protected data. Its revision may not be below the original's, and its stop must match the
    /// original's except that the high-water mark may only grow.
    /// </summary>
    static void RequireSameTerminal(
        ConsoleOwnerGameReceipt original,
        ConsoleOwnerGameReceipt current)
    {
        ConsoleOwnerGameQuiescencePolicy.RequireOriginal(original);
        ConsoleOwnerGameContract.Validate(current);
        var source = original.Stop!;
        var stop = current.Stop;
        if (current.Binding != original.Binding
            || current.Owner != original.Owner
            || current.Child != original.Child
            || current.RunId != original.RunId
            || current.PlanId != original.PlanId
            || current.Revision < original.Revision
            || current.ProtectedLaunchPlan != original.ProtectedLaunchPlan
            || current.ProtectedSessionKey != original.ProtectedSessionKey
            || stop is null
            || stop.Stage != ConsoleOwnerGameStopStage.ExitedSaveUnverified
            || stop.Exit != source.Exit
            || stop.RequestId != source.RequestId
            || stop.OwnerEpoch != source.OwnerEpoch
            || stop.AdmittedMilliseconds != source.AdmittedMilliseconds
            || stop.DeadlineMilliseconds != source.DeadlineMilliseconds
            || stop.HighWaterMilliseconds < source.HighWaterMilliseconds)
        {
            throw new InvalidDataException(
                "Original terminal run/stop changed during quiescence observation.");
        }
    }
}
