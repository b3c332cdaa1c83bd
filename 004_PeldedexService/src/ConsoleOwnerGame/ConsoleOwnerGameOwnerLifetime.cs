using System.Collections.Concurrent;
using System.Buffers;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Updates;
using Peldedex.Service.ConsoleOwner;
using Peldedex.Service.Games;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Hosting;
using Peldedex.Service.Packages;
using Peldedex.Service.Supervisor;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>
/// Every instance comes from Reserve through the private constructor. The nested classes read and
/// write its private fields directly, and later stages compare their arguments against these fields
/// by reference, so only the exact objects this lifetime created can move it forward.
/// </summary>
internal sealed class ConsoleOwnerGameOwnerLifetime
{
    /// <summary>
    /// Proof that AuthenticateAsync finished for one lifetime; the private constructor means no
    /// other path can produce it. RequireLifetime accepts it only while the lifetime still stores
    /// this exact instance and peer lease, is consumed and not failed, and both process leases
    /// still recheck, so a failure in any later stage invalidates the proof as well.
    /// </summary>
    internal sealed class InitialAdmission
    {
        private readonly ConsoleOwnerGameOwnerLifetime lifetime;
        private readonly ConsoleOwnerPeerLease actualService;
        /// <summary>
        /// Once-flag for AdmitRunningOnce: 0 until its checks pass and CompareExchange moves it to
        /// 1.
        /// </summary>
        private int runningAttempted;
        /// <summary>
        /// Created on the first RequireHistoricalMetadata call and reused, so the directory and
        /// file handles it opens stay with it across later checks.
        /// </summary>
        private PreparationHistoryObservation preparationHistory;

        /// <summary>
        /// Opens directory handles natively because FileStream cannot open a directory.
        /// SetLastError keeps the Win32 error code available, and the search-path attribute limits
        /// loading to the system directory.
        /// </summary>
        [DllImport(
            "kernel32.dll",
            EntryPoint = "CreateFileW",
            ExactSpelling = true,
            CharSet = CharSet.Unicode,
            SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern SafeFileHandle PreparationCreateFileW(
            string path,
            uint access,
            uint share,
            nint security,
            uint creation,
            uint flags,
            nint template);

        private InitialAdmission(
            ConsoleOwnerGameOwnerLifetime lifetime,
            ConsoleOwnerPeerLease actualService)
        {
            this.lifetime = lifetime;
            this.actualService = actualService;
        }

        /// <summary>
        /// Authenticates the service peer once. It waits, within the admission deadline, for one
        /// client on a pipe named from the binding and admission id, verifies a hello signed with
        /// the bootstrap key, and binds a lease to the connected client. It then sends a signed
        /// challenge carrying a fresh nonce and both process identities, and checks the signed
        /// admission reply against that challenge. Only then is the bootstrap consumed and the
        /// proof stored on the lifetime.
        /// </summary>
        internal static async Task<InitialAdmission> AuthenticateAsync(
            ConsoleOwnerGameOwnerLifetime lifetime,
            CancellationToken token)
        {
            // Claims the single authentication attempt before any other check, so even after a
            // failed attempt a second call throws here instead of opening a second pipe.
            if (Interlocked.CompareExchange(ref lifetime.authenticationAttempted, 1, 0) != 0)
            {
                throw new InvalidOperationException(
                    "Game bootstrap authentication cannot be replayed.");
            }

            try
            {
                // Requires Reserve to have finished: body, clock and self lease are assigned only
                // at its end, and any earlier failure there sets failed.
                if (lifetime.failed ||
                    lifetime.body is not { } body ||
                    lifetime.clock is not { } clock ||
                    lifetime.selfLease is not { } self)
                {
                    throw new InvalidDataException("Verified current game owner admission absent.");
                }

                // The remaining admission time caps the whole exchange, and linking to the
                // caller's token lets either one cancel. For example, with 20 seconds left on the
                // clock, every connect, read and write below must finish within those 20 seconds.
                var remaining = clock.Remaining(ConsoleOwnerStatusClock.Now());
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(remaining);
                // Stored on the lifetime so the D steps can dispose it later. A single allowed
                // instance plus FirstPipeInstance makes creation throw if any server already holds
                // this name, and CurrentUserOnly restricts clients to the same user account.
                lifetime.bootstrapPipe = new NamedPipeServerStream(
                    ConsoleOwnerGameBootstrapProtocol.PipeName(
                        lifetime.binding,
                        lifetime.bootstrap.AdmissionId),
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous |
                    PipeOptions.FirstPipeInstance,
                    4096,
                    4096);
                var pipe = lifetime.bootstrapPipe;
                // Waits for the client under the deadline; the self lease and clock are rechecked
                // as soon as it connects, before any bytes are read.
                await pipe.WaitForConnectionAsync(deadline.Token).ConfigureAwait(false);
                self.Recheck();
                clock.Remaining(ConsoleOwnerStatusClock.Now());

                // Frames are limited to 4096 bytes, matching the pipe buffers.
                var inputFrame = await ConsoleOwnerProtocol.ReadFrameAsync(
                        pipe,
                        4096,
                        deadline.Token)
                    .ConfigureAwait(false);
                // Kind and signature are checked with the bootstrap key first; ValidateHello then
                // compares the decoded fields with the body.
                var hello = ConsoleOwnerGameBootstrapProtocol
                    .Verify<ConsoleOwnerGameBootstrapHello>(
                        ConsoleOwnerGameBootstrapKind.Hello,
                        inputFrame,
                        body.BootstrapKey);
                ConsoleOwnerGameBootstrapProtocol.ValidateHello(hello, body);
                // Binds a lease to the process at the other end of the pipe and requires it to
                // match the body's expected service. Storing it on the lifetime is what
                // RequireLifetime later compares by reference.
                lifetime.initialPeer = ConsoleOwnerPeerLease.RequireClient(
                    pipe,
                    body.ExpectedService);
                var peer = lifetime.initialPeer;
                peer.Recheck();
                self.Recheck();
                clock.Remaining(ConsoleOwnerStatusClock.Now());
                // The nonce is 32 random bytes written as 64 lowercase hex characters, so each
                // challenge differs. The challenge echoes the hello's target and request id and
                // binds both process identities and the body's issue and deadline times.
                // ValidateChallenge checks the built challenge against the body before it is
                // signed and sent.
                var challenge = new ConsoleOwnerGameBootstrapChallenge(
                    2,
                    hello.Target,
                    hello.RequestId,
                    Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)),
                    self.Identity,
                    peer.Identity,
                    body.IssuedMilliseconds,
                    body.DeadlineMilliseconds);
                ConsoleOwnerGameBootstrapProtocol.ValidateChallenge(
                    challenge,
                    body,
                    self.Identity,
                    hello.RequestId,
                    ConsoleOwnerStatusClock.Now());
                await ConsoleOwnerProtocol.WriteFrameAsync(
                        pipe,
                        ConsoleOwnerGameBootstrapProtocol.Sign(
                            ConsoleOwnerGameBootstrapKind.Challenge,
                            challenge,
                            body.BootstrapKey),
                        4096,
                        deadline.Token)
                    .ConfigureAwait(false);
                // The reply must be an admission signed with the same key, and ValidateAdmission
                // checks it against the challenge just sent rather than any other.
                inputFrame = await ConsoleOwnerProtocol.ReadFrameAsync(
                        pipe,
                        4096,
                        deadline.Token)
                    .ConfigureAwait(false);
                var admission = ConsoleOwnerGameBootstrapProtocol
                    .Verify<ConsoleOwnerGameBootstrapAdmission>(
                        ConsoleOwnerGameBootstrapKind.Admission,
                        inputFrame,
                        body.BootstrapKey);
                ConsoleOwnerGameBootstrapProtocol.ValidateAdmission(
                    admission,
                    challenge,
                    body,
                    self.Identity,
                    ConsoleOwnerStatusClock.Now());
                // Before anything is consumed, both leases and the owner preflight are checked
                // again, because the exchange may have used much of the deadline.
                peer.Recheck();
                self.Recheck();
                WindowsConsoleOwnerChild.RequireOfficialOwnerPreflight(lifetime.binding);
                clock.Remaining(ConsoleOwnerStatusClock.Now());
                // The bootstrap is checked unchanged right before and right after Consume.
                // consumed is set immediately after Consume, so if the second check throws, the
                // lifetime ends up both consumed and failed, and RequireLifetime refuses it either
                // way.
                lifetime.bootstrap.RequireUnchanged(body, ConsoleOwnerStatusClock.Now());
                deadline.Token.ThrowIfCancellationRequested();
                clock.Remaining(ConsoleOwnerStatusClock.Now());
                lifetime.bootstrap.Consume();
                lifetime.consumed = true;
                lifetime.bootstrap.RequireUnchanged(body, ConsoleOwnerStatusClock.Now());
                peer.Recheck();
                self.Recheck();
                clock.Remaining(ConsoleOwnerStatusClock.Now());
                // Assigning the field and returning the same instance is what makes
                // RequireLifetime's reference check pass for this proof and no other.
                return lifetime.initialAdmission = new InitialAdmission(
                    lifetime,
                    peer);
            }
            catch
            {
                // Any failure, including the deadline cancelling a pipe operation, marks the
                // lifetime failed. Together with the once-flag above, nothing can authenticate
                // this lifetime afterward.
                lifetime.failed = true;
                throw;
            }
        }

        /// <summary>
        /// Gate used at the start of most stages. The lifetime must be the expected instance, still
        /// retain this proof and peer lease, and be consumed and not failed; then both the service
        /// and self leases are rechecked live.
        /// </summary>
        internal void RequireLifetime(ConsoleOwnerGameOwnerLifetime expected)
        {
            if (!ReferenceEquals(lifetime, expected) ||
                !ReferenceEquals(lifetime.initialAdmission, this) ||
                !ReferenceEquals(lifetime.initialPeer, actualService) ||
                lifetime.failed ||
                !lifetime.consumed)
            {
                throw new UnauthorizedAccessException(
                    "Private game bootstrap lifetime/peer proof differs.");
            }

            actualService.Recheck();
            lifetime.selfLease.Recheck();
        }

        /// <summary>
        /// Admits the game as running once. It requires that launch was attempted and native
        /// creation invoked exactly once, that plan, child and journal are the very objects the
        /// lifetime retained, and that the plan's binding and owner match. The child run check and
        /// the journal's running phase (compared with the prepared receipt and the child's record
        /// identity) must pass before the once-flag is claimed, so a call that throws on them
        /// leaves the flag unclaimed. Returns the identity of the service authenticated at
        /// bootstrap.
        /// </summary>
        internal ConsoleOwnerProcessIdentity AdmitRunningOnce(
            ConsoleOwnerFrozenLaunchPlan plan,
            WindowsConsoleOwnerChild child,
            ConsoleOwnerGameSessionStore journal)
        {
            RequireLifetime(lifetime);
            if (!ReferenceEquals(lifetime.retainedPlan, plan) ||
                !ReferenceEquals(lifetime.retainedChild, child) ||
                !ReferenceEquals(lifetime.retainedJournal, journal) ||
                lifetime.originalPrepared is not { } prepared ||
                lifetime.launchAttempted != 1 ||
                lifetime.createInvoked != 1 ||
                plan.Binding != lifetime.binding ||
                plan.Owner != lifetime.selfLease.Identity)
            {
                throw new UnauthorizedAccessException(
                    "Exact retained opaque game plan differs from bootstrap lifetime.");
            }

            child.RequireOfficialGameRun(plan, retainStream: true);
            ConsoleOwnerGameLaunchAdmissionPolicy.RequireInitialRunning(
                journal.Read(lifetime.binding),
                prepared,
                ((IConsoleOwnerGameSaveExitChild)child).RecordIdentity());
            if (Interlocked.CompareExchange(ref runningAttempted, 1, 0) != 0)
            {
                throw new InvalidOperationException(
                    "Game command bootstrap proof already consumed.");
            }

            return actualService.Identity;
        }

        /// <summary>
        /// Valid only between claiming native creation and retaining the child: createInvoked is 1
        /// but no child is stored yet, and the journal must still read the Prepared phase of the
        /// retained receipt.
        /// </summary>
        internal void RequirePreparedLaunchJournal(
            ConsoleOwnerGameSessionStore exactJournal,
            ConsoleOwnerFrozenLaunchPlan exactPlan)
        {
            lifetime.RequireLaunchReferences(this, exactPlan, exactJournal);
            if (lifetime.createInvoked != 1 || lifetime.retainedChild is not null)
            {
                throw new UnauthorizedAccessException(
                    "Original pre-create context differs.");
            }
            lifetime.ReadOwnPhase(ConsoleOwnerGamePhase.Prepared, null);
        }

        /// <summary>
        /// Once the child is retained, the journal must show ChildRecorded for that child's record
        /// identity.
        /// </summary>
        internal void RequireChildRecordedLaunchJournal(
            ConsoleOwnerGameSessionStore exactJournal,
            ConsoleOwnerFrozenLaunchPlan exactPlan,
            WindowsConsoleOwnerChild exactChild)
        {
            lifetime.RequireLaunchReferences(this, exactPlan, exactJournal);
            if (!ReferenceEquals(lifetime.retainedChild, exactChild) ||
                lifetime.createInvoked != 1)
            {
                throw new UnauthorizedAccessException(
                    "Actual recorded suspended child differs.");
            }
            lifetime.ReadOwnPhase(
                ConsoleOwnerGamePhase.ChildRecorded,
                exactChild.RecordIdentity());
        }

        /// <summary>
        /// The same check one phase later: the journal must show ResumeIntent for the retained
        /// child.
        /// </summary>
        internal void RequireResumeIntentLaunchJournal(
            ConsoleOwnerGameSessionStore exactJournal,
            ConsoleOwnerFrozenLaunchPlan exactPlan,
            WindowsConsoleOwnerChild exactChild)
        {
            lifetime.RequireLaunchReferences(this, exactPlan, exactJournal);
            if (!ReferenceEquals(lifetime.retainedChild, exactChild) ||
                lifetime.createInvoked != 1)
            {
                throw new UnauthorizedAccessException(
                    "Actual resume-intent suspended child differs.");
            }
            lifetime.ReadOwnPhase(
                ConsoleOwnerGamePhase.ResumeIntent,
                exactChild.RecordIdentity());
        }

        /// <summary>
        /// Applies only when the body carries a preparation history and throws without one. The
        /// observation is created on the first call and reused. The lifetime is checked both before
        /// and after it, because the observation opens handles and reads files in between.
        /// </summary>
        internal void RequireHistoricalMetadata()
        {
            RequireLifetime(lifetime);
            if (lifetime.body?.PreparationHistory is not { } history)
            {
                throw ConsoleOwnerPreparationHistoryPolicy.Invalid();
            }

            var current = preparationHistory ??= new PreparationHistoryObservation(
                this,
                history);
            current.RequireUnchanged();
            RequireLifetime(lifetime);
        }

