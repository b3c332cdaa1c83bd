/*
 * Keeps a console-owned game session's journal as one HMAC-signed receipt.json, stored under a
 * per-profile directory with a .lease file. Every change is a compare-and-swap: under the lease,
 * the receipt is read, its revision is compared, and a re-signed copy with revision plus one
 * replaces the file. The save/exit transaction uses that swap to move a reserved stop through
 * SaveExitIntent and then Delivered, around a single write to the child. Between steps it rechecks
 * child identity, cancellation and the owner clock, and on failure it tries to move the matching
 * receipt to Held. Archiving walks ordered begin/complete steps and authenticates the receipt
 * before and after moving it.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Peldedex.Core.Paths;
using Peldedex.Service.ConsoleOwner;
namespace Peldedex.Service.ConsoleOwnerGame;
internal static class ConsoleOwnerGameResponseBoundary
{
    /// <summary>
    /// Reads one byte: a result of zero means the client closed its end, and any byte at all is
    /// rejected as extra data. The token is checked again after the read, so cancellation still
    /// surfaces even if the read had already completed.
    /// </summary>
    internal static async Task WaitForClientEofAsync(
        System.IO.Pipes.NamedPipeServerStream pipe, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        token.ThrowIfCancellationRequested();
        var extra = new byte[1];
        var read = await pipe.ReadAsync(extra, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        if (read != 0)
            throw new System.IO.InvalidDataException(
                "Unexpected data after the game status response.");
    }
}
internal static class ConsoleOwnerGameSaveExitTransaction
{
    /// <summary>
    /// Turns a receipt whose stop is Reserved at revision R into Delivered at R+2, with
    /// SaveExitIntent at R+1 in between. For example, a stop reserved at revision 7 is written as
    /// intent at 8 and returned as delivered at 9. The journal must already match the reserved
    /// receipt exactly before anything happens.
    /// </summary>
    internal static ConsoleOwnerGameReceipt DeliverReserved(
        ConsoleOwnerGameReceipt reserved, IConsoleOwnerGameStopJournal journal,
        IConsoleOwnerGameSaveExitChild child, Func<ulong> ownerClock,
        Action recheck, CancellationToken token)
    {
        ConsoleOwnerGameContract.Validate(reserved);
        if (reserved.Phase != ConsoleOwnerGamePhase.Running ||
            reserved.Stop is not { Stage: ConsoleOwnerGameStopStage.Reserved })
            throw new System.IO.InvalidDataException(
                "Only original reserved stop may deliver save/exit.");
        Require(journal.Read(reserved.Binding), reserved,
            ConsoleOwnerGameStopStage.Reserved, reserved.Revision);
        // hold is reassigned just before each step, so the catch records the reason for the step
        // that failed. revision and wrote follow what this method last persisted, so the catch
        // only holds a receipt that nothing else has moved since.
        var hold = ConsoleOwnerGameHold.JournalUncertain;
        var revision = reserved.Revision;
        var wrote = ConsoleOwnerGameStopStage.Reserved;
        try
        {
            hold = ConsoleOwnerGameHold.AdmissionCanceled; token.ThrowIfCancellationRequested();
            hold = ConsoleOwnerGameHold.ChildIdentityUnavailable;
            // recheck is supplied by the caller and runs before the child's live identity is
            // compared with the identity recorded at reservation.
            recheck(); child.RecheckLiveIdentity();
            if (child.RecordIdentity() != reserved.Child)
                throw new System.IO.InvalidDataException(
                    "Stop child identity changed.");
            hold = ConsoleOwnerGameHold.AdmissionCanceled; token.ThrowIfCancellationRequested();
            hold = ConsoleOwnerGameHold.JournalUncertain;
            var reservedStop = reserved.Stop!;
            // A false result covers a busy lease, a stale revision or a refusal by the stop
            // contract; each one is treated as failure here.
            if (!journal.TryAdvanceStop(reserved.Binding, reserved.Revision,
                    reservedStop.RequestId, reservedStop.OwnerEpoch, ownerClock(),
                    ConsoleOwnerGameStopStage.SaveExitIntent))
                throw new System.IO.InvalidDataException(
                    "Save/exit intent CAS unavailable.");
            // checked makes a revision overflow throw instead of wrapping to a negative value.
            revision = checked(reserved.Revision + 1);
            wrote = ConsoleOwnerGameStopStage.SaveExitIntent;
            // The re-read confirms the exact intent receipt was persisted, and it supplies the
            // high-water mark and revision used by the later checks.
            var actual = journal.Read(reserved.Binding);
            Require(actual, reserved, ConsoleOwnerGameStopStage.SaveExitIntent,
                checked(reserved.Revision + 1));

            // Identity and cancellation are checked again because time passed during the journal
            // write; this is the last gate before the child is written.
            hold = ConsoleOwnerGameHold.ChildIdentityUnavailable;
            recheck(); child.RecheckLiveIdentity();
            if (child.RecordIdentity() != reserved.Child)
                throw new System.IO.InvalidDataException(
                    "Stop child identity changed before write.");
            hold = ConsoleOwnerGameHold.AdmissionCanceled; token.ThrowIfCancellationRequested();
            var writeOwnerTime = ownerClock();
            // The write time must not fall below the recorded high-water mark and must be strictly
            // before the original deadline. With high-water 5000 and deadline 9000, a time of 4999
            // counts as regressed, 9000 counts as expired, and 5000 through 8999 proceeds.
            if (writeOwnerTime < actual.Stop!.HighWaterMilliseconds)
            { hold = ConsoleOwnerGameHold.StopClockRegressed; throw new System.IO.InvalidDataException("Stop clock regressed before write."); }
            if (writeOwnerTime >= reservedStop.DeadlineMilliseconds)
            { hold = ConsoleOwnerGameHold.StopDeadlineExceeded; throw new TimeoutException("Original stop deadline expired before write."); }
            var admission = ConsoleOwnerGameWriteAdmission.FromIntent(
                actual, writeOwnerTime, ownerClock, token);
            // If the write throws, it cannot be known whether the child received the command, so
            // the hold says uncertain and the write is not retried.
            hold = ConsoleOwnerGameHold.SaveExitUncertain;
            child.WriteFixedSaveExitOnce(admission);
            hold = ConsoleOwnerGameHold.JournalUncertain;
            var afterOwnerTime = ownerClock();
            // The clock after the write must be at least the admission's latest time, or the
            // delivery is not acknowledged.
            if (afterOwnerTime < admission.LatestMilliseconds)
            { hold = ConsoleOwnerGameHold.StopClockRegressed; throw new System.IO.InvalidDataException("Stop clock regressed after write."); }
            // actual.Revision, which is R+1, is the expected revision, so the Delivered swap fails
            // if anything wrote after the intent.
            if (!journal.TryAdvanceStop(reserved.Binding, actual.Revision,
                    reservedStop.RequestId, reservedStop.OwnerEpoch,
                    afterOwnerTime, ConsoleOwnerGameStopStage.Delivered))
                throw new System.IO.InvalidDataException(
                    "Save/exit delivery acknowledgment CAS unavailable.");
            revision = checked(reserved.Revision + 2);
            wrote = ConsoleOwnerGameStopStage.Delivered;
            var delivered = journal.Read(reserved.Binding);
            Require(delivered, reserved, ConsoleOwnerGameStopStage.Delivered,
                checked(reserved.Revision + 2));
            return delivered;
        }
        catch (Exception ex)
        {
            // A write refusal carries its own hold reason, and cancellation maps to
            // AdmissionCanceled. Any other exception keeps the hold set by the step that failed.
            if (ex is ConsoleOwnerGameWriteRefusal refusal) hold = refusal.Hold;
            else if (ex is OperationCanceledException) hold =
                ConsoleOwnerGameHold.AdmissionCanceled;
            try
            {
                // Holding is best effort: it applies only if the receipt is the same session,
                // still Running, at the revision and stage this method last wrote, and for the
                // same request. Errors while reading or advancing are swallowed so that the
                // original exception is the one rethrown.
                var fault = journal.Read(reserved.Binding);
                if (SameSession(fault, reserved) &&
                    fault.Phase == ConsoleOwnerGamePhase.Running &&
                    fault.Revision == revision && fault.Stop?.Stage == wrote &&
                    fault.Stop.RequestId == reserved.Stop!.RequestId)
                    ((IConsoleOwnerGameJournal)journal).TryAdvance(
                        fault.Binding, fault.Revision, ConsoleOwnerGamePhase.Held,
                        hold: hold);
            }
            catch (Exception) { }
            throw;
        }
    }
    /// <summary>
    /// Compares only the identity fields of the session. Phase, revision, stop and MAC are left to
    /// the callers.
    /// </summary>
    private static bool SameSession(ConsoleOwnerGameReceipt actual,
        ConsoleOwnerGameReceipt expected) =>
        actual.Binding == expected.Binding && actual.Owner == expected.Owner &&
        actual.Child == expected.Child && actual.RunId == expected.RunId &&
        actual.PlanId == expected.PlanId &&
        actual.ProtectedLaunchPlan == expected.ProtectedLaunchPlan &&
        actual.ProtectedSessionKey == expected.ProtectedSessionKey;
    /// <summary>
    /// The stop's request, epoch, admitted time and deadline must equal the reservation, the
    /// high-water mark may only grow, and stage and revision must match exactly.
    /// </summary>
    private static void Require(ConsoleOwnerGameReceipt actual,
        ConsoleOwnerGameReceipt reserved, ConsoleOwnerGameStopStage stage,
        long revision)
    {
        ConsoleOwnerGameContract.Validate(actual);
        var stop = actual.Stop;
        if (!SameSession(actual, reserved) ||
            actual.Phase != ConsoleOwnerGamePhase.Running ||
            actual.Revision != revision || stop is null ||
            stop.RequestId != reserved.Stop!.RequestId ||
            stop.OwnerEpoch != reserved.Stop.OwnerEpoch ||
            stop.AdmittedMilliseconds != reserved.Stop.AdmittedMilliseconds ||
            stop.DeadlineMilliseconds != reserved.Stop.DeadlineMilliseconds ||
            stop.HighWaterMilliseconds < reserved.Stop.HighWaterMilliseconds ||
            stop.Stage != stage)
            throw new System.IO.InvalidDataException(
                "Exact save/exit journal acknowledgment differs.");
    }
}
internal sealed partial class ConsoleOwnerGameSessionStore : IConsoleOwnerGameJournal,
    IConsoleOwnerGameStopJournal
{
    private readonly PeldedexPaths paths;
    /// <summary>
    /// File helper built from the same paths; it also supplies the current account SID that Local
    /// compares.
    /// </summary>
    private readonly ConsoleOwnerPrivateFiles _files;
    /// <summary>
    /// Runs the archive as ordered steps, each bracketed by BeginStep and CompleteStep on the
    /// attempt, with cancellation checked between most of them. Any exception calls Refuse on the
    /// attempt and is then rethrown. Only after every step completes is the attempt sealed.
    /// </summary>
    internal void ArchiveOriginalSession(
        ConsoleOwnerGameBootstrapIssuer.SessionArchiveAttempt actual, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(actual);
        actual.RequireStore(this);
        var binding = actual.Binding;
        Local(binding); _files.RequireDirectory(Profile(binding));
        // The lease goes to the attempt and, unlike in Read and Mutate, no using block disposes it
        // here.
        actual.RetainProfileLease(this, _files, Path.Combine(Profile(binding), ".lease"));
        try
        {
            ProfileEntries(binding); token.ThrowIfCancellationRequested();
            var pins = actual.CreateAndRetainPins(this, paths, _files);
            actual.BeginStep(ConsoleOwnerGameBootstrapIssuer.ArchiveStep.Authenticated);
            // The captured receipt bytes are zeroed in finally whether or not authentication
            // succeeds, and the authenticated result is disposed to zero its key.
            var receiptIdentity = pins.InitializeAndCapture();
            try
            {
                using var archived = AuthenticateCapturedReceipt(binding, receiptIdentity);
                actual.ObserveAuthenticated(this, archived.Receipt);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(receiptIdentity);
            }
            actual.CompleteStep(ConsoleOwnerGameBootstrapIssuer.ArchiveStep.Authenticated);
            token.ThrowIfCancellationRequested();
            actual.BeginStep(ConsoleOwnerGameBootstrapIssuer.ArchiveStep.HoldingReceipt);
            pins.MoveReceiptToHolding();
            actual.CompleteStep(ConsoleOwnerGameBootstrapIssuer.ArchiveStep.HoldingReceipt);
            token.ThrowIfCancellationRequested();
            actual.BeginStep(ConsoleOwnerGameBootstrapIssuer.ArchiveStep.MovedDirectory);
            pins.MoveEmptySessionDirectory();
            actual.CompleteStep(ConsoleOwnerGameBootstrapIssuer.ArchiveStep.MovedDirectory);
            token.ThrowIfCancellationRequested();
            actual.BeginStep(ConsoleOwnerGameBootstrapIssuer.ArchiveStep.CompatibleDirectory);
            pins.BridgeArchivedDirectory();
            actual.CompleteStep(ConsoleOwnerGameBootstrapIssuer.ArchiveStep.CompatibleDirectory);
            token.ThrowIfCancellationRequested();
            // No cancellation check separates moving the receipt into the archive from the verify
            // step that follows.
            actual.BeginStep(ConsoleOwnerGameBootstrapIssuer.ArchiveStep.ArchivedReceipt);
            pins.MoveReceiptIntoArchive();
            actual.CompleteStep(ConsoleOwnerGameBootstrapIssuer.ArchiveStep.ArchivedReceipt);
            actual.BeginStep(ConsoleOwnerGameBootstrapIssuer.ArchiveStep.Verified);
            // The receipt is captured again after the moves and must still authenticate against
            // the same binding before the attempt is sealed.
            receiptIdentity = pins.CaptureCompletedReceipt();
            try
            {
                using var restored = AuthenticateCapturedReceipt(binding, receiptIdentity);
                actual.ObserveAuthenticated(this, restored.Receipt);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(receiptIdentity);
            }
            actual.CompleteStep(ConsoleOwnerGameBootstrapIssuer.ArchiveStep.Verified);
            actual.Seal();
        }
        catch { actual.Refuse(); throw; }
    }
    /// <summary>
    /// Takes no lease itself; it requires completed pins and an archived receipt that authenticates
    /// and satisfies the attempt.
    /// </summary>
    internal void VerifyCompletedArchive(
        ConsoleOwnerGameBootstrapIssuer.SessionArchiveAttempt actual)
    {
        var pins = actual.RequireCompletedPins(this);
        var receiptIdentity = pins.CaptureCompletedReceipt();
        try
        {
            using var archived = AuthenticateCapturedReceipt(actual.Binding, receiptIdentity);
            actual.RequireCompletedReceipt(this, archived.Receipt);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(receiptIdentity);
        }
    }
    public ConsoleOwnerGameSessionStore(PeldedexPaths paths)
    {
        this.paths = paths;
        _files = new(paths);
    }

    /// <summary>
    /// The layout is
    /// RuntimeDirectory/ConsoleOwners/Sessions/&lt;profile&gt;/&lt;session&gt;/receipt.json, with
    /// ids written in "N" format as 32 hex digits without hyphens.
    /// </summary>
    private string Sessions => Path.Combine(paths.RuntimeDirectory, "ConsoleOwners",
        "Sessions");
    private string Profile(ConsoleOwnerBinding binding) =>
        Path.Combine(Sessions, binding.ProfileId.ToString("N"));
    internal string Session(ConsoleOwnerBinding binding) =>
        Path.Combine(Profile(binding), binding.SessionId.ToString("N"));

    /// <summary>
    /// Returns false when the profile lease is busy or a session directory already exists, and
    /// throws on invalid input. The plan must be between 2 and 16384 bytes. A template receipt with
    /// placeholder strings is validated first, so bad ids fail before any directory is created.
    /// </summary>
    public bool TryPrepare(ConsoleOwnerBinding binding,
        ConsoleOwnerProcessIdentity owner, Guid runId, Guid planId,
        byte[] privatePlan)
    {
        Local(binding);
        ConsoleOwnerJson.Validate(owner);
        if (privatePlan is null || privatePlan.Length is < 2 or > 16 * 1024)
            throw new InvalidDataException("Private launch plan bound exceeded.");
        ConsoleOwnerGameContract.Validate(new ConsoleOwnerGameReceipt(2, 1, binding, owner, runId,
            planId, ConsoleOwnerGamePhase.Prepared, null, ConsoleOwnerGameHold.None,
            new string('p', 64), new string('k', 64), new string('0', 64), null,
            null, null));
        _files.EnsureConsoleRoot();
        _files.EnsureDirectory(Sessions, false); _files.EnsureDirectory(Profile(binding), false);
        using var profile = _files.TryLease(Path.Combine(Profile(binding), ".lease"));
        if (profile is null) return false;
        ProfileEntries(binding);
        // Any subdirectory means a session was already prepared; after this point only the .lease
        // file may be present.
        if (Directory.EnumerateDirectories(Profile(binding)).Any()) return false;
        _files.EnsureDirectory(Session(binding), true);
        // A fresh 32-byte HMAC key is created for each session, kept DPAPI-protected inside the
        // receipt, and zeroed in finally.
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            // The plan and key are protected with CurrentUser scope and entropy derived from the
            // binding, so each blob is tied to this binding and account.
            ConsoleOwnerGameReceipt actual = new(2, 1, binding, owner, runId,
                planId, ConsoleOwnerGamePhase.Prepared, null,
                ConsoleOwnerGameHold.None,
                Convert.ToBase64String(ProtectedData.Protect(privatePlan,
                    Entropy(binding, "plan"), DataProtectionScope.CurrentUser)),
                Convert.ToBase64String(ProtectedData.Protect(key, Entropy(binding,
                    "key"), DataProtectionScope.CurrentUser)), "", null, null, null);
            actual = Sign(actual, key); ConsoleOwnerGameContract.Validate(actual);
            _files.WriteNew(Path.Combine(Session(binding), "receipt.json"),
                ConsoleOwnerJson.Write(actual), 64 * 1024);
            // Reading back through the normal locked path confirms the new file authenticates and
            // equals what was written.
            using var check = ReadLocked(binding);
            if (check.Receipt != actual)
                throw new InvalidDataException("Game journal preparation recheck failed.");
            return true;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
    /// <summary>
    /// Unlike the Try methods, a busy lease throws here instead of returning false.
    /// </summary>
    public ConsoleOwnerGameReceipt Read(ConsoleOwnerBinding binding)
    {
        Local(binding); _files.RequireDirectory(Profile(binding));
        using var profile = _files.TryLease(Path.Combine(Profile(binding), ".lease"))
            ?? throw new IOException("Game journal busy.");
        using var opened = ReadLocked(binding);
        return opened.Receipt;
    }
    public bool TryAdvance(ConsoleOwnerBinding binding, long revision,
        ConsoleOwnerGamePhase phase, ConsoleOwnerGameChild? child = null,
        ConsoleOwnerGameHold hold = ConsoleOwnerGameHold.None) =>
        Mutate(binding, revision, old => ConsoleOwnerGameContract.Transition(old,
            phase, child, hold));
    public bool TryReserveStop(ConsoleOwnerBinding binding, long revision,
        Guid requestId, ulong ownerMilliseconds) =>
        Mutate(binding, revision, old =>
            ConsoleOwnerGameStopContract.Reserve(old, requestId, ownerMilliseconds));
    public bool TryAdvanceStop(ConsoleOwnerBinding binding, long revision,
        Guid requestId, string ownerEpoch, ulong ownerMilliseconds,
        ConsoleOwnerGameStopStage stage, ConsoleOwnerGameExit? exit = null) =>
        Mutate(binding, revision, old => ConsoleOwnerGameStopContract.Advance(old,
            requestId, ownerEpoch, ownerMilliseconds, stage, exit));
    /// <summary>
    /// Holds its own copy of the key; the caller must dispose it to zero that copy.
    /// </summary>
    internal sealed class SessionKey(ConsoleOwnerGameReceipt receipt, byte[] key)
        : IDisposable
    {
        internal ConsoleOwnerGameReceipt Receipt { get; } = receipt;
        internal byte[] Key { get; } = key;
        public void Dispose() => CryptographicOperations.ZeroMemory(Key);
    }
    internal SessionKey OpenSessionKey(ConsoleOwnerBinding binding)
    {
        Local(binding); _files.RequireDirectory(Profile(binding));
        using var profile = _files.TryLease(Path.Combine(Profile(binding), ".lease"))
            ?? throw new IOException("Game journal busy.");
        using var opened = ReadLocked(binding);
        // ToArray copies the key because disposing opened at the end of this method zeroes the
        // original.
        return new(opened.Receipt, opened.Key.ToArray());
    }

    /// <summary>
    /// Compare-and-swap: with the lease held, the current revision must equal the expected one, and
    /// the change may decline by returning null. Both cases return false, as does a busy lease. The
    /// result is re-signed with the stored key at old revision plus one, so revision 4 becomes 5,
    /// and a caller still passing 3 gets false.
    /// </summary>
    private bool Mutate(ConsoleOwnerBinding binding, long revision,
        Func<ConsoleOwnerGameReceipt, ConsoleOwnerGameReceipt?> change)
    {
        Local(binding); _files.RequireDirectory(Profile(binding));
        using var profile = _files.TryLease(Path.Combine(Profile(binding), ".lease"));
        if (profile is null) return false;
        using var before = ReadLocked(binding);
        var old = before.Receipt;
        if (old.Revision != revision) return false;
        var next = change(old); if (next is null) return false;
        next = Sign(next with { Revision = checked(old.Revision + 1), Mac = "" },
            before.Key); ConsoleOwnerGameContract.Validate(next);
        // The temp file goes in the session directory. While it exists, ReadLocked refuses the
        // directory, so an interruption between writing and moving leaves a state that later reads
        // reject.
        var temp = Path.Combine(Session(binding), "receipt-" + Guid.NewGuid().ToString("N") + ".tmp");
        _files.WriteNew(temp, ConsoleOwnerJson.Write(next), 64 * 1024);
        using (ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory,
            Session(binding)))
        {
            var path = Path.Combine(Session(binding), "receipt.json");
            _files.RequireDirectory(Session(binding));
            ConsoleOwnerFileSafety.NoLinks(path);
            // MOVEFILE_REPLACE_EXISTING and MOVEFILE_WRITE_THROUGH make the move overwrite
            // receipt.json and not return until it has been flushed.
            const uint replace = 0x1u, write = 0x8u;
            if (!NativeMethods.MoveFileExW(temp.ToExtended(), path.ToExtended(),
                    replace | write)) throw new Win32Exception(Marshal.GetLastWin32Error());
            using var check = ReadLocked(binding);
            if (check.Receipt != next)
                throw new InvalidDataException("Game journal commit recheck failed.");
        }
        return true;
    }

    private sealed class Opened(ConsoleOwnerGameReceipt receipt, byte[] key)
        : IDisposable
    {
        internal ConsoleOwnerGameReceipt Receipt { get; } = receipt;
        internal byte[] Key { get; } = key;
        public void Dispose() => CryptographicOperations.ZeroMemory(Key);
    }
    /// <summary>
    /// Every caller takes the profile lease first. The session directory must hold exactly one
    /// entry, named receipt.json, and the receipt is read with a 64 KiB cap before it is
    /// authenticated.
    /// </summary>
    private Opened ReadLocked(ConsoleOwnerBinding binding)
    {
        ProfileEntries(binding); _files.RequireDirectory(Session(binding));
        if (!Directory.EnumerateFileSystemEntries(Session(binding)).Take(2).Select(
                Path.GetFileName).SequenceEqual(["receipt.json"]))
            throw new InvalidDataException(
                "Game journal missing, unknown, or interrupted state retained.");
        return AuthenticateCapturedReceipt(binding,
            _files.ReadPrivate(Path.Combine(Session(binding), "receipt.json"),
                64 * 1024));
    }
    /// <summary>
    /// The profile directory may hold at most the .lease file and this binding's session directory.
    /// Taking three entries is enough to detect a third one. Each entry is checked for links.
    /// </summary>
    private void ProfileEntries(ConsoleOwnerBinding binding)
    {
        _files.RequireDirectory(Profile(binding));
        var entries = Directory.EnumerateFileSystemEntries(Profile(binding)).Take(3)
            .ToArray();
        if (entries.Length > 2) throw new InvalidDataException(
            "Game profile journal ambiguous.");
        foreach (var entry in entries)
        {
            ConsoleOwnerFileSafety.NoLinks(entry);
            if (Path.GetFileName(entry) is ".lease" &&
                File.Exists(entry)) continue;
            if (Path.GetFileName(entry) != binding.SessionId.ToString("N") ||
                !Directory.Exists(entry)) throw new InvalidDataException(
                "Different/unknown game session retained.");
            _files.RequireDirectory(entry);
        }
    }
    /// <summary>
    /// The binding must name this store's root directory and the current account's SID.
    /// </summary>
    private void Local(ConsoleOwnerBinding binding)
    {
        ConsoleOwnerJson.Validate(binding);
        if (binding.Root != paths.RootDirectory ||
            binding.UserSid != _files.Sid.Value)
            throw new InvalidDataException("Game journal root/account mismatch.");
    }
    /// <summary>
    /// SHA-256 over a fixed label, the kind and the binding hash, separated by NUL characters, so
    /// the plan and key blobs use different entropy.
    /// </summary>
    private static byte[] Entropy(ConsoleOwnerBinding binding, string kind) =>
        SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            "Peldedex.ConsoleOwner.Game.DPAPI.v2\0" + kind + "\0" +
            ConsoleOwnerJson.BindingHash(binding)));
    private static readonly byte[] Domain =
        "Peldedex.ConsoleOwner.GameReceipt.v2\0"u8.ToArray();
    /// <summary>
    /// The MAC is HMAC-SHA256 over the domain prefix plus the receipt JSON with an empty Mac,
    /// written as lowercase hex.
    /// </summary>
    private static ConsoleOwnerGameReceipt Sign(ConsoleOwnerGameReceipt receipt,
        byte[] key) => receipt with { Mac = Convert.ToHexStringLower(
        HMACSHA256.HashData(key, Domain.Concat(ConsoleOwnerJson.Write(receipt with
        { Mac = "" })).ToArray())) };

    /// <summary>
    /// Declines when the phase is neither Prepared nor Running or the peer is already bound. It
    /// also declines when there is an existing peer and the caller cannot show a lease for that
    /// same identity that proves it exited. ValidatePeer may throw before any of this.
    /// </summary>
    internal bool TryBindControlPeer(ConsoleOwnerBinding binding, long revision,
        ConsoleOwnerProcessIdentity peer, ConsoleOwnerPeerLease? previous) =>
        Mutate(binding, revision, old =>
        {
            ConsoleOwnerGameContract.ValidatePeer(binding, old.Owner, old.Child, peer);
            if (old.Phase is not (ConsoleOwnerGamePhase.Prepared
                or ConsoleOwnerGamePhase.Running))
                return null;
            if (old.ControlPeer == peer) return null;
            var previousIdentity = old.ControlPeer;
            if (previousIdentity is not null &&
                (previous is null || previous.Identity != previousIdentity ||
                    !previous.ProveExited()))
                return null;
            return old with { ControlPeer = peer };
        });

    /// <summary>
    /// Prepares resource retirement through the resource contract, using the same compare-and-swap
    /// as every other mutation.
    /// </summary>
    internal bool TryPrepareResourceRetirement(ConsoleOwnerBinding binding,
        long revision, Guid requestId, string ownerEpoch, Guid ticketId,
        ulong ownerMilliseconds) => Mutate(binding, revision, old =>
        ConsoleOwnerGameResourceContract.Prepare(old, requestId, ownerEpoch,
            ticketId, ownerMilliseconds));

    /// <summary>
    /// Completes resource retirement the same way; a null from the contract returns false without
    /// writing.
    /// </summary>
    internal bool TryAcknowledgeResourceRetirement(ConsoleOwnerBinding binding,
        long revision, Guid requestId, string ownerEpoch, Guid ticketId,
        ulong ownerMilliseconds) => Mutate(binding, revision, old =>
        ConsoleOwnerGameResourceContract.Complete(old, requestId, ownerEpoch,
            ticketId, ownerMilliseconds));
}
