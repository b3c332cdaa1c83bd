/*
 * Builds and checks the authenticated messages that pass between the Service and a console-owner
 * game process. Sign serializes a typed body, wraps it in a Base64 envelope with an HMAC-SHA256
 * tag keyed by a 32-byte session key, and caps both the body and the frame by message kind. Verify
 * reverses this and deserializes the typed body only after the tag matches. The Validate methods
 * then check each decoded message against the challenge, the binding, the owner identity and the
 * owner's millisecond clock. The quiescence policy re-reads a journal receipt and requires that
 * the original terminal stop has not changed.
 */
using System.Security.Cryptography;
using System.Text;
using Peldedex.Service.ConsoleOwner;
namespace Peldedex.Service.ConsoleOwnerGame;
/// <summary>Single-envelope private typed protocol. No work may run before full-body authentication.</summary>
internal sealed record ConsoleOwnerGameSignedMessage(int Revision, ConsoleOwnerGameMessageKind Kind, string Body, string Mac);
internal static class ConsoleOwnerGameProtocol
{
    /// <summary>
    /// Written into every envelope, challenge, request, reply and acknowledgment, and checked on
    /// each of them, so a peer on another revision is rejected at every step.
    /// </summary>
    internal const int Revision = 2;
    /// <summary>
    /// Fixed challenge lifetime: the deadline must equal admitted plus 30000, so admitted 5000
    /// gives deadline 35000.
    /// </summary>
    internal const ulong ChallengeMilliseconds = 30000;
    /// <summary>
    /// Whole-frame caps passed to the JSON reader and writer. Status frames get the larger cap
    /// because their body limit is 32768 bytes, against 2048 for the other kinds.
    /// </summary>
    internal const int MaximumRequestFrame = 4096, MaximumStatusFrame = 65536;
    /// <summary>
    /// The type check runs first, so a body can only be signed under the kind it belongs to. The
    /// body cap is checked before the envelope is built, and the envelope cap after, because Base64
    /// and the hex tag make the envelope larger than the body.
    /// </summary>
    internal static byte[] Sign<T>(ConsoleOwnerGameMessageKind kind,T value,byte[] key)
    {
        RequireType<T>(kind); RequireKey(key); if(value==null) throw new InvalidDataException("Game protocol body absent.");
        byte[] b=ConsoleOwnerJson.Write(value); if(b.Length>BodyMaximum(kind)) throw new InvalidDataException("Game protocol body exceeded bound.");
        var envelope=new ConsoleOwnerGameSignedMessage(Revision,kind,Convert.ToBase64String(b),Mac(kind,b,key));
        byte[] result=ConsoleOwnerJson.Write(envelope); if(result.Length>Maximum(kind)) throw new InvalidDataException("Game protocol frame exceeded bound."); return result;
    }
    /// <summary>
    /// Steps run from cheap structural checks to decoding, then authentication, and only then typed
    /// deserialization, so no work on an unauthenticated body reaches the body type.
    /// </summary>
    internal static T Verify<T>(ConsoleOwnerGameMessageKind kind,ReadOnlySpan<byte> bytes,byte[] key)
    {
        RequireType<T>(kind); RequireKey(key); var envelope=ConsoleOwnerJson.Read<ConsoleOwnerGameSignedMessage>(bytes,Maximum(kind));
        // The length bound is the Base64 length of the largest allowed body: (32768+2)/3*4 = 43692
        // characters for Status and (2048+2)/3*4 = 2732 otherwise. The minimum of 4 is one Base64
        // quantum.
        if(envelope.Revision!=Revision || envelope.Kind!=kind || !ConsoleOwnerJson.Hash(envelope.Mac) || envelope.Body==null || envelope.Body.Length<4 || envelope.Body.Length>(kind==ConsoleOwnerGameMessageKind.Status ? (32768+2)/3*4 : (2048+2)/3*4))
            throw new InvalidDataException("Game protocol frame domain/field mismatch.");
        // A malformed Base64 string is reported as InvalidDataException, so callers handle a
        // single exception type for every rejection.
        byte[] body; try{body=Convert.FromBase64String(envelope.Body);}catch(FormatException){throw new InvalidDataException("Game protocol encoding invalid.");}
        // Re-encoding the decoded bytes and comparing with the received string rejects any
        // non-canonical Base64 spelling of the same bytes. FixedTimeEquals compares the tag bytes
        // without exiting early at the first differing byte.
        if(body.Length>BodyMaximum(kind) || Convert.ToBase64String(body)!=envelope.Body || !CryptographicOperations.FixedTimeEquals(Convert.FromHexString(envelope.Mac),Convert.FromHexString(Mac(kind,body,key)))) throw new InvalidDataException("Game protocol authentication failed.");
        return ConsoleOwnerJson.Read<T>(body,BodyMaximum(kind));
    }
    /// <summary>
    /// Framing is delegated to the console-owner protocol; the game protocol adds only
    /// kind-specific limits and signing.
    /// </summary>
    internal static Task<byte[]> ReadFrameAsync(Stream stream,int maximum,CancellationToken token)=>ConsoleOwnerProtocol.ReadFrameAsync(stream,maximum,token);
    internal static Task WriteFrameAsync(Stream stream,byte[] bytes,int maximum,CancellationToken token)=>ConsoleOwnerProtocol.WriteFrameAsync(stream,bytes,maximum,token);
    /// <summary>
    /// The peer's image must be the Service executable under the binding root's App\Service folder,
    /// compared without regard to case.
    /// </summary>
    internal static void ValidateHello(ConsoleOwnerGameHello hello,ConsoleOwnerBinding binding,Guid runId,Guid planId)
    {
        if(hello==null) throw new InvalidDataException("Game hello absent."); RequireTarget(hello.Target,binding,runId,planId); ConsoleOwnerJson.Validate(hello.Peer);
        if(hello.Revision!=Revision || hello.RequestId==Guid.Empty || hello.Peer.WindowsSession!=binding.WindowsSession || !string.Equals(hello.Peer.Image,Path.Combine(binding.Root,"App","Service","Peldedex.Service.exe"),StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Game hello peer/binding mismatch.");
    }
    /// <summary>
    /// The owner epoch is recomputed from the binding and the owner identity, so a challenge issued
    /// under another owner process or binding does not match.
    /// </summary>
    internal static void ValidateChallenge(ConsoleOwnerGameChallenge challenge,ConsoleOwnerBinding binding,ConsoleOwnerProcessIdentity owner,Guid runId,Guid planId,Guid requestId,ulong now)
    {
        RequireChallenge(challenge,now); RequireTarget(challenge.Target,binding,runId,planId); RequireOwner(owner,binding);
        if(requestId==Guid.Empty || challenge.RequestId!=requestId || challenge.Owner!=owner || challenge.OwnerEpoch!=ConsoleOwnerJson.OwnerEpoch(binding,owner)) throw new InvalidDataException("Game challenge identity mismatch.");
    }
    /// <summary>
    /// A request must echo every challenge field unchanged. GetStatus must carry no reservation and
    /// every other defined operation must carry one.
    /// </summary>
    internal static void ValidateRequest(ConsoleOwnerGameRequest request,ConsoleOwnerGameChallenge challenge,ulong now)
    {
        RequireChallenge(challenge,now); if(request==null || request.Revision!=Revision || request.Target!=challenge.Target || request.RequestId!=challenge.RequestId || request.Nonce!=challenge.Nonce || request.OwnerEpoch!=challenge.OwnerEpoch || request.AdmittedMilliseconds!=challenge.AdmittedMilliseconds || request.DeadlineMilliseconds!=challenge.DeadlineMilliseconds || !Enum.IsDefined(request.Operation) || (request.Operation==ConsoleOwnerGameOperation.GetStatus)!=(request.Reservation==null)) throw new InvalidDataException("Game request changed/unknown.");
        // A stop reservation has its own 60-second window, separate from the 30-second challenge,
        // and "now" must lie in [admitted, deadline).
        ConsoleOwnerGameReservation stop=request.Reservation; if(stop!=null){RequireReservation(stop,challenge.OwnerEpoch);if(now<stop.AdmittedMilliseconds || now>=stop.DeadlineMilliseconds)throw new InvalidDataException("Original game stop budget expired/regressed.");}
    }
    /// <summary>
    /// minimumRevision and minimumOwnerClock come from the caller, so a status with an older
    /// receipt revision or an earlier owner clock than already seen is rejected as a replay.
    /// </summary>
    internal static void ValidateStatus(ConsoleOwnerGameStatusReply reply,ConsoleOwnerGameChallenge challenge,ConsoleOwnerBinding binding,ConsoleOwnerProcessIdentity owner,Guid runId,Guid planId,long minimumRevision,ulong minimumOwnerClock)
    {
        // The owner's reported clock, not the caller's, is used as "now", so the status must have
        // been produced inside the challenge window.
        ConsoleOwnerGameStatus status=reply?.Status; if(status==null) throw new InvalidDataException("Game status absent."); RequireChallenge(challenge,status.OwnerMilliseconds); ValidateChallenge(challenge,binding,owner,runId,planId,challenge.RequestId,status.OwnerMilliseconds); RequireTarget(status.Target,binding,runId,planId); RequireOwner(status.Owner,binding);
        // Phase rules: Held exactly when a hold is set; Prepared has no child; Suspended, Running
        // and AwaitingCatalogContinuation must have one.
        if(reply.Revision!=Revision || reply.RequestId!=challenge.RequestId || reply.Nonce!=challenge.Nonce || status.ProfileId!=binding.ProfileId || status.Owner!=owner || status.OwnerEpoch!=challenge.OwnerEpoch || status.ReceiptRevision<1 || status.ReceiptRevision<minimumRevision || status.OwnerMilliseconds<minimumOwnerClock || !Enum.IsDefined(status.Phase) || !Enum.IsDefined(status.Hold) || (status.Phase==ConsoleOwnerGamePhase.Held)!=(status.Hold!=ConsoleOwnerGameHold.None) || (status.Phase==ConsoleOwnerGamePhase.Prepared && status.Child!=null) || ((status.Phase==ConsoleOwnerGamePhase.Suspended || status.Phase==ConsoleOwnerGamePhase.Running || status.Phase==ConsoleOwnerGamePhase.AwaitingCatalogContinuation) && status.Child==null)) throw new InvalidDataException("Game status replay/phase mismatch.");
        // The child image must start with the root plus a separator, so a sibling folder whose
        // name merely begins with the root's name does not match. The primary thread id must be
        // nonzero and fit in an int.
        ConsoleOwnerGameChild child=status.Child; if(child!=null){ConsoleOwnerJson.Validate(child.Process);ConsoleOwnerGameContract.Validate(child.File);if(child.PrimaryThreadId is > int.MaxValue or 0 || child.Process.Pid==owner.Pid || child.Process.WindowsSession!=binding.WindowsSession || !child.Process.Image.StartsWith(binding.Root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Game status child mismatch.");}
        // A stop transaction may exist only with a child in Running or Held. Its high-water mark
        // stays inside the reservation, and while Running it may not pass the owner clock.
        // ExitedSaveUnverified appears exactly when an exit record is present, and the exit time
        // may not precede the child's start.
        ConsoleOwnerGameStop transaction=status.Stop; if(transaction!=null){RequireReservation(new(transaction.RequestId,transaction.OwnerEpoch,transaction.AdmittedMilliseconds,transaction.DeadlineMilliseconds),challenge.OwnerEpoch);if((status.Phase!=ConsoleOwnerGamePhase.Running && status.Phase!=ConsoleOwnerGamePhase.Held) || child==null || transaction.HighWaterMilliseconds<transaction.AdmittedMilliseconds || transaction.HighWaterMilliseconds>=transaction.DeadlineMilliseconds || (status.Phase==ConsoleOwnerGamePhase.Running && transaction.HighWaterMilliseconds>status.OwnerMilliseconds) || !Enum.IsDefined(transaction.Stage) || (transaction.Stage==ConsoleOwnerGameStopStage.ExitedSaveUnverified)!=(transaction.Exit!=null)) throw new InvalidDataException("Game status stop mismatch.");if(transaction.Exit!=null && (transaction.Exit.ExitedAtFileTimeUtc<child.Process.StartedAtFileTimeUtc || transaction.Exit.ExitedAtFileTimeUtc>DateTimeOffset.MaxValue.ToFileTime()))throw new InvalidDataException("Game status exit mismatch.");}
        ConsoleOwnerGameResourceContract.Validate(status.Phase,status.Child,status.Stop,status.Resources);
    }
    /// <summary>
    /// Returns time left under the tighter of the two deadlines. Example: challenge admitted 1000
    /// (deadline 31000), reservation admitted 500 (deadline 60500), now 20000 gives 11000 ms. The
    /// earlier checks keep "now" below both deadlines, so the subtraction cannot go negative.
    /// </summary>
    internal static TimeSpan FinalizationRemaining(ConsoleOwnerGameChallenge challenge,ConsoleOwnerGameReservation reservation,ulong now,ulong minimumOwnerClock)
    {
        RequireChallenge(challenge,now); if(reservation==null)throw new InvalidDataException("Original finalization reservation absent."); RequireReservation(reservation,challenge.OwnerEpoch); if(now<minimumOwnerClock || now<reservation.AdmittedMilliseconds || now>=reservation.DeadlineMilliseconds)throw new InvalidDataException("Original finalization budget expired/regressed."); return TimeSpan.FromMilliseconds(Math.Min(challenge.DeadlineMilliseconds,reservation.DeadlineMilliseconds)-now);
    }
    /// <summary>
    /// Record equality requires the caller's reservation to equal the stop's request id, epoch,
    /// admitted time and deadline exactly.
    /// </summary>
    internal static void RequireFinalizableStatus(ConsoleOwnerGameStatus status,ConsoleOwnerGameReservation reservation)
    {
        if(status==null || reservation==null || status.Phase!=ConsoleOwnerGamePhase.Running || status.Hold!=ConsoleOwnerGameHold.None || status.Stop is not {Stage:ConsoleOwnerGameStopStage.ExitedSaveUnverified} stop || status.Resources is not {RetiredAtMilliseconds:not null} || reservation!=new ConsoleOwnerGameReservation(stop.RequestId,stop.OwnerEpoch,stop.AdmittedMilliseconds,stop.DeadlineMilliseconds)) throw new InvalidDataException("Exact completed original stop projection absent.");
        ConsoleOwnerGameResourceContract.Validate(status.Phase,status.Child,status.Stop,status.Resources);
    }
    /// <summary>
    /// The status is checked against its own revision and clock as minimums, then for
    /// finalizability, remaining budget and peer identity. Only then is every acknowledgment field
    /// compared, including the ticket and retirement time from the status resources.
    /// </summary>
    internal static void ValidateFinalServiceAck(ConsoleOwnerGameFinalServiceAck ack,ConsoleOwnerGameChallenge challenge,ConsoleOwnerGameStatusReply completed,ConsoleOwnerBinding binding,ConsoleOwnerProcessIdentity owner,Guid runId,Guid planId,ConsoleOwnerGameReservation reservation,ConsoleOwnerProcessIdentity actualService,ulong now)
    {
        ConsoleOwnerGameStatus status=completed?.Status; if(ack==null || status==null) throw new InvalidDataException("Final Service acknowledgment absent."); ValidateStatus(completed,challenge,binding,owner,runId,planId,status.ReceiptRevision,status.OwnerMilliseconds); RequireFinalizableStatus(status,reservation); ConsoleOwnerGameResourceRetirement resource=status.Resources; FinalizationRemaining(challenge,reservation,now,status.OwnerMilliseconds); ConsoleOwnerGameContract.ValidatePeer(binding,owner,status.Child,actualService);
        if(ack.Revision!=Revision || ack.Target!=challenge.Target || ack.RequestId!=challenge.RequestId || ack.Nonce!=challenge.Nonce || ack.OwnerEpoch!=challenge.OwnerEpoch || ack.AdmittedMilliseconds!=challenge.AdmittedMilliseconds || ack.DeadlineMilliseconds!=challenge.DeadlineMilliseconds || ack.Reservation!=reservation || ack.CompletedReceiptRevision!=status.ReceiptRevision || ack.TicketId!=resource.TicketId || ack.RetiredAtMilliseconds!=resource.RetiredAtMilliseconds || ack.Service!=actualService) throw new InvalidDataException("Final Service acknowledgment changed its exact exchange/completion/peer.");
    }
    /// <summary>
    /// The overflow guard rejects admitted times within 60000 of ulong.MaxValue, so admitted plus
    /// 60000 cannot wrap.
    /// </summary>
    private static void RequireReservation(ConsoleOwnerGameReservation stop,string epoch){if(stop.RequestId==Guid.Empty || stop.OwnerEpoch!=epoch || stop.AdmittedMilliseconds>ulong.MaxValue-60000 || stop.DeadlineMilliseconds!=stop.AdmittedMilliseconds+60000)throw new InvalidDataException("Original game stop reservation invalid.");}
    /// <summary>
    /// Checks the shape of the challenge and its time window; binding and owner matching are left
    /// to the callers.
    /// </summary>
    private static void RequireChallenge(ConsoleOwnerGameChallenge challenge,ulong now)
    {
        if(challenge==null)throw new InvalidDataException("Game challenge absent.");RequireTargetShape(challenge.Target);ConsoleOwnerJson.Validate(challenge.Owner);
        // The half-open window rejects "now" equal to the deadline: with admitted 5000, 34999
        // passes and 35000 fails.
        if(challenge.Revision!=Revision || challenge.RequestId==Guid.Empty || !ConsoleOwnerJson.Hash(challenge.Nonce) || !ConsoleOwnerJson.Hash(challenge.OwnerEpoch) || challenge.AdmittedMilliseconds>ulong.MaxValue-ChallengeMilliseconds || challenge.DeadlineMilliseconds!=challenge.AdmittedMilliseconds+ChallengeMilliseconds || now<challenge.AdmittedMilliseconds || now>=challenge.DeadlineMilliseconds)
            throw new InvalidDataException("Game challenge expired/regressed/changed.");
    }
    private static void RequireTarget(ConsoleOwnerGameTarget target,ConsoleOwnerBinding binding,Guid runId,Guid planId)
    {
        // The target must name the binding's session and the hash of the binding itself, so a
        // target copied from another binding fails even if its session id matches.
        RequireTargetShape(target);ConsoleOwnerJson.Validate(binding); if(runId==Guid.Empty || planId==Guid.Empty || target.SessionId!=binding.SessionId || target.BindingSha256!=ConsoleOwnerJson.BindingHash(binding) || target.RunId!=runId || target.PlanId!=planId)throw new InvalidDataException("Game target binding mismatch.");
    }
    private static void RequireTargetShape(ConsoleOwnerGameTarget target)
    {
        if(target==null || target.SessionId==Guid.Empty || target.RunId==Guid.Empty || target.PlanId==Guid.Empty || !ConsoleOwnerJson.Hash(target.BindingSha256))throw new InvalidDataException("Game target invalid.");
    }
    /// <summary>
    /// The owner image must sit under the payload folder named by the binding's native generation
    /// hash.
    /// </summary>
    private static void RequireOwner(ConsoleOwnerProcessIdentity owner,ConsoleOwnerBinding binding)
    {ConsoleOwnerJson.Validate(binding);ConsoleOwnerJson.Validate(owner); if(owner.WindowsSession!=binding.WindowsSession || !string.Equals(owner.Image,Path.Combine(binding.Root,"Runtime","ConsoleOwners","Payloads",binding.NativeGenerationSha256,"Service","Peldedex.Service.exe"),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Game owner mismatch.");}
    private static void RequireType<T>(ConsoleOwnerGameMessageKind kind)
    {
        // Unknown kinds map to null and are rejected, so Sign and Verify accept only these five
        // kind and type pairs.
        Type expected=kind switch{
            ConsoleOwnerGameMessageKind.Hello=>typeof(ConsoleOwnerGameHello),
            ConsoleOwnerGameMessageKind.Challenge=>typeof(ConsoleOwnerGameChallenge),
            ConsoleOwnerGameMessageKind.Request=>typeof(ConsoleOwnerGameRequest),
            ConsoleOwnerGameMessageKind.Status=>typeof(ConsoleOwnerGameStatusReply),
            ConsoleOwnerGameMessageKind.FinalServiceAck=>typeof(ConsoleOwnerGameFinalServiceAck),
            _=>null}; if(expected==null || typeof(T)!=expected) throw new InvalidDataException("Unknown game protocol kind/body type.");
    }
    /// <summary>
    /// The prefix holds a version label and the kind's enum name, so a tag made for one kind fails
    /// for another. Renaming an enum member changes every tag for that kind.
    /// </summary>
    private static string Mac(ConsoleOwnerGameMessageKind kind,byte[] body,byte[] key)
    {
        byte[] prefix=Encoding.ASCII.GetBytes("Peldedex.ConsoleOwner.GameFrame.v2\0"+kind+"\0"),message=[.. prefix,.. body];return Convert.ToHexStringLower(HMACSHA256.HashData(key,message));
    }
    private static int Maximum(ConsoleOwnerGameMessageKind kind)=>kind==ConsoleOwnerGameMessageKind.Status ? MaximumStatusFrame : MaximumRequestFrame;
    private static int BodyMaximum(ConsoleOwnerGameMessageKind kind)=>kind==ConsoleOwnerGameMessageKind.Status ? 32768 : 2048;
    private static void RequireKey(byte[] key){if(key==null||key.Length!=32)throw new InvalidDataException("Game session key invalid.");}
}
/// <summary>The exact reopened predecessor that is allowed to expose/finish its quiescence operation.</summary>
internal static class ConsoleOwnerGameQuiescenceObservationPolicy
{
    internal static bool CanObserve(ConsoleOwnerGameReceipt original,ConsoleOwnerGameReceipt current){RequireSameTerminal(original,current); return current.Phase==ConsoleOwnerGamePhase.Running && current.Resources==null;}
    /// <summary>
    /// Remaining measures from the original stop's deadline, not the current receipt's.
    /// PendingWakeups collects only the tasks that can still signal progress.
    /// </summary>
    internal static TimeSpan Remaining(ConsoleOwnerGameReceipt original,ConsoleOwnerGameReceipt current,ulong now){if(!CanObserve(original,current))throw new InvalidDataException("Quiescence observer is held or already attempted.");ConsoleOwnerGameQuiescencePolicy.RequireClock(original,current.Stop.HighWaterMilliseconds,now); return TimeSpan.FromMilliseconds(original.Stop.DeadlineMilliseconds-now);}    internal static Task[] PendingWakeups(ConsoleOwnerRetainedJobHint hint,ConsoleOwnerOfficialDrainFacts facts,Task output,Task error){
        // Holds at most three tasks and may be empty when no hint is available and neither drain
        // is pending.
        var wakeups=new List<Task>(3);if(hint.Available)wakeups.Add(hint.Changed);if(facts.Output.Stage==ConsoleOwnerOfficialDrainStage.Pending)wakeups.Add(output);if(facts.Error.Stage==ConsoleOwnerOfficialDrainStage.Pending)wakeups.Add(error);return[.. wakeups];
    }    internal static void TryHold(ConsoleOwnerGameReceipt original,IConsoleOwnerGameJournal journal,ConsoleOwnerGameHold hold)
    {
        // An unlisted hold throws before the try block and reaches the caller; everything inside
        // the try, including a changed terminal or a failed advance, ends silently.
        if(hold is not (ConsoleOwnerGameHold.StopJobConflict or ConsoleOwnerGameHold.StopJobUnavailable or ConsoleOwnerGameHold.SizingDeadline or ConsoleOwnerGameHold.DrainDeadline))throw new InvalidDataException("Unknown quiescence observation hold.");
        // The advance passes the revision just read and runs only while the receipt is still
        // Running.
        try{var current=journal.Read(original.Binding);RequireSameTerminal(original,current);if(current.Phase==ConsoleOwnerGamePhase.Running) journal.TryAdvance(current.Binding,current.Revision,ConsoleOwnerGamePhase.Held,null,hold);}catch{}
    }
    private static void RequireSameTerminal(ConsoleOwnerGameReceipt original,ConsoleOwnerGameReceipt current)
    {
        // The current receipt must keep every identifying field of the original. The stop must
        // stay at ExitedSaveUnverified with the same exit and reservation, and the revision and
        // high-water mark may only grow.
        ConsoleOwnerGameQuiescencePolicy.RequireOriginal(original);ConsoleOwnerGameContract.Validate(current);ConsoleOwnerGameStop a=original.Stop,b=current.Stop;
        if(current.Binding!=original.Binding || current.Owner!=original.Owner || current.Child!=original.Child || current.RunId!=original.RunId || current.PlanId!=original.PlanId || current.Revision<original.Revision || current.ProtectedLaunchPlan!=original.ProtectedLaunchPlan || current.ProtectedSessionKey!=original.ProtectedSessionKey || b==null || b.Stage!=ConsoleOwnerGameStopStage.ExitedSaveUnverified || b.Exit!=a.Exit || b.RequestId!=a.RequestId || b.OwnerEpoch!=a.OwnerEpoch || b.AdmittedMilliseconds!=a.AdmittedMilliseconds || b.DeadlineMilliseconds!=a.DeadlineMilliseconds || b.HighWaterMilliseconds<a.HighWaterMilliseconds)
            throw new InvalidDataException("Original terminal run/stop changed during quiescence observation.");
    }
}