        /// <summary>
        /// Audits the runtime console-owner tree before any launch step and holds every directory
        /// and file it checks open while it runs. Top-level entries must be the two zero-length
        /// lease files or the seven known directories, and this admission's directory must match
        /// the bootstrap store's and hold exactly three size-bounded files. On first start the
        /// profile must have no session or archive directory. Every listing is then taken again and
        /// must match, so any entry created or removed during the audit fails it.
        /// </summary>
        internal void RequireFirstStartPreparationInventory(CancellationToken token)
        {
            var pins = new List<IDisposable>();
            try
            {
                // Run at the start, after the admission files are read, and at the end, so the
                // audit passes only while nothing has started the launch and the bootstrap stays
                // unchanged.
                RecheckPreparationActor(token);
                var paths = lifetime.paths;
                var files = new ConsoleOwnerPrivateFiles(paths);
                var consoleOwners = Path.Combine(paths.RuntimeDirectory, "ConsoleOwners");
                pins.Add(ConsoleOwnerFileSafety.PinDirectoryTree(
                    paths.RootDirectory,
                    consoleOwners));
                AuditPreparationAncestors(consoleOwners, pins, token);
                AuditPreparationDirectory(consoleOwners, files, pins, token);
                // The cap of 9 is the two lease file names plus the seven directory names accepted
                // below.
                var children = PreparationEntries(consoleOwners, 9, token);
                foreach (var child in children)
                {
                    var name = Path.GetFileName(child);
                    if (name is ".generation-stage.lease" or ".generation-acquisition.lease")
                    {
                        // Lease files are accepted only with a length of exactly zero, since
                        // minimum and maximum are both 0.
                        PinPreparationFile(child, 0, 0, files, pins, token);
                    }
                    else
                    {
                        // Any name outside the accepted set, such as a stray file, fails the
                        // audit.
                        if (name is not ("Admissions" or "GameAdmissions" or "Sessions" or
                            "Archives" or "Payloads" or "Staging" or "Acquisitions"))
                        {
                            throw PreparationHeld();
                        }
                        AuditPreparationDirectory(child, files, pins, token);
                    }
                }

                var gameAdmissions = Path.Combine(consoleOwners, "GameAdmissions");
                AuditPreparationDirectory(gameAdmissions, files, pins, token);
                // Ids are formatted with "N" (32 hex digits, no hyphens), the form used by every
                // path in this audit, so the comparison below is an ordinal match on one exact
                // path.
                var admission = Path.Combine(
                    gameAdmissions,
                    lifetime.bootstrap.AdmissionId.ToString("N"));
                if (!string.Equals(
                        admission,
                        lifetime.bootstrap.DirectoryPath,
                        StringComparison.Ordinal))
                {
                    throw PreparationHeld();
                }
                var admissions = PreparationEntries(
                    gameAdmissions,
                    MaximumRetainedOwners,
                    token);
                // With no preparation history, this admission must be the only entry. With a
                // history, the other admissions are checked by the historical observation instead.
                if (lifetime.body.PreparationHistory is null &&
                    !admissions.SequenceEqual([admission], StringComparer.Ordinal))
                {
                    throw PreparationHeld();
                }
                if (lifetime.body.PreparationHistory is not null)
                {
                    RequireHistoricalMetadata();
                }
                AuditPreparationDirectory(admission, files, pins, token);
                // Exactly three entries, two of them named here. The third must be selection.json,
                // because opening it below with FileMode.Open fails otherwise.
                var preparation = PreparationEntries(admission, 3, token);
                var names = preparation.Select(Path.GetFileName).ToArray();
                ConsoleOwnerGameProfileHoldGuard.RequireAdmissionNames(names);
                if (names.Length != 3 ||
                    !names.Contains("bootstrap.json", StringComparer.Ordinal) ||
                    !names.Contains("owner-admission.lock", StringComparer.Ordinal))
                {
                    throw PreparationHeld();
                }
                // Size ranges are inclusive: selection.json 2 to 16384 bytes, bootstrap.json 2 to
                // 65536 bytes, and the lock exactly 0. For example, a 1-byte selection fails the
                // minimum.
                PinPreparationFile(
                    Path.Combine(admission, "selection.json"),
                    2,
                    16 * 1024,
                    files,
                    pins,
                    token);
                PinPreparationFile(
                    Path.Combine(admission, "bootstrap.json"),
                    2,
                    64 * 1024,
                    files,
                    pins,
                    token);
                PinPreparationFile(
                    Path.Combine(admission, "owner-admission.lock"),
                    0,
                    0,
                    files,
                    pins,
                    token);
                // The selection re-read from disk must still equal the binding captured by
                // Reserve.
                if (lifetime.bootstrap.ReadSelection() != lifetime.binding)
                {
                    throw PreparationHeld();
                }
                RecheckPreparationActor(token);

                var sessions = Path.Combine(consoleOwners, "Sessions");
                var archives = Path.Combine(consoleOwners, "Archives");
                // A missing root yields an empty list; a root that exists may hold only
                // directories whose names are canonical ids.
                var sessionProfiles = PreparationProfileDirectories(
                    sessions,
                    files,
                    pins,
                    token);
                var archiveProfiles = PreparationProfileDirectories(
                    archives,
                    files,
                    pins,
                    token);
                var profile = lifetime.binding.ProfileId.ToString("N");
                // Run before and after the second listings below, so a session or archive
                // directory for this profile appearing at any point fails the audit.
                RequirePreparationVacancy(
                    sessions,
                    archives,
                    profile,
                    files,
                    pins,
                    token);
                // Each second listing must match the first exactly, in the same ordinal order and
                // under the same cap.
                RequirePreparationSameEntries(
                    consoleOwners,
                    children,
                    9,
                    token);
                RequirePreparationSameEntries(
                    gameAdmissions,
                    admissions,
                    MaximumRetainedOwners,
                    token);
                RequirePreparationSameEntries(
                    admission,
                    preparation,
                    3,
                    token);
                RequirePreparationSameEntries(
                    sessions,
                    sessionProfiles,
                    MaximumRetainedOwners,
                    token);
                RequirePreparationSameEntries(
                    archives,
                    archiveProfiles,
                    MaximumRetainedOwners,
                    token);
                RequirePreparationVacancy(
                    sessions,
                    archives,
                    profile,
                    files,
                    pins,
                    token);
                RecheckPreparationActor(token);
            }
            catch
            {
                lifetime.failed = true;
                throw;
            }
            finally
            {
                // Pins were added parent first, so reverse order closes file and child handles
                // before their parents' tree pins. The release happens whether the audit passed or
                // threw.
                foreach (var pin in pins.AsEnumerable().Reverse())
                {
                    pin.Dispose();
                }
            }
        }

        /// <summary>
        /// On first start, neither the session nor the archive directory for the profile may exist.
        /// With a history, the session directory must exist and hold only its .lease file, which
        /// must be empty; the archive side is covered by the historical metadata check.
        /// </summary>
        private void RequirePreparationVacancy(
            string sessions,
            string archives,
            string profile,
            ConsoleOwnerPrivateFiles files,
            List<IDisposable> pins,
            CancellationToken token)
        {
            if (lifetime.body.PreparationHistory is null)
            {
                RequirePreparationAbsent(Path.Combine(sessions, profile));
                RequirePreparationAbsent(Path.Combine(archives, profile));
                return;
            }

            RequireHistoricalMetadata();
            var profileMarker = Path.Combine(sessions, profile);
            AuditPreparationDirectory(profileMarker, files, pins, token);
            var marker = Path.Combine(profileMarker, ".lease");
            if (!PreparationEntries(profileMarker, 1, token)
                .SequenceEqual([marker], StringComparer.Ordinal))
            {
                throw PreparationHeld();
            }
            PinPreparationFile(marker, 0, 0, files, pins, token);
        }

        /// <summary>
        /// The audit is allowed only before launch: no launch attempt, no native create, and no
        /// prepared receipt, child or command. The clock and the bootstrap file are also rechecked,
        /// and cancellation is honoured on both sides of these checks.
        /// </summary>
        private void RecheckPreparationActor(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            RequireLifetime(lifetime);
            lifetime.RequireAuthenticated();
            if (lifetime.launchAttempted != 0 ||
                lifetime.createInvoked != 0 ||
                lifetime.originalPrepared is not null ||
                lifetime.retainedChild is not null ||
                lifetime.retainedCommand is not null)
            {
                throw PreparationHeld();
            }
            lifetime.clock.Remaining(ConsoleOwnerStatusClock.Now());
            lifetime.bootstrap.RequireUnchanged(
                lifetime.body,
                ConsoleOwnerStatusClock.Now());
            token.ThrowIfCancellationRequested();
        }

        private string[] PreparationProfileDirectories(
            string root,
            ConsoleOwnerPrivateFiles files,
            List<IDisposable> pins,
            CancellationToken token)
        {
            if (!PreparationAttributes(root).HasValue)
            {
                return [];
            }

            AuditPreparationDirectory(root, files, pins, token);
            var entries = PreparationEntries(
                root,
                MaximumRetainedOwners,
                token);
            foreach (var entry in entries)
            {
                // Each entry's name must be a canonical id and the entry itself a directory, which
                // is pinned like the others.
                ConsoleOwnerGameProfileHoldGuard.RequireCanonicalId(Path.GetFileName(entry));
                AuditPreparationDirectory(entry, files, pins, token);
            }

            return entries;
        }

        /// <summary>
        /// A directory passes only if it exists, is a directory, and is neither a device nor a
        /// reparse point. RequireDirectory runs before and after the handle is opened, so a
        /// directory swapped between the tree pin and the handle is caught.
        /// </summary>
        private void AuditPreparationDirectory(
            string path,
            ConsoleOwnerPrivateFiles files,
            List<IDisposable> pins,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (PreparationAttributes(path) is not { } attributes ||
                (attributes & FileAttributes.Directory) == 0)
            {
                throw PreparationHeld();
            }

            pins.Add(ConsoleOwnerFileSafety.PinDirectoryTree(
                lifetime.paths.RootDirectory,
                path));
            files.RequireDirectory(path);
            AuditPreparationDirectoryStream(path, pins);
            files.RequireDirectory(path);
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Opens a handle on every directory from the root down to the target, including both ends.
        /// The relative path must not be rooted, may have at most 15 parts, and may not contain
        /// ".", ".." or empty parts. A target equal to the root gives ".", one outside the root
        /// starts with "..", and one on another volume comes back fully qualified. For root R and
        /// target R\Runtime\ConsoleOwners, the parts are Runtime and ConsoleOwners, so R, R\Runtime
        /// and R\Runtime\ConsoleOwners are each audited.
        /// </summary>
        private void AuditPreparationAncestors(
            string target,
            List<IDisposable> pins,
            CancellationToken token)
        {
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(lifetime.paths.RootDirectory));
            var relative = Path.GetRelativePath(root, target);
            var parts = relative.Split(
                Path.DirectorySeparatorChar,
                StringSplitOptions.None);
            if (Path.IsPathFullyQualified(relative) ||
                parts.Length > 15 ||
                parts.Any(part => part is ".." or "." or ""))
            {
                throw PreparationHeld();
            }

            var current = root;
            // The loop runs once more than there are parts so the root is audited first, and it
            // breaks before combining past the last part.
            for (var index = 0; index <= parts.Length; index++)
            {
                token.ThrowIfCancellationRequested();
                AuditPreparationDirectoryStream(current, pins);
                if (index == parts.Length)
                {
                    break;
                }
                current = Path.Combine(current, parts[index]);
            }
        }

        /// <summary>
        /// Checks for links on both sides of a native directory handle. The handle shares read and
        /// write but not delete, so the directory cannot be renamed or deleted while it is open.
        /// Backup semantics is what allows opening a directory, and opening the reparse point
        /// itself avoids following one.
        /// </summary>
        private static void AuditPreparationDirectoryStream(
            string path,
            List<IDisposable> pins)
        {
            ConsoleOwnerFileSafety.NoLinks(path);
            if (PreparationAttributes(path) is not { } attributes ||
                (attributes & FileAttributes.Directory) == 0)
            {
                throw PreparationHeld();
            }

            const uint listAndReadAttributes = 0x00000001U | 0x80U;
            const uint readWriteShare = 0x00000001U | 0x00000002U;
            const uint openExisting = 3;
            const uint backupSemantics = 0x02000000;
            const uint openReparsePoint = 0x00200000;
            var stream = PreparationCreateFileW(
                ConsoleOwnerWindowsPath.ToExtended(path),
                listAndReadAttributes,
                readWriteShare,
                IntPtr.Zero,
                openExisting,
                backupSemantics | openReparsePoint,
                IntPtr.Zero);
            // Added to pins before its validity is checked, so the caller's finally block disposes
            // it even when the open failed.
            pins.Add(stream);
            if (stream.IsInvalid)
            {
                throw PreparationHeld();
            }
            ConsoleOwnerSessionArchivalPins.RequireNoDirectoryStreams(stream);
            ConsoleOwnerFileSafety.NoLinks(path);
        }

