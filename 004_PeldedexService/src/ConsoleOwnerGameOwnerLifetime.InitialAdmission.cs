/*
 * Authenticates the first service connection over a private bootstrap pipe, then guards each
 * prelaunch preparation step with that proof. AuthenticateAsync runs a signed hello, challenge and
 * admission exchange within the admission clock's remaining time. It then consumes the bootstrap
 * and stores the resulting InitialAdmission on the lifetime, and later steps pass that object to
 * RequireLifetime as proof. The first-start inventory walks the ConsoleOwners runtime tree, pins
 * each directory and file it audits into a list disposed in reverse order at the end, and refuses
 * any unexpected entry. When the bootstrap carries preparation history,
 * PreparationHistoryObservation checks the older admissions and archives against recorded stamps
 * and keeps its pins open across calls. NormalOwnerExitPermit binds the completed D ticket to the
 * lifetime and can be consumed only once.
 */
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Peldedex.Core.Configuration;
using Peldedex.Core.Managed;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service;

internal sealed partial class ConsoleOwnerGameOwnerLifetime
{
    /// <summary>
    /// An instance exists only when AuthenticateAsync succeeds, and it is stored in
    /// lifetime.initialAdmission. RequireLifetime accepts only that stored instance together with
    /// the peer lease captured during authentication.
    /// </summary>
    internal sealed class InitialAdmission
    {
        private readonly ConsoleOwnerGameOwnerLifetime lifetime;
        private readonly ConsoleOwnerPeerLease actualService;
        /// <summary>
        /// Claimed by AdmitRunningOnce after its checks pass, so the running admission can be taken
        /// once.
        /// </summary>
        private int runningAttempted;
        /// <summary>
        /// Created on the first RequireHistoricalMetadata call and then reused, so later calls
        /// recheck the same pinned handles instead of opening new ones.
        /// </summary>
        private PreparationHistoryObservation? preparationHistory;
        private InitialAdmission(ConsoleOwnerGameOwnerLifetime lifetime, ConsoleOwnerPeerLease actualService)
        { this.lifetime = lifetime; this.actualService = actualService; }
        /// <summary>
        /// The attempt counter lives on the lifetime. A failed or cancelled authentication
        /// therefore cannot be retried on the same lifetime.
        /// </summary>
        internal static async Task<InitialAdmission> AuthenticateAsync(
            ConsoleOwnerGameOwnerLifetime lifetime, CancellationToken token)
        {
            if (Interlocked.CompareExchange(ref lifetime.authenticationAttempted, 1, 0) != 0)
                throw new InvalidOperationException("Game bootstrap authentication cannot be replayed.");
            try
            {
                // Reserve must have completed: the body, clock and self lease are set there. A
                // lifetime already marked failed is refused.
                if (lifetime.failed || lifetime.body is not ConsoleOwnerGameBootstrapBody body ||
                    lifetime.clock == null || lifetime.selfLease == null)
                    throw new InvalidDataException("Verified current game owner admission absent.");
                // The whole exchange, including waiting for a client, is bounded by the time the
                // admission clock still allows, linked with the caller's token.
                var wait = lifetime.clock.Remaining(ConsoleOwnerStatusClock.Now());
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(wait);
                // A single-instance, current-user-only pipe. FirstPipeInstance makes creation fail
                // if another server already holds this pipe name. Reads and writes use 4096-byte
                // buffers.
                lifetime.bootstrapPipe = new NamedPipeServerStream(
                    ConsoleOwnerGameBootstrapProtocol.PipeName(lifetime.binding, lifetime.bootstrap.AdmissionId),
                    PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly |
                    PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 4096, 4096);
                var pipe = lifetime.bootstrapPipe;
                await pipe.WaitForConnectionAsync(deadline.Token).ConfigureAwait(false);
                lifetime.selfLease.Recheck();
                var ownerClock = lifetime.clock;
                var self = lifetime.selfLease;
                ownerClock.Remaining(ConsoleOwnerStatusClock.Now());
                // Each frame is capped at 4096 bytes and verified with the bootstrap key for the
                // expected kind before the hello is validated against the body.
                var hello = ConsoleOwnerGameBootstrapProtocol.Verify<ConsoleOwnerGameBootstrapHello>(
                    ConsoleOwnerGameBootstrapKind.Hello,
                    await ConsoleOwnerProtocol.ReadFrameAsync(pipe,
                        4096, deadline.Token)
                        .ConfigureAwait(false), body.BootstrapKey);
                ConsoleOwnerGameBootstrapProtocol.ValidateHello(hello, body);
                // The connected client must be the expected service from the body. The lease is
                // kept so RequireLifetime can recheck this same peer later.
                lifetime.initialPeer = ConsoleOwnerPeerLease.RequireClient(pipe, body.ExpectedService);
                var peer = lifetime.initialPeer;
                peer.Recheck(); self.Recheck(); ownerClock.Remaining(ConsoleOwnerStatusClock.Now());
                // The challenge carries a nonce of 32 random bytes written as 64 lowercase hex
                // characters, the request and target from the hello, both process identities, and
                // the body's issue and deadline times.
                var challenge = new ConsoleOwnerGameBootstrapChallenge(
                    2, hello.Target,
                    hello.RequestId, Convert.ToHexStringLower(
                        RandomNumberGenerator.GetBytes(32)),
                    self.Identity, peer.Identity, body.IssuedMilliseconds,
                    body.DeadlineMilliseconds);
                ConsoleOwnerGameBootstrapProtocol.ValidateChallenge(challenge, body,
                    self.Identity, hello.RequestId, ConsoleOwnerStatusClock.Now());
                await ConsoleOwnerProtocol.WriteFrameAsync(pipe,
                    ConsoleOwnerGameBootstrapProtocol.Sign(ConsoleOwnerGameBootstrapKind.Challenge,
                        challenge, body.BootstrapKey),
                    4096, deadline.Token)
                    .ConfigureAwait(false);
                // The admission reply is accepted only when it validates against the challenge
                // just sent, so a reply that does not answer this nonce is refused.
                var admission = ConsoleOwnerGameBootstrapProtocol.Verify<ConsoleOwnerGameBootstrapAdmission>(
                    ConsoleOwnerGameBootstrapKind.Admission,
                    await ConsoleOwnerProtocol.ReadFrameAsync(pipe,
                        4096, deadline.Token)
                        .ConfigureAwait(false), body.BootstrapKey);
                ConsoleOwnerGameBootstrapProtocol.ValidateAdmission(admission, challenge, body,
                    self.Identity, ConsoleOwnerStatusClock.Now());
                peer.Recheck(); self.Recheck();
                WindowsConsoleOwnerChild.RequireOfficialOwnerPreflight(lifetime.binding);
                ownerClock.Remaining(ConsoleOwnerStatusClock.Now());
                lifetime.bootstrap.RequireUnchanged(body, ConsoleOwnerStatusClock.Now());
                deadline.Token.ThrowIfCancellationRequested();
                ownerClock.Remaining(ConsoleOwnerStatusClock.Now());
                // The bootstrap is consumed only after every check has passed. consumed is set
                // right after, and RequireAuthenticated refuses until it is true.
                lifetime.bootstrap.Consume();
                lifetime.consumed = true;
                lifetime.bootstrap.RequireUnchanged(body, ConsoleOwnerStatusClock.Now());
                peer.Recheck(); self.Recheck();
                ownerClock.Remaining(ConsoleOwnerStatusClock.Now());
                // Storing the new instance on the lifetime is what makes RequireLifetime accept
                // it.
                return lifetime.initialAdmission = new InitialAdmission(lifetime, peer);
            }
            catch { lifetime.failed = true; throw; }
        }
        /// <summary>
        /// Accepts only this lifetime, this instance as its stored initial admission, and the
        /// original peer lease, while the bootstrap is consumed and nothing has failed. Both live
        /// leases are then rechecked.
        /// </summary>
        internal void RequireLifetime(ConsoleOwnerGameOwnerLifetime expected)
        {
            if (!ReferenceEquals(lifetime, expected) ||
                !ReferenceEquals(lifetime.initialAdmission, this) ||
                !ReferenceEquals(lifetime.initialPeer, actualService) || lifetime.failed ||
                !lifetime.consumed)
                throw new UnauthorizedAccessException("Private game bootstrap lifetime/peer proof differs.");
            actualService.Recheck(); lifetime.selfLease!.Recheck();
        }
        /// <summary>
        /// All reference and counter checks run, and the child must report the official run as
        /// resumed, before runningAttempted is claimed. A failed check therefore does not use up
        /// the single admission.
        /// </summary>
        internal ConsoleOwnerProcessIdentity AdmitRunningOnce(ConsoleOwnerFrozenLaunchPlan plan,
            WindowsConsoleOwnerChild child, ConsoleOwnerGameSessionStore journal)
        {
            RequireLifetime(lifetime);
            if (!ReferenceEquals(lifetime.retainedPlan, plan) ||
                !ReferenceEquals(lifetime.retainedChild, child) ||
                !ReferenceEquals(lifetime.retainedJournal, journal) || lifetime.originalPrepared == null ||
                lifetime.launchAttempted != 1 || lifetime.createInvoked != 1 ||
                plan.Binding != lifetime.binding || plan.Owner != lifetime.selfLease!.Identity)
                throw new UnauthorizedAccessException("Exact retained opaque game plan differs from bootstrap lifetime.");
            child.RequireOfficialGameRun(plan, resumed: true);
            // The journal must show the initial running state for this child's recorded identity,
            // compared against the original prepared receipt.
            ConsoleOwnerGameLaunchAdmissionPolicy.RequireInitialRunning(journal.Read(lifetime.binding),
                lifetime.originalPrepared, ((IConsoleOwnerGameSaveExitChild)child).RecordIdentity());
            if (Interlocked.CompareExchange(ref runningAttempted, 1, 0) != 0)
                throw new InvalidOperationException("Game command bootstrap proof already consumed.");
            return actualService.Identity;
        }
        /// <summary>
        /// For use by the launch transaction between native create being claimed and the child
        /// being stored: the journal must still read Prepared.
        /// </summary>
        internal void RequirePreparedLaunchJournal(ConsoleOwnerGameSessionStore exactJournal,
            ConsoleOwnerFrozenLaunchPlan exactPlan)
        {
            lifetime.RequireLaunchReferences(this, exactPlan, exactJournal);
            if (lifetime.createInvoked != 1 || lifetime.retainedChild != null)
                throw new UnauthorizedAccessException("Original pre-create context differs.");
            lifetime.ReadOwnPhase(ConsoleOwnerGamePhase.Prepared);
        }
        /// <summary>
        /// Requires the exact stored child and a journal in the ChildRecorded phase for that
        /// child's identity.
        /// </summary>
        internal void RequireChildRecordedLaunchJournal(ConsoleOwnerGameSessionStore exactJournal,
            ConsoleOwnerFrozenLaunchPlan exactPlan, WindowsConsoleOwnerChild exactChild)
        {
            lifetime.RequireLaunchReferences(this, exactPlan, exactJournal);
            if (!ReferenceEquals(lifetime.retainedChild, exactChild) || lifetime.createInvoked != 1)
                throw new UnauthorizedAccessException("Actual recorded suspended child differs.");
            lifetime.ReadOwnPhase(ConsoleOwnerGamePhase.ChildRecorded, exactChild.RecordIdentity());
        }
        /// <summary>
        /// Same as the check above, but the journal must be in the ResumeIntent phase.
        /// </summary>
        internal void RequireResumeIntentLaunchJournal(ConsoleOwnerGameSessionStore exactJournal,
            ConsoleOwnerFrozenLaunchPlan exactPlan, WindowsConsoleOwnerChild exactChild)
        {
            lifetime.RequireLaunchReferences(this, exactPlan, exactJournal);
            if (!ReferenceEquals(lifetime.retainedChild, exactChild) || lifetime.createInvoked != 1)
                throw new UnauthorizedAccessException("Actual resume-intent suspended child differs.");
            lifetime.ReadOwnPhase(ConsoleOwnerGamePhase.ResumeIntent, exactChild.RecordIdentity());
        }
        /// <summary>
        /// Valid only when the bootstrap body carries history. The observation is created once, and
        /// the lifetime proof is rechecked both before and after it runs.
        /// </summary>
        internal void RequireHistoricalMetadata()
        {
            RequireLifetime(lifetime);
            if (lifetime.body?.PreparationHistory is not { } history) throw
                ConsoleOwnerPreparationHistoryPolicy.Invalid();
            preparationHistory ??= new PreparationHistoryObservation(this, history);
            preparationHistory.RequireUnchanged(); RequireLifetime(lifetime);
        }
        /// <summary>
        /// Allowed only before any launch step. Every handle opened during the audit goes into
        /// pins, so the whole tree stays pinned until the finally block releases it.
        /// </summary>
        internal void RequireFirstStartPreparationInventory(CancellationToken token)
        {
            var pins = new System.Collections.Generic.List<IDisposable>();
            try
            {
                RecheckPreparationActor(token);
                var paths = lifetime.paths; var files = new ConsoleOwnerPrivateFiles(paths);
                // Only runtime/ConsoleOwners is audited here, together with each of its ancestors
                // up to the root.
                var owners = Path.Combine(paths.RuntimeDirectory, "ConsoleOwners");
                pins.Add(ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory, owners));
                AuditPreparationAncestors(owners, pins, token);
                AuditPreparationDirectory(owners, files, pins, token);
                // At most nine top-level entries are allowed: two lease files and seven named
                // directories. Any other name causes a refusal.
                var roots = PreparationEntries(owners, 9, token);
                foreach (var root in roots)
                {
                    var name = Path.GetFileName(root);
                    // Both lease files must be empty, since minimum and maximum are both zero.
                    if (name is ".generation-stage.lease" or ".generation-acquisition.lease")
                        PinPreparationFile(root, 0, 0, files, pins, token);
                    else if (name is "Admissions" or "GameAdmissions" or "Sessions" or
                        "Archives" or "Payloads" or "Staging" or "Acquisitions")
                        AuditPreparationDirectory(root, files, pins, token);
                    else throw PreparationHeld();
                }
                var gameParent = Path.Combine(owners, "GameAdmissions");
                AuditPreparationDirectory(gameParent, files, pins, token);
                var current = Path.Combine(gameParent, lifetime.bootstrap.AdmissionId.ToString("N"));
                // The admission directory built from the bootstrap's admission id must be exactly
                // the bootstrap store's own directory.
                if (current != lifetime.bootstrap.DirectoryPath) throw PreparationHeld();
                var admissions = PreparationEntries(gameParent, 32, token);
                // Without history, the current admission must be the only entry under
                // GameAdmissions. With history, the history observation checks the extra entries.
                if (lifetime.body!.PreparationHistory == null &&
                    !admissions.SequenceEqual([current], StringComparer.Ordinal)) throw PreparationHeld();
                if (lifetime.body.PreparationHistory != null) RequireHistoricalMetadata();
                AuditPreparationDirectory(current, files, pins, token);
                // Exactly three entries are required. The name check confirms bootstrap.json and
                // the lock file, and pinning selection.json below fails if that third name is
                // missing.
                var currentEntries = PreparationEntries(current, 3, token);
                var names = currentEntries.Select(Path.GetFileName).ToArray();
                ConsoleOwnerGameProfileHoldGuard.RequireAdmissionNames(names);
                if (names.Length != 3 || !names.Contains("bootstrap.json", StringComparer.Ordinal) ||
                    !names.Contains("owner-admission.lock", StringComparer.Ordinal)) throw PreparationHeld();
                // Size bounds are inclusive: selection 2 bytes to 16 KiB, bootstrap 2 bytes to 64
                // KiB, and the lock exactly empty.
                PinPreparationFile(Path.Combine(current, "selection.json"), 2, 16 * 1024,
                    files, pins, token);
                PinPreparationFile(Path.Combine(current, "bootstrap.json"), 2, 64 * 1024,
                    files, pins, token);
                PinPreparationFile(Path.Combine(current, "owner-admission.lock"), 0, 0,
                    files, pins, token);
                // The selection file on disk must still decode to this lifetime's binding.
                if (lifetime.bootstrap.ReadSelection() != lifetime.binding) throw PreparationHeld();
                RecheckPreparationActor(token);
                var sessions = Path.Combine(owners, "Sessions");
                var archives = Path.Combine(owners, "Archives");
                // Missing Sessions or Archives roots yield empty arrays. Each entry that does
                // exist must be named with a canonical id and is itself audited.
                var directSessions = PreparationProfileDirectories(sessions, files, pins, token);
                var directArchives = PreparationProfileDirectories(archives, files, pins, token);
                var profile = lifetime.binding.ProfileId.ToString("N");
                RequirePreparationVacancy(sessions, archives, profile, files, pins, token);
                // Every listing is taken again while all pins are held and must match exactly. The
                // vacancy check runs a second time after these listings.
                RequirePreparationSameEntries(owners, roots, 9, token);
                RequirePreparationSameEntries(gameParent, admissions, 32, token);
                RequirePreparationSameEntries(current, currentEntries, 3, token);
                RequirePreparationSameEntries(sessions, directSessions, 32, token);
                RequirePreparationSameEntries(archives, directArchives, 32, token);
                RequirePreparationVacancy(sessions, archives, profile, files, pins, token);
                RecheckPreparationActor(token);
            }
            catch { lifetime.failed = true; throw; }
            finally { foreach (var pin in pins.AsEnumerable().Reverse()) pin.Dispose(); }
        }
        private void RequirePreparationVacancy(string sessions, string archives,
            string profile, ConsoleOwnerPrivateFiles files,
            System.Collections.Generic.List<IDisposable> pins, CancellationToken token)
        {
            // Without a validated pending history no profile diagnostic is admitted. With a valid
            // history it is an exact empty .lease holder.
            if (lifetime.body!.PreparationHistory == null)
            {
                RequirePreparationAbsent(Path.Combine(sessions, profile));
                RequirePreparationAbsent(Path.Combine(archives, profile));
                return;
            }
            // The history is revalidated before the session directory for this profile is
            // accepted.
            RequireHistoricalMetadata();
            var direct = Path.Combine(sessions, profile);
            AuditPreparationDirectory(direct, files, pins, token);
            var lease = Path.Combine(direct, ".lease");
            if (!PreparationEntries(direct, 1, token).SequenceEqual([lease],
                StringComparer.Ordinal)) throw PreparationHeld();
            PinPreparationFile(lease, 0, 0, files, pins, token);
        }
        /// <summary>
        /// Refuses once any launch state exists, and checks cancellation, proof, authentication,
        /// clock and bootstrap body each time it is called.
        /// </summary>
        private void RecheckPreparationActor(CancellationToken token)
        {
            token.ThrowIfCancellationRequested(); RequireLifetime(lifetime);
            lifetime.RequireAuthenticated();
            if (lifetime.launchAttempted != 0 || lifetime.createInvoked != 0 ||
                lifetime.originalPrepared != null || lifetime.retainedChild != null ||
                lifetime.retainedCommand != null) throw PreparationHeld();
            lifetime.clock!.Remaining(ConsoleOwnerStatusClock.Now());
            lifetime.bootstrap.RequireUnchanged(lifetime.body!, ConsoleOwnerStatusClock.Now());
            token.ThrowIfCancellationRequested();
        }
        /// <summary>
        /// Returns an empty array when the root is missing, so a fresh install with no Sessions or
        /// Archives passes. At most 32 profile directories are allowed.
        /// </summary>
        private string[] PreparationProfileDirectories(string root, ConsoleOwnerPrivateFiles files,
            System.Collections.Generic.List<IDisposable> pins, CancellationToken token)
        {
            if (PreparationAttributes(root) == null) return [];
            AuditPreparationDirectory(root, files, pins, token);
            var entries = PreparationEntries(root, 32, token);
            foreach (var entry in entries)
            {
                ConsoleOwnerGameProfileHoldGuard.RequireCanonicalId(Path.GetFileName(entry));
                AuditPreparationDirectory(entry, files, pins, token);
            }
            return entries;
        }
        /// <summary>
        /// The path must exist as a directory without reparse or device attributes. Its tree is
        /// pinned, and the private-files check runs before and after the stream audit.
        /// </summary>
        private void AuditPreparationDirectory(string path, ConsoleOwnerPrivateFiles files,
            System.Collections.Generic.List<IDisposable> pins, CancellationToken token)
        {
            token.ThrowIfCancellationRequested(); var attributes = PreparationAttributes(path);
            if (attributes is not { } value || !value.HasFlag(FileAttributes.Directory)) throw PreparationHeld();
            pins.Add(ConsoleOwnerFileSafety.PinDirectoryTree(lifetime.paths.RootDirectory, path));
            files.RequireDirectory(path); AuditPreparationDirectoryStream(path, pins);
            files.RequireDirectory(path); token.ThrowIfCancellationRequested();
        }
        /// <summary>
        /// Audits every directory from the root down to the target, inclusive. For example, a
        /// target of root/Runtime/ConsoleOwners gives the parts [Runtime, ConsoleOwners], and the
        /// loop audits root, root/Runtime and root/Runtime/ConsoleOwners. A target equal to the
        /// root gives ".", which is refused.
        /// </summary>
        private void AuditPreparationAncestors(string target,
            System.Collections.Generic.List<IDisposable> pins, CancellationToken token)
        {
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(lifetime.paths.RootDirectory));
            var relativeText = Path.GetRelativePath(root, target);
            var relative = relativeText.Split(Path.DirectorySeparatorChar);
            // Refuses a target outside the root, more than 15 levels deep, or with empty, "." or
            // ".." parts.
            if (Path.IsPathFullyQualified(relativeText) || relative.Length > 15 || relative.Any(part =>
                part is "." or ".." or "")) throw PreparationHeld();
            var cursor = root;
            for (var index = 0; ; index++)
            {
                token.ThrowIfCancellationRequested(); AuditPreparationDirectoryStream(cursor, pins);
                if (index == relative.Length) break;
                cursor = Path.Combine(cursor, relative[index]);
            }
        }
        /// <summary>
        /// The Win32 CreateFileW is bound directly and loaded only from System32, so a directory
        /// can be opened as a handle with explicit flags.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true,
            CharSet = CharSet.Unicode, ExactSpelling = true), DefaultDllImportSearchPaths(
            DllImportSearchPath.System32)]
        private static extern SafeFileHandle PreparationCreateFileW(string path, uint access,
            uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        /// <summary>
        /// Backup semantics are needed to open a directory as a handle. Open-reparse-point opens
        /// any link itself rather than following it. Link checks run before and after the open.
        /// </summary>
        private static void AuditPreparationDirectoryStream(string path,
            System.Collections.Generic.List<IDisposable> pins)
        {
            ConsoleOwnerFileSafety.NoLinks(path); var attributes = PreparationAttributes(path);
            if (attributes is not { } value || !value.HasFlag(FileAttributes.Directory)) throw PreparationHeld();
            var handle = PreparationCreateFileW(ConsoleOwnerWindowsPath.ToExtended(path),
                FileListDirectory | FileIoReadAttributes, FileShareRead | FileShareWrite, IntPtr.Zero,
                OpenExisting, FileFlagBackupSemantics | FileFlagOpenReparsePoint, IntPtr.Zero);
            // The handle joins pins before the validity check, so it is released even when the
            // open failed.
            pins.Add(handle); if (handle.IsInvalid) throw PreparationHeld();
            ConsoleOwnerSessionArchivalPins.RequireNoDirectoryStreams(handle);
            ConsoleOwnerFileSafety.NoLinks(path);
        }
        /// <summary>
        /// FileShare.Read lets others read but not write the file while it stays pinned. For
        /// example, minimum 0 and maximum 0 accept only an empty file.
        /// </summary>
        private static void PinPreparationFile(string path, int minimum, int maximum,
            ConsoleOwnerPrivateFiles files, System.Collections.Generic.List<IDisposable> pins,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested(); var file = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.Read); pins.Add(file);
            files.Verify(file, path); if (file.Length < minimum || file.Length > maximum)
                throw PreparationHeld(); token.ThrowIfCancellationRequested();
        }
        /// <summary>
        /// Reads at most maximum + 1 entries so an oversized directory is caught without listing it
        /// fully. The result is sorted ordinally so later comparisons do not depend on enumeration
        /// order. For example, with a maximum of 3, a fourth entry causes a refusal.
        /// </summary>
        private static string[] PreparationEntries(string root, int maximum, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (PreparationAttributes(root) == null) return [];
            var entries = Directory.EnumerateFileSystemEntries(root).Take(maximum + 1)
                .Order(StringComparer.Ordinal).ToArray();
            if (entries.Length > maximum) throw PreparationHeld();
            foreach (var entry in entries)
            {
                token.ThrowIfCancellationRequested();
                // An entry that vanished after listing, or one that is a reparse point or device,
                // also causes a refusal.
                _ = PreparationAttributes(entry) ?? throw PreparationHeld();
            }
            return entries;
        }
        private static void RequirePreparationSameEntries(string root, string[] expected,
            int maximum, CancellationToken token)
        {
            if (!expected.SequenceEqual(PreparationEntries(root, maximum, token), StringComparer.Ordinal))
                throw PreparationHeld();
        }
        private static void RequirePreparationAbsent(string path)
        {
            if (PreparationAttributes(path) != null) throw PreparationHeld();
        }
        /// <summary>
        /// Missing files or directories return null. Reparse points and devices throw, so callers
        /// never follow or accept them.
        /// </summary>
        private static FileAttributes? PreparationAttributes(string path)
        {
            try
            {
                var attributes = File.GetAttributes(path);
                if (attributes.HasFlag(FileAttributes.ReparsePoint) || attributes.HasFlag(FileAttributes.Device))
                    throw PreparationHeld();
                return attributes;
            }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }
        private static InvalidDataException PreparationHeld() => new(
            "Actual first-start preparation inventory is pending, historical or unavailable.");
        /// <summary>
        /// Runs the full first-start inventory before letting the console configuration admission
        /// check the selected settings. Any failure marks the lifetime failed.
        /// </summary>
        internal void RequireSettingsPreparation(PeldedexPaths exactPaths,
            ResolvedGameAdapterRuntimeProfile selected, CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                RequireLifetime(lifetime);
                if (!ReferenceEquals(exactPaths, lifetime.paths) || lifetime.launchAttempted != 0 ||
                    lifetime.createInvoked != 0 || lifetime.originalPrepared != null ||
                    lifetime.retainedChild != null || lifetime.retainedCommand != null) throw
                    new InvalidDataException("Actual prelaunch settings context is unavailable.");
                RequireFirstStartPreparationInventory(token);
                (lifetime.consoleLaunchAdmission ?? throw new InvalidDataException(
                    "Actual console configuration admission is absent."))
                    .RequireSettingsPreparation(this, selected);
                token.ThrowIfCancellationRequested();
            }
            catch { lifetime.failed = true; throw; }
        }
        /// <summary>
        /// The store must be this lifetime's exact instance with matching binding and root. When a
        /// profile is given, its serialized bytes must equal the bootstrap snapshot byte for byte.
        /// </summary>
        internal void RequireRetainedWorldStore(TerrariaWorldCreationAdmissionStore exactStore,
            ServerProfile? actualProfile = null)
        {
            RequireLifetime(lifetime);
            if (!ReferenceEquals(lifetime.worldCreationStore, exactStore) ||
                exactStore.Binding != lifetime.binding || exactStore.Root != lifetime.paths.RootDirectory ||
                lifetime.clock == null || lifetime.body == null)
                throw new UnauthorizedAccessException("World store is not the exact retained bootstrap lifetime.");
            lifetime.clock.Remaining(ConsoleOwnerStatusClock.Now());
            if (actualProfile == null) return;
            var profile = ConsoleOwnerJson.Write(actualProfile);
            try
            {
                if (!profile.AsSpan().SequenceEqual(lifetime.body.ProfileSnapshot))
                    throw new InvalidDataException("World state profile differs from actual bootstrap selection.");
            }
            finally { CryptographicOperations.ZeroMemory(profile); }
        }
        /// <summary>
        /// Handles and streams are cached by path with ordinal comparison. Repeated
        /// RequireUnchanged calls therefore reuse the same pins and compare against the same opened
        /// files.
        /// </summary>
        private sealed class PreparationHistoryObservation
        {
            private readonly InitialAdmission admission;
            private readonly ConsoleOwnerPreparationHistory history;
            private readonly ConsoleOwnerPrivateFiles files;
            /// <summary>
            /// Once set, every later RequireUnchanged call throws, and the owning lifetime is
            /// marked failed as well.
            /// </summary>
            private bool failed;
            private ConsoleOwnerGameOwnerLifetime Owner => admission.lifetime;
            private readonly System.Collections.Generic.List<IDisposable> pins = [];
            private readonly System.Collections.Generic.Dictionary<string, FileStream> inputs =
                new(StringComparer.Ordinal);
            private readonly System.Collections.Generic.Dictionary<string, SafeFileHandle>
                directories = new(StringComparer.Ordinal);
            internal PreparationHistoryObservation(InitialAdmission admission,
                ConsoleOwnerPreparationHistory history)
            {
                this.admission = admission; this.history = history;
                files = new(admission.lifetime.paths);
            }
            /// <summary>
            /// Checks that the history object is unchanged and valid for this admission and
            /// session. It then pins and inspects each older admission and its archived session.
            /// </summary>
            internal void RequireUnchanged()
            {
                try
                {
                    admission.RequireLifetime(Owner);
                    if (failed || !ReferenceEquals(Owner.body?.PreparationHistory, history)) throw Invalid();
                    Owner.clock!.Remaining(ConsoleOwnerStatusClock.Now());
                    ConsoleOwnerPreparationHistoryPolicy.Validate(history,
                        Owner.bootstrap.AdmissionId, Owner.binding.SessionId);
                    var owners = Path.Combine(Owner.paths.RuntimeDirectory, "ConsoleOwners");
                    var admissions = Path.Combine(owners, "GameAdmissions");
                    var archiveProfile = Path.Combine(owners, "Archives", Owner.binding.ProfileId.ToString("N"));
                    PinDirectory(owners); PinDirectory(Path.Combine(owners, "Archives"));
                    PinDirectory(admissions); PinDirectory(archiveProfile);
                    // GameAdmissions must hold exactly one directory for each history entry plus
                    // the current admission, nothing more or less.
                    RequireEntries(admissions, history.Entries.Select(e => Path.Combine(admissions,
                        e.AdmissionId.ToString("N"))).Append(Owner.bootstrap.DirectoryPath));
                    // The archive profile directory must hold exactly one session directory for
                    // each history entry.
                    RequireEntries(archiveProfile, history.Entries.Select(e => Path.Combine(
                        archiveProfile, e.SessionId.ToString("N"))));
                    foreach (var entry in history.Entries)
                    {
                        admission.RequireLifetime(Owner); Owner.clock!.Remaining(
                            ConsoleOwnerStatusClock.Now());
                        var old = Path.Combine(admissions, entry.AdmissionId.ToString("N"));
                        PinDirectory(old); RequireEntries(old, new[] {
                            "selection.json", "bootstrap.json", "owner-admission.lock" }
                            .Select(n => Path.Combine(old, n)));
                        var selection = ReadPinned(Path.Combine(old, "selection.json"),
                            entry.Selection, FileShare.Read);
                        try
                        {
                            var binding = ConsoleOwnerJson.Read<ConsoleOwnerBinding>(selection, 16 * 1024);
                            ConsoleOwnerJson.Validate(binding);
                            // The old selection must name the entry's own session. Apart from
                            // SessionId, it must equal the current binding exactly.
                            if (binding.SessionId != entry.SessionId ||
                                binding with { SessionId = Owner.binding.SessionId } != Owner.binding)
                                throw Invalid();
                        }
                        finally { CryptographicOperations.ZeroMemory(selection); }
                        CheckPinned(Path.Combine(old, "bootstrap.json"), entry.Bootstrap, FileShare.Read);
                        CheckZero(Path.Combine(old, "owner-admission.lock"));
                        var session = Path.Combine(archiveProfile, entry.SessionId.ToString("N"));
                        // Each archive must be exactly session/attempt/session/receipt.json, with
                        // one entry at each level.
                        PinDirectory(session); var attempt = Path.Combine(session,
                            entry.ArchiveAttemptId.ToString("N"));
                        PinDirectory(attempt); var receipt = Path.Combine(attempt, "session");
                        PinDirectory(receipt); RequireEntries(session, [attempt]);
                        RequireEntries(attempt, [receipt]);
                        var receiptFile = Path.Combine(receipt, "receipt.json");
                        RequireEntries(receipt, [receiptFile]);
                        // The receipt is opened with delete sharing allowed, unlike the admission
                        // files.
                        CheckPinned(receiptFile, entry.Receipt,
                            FileShare.Read | FileShare.Delete);
                    }
                    // Both directory listings are checked again after every entry has been pinned,
                    // so a change made during the walk is detected.
                    RequireEntries(admissions, history.Entries.Select(e => Path.Combine(admissions,
                        e.AdmissionId.ToString("N"))).Append(Owner.bootstrap.DirectoryPath));
                    RequireEntries(archiveProfile, history.Entries.Select(e => Path.Combine(
                        archiveProfile, e.SessionId.ToString("N"))));
                    admission.RequireLifetime(Owner); Owner.clock!.Remaining(ConsoleOwnerStatusClock.Now());
                }
                catch { failed = true; Owner.failed = true; throw; }
            }
            /// <summary>
            /// The first call for a path pins its tree and opens a directory handle. Later calls
            /// reuse the cached handle and refuse it once it is invalid or closed.
            /// </summary>
            private void PinDirectory(string path)
            {
                if (!directories.TryGetValue(path, out var handle))
                {
                    pins.Add(ConsoleOwnerFileSafety.PinDirectoryTree(Owner.paths.RootDirectory, path));
                    handle = PreparationCreateFileW(ConsoleOwnerWindowsPath.ToExtended(path),
                        FileListDirectory | FileIoReadAttributes, FileShareRead | FileShareWrite, IntPtr.Zero,
                        OpenExisting, FileFlagBackupSemantics | FileFlagOpenReparsePoint,
                        IntPtr.Zero);
                    pins.Add(handle); directories.Add(path, handle);
                }
                if (handle.IsInvalid || handle.IsClosed) throw Invalid();
                files.RequireDirectory(path);
                ConsoleOwnerSessionArchivalPins.RequireNoDirectoryStreams(handle);
            }
            /// <summary>
            /// Streams are opened once per path and kept. Each call re-verifies the same stream
            /// against its path.
            /// </summary>
            private FileStream Open(string path, FileShare share)
            {
                if (!inputs.TryGetValue(path, out var stream))
                {
                    stream = new FileStream(path, FileMode.Open, FileAccess.Read, share);
                    pins.Add(stream); inputs.Add(path, stream);
                }
                files.Verify(stream, path); return stream;
            }
            /// <summary>
            /// The file's length must equal the stamp and lie between 2 bytes and 64 KiB, and its
            /// digest must match. The caller owns the returned bytes, and on failure they are
            /// zeroed here.
            /// </summary>
            private byte[] ReadPinned(string path, ConsoleOwnerPreparationFileStamp stamp,
                FileShare share)
            {
                var stream = Open(path, share);
                if (stream.Length != stamp.Length || stamp.Length is < 2 or > 64 * 1024)
                    throw Invalid();
                var bytes = new byte[checked((int)stamp.Length)];
                try
                {
                    stream.Position = 0; stream.ReadExactly(bytes);
                    files.Verify(stream, path);
                    if (stream.Length != stamp.Length ||
                        ConsoleOwnerJson.Digest(bytes) != stamp.Sha256) throw Invalid();
                    return bytes;
                }
                catch { CryptographicOperations.ZeroMemory(bytes); throw; }
            }
            private void CheckPinned(string path, ConsoleOwnerPreparationFileStamp stamp,
                FileShare share) => CryptographicOperations.ZeroMemory(ReadPinned(path, stamp, share));
            private void CheckZero(string path)
            {
                if (Open(path, FileShare.Read).Length != 0) throw Invalid();
            }
            /// <summary>
            /// Lists one more entry than expected, so an extra entry shows up as a mismatch. Every
            /// listed entry is then checked for links.
            /// </summary>
            private static void RequireEntries(string path, IEnumerable<string> expected)
            {
                var same = expected.Order(StringComparer.Ordinal).ToArray();
                var actual = Directory.EnumerateFileSystemEntries(path).Take(same.Length + 1)
                    .Order(StringComparer.Ordinal).ToArray();
                if (!actual.SequenceEqual(same, StringComparer.Ordinal)) throw Invalid();
                foreach (var entry in actual) ConsoleOwnerFileSafety.NoLinks(entry);
            }
            private static InvalidDataException Invalid() => ConsoleOwnerPreparationHistoryPolicy.Invalid();
        }
    }

    /// <summary>
    /// Issued only after a completed D ticket, and stored on the lifetime as normalExitPermit. It
    /// marks that the owner may return normally.
    /// </summary>
    internal sealed class NormalOwnerExitPermit
    {
        private readonly ConsoleOwnerGameOwnerLifetime lifetime;
        private readonly ConsoleOwnerGameCommand.DTicket ticket;
        /// <summary>
        /// consumed is claimed through Interlocked, while failed is a plain flag set when a
        /// retention check fails.
        /// </summary>
        private int consumed; private bool failed;
        private NormalOwnerExitPermit(ConsoleOwnerGameOwnerLifetime lifetime,
            ConsoleOwnerGameCommand.DTicket ticket)
        { this.lifetime = lifetime; this.ticket = ticket; }
        /// <summary>
        /// Refuses when the lifetime already holds a permit. Storing the returned permit is left to
        /// the caller.
        /// </summary>
        internal static NormalOwnerExitPermit Issue(ConsoleOwnerGameOwnerLifetime lifetime,
            ConsoleOwnerGameCommand.DTicket ticket)
        {
            ArgumentNullException.ThrowIfNull(lifetime); ArgumentNullException.ThrowIfNull(ticket);
            lifetime.RequireActualD(ticket); ticket.RequireComplete();
            if (lifetime.normalExitPermit != null) throw new InvalidOperationException(
                "Normal exit permit already retained.");
            return new NormalOwnerExitPermit(lifetime, ticket);
        }
        /// <summary>
        /// Any failure marks this permit failed, so all later checks on it throw.
        /// </summary>
        internal void RequireRetained(ConsoleOwnerGameOwnerLifetime exact)
        {
            try
            {
                if (failed || !ReferenceEquals(lifetime, exact) ||
                    !ReferenceEquals(lifetime.normalExitPermit, this)) throw
                    new UnauthorizedAccessException("Actual normal exit permit differs.");
                lifetime.RequireActualD(ticket); ticket.RequireComplete();
            }
            catch { failed = true; throw; }
        }
        /// <summary>
        /// The single use is claimed before verification, so even a failed verification uses it up.
        /// </summary>
        internal void ConsumeForNormalReturn(ConsoleOwnerGameOwnerLifetime exact)
        {
            if (Interlocked.CompareExchange(ref consumed, 1, 0) != 0)
                throw new InvalidOperationException("Normal owner return cannot be retried.");
            RequireRetained(exact);
        }
    }
}