        /// <summary>
        /// Opens with read sharing only, so while the file is pinned no other handle can write,
        /// rename or delete it. After Verify, the length must fall within the inclusive range.
        /// </summary>
        private static void PinPreparationFile(
            string path,
            int minimum,
            int maximum,
            ConsoleOwnerPrivateFiles files,
            List<IDisposable> pins,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var file = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            pins.Add(file);
            files.Verify(file, path);
            if (file.Length < minimum || file.Length > maximum)
            {
                throw PreparationHeld();
            }
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Returns entries sorted ordinally, so later listings compare regardless of enumeration
        /// order. Take(maximum + 1) stops enumerating early yet still detects overflow: with
        /// maximum 3 and five entries, four are read and 4 exceeds 3. A missing root gives an empty
        /// array, and an entry that vanishes before its attributes are read fails.
        /// </summary>
        private static string[] PreparationEntries(
            string root,
            int maximum,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (PreparationAttributes(root) is null)
            {
                return [];
            }

            var entries = Directory.EnumerateFileSystemEntries(root)
                .Take(maximum + 1)
                .Order(StringComparer.Ordinal)
                .ToArray();
            if (entries.Length > maximum)
            {
                throw PreparationHeld();
            }
            foreach (var entry in entries)
            {
                token.ThrowIfCancellationRequested();
                var attributes = PreparationAttributes(entry);
                if (attributes is null)
                {
                    throw PreparationHeld();
                }
            }

            return entries;
        }

        private static void RequirePreparationSameEntries(
            string root,
            string[] expected,
            int maximum,
            CancellationToken token)
        {
            var actual = PreparationEntries(root, maximum, token);
            if (!expected.SequenceEqual(actual, StringComparer.Ordinal))
            {
                throw PreparationHeld();
            }
        }

        private static void RequirePreparationAbsent(string path)
        {
            if (PreparationAttributes(path) is not null)
            {
                throw PreparationHeld();
            }
        }

        /// <summary>
        /// Returns null only when the path or its parent is missing. Devices and reparse points
        /// throw, and other IO errors propagate unchanged.
        /// </summary>
        private static FileAttributes? PreparationAttributes(string path)
        {
            try
            {
                var attributes = File.GetAttributes(path);
                if ((attributes &
                        (FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
                {
                    throw PreparationHeld();
                }
                return attributes;
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
        }

        private static InvalidDataException PreparationHeld() =>
            new("Actual first-start preparation inventory is pending, historical or unavailable.");

        /// <summary>
        /// Confirms that every admission recorded in the body's preparation history is still on
        /// disk exactly as stamped. The admissions directory must hold each historical admission
        /// plus the current one, and the profile's archive directory one session per entry. Each
        /// entry needs three admission files, one attempt, one session record and one receipt,
        /// whose lengths and SHA-256 digests must match their stamps. Handles are cached by path
        /// and kept open across calls, so repeated checks revalidate the same objects.
        /// </summary>
        private sealed class PreparationHistoryObservation
        {
            private readonly InitialAdmission admission;
            private readonly ConsoleOwnerPreparationHistory history;
            private readonly ConsoleOwnerPrivateFiles files;
            private readonly List<IDisposable> pins = [];
            private readonly Dictionary<string, FileStream> inputs =
                new(StringComparer.Ordinal);
            private readonly Dictionary<string, SafeFileHandle> directories =
                new(StringComparer.Ordinal);
            /// <summary>
            /// Latches the first failure, so every later RequireUnchanged throws without touching
            /// the disk.
            /// </summary>
            private bool failed;

            ConsoleOwnerGameOwnerLifetime Owner => admission.lifetime;

            internal PreparationHistoryObservation(
                InitialAdmission admission,
                ConsoleOwnerPreparationHistory history)
            {
                this.admission = admission;
                this.history = history;
                files = new ConsoleOwnerPrivateFiles(admission.lifetime.paths);
            }

            internal void RequireUnchanged()
            {
                try
                {
                    admission.RequireLifetime(Owner);
                    // Ties this observation to the history object it was built from; a body whose
                    // history is a different object fails.
                    if (failed || !ReferenceEquals(Owner.body?.PreparationHistory, history))
                    {
                        throw Invalid();
                    }
                    Owner.clock.Remaining(ConsoleOwnerStatusClock.Now());
                    ConsoleOwnerPreparationHistoryPolicy.Validate(
                        history,
                        Owner.bootstrap.AdmissionId,
                        Owner.binding.SessionId);
                    var runtime = Path.Combine(Owner.paths.RuntimeDirectory, "ConsoleOwners");
                    var admissions = Path.Combine(runtime, "GameAdmissions");
                    var archiveProfile = Path.Combine(
                        runtime,
                        "Archives",
                        Owner.binding.ProfileId.ToString("N"));
                    PinDirectory(runtime);
                    PinDirectory(Path.Combine(runtime, "Archives"));
                    PinDirectory(admissions);
                    PinDirectory(archiveProfile);
                    // Listings are checked before and after the per-entry loop. With two history
                    // entries, the admissions directory must hold exactly three directories: the
                    // two historical ones and the current bootstrap directory.
                    RequireEntries(
                        admissions,
                        history.Entries.Select(
                                entry => Path.Combine(
                                    admissions,
                                    entry.AdmissionId.ToString("N")))
                            .Append(Owner.bootstrap.DirectoryPath));
                    RequireEntries(
                        archiveProfile,
                        history.Entries.Select(
                            entry => Path.Combine(
                                archiveProfile,
                                entry.SessionId.ToString("N"))));
                    foreach (var entry in history.Entries)
                    {
                        admission.RequireLifetime(Owner);
                        Owner.clock.Remaining(ConsoleOwnerStatusClock.Now());
                        var old = Path.Combine(
                            admissions,
                            entry.AdmissionId.ToString("N"));
                        PinDirectory(old);
                        RequireEntries(
                            old,
                            new[] { "selection.json", "bootstrap.json", "owner-admission.lock" }
                                .Select(name => Path.Combine(old, name)));
                        var selection = ReadPinned(
                            Path.Combine(old, "selection.json"),
                            entry.Selection,
                            FileShare.Read);
                        try
                        {
                            // The historical selection must carry the entry's session id. With
                            // only the session id swapped for the current one, it must equal the
                            // current binding in every other field. The raw bytes are zeroed
                            // afterward whether or not the check passes.
                            var actual = ConsoleOwnerJson.Read<ConsoleOwnerBinding>(
                                selection,
                                16 * 1024);
                            ConsoleOwnerJson.Validate(actual);
                            if (actual.SessionId != entry.SessionId ||
                                actual with { SessionId = Owner.binding.SessionId } != Owner.binding)
                            {
                                throw Invalid();
                            }
                        }
                        finally
                        {
                            CryptographicOperations.ZeroMemory(selection);
                        }

                        CheckPinned(
                            Path.Combine(old, "bootstrap.json"),
                            entry.Bootstrap,
                            FileShare.Read);
                        // The old lock file must be empty, like the current one.
                        CheckZero(Path.Combine(old, "owner-admission.lock"));
                        var session = Path.Combine(
                            archiveProfile,
                            entry.SessionId.ToString("N"));
                        // Each archived session must contain exactly one attempt directory, the
                        // attempt exactly one session directory, and that directory exactly
                        // receipt.json.
                        PinDirectory(session);
                        var attempt = Path.Combine(
                            session,
                            entry.ArchiveAttemptId.ToString("N"));
                        PinDirectory(attempt);
                        var record = Path.Combine(attempt, "session");
                        PinDirectory(record);
                        RequireEntries(session, [attempt]);
                        RequireEntries(attempt, [record]);
                        var receipt = Path.Combine(record, "receipt.json");
                        RequireEntries(record, [receipt]);
                        // The receipt is opened sharing delete as well as read, whereas the
                        // admission files share read only.
                        CheckPinned(
                            receipt,
                            entry.Receipt,
                            FileShare.Read | FileShare.Delete);
                    }

                    RequireEntries(
                        admissions,
                        history.Entries.Select(
                                entry => Path.Combine(
                                    admissions,
                                    entry.AdmissionId.ToString("N")))
                            .Append(Owner.bootstrap.DirectoryPath));
                    RequireEntries(
                        archiveProfile,
                        history.Entries.Select(
                            entry => Path.Combine(
                                archiveProfile,
                                entry.SessionId.ToString("N"))));
                    admission.RequireLifetime(Owner);
                    Owner.clock.Remaining(ConsoleOwnerStatusClock.Now());
                }
                catch
                {
                    failed = true;
                    // A failure marks both this observation and the owning lifetime failed, so the
                    // whole lifetime stops, not just the history check.
                    Owner.failed = true;
                    throw;
                }
            }

            /// <summary>
            /// Opens and pins a directory on its first request and caches the handle; later calls
            /// reuse it and only recheck it. The handle enters pins and the cache before its
            /// validity is checked, so an invalid open also fails every later call for that path.
            /// </summary>
            private void PinDirectory(string path)
            {
                if (!directories.TryGetValue(path, out var handle))
                {
                    pins.Add(ConsoleOwnerFileSafety.PinDirectoryTree(
                        Owner.paths.RootDirectory,
                        path));
                    const uint listAndReadAttributes = 0x00000001U | 0x80U;
                    const uint readWriteShare = 0x00000001U | 0x00000002U;
                    const uint openExisting = 3;
                    const uint backupSemantics = 0x02000000;
                    const uint openReparsePoint = 0x00200000;
                    handle = PreparationCreateFileW(
                        ConsoleOwnerWindowsPath.ToExtended(path),
                        listAndReadAttributes,
                        readWriteShare,
                        IntPtr.Zero,
                        openExisting,
                        backupSemantics | openReparsePoint,
                        IntPtr.Zero);
                    pins.Add(handle);
                    directories.Add(path, handle);
                }
                if (handle.IsInvalid || handle.IsClosed)
                {
                    throw Invalid();
                }
                files.RequireDirectory(path);
                ConsoleOwnerSessionArchivalPins.RequireNoDirectoryStreams(handle);
            }

            /// <summary>
            /// The share mode applies only to the first open of a path. Later calls return the
            /// cached stream and only Verify it again.
            /// </summary>
            private FileStream Open(string path, FileShare share)
            {
                if (!inputs.TryGetValue(path, out var file))
                {
                    file = new FileStream(path, FileMode.Open, FileAccess.Read, share);
                    pins.Add(file);
                    inputs.Add(path, file);
                }
                files.Verify(file, path);
                return file;
            }

            /// <summary>
            /// Reads a whole file through its cached handle and checks it against its stamp. The
            /// stamp length must equal the file length and lie within 2 to 65536 bytes. After
            /// reading from position 0, the file is verified again, and both its length and SHA-256
            /// digest must still match. The buffer is zeroed on failure; on success the caller owns
            /// it and zeroes it.
            /// </summary>
            private byte[] ReadPinned(
                string path,
                ConsoleOwnerPreparationFileStamp stamp,
                FileShare share)
            {
                var file = Open(path, share);
                if (file.Length != stamp.Length || stamp.Length is < 2 or > 65536)
                {
                    throw Invalid();
                }
                var bytes = new byte[checked((int)stamp.Length)];
                try
                {
                    file.Position = 0;
                    file.ReadExactly(bytes);
                    files.Verify(file, path);
                    if (file.Length != stamp.Length ||
                        ConsoleOwnerJson.Digest(bytes) != stamp.Sha256)
                    {
                        throw Invalid();
                    }
                    return bytes;
                }
                catch
                {
                    CryptographicOperations.ZeroMemory(bytes);
                    throw;
                }
            }

            private void CheckPinned(
                string path,
                ConsoleOwnerPreparationFileStamp stamp,
                FileShare share) =>
                CryptographicOperations.ZeroMemory(ReadPinned(path, stamp, share));

            private void CheckZero(string path)
            {
                if (Open(path, FileShare.Read).Length != 0)
                {
                    throw Invalid();
                }
            }

            /// <summary>
            /// Compares the full set of names, not a subset: reading one entry more than expected
            /// makes any extra entry show up as a mismatch. Each listed entry is then checked for
            /// links.
            /// </summary>
            private static void RequireEntries(
                string path,
                IEnumerable<string> expected)
            {
                var names = expected.Order(StringComparer.Ordinal).ToArray();
                var actual = Directory.EnumerateFileSystemEntries(path)
                    .Take(names.Length + 1)
                    .Order(StringComparer.Ordinal)
                    .ToArray();
                if (!actual.SequenceEqual(names, StringComparer.Ordinal))
                {
                    throw Invalid();
                }
                foreach (var entry in actual)
                {
                    ConsoleOwnerFileSafety.NoLinks(entry);
                }
            }

            private static InvalidDataException Invalid() =>
                ConsoleOwnerPreparationHistoryPolicy.Invalid();
        }

        /// <summary>
        /// Runs the full first-start inventory audit, then the console admission's settings check.
        /// That check passes only while the admission's population has started and not finished, so
        /// it can succeed only during PopulateAsync. The paths object must be the lifetime's own
        /// instance, and any failure marks the lifetime failed.
        /// </summary>
        internal void RequireSettingsPreparation(
            PeldedexPaths exactPaths,
            ResolvedGameAdapterRuntimeProfile selected,
            CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                RequireLifetime(lifetime);
                if (!ReferenceEquals(exactPaths, lifetime.paths) ||
                    lifetime.launchAttempted != 0 ||
                    lifetime.createInvoked != 0 ||
                    lifetime.originalPrepared is not null ||
                    lifetime.retainedChild is not null ||
                    lifetime.retainedCommand is not null)
                {
                    throw new InvalidDataException("Actual prelaunch settings context is unavailable.");
                }
                RequireFirstStartPreparationInventory(token);
                (lifetime.consoleLaunchAdmission ?? throw new InvalidDataException(
                    "Actual console configuration admission is absent."))
                    .RequireSettingsPreparation(this, selected);
                token.ThrowIfCancellationRequested();
            }
            catch
            {
                lifetime.failed = true;
                throw;
            }
        }

        /// <summary>
        /// The world store must be the one this lifetime retained, for the same binding and root.
        /// When a profile is given, its serialized bytes must equal the body's snapshot byte for
        /// byte, and the serialized copy is zeroed afterward.
        /// </summary>
        internal void RequireRetainedWorldStore(
            TerrariaWorldCreationAdmissionStore exactStore,
            ServerProfile actualProfile = null)
        {
            RequireLifetime(lifetime);
            if (!ReferenceEquals(lifetime.worldCreationStore, exactStore) ||
                exactStore.Binding != lifetime.binding ||
                exactStore.Root != lifetime.paths.RootDirectory ||
                lifetime.clock is null ||
                lifetime.body is null)
            {
                throw new UnauthorizedAccessException(
                    "World store is not the exact retained bootstrap lifetime.");
            }
            lifetime.clock.Remaining(ConsoleOwnerStatusClock.Now());
            if (actualProfile is null)
            {
                return;
            }
            var expectedProfile = ConsoleOwnerJson.Write(actualProfile);
            try
            {
                if (!expectedProfile.SequenceEqual(lifetime.body.ProfileSnapshot))
                {
                    throw new InvalidDataException(
                        "World state profile differs from actual bootstrap selection.");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(expectedProfile);
            }
        }
    }

    /// <summary>
    /// The single permit for a normal return, tied to the lifetime and to the completed D ticket.
    /// Issue does not record it; the lifetime stores it in normalExitPermit, and RequireRetained
    /// accepts only the instance stored there.
    /// </summary>
    internal sealed class NormalOwnerExitPermit
    {
        private readonly ConsoleOwnerGameOwnerLifetime lifetime;
        private readonly ConsoleOwnerGameCommand.DTicket ticket;
        private int consumed;
        private bool failed;

        private NormalOwnerExitPermit(
            ConsoleOwnerGameOwnerLifetime lifetime,
            ConsoleOwnerGameCommand.DTicket ticket)
        {
            this.lifetime = lifetime;
            this.ticket = ticket;
        }

        internal static NormalOwnerExitPermit Issue(
            ConsoleOwnerGameOwnerLifetime lifetime,
            ConsoleOwnerGameCommand.DTicket ticket)
        {
            // Refuses a second permit once the lifetime already stores one. The ticket must be the
            // lifetime's retained D ticket with every step complete.
            ArgumentNullException.ThrowIfNull(lifetime);
            ArgumentNullException.ThrowIfNull(ticket);
            lifetime.RequireActualD(ticket);
            ticket.RequireComplete();
            if (lifetime.normalExitPermit is not null)
            {
                throw new InvalidOperationException(
                    "Normal exit permit already retained.");
            }
            return new NormalOwnerExitPermit(lifetime, ticket);
        }

        internal void RequireRetained(ConsoleOwnerGameOwnerLifetime exact)
        {
            try
            {
                // Any failed check latches failed on this permit, so it can never pass again.
                if (failed ||
                    !ReferenceEquals(lifetime, exact) ||
                    !ReferenceEquals(lifetime.normalExitPermit, this))
                {
                    throw new UnauthorizedAccessException(
                        "Actual normal exit permit differs.");
                }
                lifetime.RequireActualD(ticket);
                ticket.RequireComplete();
            }
            catch
            {
                failed = true;
                throw;
            }
        }

        internal void ConsumeForNormalReturn(ConsoleOwnerGameOwnerLifetime exact)
        {
            // The consumed flag is claimed before the checks, so a normal return is attempted at
            // most once even when those checks throw.
            if (Interlocked.CompareExchange(ref consumed, 1, 0) != 0)
            {
                throw new InvalidOperationException(
                    "Normal owner return cannot be retried.");
            }
            RequireRetained(exact);
        }
    }

    /// <summary>
    /// Process-wide registry shared by all lifetimes and guarded by RegistryGate. Reserve refuses a
    /// binding hash that is already present and refuses any new one once 32 are held; the same cap
    /// bounds several directory listings in the audits.
    /// </summary>
    private static readonly object RegistryGate = new();
    private static readonly Dictionary<string, ConsoleOwnerGameOwnerLifetime> Retained = [];
    internal const int MaximumRetainedOwners = 32;
    private readonly PeldedexPaths paths;
    private readonly PeldedexUpdateEndpoint endpoint;
    private readonly ConsoleOwnerGameBootstrapStore bootstrap;
    private readonly ConsoleOwnerBinding binding;
    /// <summary>
    /// Assigned during Reserve; RequireAuthenticated and RequireDCommand require it to be present.
    /// </summary>
    private ConsoleOwnerPayloadLease ownerGeneration;
    private ConsoleOwnerPeerLease selfLease;
    private ConsoleOwnerPeerLease initialPeer;
    private ConsoleOwnerGameBootstrapBody body;
    private NamedPipeServerStream bootstrapPipe;
    private ConsoleOwnerGameAdmissionClock clock;
    private ConsoleOwnerFrozenLaunchPlan retainedPlan;
    private InitialAdmission initialAdmission;
    /// <summary>
    /// Once-flags are ints so Interlocked.CompareExchange can claim them: 0 means unclaimed, 1
    /// claimed.
    /// </summary>
    private int authenticationAttempted;
    private int planAdmissionAttempted;
    /// <summary>
    /// Shared failure latch. Stages set it on any exception, and RequireLifetime,
    /// RequireAuthenticated and RequireDCommand refuse once it is set.
    /// </summary>
    private bool failed;
    /// <summary>
    /// Set right after the bootstrap is consumed during authentication; every later stage requires
    /// it.
    /// </summary>
    private bool consumed;
    private TerrariaConsoleLaunchAdmission consoleLaunchAdmission;
    private int consoleAdmissionAttempted;
    private ConsoleOwnerGameSessionStore retainedJournal;
    private WindowsConsoleOwnerChild retainedChild;
    private ConsoleOwnerGameCommand retainedCommand;
    private ConsoleOwnerGameReceipt originalPrepared;
    /// <summary>
    /// Cancellation token of the launch call, kept so that later launch checks in
    /// RequireOriginalLaunchClock honour it.
    /// </summary>
    private CancellationToken launchToken;
    private int launchAttempted;
    /// <summary>
    /// Claimed immediately before native creation and not reset anywhere here, so a creation that
    /// threw still counts as invoked.
    /// </summary>
    private int createInvoked;
    /// <summary>
    /// Set when the command begins D; RequireActualD compares tickets against it.
    /// </summary>
    private ConsoleOwnerGameCommand.DTicket retainedD;
    private NormalOwnerExitPermit normalExitPermit;
    private int dAttempted;
    private NamedPipeServerStream retainedOperationalPipe;
    private int servingAttempted;
    private TerrariaWorldCreationAdmissionStore worldCreationStore;
    private int worldPopulationAttempted;

    /// <summary>
    /// Reserves and populates the console configuration admission once. The field is assigned
    /// before population awaits, so the admission's own checks, which require the lifetime to
    /// reference it, already pass during population.
    /// </summary>
    internal async Task RetainConsoleLaunchAdmissionAsync(
        InitialAdmission proof,
        GameAdapterRepositoryV2ActivationCoordinator activation,
        HttpsZipBinaryPublicationCoordinator installation,
        CancellationToken token)
    {
        proof.RequireLifetime(this);
        if (Interlocked.CompareExchange(ref consoleAdmissionAttempted, 1, 0) != 0)
        {
            throw new InvalidOperationException(
                "Console configuration admission cannot be retried.");
        }
        try
        {
            RequireAuthenticated();
            consoleLaunchAdmission = TerrariaConsoleLaunchAdmission.Reserve(this, proof);
            await consoleLaunchAdmission.PopulateAsync(activation, installation, token)
                .ConfigureAwait(false);
        }
        catch
        {
            failed = true;
            throw;
        }
    }

    /// <summary>
    /// Prepares and holds the game's console configuration for one launch. Population resolves the
    /// profile's package and checks it against the binding, verifies the installation and
    /// prerequisites, leases the configuration directory, materializes settings and pins the base
    /// document. It then lets the world-creation decision choose one of two derived candidates and
    /// publishes that one by no-replace renames, moving any previous file to a backup. The handles
    /// and byte copies it retains are rechecked before each native launch step and are zeroed or
    /// released by RetireForD.
    /// </summary>
    internal sealed class TerrariaConsoleLaunchAdmission
    {
        /// <summary>
        /// Lease file marking the configuration directory as held; it is one of the four names the
        /// inventory allows.
        /// </summary>
        private const string LeaseName = ".admission.lease";
        private readonly ConsoleOwnerGameOwnerLifetime lifetime;
        private readonly InitialAdmission proof;
        private ConsoleOwnerPrivateFiles files;
        private ConsoleOwnerPrivateFiles.FileLease configLease;
        private IDisposable configParents;
        private IDisposable backupParents;
        private FileStream basePin;
        private FileStream derivedPin;
        private TerrariaConfigurationPublicationPin originalPublicationPin;
        private TerrariaConfigurationPublicationPin stagePublicationPin;
        private byte[] baseBytes;
        private byte[] originalBytes;
        /// <summary>
        /// Two derived candidates are prepared; once the mode is chosen, the unused one is zeroed
        /// and set to null.
        /// </summary>
        private byte[] freshCandidate;
        private byte[] existingCandidate;
        private byte[] expectedDerived;
        private byte[] retainedDerived;
        private string configDirectory;
        private string basePath;
        private string derivedPath;
        private string stagePath;
        private string backupDirectory;
        private string backupPath;
        private ResolvedGameAdapterRuntimeProfile resolved;
        private TerrariaWorldCreationAdmissionStore.ConfigurationDecision worldDecision;
        private bool failed;
        private bool populationCompleted;
        private bool originalExisted;
        private bool stagePublicationConsumed;
        private int populationAttempted;
        private int publicationAttempted;
        private int dRetirementAttempted;

        private TerrariaConsoleLaunchAdmission(
            ConsoleOwnerGameOwnerLifetime lifetime,
            InitialAdmission proof)
        {
            this.lifetime = lifetime;
            this.proof = proof;
        }

        internal static TerrariaConsoleLaunchAdmission Reserve(
            ConsoleOwnerGameOwnerLifetime lifetime,
            InitialAdmission proof)
        {
            proof.RequireLifetime(lifetime);
            return new TerrariaConsoleLaunchAdmission(lifetime, proof);
        }

        internal async Task PopulateAsync(
            GameAdapterRepositoryV2ActivationCoordinator activation,
            HttpsZipBinaryPublicationCoordinator installation,
            CancellationToken token)
        {
            var paths = lifetime.paths;
            // Claimed before any check, so population runs at most once even if it fails.
            if (Interlocked.CompareExchange(ref populationAttempted, 1, 0) != 0)
            {
                throw new InvalidOperationException(
                    "Configuration population cannot be retried.");
            }
            try
            {
                RequireOriginalContext();
                token.ThrowIfCancellationRequested();
                // Reading the profile also checks its serialized bytes against the bootstrap
                // snapshot, so the resolver starts from the profile admitted at bootstrap.
                var current = await ReadCurrentProfileAsync(token).ConfigureAwait(false);
                var resolver = new GameAdapterRuntimeProfileResolver(activation);
                resolved = await resolver.ResolveAsync(current, token).ConfigureAwait(false);
                RequireOriginalContext(resolved.Profile);
                // Only compiled version 2 packages are handled; any other resolution fails.
                if (resolved.CompiledPackageV2 is not { } package)
                {
                    throw Invalid();
                }
                GameAdapterPackageV2Codec.ValidateManifestAndThrow(package.Manifest);
                var owner = package.Manifest.Process.ConsoleOwner;
                // Only packages with a PeldedexReviewed console owner that stop by console
                // cancellation are accepted.
                if (owner is null ||
                    owner.Provider != GameAdapterConsoleOwnerProviderKind.PeldedexKit ||
                    package.Manifest.Process.StopKind !=
                        GameAdapterStopKind.ConsoleCancellation)
                {
                    throw Invalid();
                }
                var distribution = package.Manifest.Distribution.HttpsZip;
                ConsoleOwnerFrozenLaunchPlan.RequireOfficialDistribution(
                    package.Manifest.PackageId,
                    package.Manifest.PublisherId,
                    package.SigningKeyId,
                    distribution);
                ConsoleOwnerGameBootstrapPolicy.RequireProfileBinding(
                    resolved.Profile,
                    lifetime.binding);
                // The resolved package must be identical to the one bound at bootstrap: same
                // signing key, envelope digest and archive digest, and an installed inventory hash
                // equal to the binding's.
                if (package.SigningKeyId != lifetime.binding.SigningKeyId ||
                    package.UnsignedEnvelopeSha256 !=
                        lifetime.binding.UnsignedEnvelopeSha256 ||
                    package.ArchiveSha256 != lifetime.binding.AdapterArchiveSha256 ||
                    ConsoleOwnerFrozenLaunchPlan.InventoryHash(distribution) !=
                        lifetime.binding.InstalledPayloadSha256)
                {
                    throw Invalid();
                }
                await installation.VerifyInstalledForLaunchAsync(resolved.Profile, token)
                    .ConfigureAwait(false);
                // Each awaited step is followed by RequireOriginalContext, which rechecks the
                // proof, clock, bootstrap and profile after time has passed.
                RequireOriginalContext(resolved.Profile);
                // Exactly one XNA 4.0 x86 prerequisite must be declared, and the evaluator
                // must report it satisfied.
                if (package.Manifest.Prerequisites.Count(
                        prerequisite => prerequisite.Kind ==
                            GameAdapterPrerequisiteKind.WindowsXnaFramework40X86) != 1 ||
                    !new GameAdapterV2PrerequisiteEvaluator(paths)
                        .Evaluate(resolved, token).IsSatisfied)
                {
                    throw Invalid();
                }
                RequireOriginalContext(resolved.Profile);
                token.ThrowIfCancellationRequested();
                // Startup evidence must show the profile stopped and free of interrupted work
                // before any configuration file is touched.
                RequireStartupEvidence(proof, resolved);
                // The base document is looked up by the owner's base settings id; a missing id
                // throws from the dictionary lookup.
                var base0 = package.SettingsDocumentsById[owner.BaseSettingsDocumentId];
                basePath = AbsolutePath(base0.RelativePath);
                derivedPath = AbsolutePath(owner.LaunchConfigRelativePath);
                configDirectory = Path.GetDirectoryName(basePath) ??
                    throw Invalid();
                // Exactly one mapping must target worldpath, since Single throws for none or
                // several.
                var worldSource = AbsolutePath(
                    base0.Mappings.Single(mapping => mapping.Destination == "worldpath").SourceValue);
                // The guard is built over the world source and configuration directory and is
                // invoked again at each later checkpoint.
                var saveGuard = Backups.SignedSaveWriterGuard.Create(
                    paths,
                    package,
                    new WindowsUntrackedGameProcessQuery(),
                    [worldSource, configDirectory]);
                saveGuard();

                files = new ConsoleOwnerPrivateFiles(paths);
                // The directory is created level by level first; then its tree is pinned, and its
                // listing is checked both before and after the lease is taken, so the new lease
                // file is part of the second check. A null lease means another holder already has
                // it.
                EnsureConfigDirectory(configDirectory);
                configParents = ConsoleOwnerFileSafety.PinDirectoryTree(
                    paths.RootDirectory,
                    configDirectory);
                RequireInventory();
                configLease = files.TryLease(Path.Combine(configDirectory, LeaseName)) ??
                    throw new IOException("Private console configuration already retained.");
                RequireInventory();
                RequireOriginalContext(resolved.Profile);
                saveGuard();
                token.ThrowIfCancellationRequested();

                // Settings are materialized with the proof and the profile read at the start; the
                // base document is opened only afterward.
                await new PackageSettingsMaterializer(paths, resolver)
                    .MaterializeForConsoleOwnerPreparationAsync(proof, current, token)
                    .ConfigureAwait(false);
                RequireOriginalContext(resolved.Profile);
                saveGuard();

                // The base handle stays open with read sharing only until RetireForD, so nothing
                // can rewrite the file meanwhile. Its bytes are captured for later comparison.
                basePin = new FileStream(
                    basePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read);
                baseBytes = ReadPinned(basePin, basePath);
                var writer = new GameAdapterV2SettingsDocumentWriter(paths, resolver);
                var flatValues = writer.ResolveFlatDeclaredValues(resolved, base0.Id);
                // Prepare returns two candidates, existing and fresh; which one is published
                // depends on the world mode chosen below.
                var prepared = TerrariaConsoleConfigurationPolicy.Prepare(
                    baseBytes,
                    flatValues);
                existingCandidate = prepared.ExistingCandidate;
                freshCandidate = prepared.FreshCandidate;
                // Captures any previously published derived file before the world decision,
                // because the OriginalFreshSmall mode is refused when one existed.
                ReadOriginalTarget();
                RequireOriginalContext(resolved.Profile);
                saveGuard();
                token.ThrowIfCancellationRequested();
                RequireStartupEvidence(proof, resolved);
                // World-creation state is populated here, inside configuration population, and
                // must have stored its store on the lifetime.
                await lifetime.RetainWorldCreationStateAsync(
                    proof,
                    activation,
                    installation,
                    token).ConfigureAwait(false);
                RequireOriginalContext(resolved.Profile);
                var creationStore = lifetime.worldCreationStore ??
                    throw Invalid();
                // The decision and the mode are each taken once with the proof. For example,
                // OriginalFreshSmall with no earlier derived file publishes freshCandidate and
                // zeroes existingCandidate, and any other mode publishes existingCandidate.
                // OriginalFreshSmall with an earlier file fails.
                worldDecision = creationStore.TakeConfigurationDecisionOnce(proof);
                var mode = worldDecision.ChooseOnce(proof);
                if (mode == TerrariaWorldCreationAdmissionStore.ConfigurationMode.OriginalFreshSmall &&
                    originalExisted)
                {
                    throw Invalid();
                }
                expectedDerived = mode == TerrariaWorldCreationAdmissionStore.ConfigurationMode.OriginalFreshSmall
                    ? freshCandidate
                    : existingCandidate;
                // A null chosen candidate means Prepare produced none for this mode, and nothing
                // is published.
                if (expectedDerived is null)
                {
                    throw Invalid();
                }
                if (mode == TerrariaWorldCreationAdmissionStore.ConfigurationMode.OriginalFreshSmall)
                {
                    CryptographicOperations.ZeroMemory(existingCandidate);
                    existingCandidate = null;
                }
                else
                {
                    CryptographicOperations.ZeroMemory(freshCandidate);
                    freshCandidate = null;
                }
                // The profile is read and resolved a second time. The package hashes must match
                // the first resolution and the profile bytes the snapshot, so a change during the
                // awaits above fails before publication.
                var current2 = await ReadCurrentProfileAsync(token).ConfigureAwait(false);
                var resolved2 = await resolver.ResolveAsync(current2, token)
                    .ConfigureAwait(false);
                RequireSameSelection(resolved2);
                RequireOriginalContext(resolved2.Profile);
                saveGuard();
                token.ThrowIfCancellationRequested();
                worldDecision.RecheckBeforePublication(proof);
                // stagePublicationConsumed is set only after publication returns, so the inventory
                // keeps tolerating the stage file name until the rename has happened.
                PublishDerivedOnce(expectedDerived, token);
                stagePublicationConsumed = true;
                RequireOriginalContext(resolved2.Profile);
                saveGuard();
                token.ThrowIfCancellationRequested();
                RequirePinnedDocuments();
                creationStore.RequireRecordUnchanged();
                worldDecision.RecheckBeforePublication(proof);
                // Set last, after the pinned documents, world record and decision have all been
                // rechecked; plan and launch checks require it.
                populationCompleted = true;
            }
            catch
            {
                failed = true;
                throw;
            }
        }

        private async Task<ServerProfile> ReadCurrentProfileAsync(CancellationToken token)
        {
            var actual = await new ServerProfileStore(lifetime.paths)
                .GetAsync(lifetime.binding.ProfileId, token).ConfigureAwait(false);
            if (actual is null)
            {
                throw Invalid();
            }
            RequireOriginalContext(actual);
            return actual;
        }

        /// <summary>
        /// Shared context gate: the proof must still be valid, this must be the lifetime's
        /// admission and not failed, and the lifetime authenticated; the clock and bootstrap file
        /// are rechecked. With a profile, its serialized bytes must equal the body snapshot, and
        /// the serialized copy is zeroed.
        /// </summary>
        private void RequireOriginalContext(ServerProfile profile = null)
        {
            proof.RequireLifetime(lifetime);
            if (failed ||
                !ReferenceEquals(lifetime.consoleLaunchAdmission, this))
            {
                throw Invalid();
            }
            lifetime.RequireAuthenticated();
            lifetime.clock.Remaining(ConsoleOwnerStatusClock.Now());
            lifetime.bootstrap.RequireUnchanged(
                lifetime.body,
                ConsoleOwnerStatusClock.Now());
            if (profile is null)
            {
                return;
            }
            var bytes = ConsoleOwnerJson.Write(profile);
            try
            {
                if (!bytes.SequenceEqual(lifetime.body.ProfileSnapshot))
                {
                    throw Invalid();
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }

        /// <summary>
        /// Two resolutions count as the same selection only if both are compiled version 2 packages
        /// with equal signing key, envelope digest and archive digest.
        /// </summary>
        private void RequireSameSelection(ResolvedGameAdapterRuntimeProfile other)
        {
            if (resolved?.CompiledPackageV2 is not { } first ||
                other.CompiledPackageV2 is not { } second ||
                first.SigningKeyId != second.SigningKeyId ||
                first.UnsignedEnvelopeSha256 != second.UnsignedEnvelopeSha256 ||
                first.ArchiveSha256 != second.ArchiveSha256)
            {
                throw Invalid();
            }
        }

        /// <summary>
        /// Valid only after population completed; rechecks the pinned documents and the world
        /// record.
        /// </summary>
        internal void RequirePinsUnchanged()
        {
            if (failed || !populationCompleted || worldDecision is null)
            {
                throw Invalid();
            }
            RequirePinnedDocuments();
            lifetime.worldCreationStore.RequireRecordUnchanged();
        }

        /// <summary>
        /// Every retained handle, path and byte copy must be present. The base and derived files
        /// are re-read through the held handles and must equal the captured copies, and the
        /// retained derived bytes must equal the chosen candidate. When a previous file existed,
        /// the backup directory must contain exactly that backup, and its pin must be unchanged.
        /// </summary>
        private void RequirePinnedDocuments()
        {
            if (files is null ||
                configLease is null ||
                configParents is null ||
                basePin is null ||
                derivedPin is null ||
                baseBytes is null ||
                retainedDerived is null ||
                expectedDerived is null ||
                configDirectory is null ||
                basePath is null ||
                derivedPath is null)
            {
                throw Invalid();
            }
            RequireInventory();
            RequireBytes(basePin, basePath, baseBytes);
            RequireBytes(derivedPin, derivedPath, retainedDerived);
            if (!retainedDerived.AsSpan().SequenceEqual(expectedDerived))
            {
                throw Invalid();
            }
            if (originalExisted)
            {
                if (backupParents is null ||
                    backupDirectory is null ||
                    backupPath is null ||
                    originalPublicationPin is null ||
                    originalBytes is null)
                {
                    throw Invalid();
                }
                files.RequireDirectory(backupDirectory);
                // Taking two entries is enough to tell exactly one backup from several.
                var backups = Directory.EnumerateFileSystemEntries(backupDirectory)
                    .Take(2)
                    .ToArray();
                if (backups.Length != 1 ||
                    !string.Equals(backups[0], backupPath, StringComparison.Ordinal))
                {
                    throw Invalid();
                }
                originalPublicationPin.RequireUnchanged(backupPath);
            }
        }

        /// <summary>
        /// Reads the whole file from position 0 through the held handle and refuses anything over
        /// 1048576 bytes. Verify runs before and after, and the buffer is zeroed if reading fails.
        /// </summary>
        private byte[] ReadPinned(FileStream file, string path)
        {
            files.Verify(file, path);
            if (file.Length > 1024 * 1024)
            {
                throw Invalid();
            }
            var bytes = new byte[checked((int)file.Length)];
            try
            {
                file.Position = 0;
                file.ReadExactly(bytes);
                files.Verify(file, path);
                return bytes;
            }
            catch
            {
                CryptographicOperations.ZeroMemory(bytes);
                throw;
            }
        }

        /// <summary>
        /// Compares current content with the captured copy and zeroes the fresh read whether or not
        /// they match.
        /// </summary>
        private void RequireBytes(FileStream file, string path, byte[] expected)
        {
            var current = ReadPinned(file, path);
            try
            {
                if (!current.SequenceEqual(expected))
                {
                    throw Invalid();
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(current);
            }
        }

        /// <summary>
        /// A directory at the derived path fails. An existing file is opened through a publication
        /// pin, its bytes are captured, and it must parse as a flat key-value document.
        /// </summary>
        private void ReadOriginalTarget()
        {
            RequireInventory();
            if (Directory.Exists(derivedPath))
            {
                throw Invalid();
            }
            originalExisted = File.Exists(derivedPath);
            if (!originalExisted)
            {
                return;
            }
            originalPublicationPin = new TerrariaConfigurationPublicationPin(lifetime.paths, files);
            originalBytes = originalPublicationPin.OpenAndCapture(derivedPath);
            GameAdapterFlatKeyValueDocument.Parse(originalBytes, "previous-derived");
        }

        /// <summary>
        /// Publishes the chosen document once. It writes a new stage file of at most 1048576 bytes
        /// in the configuration directory, opens and checks it against the output, and parses the
        /// output. After the final checks, any previous file is renamed to the reserved backup path
        /// first, then the stage is renamed onto the derived path, and neither rename may replace
        /// an existing file. The result is re-pinned read-only for the game, read back, and must
        /// equal the output.
        /// </summary>
        private void PublishDerivedOnce(byte[] output, CancellationToken token)
        {
            if (Interlocked.CompareExchange(ref publicationAttempted, 1, 0) != 0)
            {
                throw Invalid();
            }
            RequireOriginalContext(resolved.Profile);
            RequireInventory();
            token.ThrowIfCancellationRequested();
            // Before and after staging, the previous file's pin must be unchanged; if there was no
            // previous file, the derived path must still be vacant.
            if (originalExisted)
            {
                if (originalPublicationPin is null || originalBytes is null)
                {
                    throw Invalid();
                }
                originalPublicationPin.RequireUnchanged(derivedPath);
            }
            else if (Path.Exists(derivedPath))
            {
                throw Invalid();
            }
            // Stage names take the form .derived-<32 hex digits>.tmp and are fresh on each call.
            stagePath = Path.Combine(
                configDirectory,
                ".derived-" + Guid.NewGuid().ToString("N") + ".tmp");
            files.WriteNew(
                stagePath,
                output,
                1024 * 1024);
            stagePublicationPin = new TerrariaConfigurationPublicationPin(
                lifetime.paths,
                files);
            stagePublicationPin.OpenAndValidate(stagePath, output);
            GameAdapterFlatKeyValueDocument.Parse(output, "derived");
            RequireInventory();
            RequireOriginalContext(resolved.Profile);
            token.ThrowIfCancellationRequested();
            if (originalExisted)
            {
                originalPublicationPin.RequireUnchanged(derivedPath);
                ReservePreviousConfigurationBackup();
            }
            else if (Path.Exists(derivedPath))
            {
                throw Invalid();
            }
            RequireOriginalContext(resolved.Profile);
            token.ThrowIfCancellationRequested();
            worldDecision.RecheckBeforePublication(proof);
            if (originalExisted)
            {
                // Moving the previous file out first leaves the derived path vacant for the
                // no-replace rename of the stage.
                originalPublicationPin.RenameNoReplace(backupPath);
            }
            stagePublicationPin.RenameNoReplace(derivedPath);
            derivedPin = stagePublicationPin.AcquireGameReadOnlyPin();
            retainedDerived = ReadPinned(derivedPin, derivedPath);
            if (!retainedDerived.AsSpan().SequenceEqual(output))
            {
                throw Invalid();
            }
        }

        /// <summary>
        /// Reserves the backup location for the previous derived file: a per-profile, then
        /// per-session directory under the configuration backup root. The session level is created
        /// with exclusive set and must be empty. Its tree pin is kept in backupParents until
        /// retirement; backupPath is only named here, and the file arrives later by rename.
        /// </summary>
        private void ReservePreviousConfigurationBackup()
        {
            var paths = lifetime.paths;
            var parent = paths.ResolveRootRelative(
                "Data/State/TerrariaConfigurationBackups");
            using (ConsoleOwnerFileSafety.PinDirectoryTree(
                       paths.RootDirectory,
                       Path.GetDirectoryName(parent)))
            {
                files.EnsureDirectory(parent, exclusive: false);
                var profile = Path.Combine(parent, lifetime.binding.ProfileId.ToString("N"));
                files.EnsureDirectory(profile, exclusive: false);
                backupDirectory = Path.Combine(
                    profile,
                    lifetime.binding.SessionId.ToString("N"));
                files.EnsureDirectory(backupDirectory, exclusive: true);
                backupParents = ConsoleOwnerFileSafety.PinDirectoryTree(
                    paths.RootDirectory,
                    backupDirectory);
                backupPath = Path.Combine(backupDirectory, "previous.cfg");
                if (Directory.EnumerateFileSystemEntries(backupDirectory).Any())
                {
                    throw Invalid();
                }
            }
        }

        /// <summary>
        /// Creates each missing directory between the root and the configuration directory's
        /// parent, one level at a time, pinning the current parent and checking for links before
        /// and after each create; the configuration directory itself comes last. For root R and
        /// directory R\A\B\cfg, the relative part is A/B, so R\A and R\A\B are created in turn,
        /// then cfg.
        /// </summary>
        private void EnsureConfigDirectory(string directory)
        {
            var relative = Path.GetRelativePath(
                lifetime.paths.RootDirectory,
                Path.GetDirectoryName(directory)).Replace(
                    '\\',
                    '/');
            var current = lifetime.paths.RootDirectory;
            foreach (var part in relative.Split('/'))
            {
                using (ConsoleOwnerFileSafety.PinDirectoryTree(
                           lifetime.paths.RootDirectory,
                           current))
                {
                    var next = Path.Combine(current, part);
                    ConsoleOwnerFileSafety.NoLinks(next);
                    Directory.CreateDirectory(next);
                    ConsoleOwnerFileSafety.NoLinks(next);
                    current = next;
                }
            }
            files.EnsureDirectory(directory, exclusive: false);
        }

        /// <summary>
        /// The configuration directory may hold at most four entries: base, derived, lease and,
        /// while publishing, the stage file; reading five entries is how a fifth is detected.
        /// Subdirectories and any other name fail, and each entry is checked for links. The stage
        /// name counts only after stagePath is set and before stagePublicationConsumed.
        /// </summary>
        private void RequireInventory()
        {
            files.RequireDirectory(configDirectory);
            var entries = Directory.EnumerateFileSystemEntries(configDirectory)
                .Take(5)
                .ToArray();
            if (entries.Length > 4)
            {
                throw Invalid();
            }
            foreach (var entry in entries)
            {
                var name = Path.GetFileName(entry);
                if (Directory.Exists(entry) ||
                    (name != Path.GetFileName(basePath) &&
                        name != Path.GetFileName(derivedPath) &&
                        name != LeaseName &&
                        (stagePublicationConsumed ||
                            stagePath is null ||
                            name != Path.GetFileName(stagePath))))
                {
                    throw Invalid();
                }
                ConsoleOwnerFileSafety.NoLinks(entry);
            }
        }

        private static InvalidDataException Invalid() =>
            new("The retained fixed Terraria configuration admission is unavailable or changed.");

        /// <summary>
        /// Plan admission gate: proof, paths and binding must be the very instances retained, and
        /// population must be complete, with the stage published and a world decision held. The
        /// profile, pinned documents, world record and decision are then rechecked, and any failure
        /// latches failed.
        /// </summary>
        internal void RequirePlanPreparation(
            InitialAdmission exactProof,
            PeldedexPaths exactPaths,
            ConsoleOwnerBinding exactBinding,
            ServerProfile profile)
        {
            try
            {
                if (!ReferenceEquals(exactProof, proof) ||
                    !ReferenceEquals(exactPaths, lifetime.paths) ||
                    !ReferenceEquals(exactBinding, lifetime.binding) ||
                    failed ||
                    !populationCompleted ||
                    !stagePublicationConsumed ||
                    worldDecision is null ||
                    resolved is null)
                {
                    throw Invalid();
                }
                exactProof.RequireLifetime(lifetime);
                RequireOriginalContext(profile);
                ConsoleOwnerGameBootstrapPolicy.RequireProfileBinding(profile, lifetime.binding);
                RequirePinnedDocuments();
                lifetime.worldCreationStore.RequireRecordUnchanged();
                worldDecision.RecheckBeforePublication(exactProof);
            }
            catch
            {
                failed = true;
                throw;
            }
        }

        /// <summary>
        /// Extends the profile-based check. The selection must match the first resolution and use
        /// the console-cancellation stop and the kit provider. The manifest launch path, with
        /// {profile-id} filled in as a hyphenated id, must also resolve to exactly the derived path
        /// written.
        /// </summary>
        internal void RequirePlanPreparation(
            InitialAdmission exactProof,
            PeldedexPaths exactPaths,
            ConsoleOwnerBinding exactBinding,
            ResolvedGameAdapterRuntimeProfile selected)
        {
            try
            {
                ArgumentNullException.ThrowIfNull(selected);
                RequirePlanPreparation(
                    exactProof,
                    exactPaths,
                    exactBinding,
                    selected.Profile);
                RequireSameSelection(selected);
                if (selected.CompiledPackageV2 is not { } package)
                {
                    throw Invalid();
                }
                GameAdapterPackageV2Codec.ValidateManifestAndThrow(package.Manifest);
                var owner = package.Manifest.Process.ConsoleOwner;
                if (owner?.Provider != GameAdapterConsoleOwnerProviderKind.PeldedexKit ||
                    package.Manifest.Process.StopKind !=
                        GameAdapterStopKind.ConsoleCancellation ||
                    !string.Equals(
                        derivedPath,
                        exactPaths.ResolveRootRelative(
                            owner.LaunchConfigRelativePath.Replace(
                                "{profile-id}",
                                exactBinding.ProfileId.ToString("D"),
                                StringComparison.Ordinal)),
                        StringComparison.Ordinal))
                {
                    throw Invalid();
                }
            }
            catch
            {
                failed = true;
                throw;
            }
        }

        /// <summary>
        /// Uses the profile resolved during population and fails if population never resolved one.
        /// </summary>
        internal void RequireBeforeJournalPreparation(
            InitialAdmission exactInitial,
            PeldedexPaths exactPaths,
            ConsoleOwnerBinding exactBinding)
        {
            if (resolved?.Profile is not { } profile)
            {
                throw Invalid();
            }
            RequirePlanPreparation(exactInitial, exactPaths, exactBinding, profile);
        }

        /// <summary>
        /// Common gate for the native steps: exact proof, this admission retained on the lifetime,
        /// population complete, stage published, decision held, and all pins unchanged.
        /// </summary>
        private void RequireExecutionPins(InitialAdmission exactInitial)
        {
            if (!ReferenceEquals(exactInitial, proof) ||
                !ReferenceEquals(lifetime.consoleLaunchAdmission, this) ||
                failed ||
                !populationCompleted ||
                !stagePublicationConsumed ||
                worldDecision is null)
            {
                throw Invalid();
            }
            exactInitial.RequireLifetime(lifetime);
            RequirePinsUnchanged();
        }

        /// <summary>
        /// Before native create, this rechecks the pins, the startup evidence, and the world
        /// decision's create check against the retained journal and plan; any failure latches
        /// failed. The resume-intent and resume checks below follow the same pattern, with the
        /// child added.
        /// </summary>
        internal void RequireBeforeNativeCreate(
            InitialAdmission exactInitial,
            ConsoleOwnerGameSessionStore exactJournal,
            ConsoleOwnerFrozenLaunchPlan exactPlan)
        {
            try
            {
                RequireExecutionPins(exactInitial);
                RequireStartupEvidence(exactInitial, resolved);
                worldDecision.RecheckBeforeCreate(
                    exactInitial,
                    exactJournal,
                    exactPlan);
            }
            catch
            {
                failed = true;
                throw;
            }
        }

        internal void RequireBeforeResumeIntent(
            InitialAdmission exactInitial,
            ConsoleOwnerGameSessionStore exactJournal,
            ConsoleOwnerFrozenLaunchPlan exactPlan,
            WindowsConsoleOwnerChild exactChild)
        {
            try
            {
                RequireExecutionPins(exactInitial);
                RequireStartupEvidence(exactInitial, resolved);
                worldDecision.RecheckBeforeResumeIntent(
                    exactInitial,
                    exactJournal,
                    exactPlan,
                    exactChild);
            }
            catch
            {
                failed = true;
                throw;
            }
        }

        internal void RequireBeforeNativeResume(
            InitialAdmission exactInitial,
            ConsoleOwnerGameSessionStore exactJournal,
            ConsoleOwnerFrozenLaunchPlan exactPlan,
            WindowsConsoleOwnerChild exactChild)
        {
            try
            {
                RequireExecutionPins(exactInitial);
                RequireStartupEvidence(exactInitial, resolved);
                worldDecision.RecheckBeforeResume(
                    exactInitial,
                    exactJournal,
                    exactPlan,
                    exactChild);
            }
            catch
            {
                failed = true;
                throw;
            }
        }

        /// <summary>
        /// Valid only while population is running (attempted but not completed). It checks the
        /// selection against the first resolution, the stop kind and provider,
        /// RequireOfficialDistribution, the profile binding and the installed inventory hash, then
        /// the startup evidence.
        /// </summary>
        internal void RequireSettingsPreparation(
            InitialAdmission exactInitial,
            ResolvedGameAdapterRuntimeProfile selected)
        {
            try
            {
                if (!ReferenceEquals(exactInitial, proof) ||
                    populationAttempted != 1 ||
                    populationCompleted)
                {
                    throw Invalid();
                }
                RequireOriginalContext(selected.Profile);
                RequireSameSelection(selected);
                if (selected.CompiledPackageV2 is not { } package)
                {
                    throw Invalid();
                }
                GameAdapterPackageV2Codec.ValidateManifestAndThrow(package.Manifest);
                if (package.Manifest.Process.StopKind !=
                        GameAdapterStopKind.ConsoleCancellation ||
                    package.Manifest.Process.ConsoleOwner?.Provider !=
                        GameAdapterConsoleOwnerProviderKind.PeldedexKit)
                {
                    throw Invalid();
                }
                var distribution = package.Manifest.Distribution.HttpsZip;
                ConsoleOwnerFrozenLaunchPlan.RequireOfficialDistribution(
                    package.Manifest.PackageId,
                    package.Manifest.PublisherId,
                    package.SigningKeyId,
                    distribution);
                ConsoleOwnerGameBootstrapPolicy.RequireProfileBinding(
                    selected.Profile,
                    lifetime.binding);
                if (ConsoleOwnerFrozenLaunchPlan.InventoryHash(distribution) !=
                    lifetime.binding.InstalledPayloadSha256)
                {
                    throw Invalid();
                }
                RequireStartupEvidence(exactInitial, selected);
                RequireOriginalContext(selected.Profile);
            }
            catch
            {
                failed = true;
                throw;
            }
        }

        /// <summary>
        /// Requires the profile to show no leftover work. Runtime state must be stopped, and every
        /// save root must be a portable directory whose parent can be pinned and listed and whose
        /// backup store has no incomplete transactions. There must be no staged installation
        /// journal and no pending removal transaction across the profile's evidence roots.
        /// </summary>
        private void RequireStartupEvidence(
            InitialAdmission exactInitial,
            ResolvedGameAdapterRuntimeProfile selected)
        {
            try
            {
                if (!ReferenceEquals(exactInitial, proof) ||
                    !ReferenceEquals(lifetime.consoleLaunchAdmission, this))
                {
                    throw Invalid();
                }
                exactInitial.RequireLifetime(lifetime);
                RequireOriginalContext(selected.Profile);
                RequireSameSelection(selected);
                var paths = lifetime.paths;
                var profileId = lifetime.binding.ProfileId;
                if (selected.CompiledPackageV2 is not { } package)
                {
                    throw Invalid();
                }
                ConsoleOwnerGameBootstrapPolicy.RequireProfileBinding(
                    selected.Profile,
                    lifetime.binding);
                RequireRuntimeStartupEvidence(paths, profileId);
                foreach (var root in package.Manifest.SaveData.Roots)
                {
                    // Only portable-directory save roots are accepted; any other provider fails.
                    if (root.Provider != GameAdapterSaveProviderKind.PortableDirectory)
                    {
                        throw Invalid();
                    }
                    var rootPath = paths.ResolveRootRelative(
                        root.RelativePath.Replace(
                            "{profile-id}",
                            profileId.ToString("D"),
                            StringComparison.Ordinal));
                    var parent = Path.GetDirectoryName(rootPath);
                    if (parent is null)
                    {
                        throw Invalid();
                    }
                    using var parents = ConsoleOwnerStartupEvidenceReader.PinExistingParents(
                        paths,
                        parent);
                    // The listing result is discarded; the call runs only for its own checks on
                    // the parent, bounded to 4096 entries.
                    _ = ConsoleOwnerStartupEvidenceReader.DirectoryEntries(
                        paths,
                        parent,
                        4096);
                    var backupStore =
                        Peldedex.Core.Backup.PortableDirectorySaveBackupStore
                            .CreateRecoveryStore(paths, package, root.Id, null);
                    if (backupStore.HasIncompleteTransactions(profileId))
                    {
                        throw Invalid();
                    }
                }

                var staged = paths.ResolveRootRelative(
                    $"Data/State/Installations/HttpsZip/{profileId:N}/journal.json");
                var journalBytes = ConsoleOwnerStartupEvidenceReader.ReadOptional(
                    paths,
                    staged,
                    1024 * 1024);
                // Any staged installation journal fails the check, and its bytes are zeroed before
                // throwing.
                if (journalBytes is not null)
                {
                    CryptographicOperations.ZeroMemory(journalBytes);
                    throw Invalid();
                }

                // Every location that holds data for this profile, passed together to the
                // pending-removal check below.
                var evidenceRoots = new[]
                {
                    paths.GetProfilePath(profileId),
                    paths.GetServerRuntimeStatePath(profileId),
                    paths.GetGamePackageInstallationStatePath(profileId),
                    paths.GetPlayerActivityPath(profileId),
                    paths.ResolveRootRelative($"Data/Servers/{profileId:D}"),
                    paths.ResolveRootRelative($"Data/Backups/Servers/{profileId:D}"),
                    paths.ResolveRootRelative($"Logs/Servers/{profileId:D}"),
                    paths.ResolveRootRelative($"Logs/Installations/{profileId:D}"),
                    paths.ResolveRootRelative(
                        package.Manifest.Distribution.InstallDirectoryRelativePath),
                    paths.ResolveRootRelative(
                        $"Data/State/Installations/HttpsZip/{profileId:N}"),
                    paths.ResolveRootRelative(
                        $"Data/State/TerrariaWorldCreation/{profileId:N}"),
                    paths.ResolveRootRelative(
                        $"Data/State/TerrariaConfigurationBackups/{profileId:N}"),
                    paths.ResolveRootRelative(
                        $"Runtime/ConsoleOwners/Sessions/{profileId:N}")
                };
                // A transaction object is built here only to call RequireNoPendingForProfile, with
                // logging sent to a null logger.
                new PermanentGameRemovalTransaction(
                        paths,
                        new ServerCatalogStore(paths),
                        null,
                        NullLogger<GameServerSupervisor>.Instance,
                        null)
                    .RequireNoPendingForProfile(profileId, evidenceRoots);
                RequireOriginalContext(selected.Profile);
            }
            catch
            {
                failed = true;
                throw;
            }
        }

        /// <summary>
        /// Accepts only the stage pin, or the previous-file pin when a previous file existed.
        /// </summary>
        internal void RequireDHelperReference(
            TerrariaConfigurationPublicationPin helper)
        {
            if (!ReferenceEquals(stagePublicationPin, helper) &&
                (!originalExisted || !ReferenceEquals(originalPublicationPin, helper)))
            {
                throw new UnauthorizedAccessException(
                    "Actual retained D publication helper differs.");
            }
        }

        /// <summary>
        /// Retires this admission's resources as D steps, each begun and completed on the ticket.
        /// In order, it zeroes every retained byte copy and both pins' secrets, closes the base
        /// pin, retires the stage and previous pins, releases the parent tree pins, and finally
        /// releases the directory lease. A closed stream must report CanRead false, which confirms
        /// each close. Any failure refuses the ticket and latches failed.
        /// </summary>
        internal void RetireForD(ConsoleOwnerGameCommand.DTicket ticket)
        {
            // The ticket is checked against this configuration before the once-flag is claimed.
            ticket.RequireConfiguration(this);
            if (Interlocked.CompareExchange(ref dRetirementAttempted, 1, 0) != 0)
            {
                throw new InvalidOperationException(
                    "Configuration retirement cannot repeat.");
            }
            try
            {
                ticket.BeginStep(ConsoleOwnerGameCommand.DStep.ConfigurationSecrets);
                foreach (var bytes in
                         (byte[][])[
                             baseBytes,
                             originalBytes,
                             freshCandidate,
                             existingCandidate,
                             expectedDerived,
                             retainedDerived
                         ])
                {
                    if (bytes is not null)
                    {
                        CryptographicOperations.ZeroMemory(bytes);
                    }
                }
                (stagePublicationPin ?? throw Invalid()).ZeroForD(ticket);
                if (originalExisted)
                {
                    (originalPublicationPin ?? throw Invalid()).ZeroForD(ticket);
                }
                ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.ConfigurationSecrets);

                ticket.BeginStep(ConsoleOwnerGameCommand.DStep.BaseConfigurationPin);
                if (basePin is null)
                {
                    throw Invalid();
                }
                basePin.Dispose();
                if (basePin.CanRead)
                {
                    throw Invalid();
                }
                ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.BaseConfigurationPin);

                ticket.BeginStep(ConsoleOwnerGameCommand.DStep.StagePublicationPins);
                stagePublicationPin.RetireForD(ticket);
                // Retiring the stage pin must also have closed the derived handle acquired from
                // it.
                if (derivedPin is null || derivedPin.CanRead)
                {
                    throw Invalid();
                }
                ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.StagePublicationPins);

                ticket.BeginStep(ConsoleOwnerGameCommand.DStep.PreviousPublicationPins);
                if (originalExisted)
                {
                    originalPublicationPin.RetireForD(ticket);
                }
                else if (originalPublicationPin is not null ||
                         originalBytes is not null ||
                         backupParents is not null)
                {
                    throw Invalid();
                }
                ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.PreviousPublicationPins);

                ticket.BeginStep(ConsoleOwnerGameCommand.DStep.ConfigurationParents);
                if (configParents is null)
                {
                    throw Invalid();
                }
                backupParents?.Dispose();
                configParents.Dispose();
                ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.ConfigurationParents);

                ticket.BeginStep(ConsoleOwnerGameCommand.DStep.ConfigurationLease);
                if (configLease is null)
                {
                    throw Invalid();
                }
                configLease.Dispose();
                if (configLease.File.CanRead)
                {
                    throw Invalid();
                }
                ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.ConfigurationLease);
            }
            catch
            {
                ticket.Refuse();
                failed = true;
                throw;
            }
        }

        /// <summary>
        /// Fills {profile-id} with the hyphenated id before resolving against the root, the same
        /// form RequirePlanPreparation uses for the launch path.
        /// </summary>
        private string AbsolutePath(string relative)
        {
            return lifetime.paths.ResolveRootRelative(
                relative.Replace(
                    "{profile-id}",
                    lifetime.binding.ProfileId.ToString("D"),
                    StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// Requires durable runtime state to show the profile stopped, with no interrupted write. The
    /// runtime state directory is listed (up to 4096 entries), and any name starting with a dot,
    /// the publication file name and another dot fails, case-insensitively; for a publication file
    /// p.json, .p.json.tmp fails. The state file, up to 65536 bytes, is deserialized if present. An
    /// absent file passes null to RequireStopped, while a file holding JSON null throws. Finally,
    /// the directory is listed again and must match.
    /// </summary>
    internal static void RequireRuntimeStartupEvidence(
        PeldedexPaths paths,
        Guid profileId)
    {
        var publication = paths.GetServerRuntimeStatePath(profileId);
        var inventory = ConsoleOwnerStartupEvidenceReader.DirectoryEntries(
            paths,
            paths.ServerRuntimeStateDirectory,
            4096);
        var temporaryPrefix = "." + Path.GetFileName(publication) + ".";
        if (inventory.Any(path => Path.GetFileName(path).StartsWith(
                temporaryPrefix,
                StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException(
                "The selected profile has interrupted runtime publication evidence.");
        }

        var bytes = ConsoleOwnerStartupEvidenceReader.ReadOptional(
            paths,
            publication,
            64 * 1024);
        try
        {
            var state = bytes is null
                ? null
                : System.Text.Json.JsonSerializer.Deserialize<Peldedex.Core.Runtime.ServerStatus>(
                      bytes,
                      Peldedex.Core.Serialization.PeldedexJson.Options) ??
                  throw new InvalidDataException("Durable runtime state is empty.");
            ConsoleOwnerStartupRuntimePolicy.RequireStopped(profileId, state);
        }
        finally
        {
            // The raw state bytes are zeroed whether or not parsing or the stopped check throws.
            if (bytes is not null)
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }

        if (!inventory.SequenceEqual(
                ConsoleOwnerStartupEvidenceReader.DirectoryEntries(
                    paths,
                    paths.ServerRuntimeStateDirectory,
                    4096),
                StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Durable runtime inventory changed during observation.");
        }
    }

    /// <summary>
    /// Reserves and populates the world-creation store once. The store is assigned before
    /// population awaits, so checks that compare against the lifetime's store, such as
    /// RequireRetainedWorldStore, already match during population.
    /// </summary>
    internal async Task RetainWorldCreationStateAsync(
        InitialAdmission admission,
        GameAdapterRepositoryV2ActivationCoordinator activation,
        HttpsZipBinaryPublicationCoordinator installation,
        CancellationToken token)
    {
        admission.RequireLifetime(this);
        if (Interlocked.CompareExchange(ref worldPopulationAttempted, 1, 0) != 0)
        {
            throw new InvalidOperationException(
                "World state population cannot be retried.");
        }
        try
        {
            RequireAuthenticated();
            worldCreationStore = TerrariaWorldCreationAdmissionStore.Reserve(
                this,
                admission,
                paths,
                binding);
            await worldCreationStore.PopulateAsync(activation, installation, token)
                .ConfigureAwait(false);
        }
        catch
        {
            failed = true;
            throw;
        }
    }

    private ConsoleOwnerGameOwnerLifetime(
        PeldedexPaths paths,
        PeldedexUpdateEndpoint endpoint,
        ConsoleOwnerGameBootstrapStore bootstrap,
        ConsoleOwnerBinding binding)
    {
        this.paths = paths;
        this.endpoint = endpoint;
        this.bootstrap = bootstrap;
        this.binding = binding;
    }

    /// <summary>
    /// Builds the lifetime for one admission id, updating phase before each step so a caller
    /// catching an exception can tell where startup stopped. The selection is read and must pass
    /// RequireOrdinaryUser, and the lifetime is registered. Then the retained generation is opened,
    /// the process's own identity is checked against it, a self lease is taken, the preflight runs,
    /// and the bootstrap body is read together with its clock.
    /// </summary>
    internal static ConsoleOwnerGameOwnerLifetime Reserve(
        PeldedexPaths paths,
        Guid admissionId,
        PeldedexUpdateEndpoint endpoint,
        CancellationToken token,
        ref ConsoleOwnerGameEntry.StartupPhase phase)
    {
        token.ThrowIfCancellationRequested();

        phase = ConsoleOwnerGameEntry.StartupPhase.Selection;
        var bootstrap = new ConsoleOwnerGameBootstrapStore(paths, admissionId);
        var selection = bootstrap.ReadSelection();
        phase = ConsoleOwnerGameEntry.StartupPhase.OrdinaryUser;
        ConsoleOwnerCommand.RequireOrdinaryUser(selection);
        var admission = new ConsoleOwnerGameOwnerLifetime(
            paths,
            endpoint,
            bootstrap,
            selection);

        phase = ConsoleOwnerGameEntry.StartupPhase.Registry;
        // Registration happens before the slower checks, so a second Reserve for the same binding
        // is refused even while the first is still starting.
        lock (RegistryGate)
        {
            var key = ConsoleOwnerJson.BindingHash(selection);
            if (Retained.Count >= MaximumRetainedOwners || Retained.ContainsKey(key))
            {
                throw new InvalidOperationException(
                    "Game owner lifetime already retained or capacity refused.");
            }
            Retained.Add(key, admission);
        }

        try
        {
            phase = ConsoleOwnerGameEntry.StartupPhase.Generation;
            admission.ownerGeneration = ConsoleOwnerPayloadStore.OpenRetained(
                paths,
                selection.NativeGenerationSha256,
                endpoint,
                token);
            phase = ConsoleOwnerGameEntry.StartupPhase.SelfIdentity;
            var reader = new WindowsKernelProcessIdentityReader();
            // Reads the current process's kernel identity; the handle is released when the try
            // block ends.
            using var handle = reader.Open(checked((uint)Environment.ProcessId));
            var snapshot = handle.ReadIdentity();
            var ownerIdentity = new ConsoleOwnerProcessIdentity(
                snapshot.ProcessId,
                snapshot.StartedAtFileTimeUtc,
                snapshot.SessionId,
                snapshot.ExecutablePath);
            // The process must still be running, in the Windows session named by the selection,
            // and executing the retained generation's executable (compared case-insensitively).
            if (!snapshot.IsRunning ||
                snapshot.SessionId != selection.WindowsSession ||
                !string.Equals(
                    snapshot.ExecutablePath,
                    admission.ownerGeneration.Executable,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException(
                    "Game owner is not executing the exact signed retained generation.");
            }
            phase = ConsoleOwnerGameEntry.StartupPhase.SelfLease;
            admission.selfLease = ConsoleOwnerPeerLease.RequireExact(
                ownerIdentity.Pid,
                ownerIdentity,
                reader);
            phase = ConsoleOwnerGameEntry.StartupPhase.Preflight;
            WindowsConsoleOwnerChild.RequireOfficialOwnerPreflight(selection);
            token.ThrowIfCancellationRequested();
            phase = ConsoleOwnerGameEntry.StartupPhase.BootstrapRead;
            // Body and clock are assigned last, after every check has passed; authentication
            // requires both.
            admission.body = bootstrap.Read(ConsoleOwnerStatusClock.Now());
            admission.clock = new ConsoleOwnerGameAdmissionClock(admission.body);
            phase = ConsoleOwnerGameEntry.StartupPhase.ReserveComplete;
            return admission;
        }
        catch
        {
            admission.failed = true;
            throw;
        }
    }

    internal Task<InitialAdmission> AuthenticateInitialServiceAsync(
        CancellationToken token)
    {
        return InitialAdmission.AuthenticateAsync(this, token);
    }

    /// <summary>
    /// Admits the frozen launch plan once. The body is validated into a profile, and the console
    /// admission must have completed population and pass its plan checks for that profile. The
    /// stored profile is then read again and must match the body snapshot byte for byte before the
    /// plan is built and retained.
    /// </summary>
    internal async Task AdmitAndRetainOfficialPlanAsync(
        InitialAdmission admission,
        GameAdapterRepositoryV2ActivationCoordinator activation,
        HttpsZipBinaryPublicationCoordinator installation,
        CancellationToken token)
    {
        admission.RequireLifetime(this);
        if (Interlocked.CompareExchange(ref planAdmissionAttempted, 1, 0) != 0)
        {
            throw new InvalidOperationException(
                "Game owner plan admission cannot be retried.");
        }

        try
        {
            RequireAuthenticated();
            token.ThrowIfCancellationRequested();
            clock.Remaining(ConsoleOwnerStatusClock.Now());
            bootstrap.RequireUnchanged(body, ConsoleOwnerStatusClock.Now());
            var profile = ConsoleOwnerGameBootstrapPolicy.Validate(
                body,
                bootstrap.AdmissionId,
                binding,
                ConsoleOwnerStatusClock.Now());
            var console = consoleLaunchAdmission ??
                throw new InvalidDataException(
                    "Completed console configuration admission absent.");
            console.RequirePlanPreparation(admission, paths, binding, profile);
            // The store lookup must find the profile; its serialized bytes are compared with the
            // snapshot and then zeroed.
            var original = ConsoleOwnerJson.Write(await new ServerProfileStore(paths)
                .GetAsync(binding.ProfileId, token).ConfigureAwait(false) ??
                    throw new InvalidDataException("Actual selected profile no longer exists."));
            try
            {
                if (!body.ProfileSnapshot.AsSpan().SequenceEqual(original))
                {
                    throw new InvalidDataException(
                        "Actual selected profile changed before plan admission.");
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(original);
            }
            var frozen = await ConsoleOwnerFrozenLaunchPlan.AdmitAsync(
                    paths,
                    profile,
                    binding,
                    console,
                    admission,
                    activation,
                    installation,
                    endpoint,
                    token)
                .ConfigureAwait(false);
            retainedPlan = frozen;
            clock.Remaining(ConsoleOwnerStatusClock.Now());
            admission.RequireLifetime(this);
        }
        catch
        {
            failed = true;
            throw;
        }
    }

    /// <summary>
    /// Requires the bootstrap to have been consumed without failure and every retained
    /// authentication object to be present, then rechecks both leases and the owner preflight live.
    /// </summary>
    private void RequireAuthenticated()
    {
        if (failed ||
            !consumed ||
            initialAdmission is null ||
            body is null ||
            selfLease is null ||
            initialPeer is null ||
            ownerGeneration is null)
        {
            throw new InvalidDataException(
                "Actual retained game bootstrap admission unavailable.");
        }
        selfLease.Recheck();
        initialPeer.Recheck();
        WindowsConsoleOwnerChild.RequireOfficialOwnerPreflight(binding);
    }

    /// <summary>
    /// Runs the launch transaction once and retains its journal and the resulting command. The
    /// token is stored so later launch checks honour it. retainedChild is read only after Launch
    /// returns, and CreateAndRetainSuspended is the place that sets it.
    /// </summary>
    internal ConsoleOwnerGameReceipt LaunchRetainedOnce(
        InitialAdmission exactInitial,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(exactInitial);
        exactInitial.RequireLifetime(this);
        if (Interlocked.CompareExchange(ref launchAttempted, 1, 0) != 0)
        {
            throw new InvalidOperationException("Original owner launch cannot be replayed.");
        }
        try
        {
            RequireAuthenticated();
            token.ThrowIfCancellationRequested();
            var plan = retainedPlan ??
                throw new InvalidDataException("Exact retained official plan absent.");
            launchToken = token;
            retainedJournal = new ConsoleOwnerGameSessionStore(paths);
            var prepared = ConsoleOwnerGameLaunchTransaction.Launch(
                this,
                exactInitial,
                plan,
                retainedJournal,
                token);
            retainedCommand = ConsoleOwnerGameCommand.AdmitRunning(
                plan,
                retainedChild,
                retainedJournal,
                exactInitial);
            return prepared;
        }
        catch
        {
            // On failure, the journal is moved to a held state where possible before failed is
            // latched, and the original exception is rethrown.
            TryHoldOwnLaunch();
            failed = true;
            throw;
        }
    }

    /// <summary>
    /// Allowed only before the prepared read and native create; checks the console admission's
    /// pre-journal gate and the launch clock.
    /// </summary>
    internal void RequireLaunchPreparation(
        InitialAdmission exactInitial,
        ConsoleOwnerFrozenLaunchPlan exactPlan,
        ConsoleOwnerGameSessionStore exactJournal)
    {
        RequireLaunchReferences(exactInitial, exactPlan, exactJournal);
        if (createInvoked != 0 || originalPrepared is not null || retainedChild is not null ||
            retainedCommand is not null)
        {
            throw new InvalidOperationException(
                "Original launch preparation already advanced.");
        }
        (consoleLaunchAdmission ?? throw new InvalidDataException("Retained configuration absent."))
            .RequireBeforeJournalPreparation(exactInitial, paths, binding);
        RequireOriginalLaunchClock();
    }

    internal ConsoleOwnerGameReceipt ReadAndRetainPrepared(
        InitialAdmission exactInitial,
        ConsoleOwnerFrozenLaunchPlan exactPlan,
        ConsoleOwnerGameSessionStore exactJournal)
    {
        RequireLaunchReferences(exactInitial, exactPlan, exactJournal);
        if (originalPrepared is not null || createInvoked != 0 || retainedChild is not null)
        {
            throw new InvalidOperationException(
                "Original prepared read cannot be replayed.");
        }
        // The receipt is stored before it is validated, so even a failed validation blocks a
        // second read.
        var receipt = originalPrepared = exactJournal.Read(binding);
        ConsoleOwnerGameLaunchAdmissionPolicy.RequirePrepared(
            receipt,
            binding,
            exactPlan.Owner,
            exactPlan.RunId,
            exactPlan.PlanId);
        RequireOriginalLaunchClock();
        return receipt;
    }

    internal WindowsConsoleOwnerChild CreateAndRetainSuspended(
        InitialAdmission exactInitial,
        ConsoleOwnerFrozenLaunchPlan exactPlan,
        ConsoleOwnerGameSessionStore exactJournal)
    {
        // The journal must read Prepared. createInvoked is claimed before the native call, so a
        // creation that throws still counts, and a retry is refused as uncertain. retainedChild is
        // set only when creation returns.
        RequireLaunchReferences(exactInitial, exactPlan, exactJournal);
        ReadOwnPhase(ConsoleOwnerGamePhase.Prepared, null);
        if (Interlocked.CompareExchange(ref createInvoked, 1, 0) != 0)
        {
            throw new InvalidOperationException(
                "Native creation was already invoked or is uncertain.");
        }
        retainedChild = WindowsConsoleOwnerChild.CreateSuspended(
            exactPlan,
            this,
            exactInitial);
        return retainedChild;
    }

    /// <summary>
    /// Window between claiming creation and retaining the child, during which the journal must
    /// still read Prepared.
    /// </summary>
    internal void RequirePendingNativeCreation(
        InitialAdmission exactInitial,
        ConsoleOwnerFrozenLaunchPlan exactPlan)
    {
        RequireLaunchReferences(exactInitial, exactPlan, retainedJournal);
        if (createInvoked != 1 || retainedChild is not null || retainedCommand is not null)
        {
            throw new UnauthorizedAccessException(
                "Original pending native creation differs.");
        }
        ReadOwnPhase(ConsoleOwnerGamePhase.Prepared, null);
    }

    /// <summary>
    /// Brackets the console admission's create check with launch clock and journal phase checks on
    /// both sides, so a change during that check is caught.
    /// </summary>
    internal void RequireBeforeNativeCreate(
        InitialAdmission exactInitial,
        ConsoleOwnerFrozenLaunchPlan exactPlan)
    {
        try
        {
            exactInitial.RequireLifetime(this);
            RequireOriginalLaunchClock();
            RequirePendingNativeCreation(exactInitial, exactPlan);
            consoleLaunchAdmission.RequireBeforeNativeCreate(
                exactInitial,
                retainedJournal,
                exactPlan);
            ReadOwnPhase(ConsoleOwnerGamePhase.Prepared, null);
            RequireOriginalLaunchClock();
        }
        catch
        {
            failed = true;
            throw;
        }
    }

    /// <summary>
    /// The child must already be retained and recorded in the journal; the phase is read before and
    /// after the console admission's resume-intent check.
    /// </summary>
    internal void RequireBeforeResumeIntent(
        InitialAdmission exactInitial,
        ConsoleOwnerFrozenLaunchPlan exactPlan)
    {
        try
        {
            exactInitial.RequireLifetime(this);
            RequireOriginalLaunchClock();
            RequireLaunchReferences(exactInitial, exactPlan, retainedJournal);
            var child = retainedChild ??
                throw new InvalidDataException(
                    "Retained actual suspended child absent.");
            ReadOwnPhase(
                ConsoleOwnerGamePhase.ChildRecorded,
                child.RecordIdentity());
            consoleLaunchAdmission.RequireBeforeResumeIntent(
                exactInitial,
                retainedJournal,
                exactPlan,
                child);
            ReadOwnPhase(
                ConsoleOwnerGamePhase.ChildRecorded,
                child.RecordIdentity());
            RequireOriginalLaunchClock();
        }
        catch
        {
            failed = true;
            throw;
        }
    }

    /// <summary>
    /// Output draining starts only once the journal shows ResumeIntent for the retained child.
    /// </summary>
    internal void BeginRetainedOutputDrains(
        InitialAdmission exactInitial,
        ConsoleOwnerFrozenLaunchPlan exactPlan)
    {
        RequireLaunchReferences(exactInitial, exactPlan, retainedJournal);
        var child = retainedChild ?? throw new InvalidDataException(
            "Actual suspended child absent.");
        ReadOwnPhase(
            ConsoleOwnerGamePhase.ResumeIntent,
            child.RecordIdentity());
        child.BeginOfficialOutputDrains();
    }

    /// <summary>
    /// The child must be the retained instance; the ResumeIntent phase is read before and after the
    /// console admission's resume check.
    /// </summary>
    internal void RequireBeforeNativeResume(
        InitialAdmission exactInitial,
        ConsoleOwnerFrozenLaunchPlan exactPlan,
        WindowsConsoleOwnerChild exactChild)
    {
        try
        {
            exactInitial.RequireLifetime(this);
            RequireOriginalLaunchClock();
            RequireLaunchReferences(exactInitial, exactPlan, retainedJournal);
            if (!ReferenceEquals(exactChild, retainedChild))
            {
                throw new UnauthorizedAccessException(
                    "Different native resume object.");
            }
            ReadOwnPhase(
                ConsoleOwnerGamePhase.ResumeIntent,
                exactChild.RecordIdentity());
            consoleLaunchAdmission.RequireBeforeNativeResume(
                exactInitial,
                retainedJournal,
                exactPlan,
                exactChild);
            ReadOwnPhase(
                ConsoleOwnerGamePhase.ResumeIntent,
                exactChild.RecordIdentity());
            RequireOriginalLaunchClock();
        }
        catch
        {
            failed = true;
            throw;
        }
    }

    /// <summary>
    /// Common gate for launch steps. It requires a valid proof and authentication, a launch
    /// attempt, and plan and journal that are the exact retained instances with matching binding
    /// and owner identity, plus a console admission; the plan is then rechecked.
    /// </summary>
    private void RequireLaunchReferences(
        InitialAdmission exactInitial,
        ConsoleOwnerFrozenLaunchPlan exactPlan,
        ConsoleOwnerGameSessionStore exactJournal)
    {
        exactInitial.RequireLifetime(this);
        RequireAuthenticated();
        if (launchAttempted != 1 ||
            retainedPlan is null ||
            retainedJournal is null ||
            !ReferenceEquals(retainedPlan, exactPlan) ||
            !ReferenceEquals(retainedJournal, exactJournal) ||
            exactPlan.Binding != binding ||
            exactPlan.Owner != selfLease.Identity ||
            consoleLaunchAdmission is null)
        {
            throw new UnauthorizedAccessException(
                "Exact retained owner launch resources differ.");
        }
        exactPlan.Recheck();
    }

    /// <summary>
    /// Rechecks authentication, the clock, the bootstrap file and, when the body has a history, the
    /// historical metadata; then checks the clock again and the launch token.
    /// </summary>
    private void RequireOriginalLaunchClock()
    {
        RequireAuthenticated();
        clock.Remaining(ConsoleOwnerStatusClock.Now());
        bootstrap.RequireUnchanged(body, ConsoleOwnerStatusClock.Now());
        RequireRetainedPreparationHistory();
        clock.Remaining(ConsoleOwnerStatusClock.Now());
        launchToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Reads the journal and checks its phase against the original prepared receipt; exactChild is
    /// null for the Prepared phase.
    /// </summary>
    private ConsoleOwnerGameReceipt ReadOwnPhase(
        ConsoleOwnerGamePhase phase,
        ConsoleOwnerGameChild exactChild)
    {
        if (retainedJournal is null || originalPrepared is null)
        {
            throw new InvalidDataException("Actual prepared journal absent.");
        }
        var current = retainedJournal.Read(binding);
        ConsoleOwnerGameLaunchAdmissionPolicy.RequirePhase(
            current,
            originalPrepared,
            phase,
            exactChild);
        return current;
    }

    /// <summary>
    /// Best effort: moves the journal to Held with JournalUncertain only if the receipt validates,
    /// belongs to this binding, owner, run and plan, and is not already Held. When the prepared
    /// receipt is known, the receipt must also carry the same protected plan and session key. Every
    /// exception is swallowed, so the launch failure propagates rather than this one.
    /// </summary>
    private void TryHoldOwnLaunch()
    {
        try
        {
            if (retainedJournal is null || retainedPlan is null)
            {
                return;
            }
            var receipt = retainedJournal.Read(binding);
            ConsoleOwnerGameContract.Validate(receipt);
            if (receipt.Binding != binding ||
                receipt.Owner != retainedPlan.Owner ||
                receipt.RunId != retainedPlan.RunId ||
                receipt.PlanId != retainedPlan.PlanId ||
                receipt.Phase == ConsoleOwnerGamePhase.Held ||
                (originalPrepared is not null &&
                    (receipt.ProtectedLaunchPlan != originalPrepared.ProtectedLaunchPlan ||
                        receipt.ProtectedSessionKey != originalPrepared.ProtectedSessionKey)))
            {
                return;
            }
            retainedJournal.TryAdvance(
                binding,
                receipt.Revision,
                ConsoleOwnerGamePhase.Held,
                null,
                ConsoleOwnerGameHold.JournalUncertain);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Starts D once, but only when the command agrees. A null ticket returns null without claiming
    /// anything, so serving can ask again after the next connection. Otherwise the ticket is
    /// retained, D is claimed, and the configuration, world store, bootstrap secrets, bootstrap
    /// pipe and plan are retired in that order; the ticket must then be complete, and a permit is
    /// issued and recorded. Any failure refuses the ticket and latches failed.
    /// </summary>
    internal async Task<NormalOwnerExitPermit>
        TryCompleteRetainedOwnerResourcesOnceAsync()
    {
        if (retainedD is not null || dAttempted != 0)
        {
            throw new InvalidOperationException(
                "Owner retirement cannot be retried.");
        }
        var command = retainedCommand ?? throw new InvalidDataException(
            "Actual retained command absent.");
        try
        {
            var ticket = await command.TryBeginRetainedDOnceAsync(this)
                .ConfigureAwait(false);
            if (ticket is null)
            {
                return null;
            }
            // retainedD is set before dAttempted is claimed, so RequireActualD recognizes this
            // ticket during the steps that follow.
            retainedD = ticket;
            if (Interlocked.CompareExchange(ref dAttempted, 1, 0) != 0)
            {
                throw new InvalidOperationException(
                    "Owner retirement already claimed.");
            }
            ticket.RequireLifetime(this);
            ticket.BeginD();
            consoleLaunchAdmission.RetireForD(ticket);
            worldCreationStore.RetireForD(ticket);
            ticket.BeginStep(
                ConsoleOwnerGameCommand.DStep.BootstrapSecrets);
            if (body is null)
            {
                throw new InvalidDataException(
                    "Retained bootstrap body absent.");
            }
            ConsoleOwnerGameBootstrapStore.Clear(body);
            ticket.CompleteStep(
                ConsoleOwnerGameCommand.DStep.BootstrapSecrets);

            ticket.BeginStep(
                ConsoleOwnerGameCommand.DStep.BootstrapPipe);
            if (bootstrapPipe is null)
            {
                throw new InvalidDataException(
                    "Actual bootstrap pipe absent.");
            }
            // The handle is kept across Dispose to confirm the pipe really closed.
            var bootstrap = bootstrapPipe.SafePipeHandle;
            bootstrapPipe.Dispose();
            if (!bootstrap.IsClosed)
            {
                throw new InvalidDataException(
                    "Managed bootstrap pipe retirement incomplete.");
            }
            ticket.CompleteStep(
                ConsoleOwnerGameCommand.DStep.BootstrapPipe);

            retainedPlan.RetireForD(ticket);
            ticket.RequireComplete();
            var permit = normalExitPermit = NormalOwnerExitPermit.Issue(
                this,
                ticket);
            permit.RequireRetained(this);
            return permit;
        }
        catch
        {
            retainedD?.Refuse();
            failed = true;
            throw;
        }
    }

    /// <summary>
    /// Check used for the D command. Every launch step must have run once and all arguments must be
    /// the exact retained instances. Configuration, world store and generation must be present, and
    /// the generation must match both the binding's hash and the self lease's image. The self lease
    /// is then rechecked.
    /// </summary>
    internal void RequireDCommand(
        ConsoleOwnerGameCommand exactCommand,
        ConsoleOwnerFrozenLaunchPlan exactPlan,
        WindowsConsoleOwnerChild exactChild,
        ConsoleOwnerGameSessionStore exactJournal)
    {
        if (failed ||
            !consumed ||
            launchAttempted != 1 ||
            createInvoked != 1 ||
            originalPrepared is null ||
            !ReferenceEquals(retainedCommand, exactCommand) ||
            !ReferenceEquals(retainedPlan, exactPlan) ||
            !ReferenceEquals(retainedChild, exactChild) ||
            !ReferenceEquals(retainedJournal, exactJournal) ||
            consoleLaunchAdmission is null ||
            worldCreationStore is null ||
            selfLease is null ||
            ownerGeneration is null ||
            exactPlan.Binding != binding ||
            exactPlan.Owner != selfLease.Identity ||
            ownerGeneration.GenerationSha256 != binding.NativeGenerationSha256 ||
            !ownerGeneration.Executable.Equals(
                selfLease.Identity.Image,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException(
                "Actual retained D owner resources differ.");
        }
        selfLease.Recheck();
    }

    /// <summary>
    /// Accepts only the ticket this lifetime retained, after D was claimed and while the lifetime
    /// has not failed.
    /// </summary>
    private void RequireActualD(
        ConsoleOwnerGameCommand.DTicket exact)
    {
        if (failed ||
            dAttempted != 1 ||
            !ReferenceEquals(retainedD, exact))
        {
            throw new UnauthorizedAccessException(
                "Actual retained lifetime D ticket differs.");
        }
    }

    internal void RequireDConfiguration(
        ConsoleOwnerGameCommand.DTicket exact,
        TerrariaConsoleLaunchAdmission configuration)
    {
        RequireActualD(exact);
        if (!ReferenceEquals(consoleLaunchAdmission, configuration))
        {
            throw new UnauthorizedAccessException(
                "D configuration differs.");
        }
    }

    internal void RequireDHelper(
        ConsoleOwnerGameCommand.DTicket exact,
        TerrariaConfigurationPublicationPin helper)
    {
        RequireActualD(exact);
        consoleLaunchAdmission.RequireDHelperReference(helper);
    }

    internal void RequireDWorld(
        ConsoleOwnerGameCommand.DTicket exact,
        TerrariaWorldCreationAdmissionStore world)
    {
        RequireActualD(exact);
        if (!ReferenceEquals(worldCreationStore, world))
        {
            throw new UnauthorizedAccessException(
                "D world store differs.");
        }
    }

    internal void RequireDPlan(
        ConsoleOwnerGameCommand.DTicket exact,
        ConsoleOwnerFrozenLaunchPlan plan)
    {
        RequireActualD(exact);
        if (!ReferenceEquals(retainedPlan, plan))
        {
            throw new UnauthorizedAccessException(
                "D plan differs.");
        }
    }

    /// <summary>
    /// No history means nothing to check; with a history, the historical observation is rechecked
    /// through the retained proof.
    /// </summary>
    private void RequireRetainedPreparationHistory()
    {
        if (body?.PreparationHistory is null)
        {
            return;
        }
        (initialAdmission ?? throw
            ConsoleOwnerPreparationHistoryPolicy.Invalid())
            .RequireHistoricalMetadata();
    }

    /// <summary>
    /// Serves command connections once, on a single-instance pipe for this binding and without a
    /// cancellation token, until D completes. After each connection it tries to finish D: with a
    /// permit the pipe is disposed and confirmed closed; otherwise it is disconnected and reused.
    /// </summary>
    internal async Task<NormalOwnerExitPermit>
        ServeRetainedUntilNormalExitAsync()
    {
        if (Interlocked.CompareExchange(ref servingAttempted, 1, 0) != 0)
        {
            throw new InvalidOperationException(
                "Original retained serving cannot be retried.");
        }
        try
        {
            if (failed ||
                !consumed ||
                retainedCommand is not { } command ||
                retainedChild is null ||
                retainedJournal is null ||
                retainedPlan is null ||
                originalPrepared is null ||
                launchAttempted != 1 ||
                createInvoked != 1 ||
                selfLease is null ||
                ownerGeneration is null ||
                retainedD is not null ||
                normalExitPermit is not null ||
                dAttempted != 0)
            {
                throw new InvalidDataException(
                    "Actual retained running owner resources absent.");
            }
            selfLease.Recheck();
            retainedOperationalPipe = new NamedPipeServerStream(
                ConsoleOwnerGameCommand.PipeName(binding),
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous |
                PipeOptions.FirstPipeInstance,
                4096,
                4096);
            var pipe = retainedOperationalPipe;
            while (true)
            {
                await pipe.WaitForConnectionAsync(CancellationToken.None)
                    .ConfigureAwait(false);
                var disposition = await command.ServeConnectionAsync(
                        pipe,
                        CancellationToken.None)
                    .ConfigureAwait(false);
                // Only Handled and HelloEof are accepted; any other disposition ends serving.
                if (disposition is not (
                    ConsoleOwnerGameCommand.ConnectionDisposition.Handled or
                    ConsoleOwnerGameCommand.ConnectionDisposition.HelloEof))
                {
                    throw new InvalidDataException(
                        "Unknown concrete connection disposition.");
                }
                if (await TryCompleteRetainedOwnerResourcesOnceAsync()
                    .ConfigureAwait(false) is { } permit)
                {
                    var operationalPipe = pipe.SafePipeHandle;
                    pipe.Dispose();
                    if (!operationalPipe.IsClosed)
                    {
                        throw new InvalidDataException(
                            "Managed operational IPC close incomplete.");
                    }
                    return permit;
                }
                pipe.Disconnect();
                if (disposition ==
                    ConsoleOwnerGameCommand.ConnectionDisposition.HelloEof)
                {
                    // After a HelloEof connection, the loop waits 100 milliseconds before
                    // accepting the next one.
                    await Task.Delay(100, CancellationToken.None)
                        .ConfigureAwait(false);
                }
            }
        }
        catch
        {
            failed = true;
            throw;
        }
    }
}
