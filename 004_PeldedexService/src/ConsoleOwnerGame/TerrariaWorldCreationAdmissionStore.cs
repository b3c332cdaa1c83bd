/*
 * Binds one console-owner profile to a single Terraria world target and keeps that binding
 * checkable until launch. Reserve checks the admission and root, then PopulateAsync resolves the
 * signed adapter package, matches it against the binding, and derives the world paths from its
 * settings mappings. It then leases a per-profile state directory, reads or writes a
 * DPAPI-protected intent record, observes the world file and evaluates a creation decision.
 * TakeConfigurationDecisionOnce hands out a single ConfigurationDecision whose ChooseOnce and
 * Recheck methods re-verify the record, the writer guard and the target at later launch stages.
 * Any failed step sets the shared failed flag, which blocks every later check, and RetireForD
 * releases the pins, parents and lease in that order.
 */
using System.Security.Cryptography;
using System.Text;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service.Backups;
using Peldedex.Service.ConsoleOwner;
using Peldedex.Service.Games;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Packages;
using Peldedex.Service.Supervisor;

namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>
/// Instances come only from Reserve, because the constructor is private; every path, handle and
/// decision field stays null until PopulateAsync fills it.
/// </summary>
internal sealed class TerrariaWorldCreationAdmissionStore
{
    private readonly ConsoleOwnerGameOwnerLifetime lifetime;
    private readonly ConsoleOwnerGameOwnerLifetime.InitialAdmission admission;
    private readonly PeldedexPaths paths;
    /// <summary>
    /// Assigned in PopulateAsync; RequireRecordUnchanged refuses while it is null.
    /// </summary>
    private ConsoleOwnerPrivateFiles files;
    /// <summary>
    /// Lease on the ".lease" file in the state directory; a null result from TryLease makes
    /// population throw instead of sharing the directory.
    /// </summary>
    private ConsoleOwnerPrivateFiles.FileLease lease;
    /// <summary>
    /// Pin on the directory tree from the root down to the world directory, kept past PopulateAsync
    /// and released only by RetireForD.
    /// </summary>
    private IDisposable worldParents;
    /// <summary>
    /// Read handle opened with FileShare.Read, so while it is held, other opens that ask for write
    /// access to the record fail.
    /// </summary>
    private FileStream recordPin;
    /// <summary>
    /// Opened lazily by ObserveTarget the first time the world file exists, with ReadWrite and
    /// Delete sharing so it does not block other writers; it stays null if the file was never seen.
    /// </summary>
    private FileStream observedWorld;
    private TerrariaWorldCreationTarget target;
    private TerrariaWorldCreationRecord record;
    private string stateDirectory;
    private string recordPath;
    /// <summary>
    /// Set by every catch block in the class; once true, RequireRecordUnchanged,
    /// RequireConfigurationDecision and RequireExecutionWorld all throw.
    /// </summary>
    private bool failed;
    /// <summary>
    /// These four ints are one-shot flags moved from 0 to 1 by Interlocked.CompareExchange and
    /// never reset, so a failed attempt also uses up its single try.
    /// </summary>
    private int populationAttempted;
    private int dRetirementAttempted;
    private int configurationDecisionAttempted;
    private int configurationDecisionIssued;
    /// <summary>
    /// Becomes true only on the last line of a PopulateAsync that passed every check.
    /// </summary>
    private bool populationCompleted;
    /// <summary>
    /// Stays null until evaluation; Held throws before assignment, so a stored value is never Held.
    /// </summary>
    private TerrariaWorldCreationDecision? originalDecision;
    /// <summary>
    /// Assigned early in PopulateAsync before the provider checks, so a non-null value alone does
    /// not show that population succeeded.
    /// </summary>
    private CompiledGameAdapterPackageV2 selectedPackage;

    /// <summary>
    /// Releases the world pins, then the world parents, then the lease, each inside a ticket step.
    /// A failure refuses the ticket and marks the store failed, and the flag allows only one
    /// attempt.
    /// </summary>
    internal void RetireForD(ConsoleOwnerGameCommand.DTicket ticket)
    {
        ticket.RequireWorld(this);
        if (Interlocked.CompareExchange(ref dRetirementAttempted, 1, 0) != 0)
            throw new InvalidOperationException("World pin retirement cannot repeat.");
        try
        {
            ticket.BeginStep(ConsoleOwnerGameCommand.DStep.WorldPins);
            if (recordPin is null) throw new InvalidDataException("Actual world record pin absent.");
            // observedWorld may be null when no world file was ever observed, hence the
            // null-conditional.
            observedWorld?.Dispose(); recordPin.Dispose();
            // A disposed FileStream reports CanRead as false, so this confirms that both handles
            // are really closed.
            if (recordPin.CanRead || observedWorld?.CanRead == true) throw new InvalidDataException("Managed world pin retirement incomplete.");
            ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.WorldPins);
            ticket.BeginStep(ConsoleOwnerGameCommand.DStep.WorldParents);
            if (worldParents is null) throw new InvalidDataException("Actual world parents absent.");
            worldParents.Dispose();
            ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.WorldParents);
            ticket.BeginStep(ConsoleOwnerGameCommand.DStep.WorldLease);
            if (lease is null) throw new InvalidDataException("Actual world lease absent.");
            lease.Dispose();
            if (lease.File.CanRead) throw new InvalidDataException("Managed world lease retirement incomplete.");
            ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.WorldLease);
        }
        catch { ticket.Refuse(); failed = true; throw; }
    }

    /// <summary>
    /// The attempted flag is set before any check, so a failing call cannot be retried. Issue also
    /// requires that flag, so a decision can only be issued through this method.
    /// </summary>
    internal ConfigurationDecision TakeConfigurationDecisionOnce(
        ConsoleOwnerGameOwnerLifetime.InitialAdmission exactProof)
    {
        if (Interlocked.CompareExchange(ref configurationDecisionAttempted, 1, 0) != 0)
            throw new InvalidOperationException("Original world configuration decision cannot be replayed.");
        try
        {
            RequireConfigurationDecision(exactProof);
            return ConfigurationDecision.Issue(this, exactProof);
        }
        catch { failed = true; throw; }
    }

    /// <summary>
    /// Repeats the population checks against the current disk state. ReserveCreation requires an
    /// empty world root, a record still in CreationReserved and no prior profile evidence. Every
    /// other stored decision requires an existing non-empty world file.
    /// </summary>
    private void RequireConfigurationDecision(
        ConsoleOwnerGameOwnerLifetime.InitialAdmission exactProof)
    {
        if (!ReferenceEquals(exactProof, admission) || !populationCompleted || failed
            || selectedPackage is null || target is null)
            throw new UnauthorizedAccessException("Exact successful retained world population absent.");
        exactProof.RequireRetainedWorldStore(this);
        RequireRecordUnchanged();
        // Builds the writer guard for the resolved world root and invokes the returned action at
        // once, the same way PopulateAsync calls safety().
        SignedSaveWriterGuard.Create(paths, selectedPackage,
            new WindowsUntrackedGameProcessQuery(), new[] {
                paths.ResolveRootRelative(target.WorldRootRelativePath) })();
        // May open observedWorld if the world file has appeared since population.
        TerrariaWorldTargetObservation current = ObserveTarget();
        if (current != (originalDecision == TerrariaWorldCreationDecision.ReserveCreation
            ? TerrariaWorldTargetObservation.AbsentEmptyRoot
            : TerrariaWorldTargetObservation.ExistingRegularWorld)
            || (originalDecision == TerrariaWorldCreationDecision.ReserveCreation
                && (record.Phase != TerrariaWorldCreationPhase.CreationReserved
                    || HasPriorProfileEvidence(selectedPackage))))
            throw new InvalidDataException("Original world configuration target changed.");
    }

    internal ConsoleOwnerBinding Binding { get; }
    internal string Root => paths.RootDirectory;
    /// <summary>
    /// Only stores the constructor arguments; all other state is filled by PopulateAsync.
    /// </summary>
    private TerrariaWorldCreationAdmissionStore(ConsoleOwnerGameOwnerLifetime lifetime,
        ConsoleOwnerGameOwnerLifetime.InitialAdmission admission, PeldedexPaths paths, ConsoleOwnerBinding binding)
        { this.lifetime = lifetime; this.admission = admission; this.paths = paths; Binding = binding; }

    /// <summary>
    /// Validates the admission against the lifetime and the binding before anything is constructed.
    /// </summary>
    internal static TerrariaWorldCreationAdmissionStore Reserve(
        ConsoleOwnerGameOwnerLifetime lifetime, ConsoleOwnerGameOwnerLifetime.InitialAdmission admission,
        PeldedexPaths paths, ConsoleOwnerBinding binding)
    {
        admission.RequireLifetime(lifetime); ConsoleOwnerJson.Validate(binding);
        // Plain string inequality, so a root that differs only in case or a trailing separator is
        // rejected.
        if (binding.Root != paths.RootDirectory) throw new InvalidDataException("World store root differs.");
        return new(lifetime, admission, paths, binding);
    }

    /// <summary>
    /// Runs once. Each later stage re-asserts the admission, calls the safety guard and honours
    /// cancellation, so the world target is checked on three occasions before populationCompleted
    /// is set.
    /// </summary>
    internal async Task PopulateAsync(GameAdapterRepositoryV2ActivationCoordinator activation,
        HttpsZipBinaryPublicationCoordinator installation, CancellationToken token)
    {
        if (Interlocked.CompareExchange(ref populationAttempted, 1, 0) != 0)
            throw new InvalidOperationException("World store population cannot be retried.");
        try
        {
            admission.RequireLifetime(lifetime); admission.RequireRetainedWorldStore(this);
            token.ThrowIfCancellationRequested();
            // A missing profile becomes InvalidDataException rather than a null further on.
            var profile = await new ServerProfileStore(paths).GetAsync(Binding.ProfileId,
                token).ConfigureAwait(false)
                ?? throw new InvalidDataException("Selected world profile unavailable.");
            // The admission is checked again now that the concrete profile is known.
            admission.RequireRetainedWorldStore(this, profile);
            ResolvedGameAdapterRuntimeProfile resolved = await
                new GameAdapterRuntimeProfileResolver(activation).ResolveAsync(profile,
                    token).ConfigureAwait(false);
            CompiledGameAdapterPackageV2 compiled = resolved.CompiledPackageV2 ?? throw
                new InvalidDataException("Signed world provider unavailable.");
            GameAdapterPackageV2Codec.ValidateManifestAndThrow(compiled.Manifest);
            selectedPackage = compiled;
            // The null-forgiving operator only silences the compiler; the null case is rejected on
            // the next line.
            GameAdapterConsoleOwnerDefinition owner = compiled.Manifest.Process.ConsoleOwner!;
            if (owner is null || owner.Provider != GameAdapterConsoleOwnerProviderKind.TerrariaOfficial1458 ||
                compiled.Manifest.Process.StopKind != GameAdapterStopKind.ConsoleCommand)
                throw new InvalidDataException("Fixed world provider selection unavailable.");
            GameAdapterHttpsZipDistributionDefinition distribution = compiled.Manifest.Distribution.HttpsZip!;
            ConsoleOwnerFrozenLaunchPlan.RequireOfficialDistribution(compiled.Manifest.PackageId,
                compiled.Manifest.PublisherId, compiled.SigningKeyId, distribution);
            ConsoleOwnerGameBootstrapPolicy.RequireProfileBinding(resolved.Profile, Binding);
            // The signing key, unsigned envelope hash, archive hash and inventory hash of the
            // distribution must all equal the values frozen in the binding.
            if (compiled.SigningKeyId != Binding.SigningKeyId
                || compiled.UnsignedEnvelopeSha256 != Binding.UnsignedEnvelopeSha256
                || compiled.ArchiveSha256 != Binding.AdapterArchiveSha256
                || ConsoleOwnerFrozenLaunchPlan.InventoryHash(distribution) != Binding.InstalledPayloadSha256)
                throw new InvalidDataException("Exact signed world provider identity differs.");
            // The installed payload is verified only after the package identity has matched the
            // binding.
            await installation.VerifyInstalledForLaunchAsync(resolved.Profile, token).ConfigureAwait(false);
            admission.RequireRetainedWorldStore(this, resolved.Profile);
            // The dictionary indexer throws KeyNotFoundException when the base settings document
            // id is absent.
            GameAdapterSettingsDocumentDefinition document = compiled.SettingsDocumentsById[owner.BaseSettingsDocumentId];
            // Single throws unless exactly one mapping has the destination key. The {profile-id}
            // token is replaced by the profile GUID in 36-character hyphenated "D" form.
            string Mapping(string key) => document.Mappings.Single(m => m.Destination == key)
                .SourceValue.Replace("{profile-id}", Binding.ProfileId.ToString("D"), StringComparison.Ordinal);
            target = new(Binding.ProfileId, Mapping("worldpath"), Mapping("world"),
                Binding.InstalledPayloadSha256, Binding.AdapterArchiveSha256);
            // The target is validated before any of its paths are resolved or created.
            TerrariaWorldCreationPolicy.ValidateTarget(target);
            string worldPath = paths.ResolveRootRelative(target.WorldRootRelativePath);
            Action safety = SignedSaveWriterGuard.Create(paths, compiled,
                new WindowsUntrackedGameProcessQuery(), new[] { worldPath });
            // First guard call, made before any directory or file is created.
            safety();
            token.ThrowIfCancellationRequested();
            files = new(paths);
            string fixedParent = paths.ResolveRootRelative("Data/State/TerrariaWorldCreation");
            // With using var, the pin on the parent of the fixed directory lasts until
            // PopulateAsync returns, covering the directory creation below.
            using var fixedParents = ConsoleOwnerFileSafety.PinDirectoryTree(
                paths.RootDirectory, Path.GetDirectoryName(fixedParent)!);
            files.EnsureDirectory(fixedParent);
            // The state directory name is the profile GUID in "N" form, which is 32 hex digits
            // with no hyphens.
            stateDirectory = Path.Combine(fixedParent, Binding.ProfileId.ToString("N"));
            files.EnsureDirectory(stateDirectory);
            lease = files.TryLease(Path.Combine(stateDirectory, ".lease")) ?? throw
                new IOException("World state already retained.");
            recordPath = Path.Combine(stateDirectory, "initialization.v1.dpapi");
            // The inventory is checked before the record is read, so unexpected leftovers stop
            // population.
            RequireInventory();
            TerrariaWorldRecordState recordState = File.Exists(recordPath)
                ? TerrariaWorldRecordState.Present : TerrariaWorldRecordState.Absent;
            if (recordState == TerrariaWorldRecordState.Present) record = ReadRecord();
            // Links are refused before EnsureWorldDirectory creates anything along the world path.
            ConsoleOwnerFileSafety.NoLinks(worldPath);
            EnsureWorldDirectory(target.WorldRootRelativePath);
            worldParents = ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory, worldPath);
            TerrariaWorldTargetObservation before = ObserveTarget();
            // Evidence is gathered from the save, session and backup locations before evaluation.
            bool hasProfileEvidence = HasPriorProfileEvidence(compiled);
            TerrariaWorldCreationDecision decision = TerrariaWorldCreationPolicy.Evaluate(target,
                recordState, record, before, hasProfileEvidence);
            // No record is written for Held, so the same state is evaluated again on the next
            // start.
            if (decision == TerrariaWorldCreationDecision.Held)
                throw new InvalidDataException("World state requires explicit recovery; nothing was recreated.");
            originalDecision = decision;
            admission.RequireRetainedWorldStore(this, resolved.Profile);
            // Second guard pass. The target must still match the observation taken before
            // evaluation.
            safety(); token.ThrowIfCancellationRequested();
            if (ObserveTarget() != before) throw new InvalidDataException("World target changed before intent publication.");
            // Repeats the evidence check only for a first world, so evidence that appeared after
            // evaluation blocks the record from being written.
            if (recordState == TerrariaWorldRecordState.Absent && before == TerrariaWorldTargetObservation.AbsentEmptyRoot
                && HasPriorProfileEvidence(compiled)) throw new InvalidDataException("Prior profile evidence appeared before first-world intent.");
            // An existing record is never rewritten. Only a missing record is created, with phase
            // CreationReserved for a new world and ExistingObserved for an existing one.
            if (recordState == TerrariaWorldRecordState.Absent)
            {
                // Each new record gets a fresh random Guid.
                record = TerrariaWorldCreationPolicy.CreateRecord(target, Guid.NewGuid(),
                    decision == TerrariaWorldCreationDecision.ReserveCreation
                        ? TerrariaWorldCreationPhase.CreationReserved : TerrariaWorldCreationPhase.ExistingObserved);
                // WriteRecordNew reads the record back and compares it before returning.
                WriteRecordNew(record);
            }
            // The record file exists at this point, either read earlier or just written, so
            // FileMode.Open does not fail for a missing file.
            recordPin = new(recordPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            files.Verify(recordPin, recordPath);
            // Runs after recordPin is assigned, because RequireRecordUnchanged refuses when any
            // retained handle is null.
            RequireRecordUnchanged();
            admission.RequireRetainedWorldStore(this, resolved.Profile);
            safety(); token.ThrowIfCancellationRequested();
            // Third guard pass. The target must still equal the first observation.
            if (ObserveTarget() != before) throw new InvalidDataException("World target changed during intent publication.");
            populationCompleted = true;
        }
        catch { failed = true; throw; }
    }

    /// <summary>
    /// Single-use token that ties a configuration choice to one admission proof and to the record
    /// as it stood when the token was issued.
    /// </summary>
    internal sealed class ConfigurationDecision
    {
        private readonly TerrariaWorldCreationAdmissionStore store;
        private readonly ConsoleOwnerGameOwnerLifetime.InitialAdmission proof;
        private readonly TerrariaWorldCreationRecord original;
        /// <summary>
        /// Moves from 0 to 1 only in ChooseOnce; the Recheck methods require that it is already 1.
        /// </summary>
        private int consumed;
        private ConfigurationDecision(TerrariaWorldCreationAdmissionStore store,
            ConsoleOwnerGameOwnerLifetime.InitialAdmission proof)
        {
            this.store = store;
            this.proof = proof;
            original = store.record;
        }

        /// <summary>
        /// Callable only by TakeConfigurationDecisionOnce in practice, since it needs
        /// configurationDecisionAttempted set to 1. The issued flag allows one token per store.
        /// </summary>
        internal static ConfigurationDecision Issue(
            TerrariaWorldCreationAdmissionStore store,
            ConsoleOwnerGameOwnerLifetime.InitialAdmission proof)
        {
            store.RequireConfigurationDecision(proof);
            if (store.configurationDecisionAttempted != 1 ||
                Interlocked.CompareExchange(ref store.configurationDecisionIssued, 1, 0) != 0)
                throw new InvalidDataException("World configuration decision unclaimed or already issued.");
            return new(store, proof);
        }

        /// <summary>
        /// Consumes the token once. ReserveCreation maps to OriginalFreshSmall, and any other
        /// stored decision maps to ExistingWorld.
        /// </summary>
        internal TerrariaWorldCreationAdmissionStore.ConfigurationMode ChooseOnce(
            ConsoleOwnerGameOwnerLifetime.InitialAdmission exactProof)
        {
            if (Interlocked.CompareExchange(ref consumed, 1, 0) != 0)
                throw new InvalidOperationException("World configuration decision already consumed.");
            try
            {
                if (!ReferenceEquals(exactProof, proof))
                    throw new UnauthorizedAccessException("World configuration proof differs.");
                store.RequireConfigurationDecision(exactProof);
                if (store.record != original)
                    throw new InvalidDataException("Original world attempt changed.");
                return store.originalDecision == TerrariaWorldCreationDecision.ReserveCreation
                    ? TerrariaWorldCreationAdmissionStore.ConfigurationMode.OriginalFreshSmall
                    : TerrariaWorldCreationAdmissionStore.ConfigurationMode.ExistingWorld;
            }
            catch { store.failed = true; throw; }
        }

        /// <summary>
        /// Does not consume anything, so it can run repeatedly, but only after ChooseOnce has run.
        /// </summary>
        internal void RecheckBeforePublication(ConsoleOwnerGameOwnerLifetime.InitialAdmission exactProof)
        {
            try
            {
                if (Volatile.Read(ref consumed) != 1 || !ReferenceEquals(exactProof, proof))
                    throw new UnauthorizedAccessException("Original consumed world configuration proof absent or different.");
                store.RequireConfigurationDecision(exactProof);
                if (store.record != original)
                    throw new InvalidDataException("Original world attempt changed.");
            }
            catch { store.failed = true; throw; }
        }

        /// <summary>
        /// A lighter gate that checks consumption, proof identity and the record, without the disk
        /// checks.
        /// </summary>
        private void RequireConsumedOriginal(ConsoleOwnerGameOwnerLifetime.InitialAdmission exactProof)
        {
            if (Volatile.Read(ref consumed) != 1 || !ReferenceEquals(exactProof, proof) || store.record != original)
                throw new UnauthorizedAccessException("Exact consumed original world decision differs.");
        }

        /// <summary>
        /// The journal check runs both before and after the guard and world check, so a journal
        /// change made during those checks is also caught.
        /// </summary>
        internal void RecheckBeforeCreate(
            ConsoleOwnerGameOwnerLifetime.InitialAdmission exactProof,
            ConsoleOwnerGameSessionStore exactJournal,
            ConsoleOwnerFrozenLaunchPlan exactPlan)
        {
            try
            {
                RequireConsumedOriginal(exactProof);
                exactProof.RequirePreparedLaunchJournal(exactJournal, exactPlan);
                SignedSaveWriterGuard.Create(store.paths, store.selectedPackage,
                    new WindowsUntrackedGameProcessQuery(), new[] {
                        store.paths.ResolveRootRelative(store.target.WorldRootRelativePath) })();
                store.RequireExecutionWorld(exactProof);
                exactProof.RequirePreparedLaunchJournal(exactJournal, exactPlan);
            }
            catch { store.failed = true; throw; }
        }

        /// <summary>
        /// Adds the requirement that the child process is the sole official writer and is still
        /// suspended.
        /// </summary>
        internal void RecheckBeforeResumeIntent(
            ConsoleOwnerGameOwnerLifetime.InitialAdmission exactProof,
            ConsoleOwnerGameSessionStore exactJournal,
            ConsoleOwnerFrozenLaunchPlan exactPlan,
            WindowsConsoleOwnerChild exactChild)
        {
            try
            {
                RequireConsumedOriginal(exactProof);
                exactProof.RequireChildRecordedLaunchJournal(exactJournal, exactPlan, exactChild);
                exactChild.RequireSoleOfficialSuspendedWriter(exactPlan);
                store.RequireExecutionWorld(exactProof);
                exactProof.RequireChildRecordedLaunchJournal(exactJournal, exactPlan, exactChild);
            }
            catch { store.failed = true; throw; }
        }

        /// <summary>
        /// The same sequence as RecheckBeforeResumeIntent, but against a journal that has already
        /// recorded the resume intent.
        /// </summary>
        internal void RecheckBeforeResume(
            ConsoleOwnerGameOwnerLifetime.InitialAdmission exactProof,
            ConsoleOwnerGameSessionStore exactJournal,
            ConsoleOwnerFrozenLaunchPlan exactPlan,
            WindowsConsoleOwnerChild exactChild)
        {
            try
            {
                RequireConsumedOriginal(exactProof);
                exactProof.RequireResumeIntentLaunchJournal(exactJournal, exactPlan, exactChild);
                exactChild.RequireSoleOfficialSuspendedWriter(exactPlan);
                store.RequireExecutionWorld(exactProof);
                exactProof.RequireResumeIntentLaunchJournal(exactJournal, exactPlan, exactChild);
            }
            catch { store.failed = true; throw; }
        }
    }

    internal enum ConfigurationMode { OriginalFreshSmall, ExistingWorld }

    internal void RequireRecordUnchanged()
    {
        // Every retained handle must exist, and the decision must not be Held. A store that never
        // finished population, or that failed, cannot pass here.
        if (failed || files is null || record is null || recordPath is null || lease is null || worldParents is null || recordPin is null || originalDecision is null or TerrariaWorldCreationDecision.Held) throw new InvalidDataException("Retained world record unavailable.");
        // Checks the inventory, checks that the pinned handle still matches the record path, then
        // decrypts the file again and compares it with the retained record.
        RequireInventory(); files.Verify(recordPin, recordPath); if (ReadRecord() != record) throw new InvalidDataException("Retained world intent changed.");
    }

    /// <summary>
    /// Only ".lease" and "initialization.v1.dpapi" may exist, and neither may be a directory.
    /// Take(4) bounds the enumeration. For example, a third entry gives a length of 3 and throws,
    /// while an empty directory passes.
    /// </summary>
    private void RequireInventory()
    {
        files.RequireDirectory(stateDirectory);
        string[] entries = Directory.EnumerateFileSystemEntries(stateDirectory).Take(4).ToArray();
        if (entries.Length > 2 || entries.Any(path => Path.GetFileName(path) is not ".lease"
            and not "initialization.v1.dpapi" || Directory.Exists(path))) throw new InvalidDataException("Unknown or interrupted world state was preserved.");
        // Each entry is checked for links, including the lease file.
        foreach (string path in entries) ConsoleOwnerFileSafety.NoLinks(path);
    }

    /// <summary>
    /// Reads at most 16 KiB, unprotects it under the current-user scope with the derived entropy,
    /// then parses at most 8192 bytes and validates the result. Both buffers are zeroed, and
    /// plainBytes may still be null if Unprotect throws.
    /// </summary>
    private TerrariaWorldCreationRecord ReadRecord()
    {
        byte[] protectedBytes = files.ReadPrivate(recordPath, 16 * 1024), plainBytes = null!;
        try { plainBytes = ProtectedData.Unprotect(protectedBytes, Entropy(), DataProtectionScope.CurrentUser); var decoded = ConsoleOwnerJson.Read<TerrariaWorldCreationRecord>(plainBytes, 8192); TerrariaWorldCreationPolicy.ValidateRecord(decoded); return decoded; }
        finally { if (plainBytes is not null) CryptographicOperations.ZeroMemory(plainBytes); CryptographicOperations.ZeroMemory(protectedBytes); }
    }
    /// <summary>
    /// Writes only when the file is absent, through WriteNew. It confirms the stored bytes match
    /// byte for byte, then decrypts them again and compares the parsed record.
    /// </summary>
    private void WriteRecordNew(TerrariaWorldCreationRecord value)
    {
        byte[] plainBytes = ConsoleOwnerJson.Write(value);
        try
        {
            // The 8192-byte limit matches the parse limit in ReadRecord, so a record that was
            // written can always be read back.
            if (plainBytes.Length > 8192) throw new InvalidDataException("World record bound exceeded.");
            byte[] protectedBytes = ProtectedData.Protect(plainBytes, Entropy(), DataProtectionScope.CurrentUser);
            try { files.WriteNew(recordPath, protectedBytes, 16 * 1024); byte[] read = files.ReadPrivate(recordPath, 16 * 1024); try { if (!protectedBytes.AsSpan().SequenceEqual(read)) throw new InvalidDataException("World intent readback differs."); } finally { CryptographicOperations.ZeroMemory(read); } if (ReadRecord() != value) throw new InvalidDataException("World intent canonical readback differs."); }
            finally { CryptographicOperations.ZeroMemory(protectedBytes); }
        }
        finally { CryptographicOperations.ZeroMemory(plainBytes); }
    }
    /// <summary>
    /// SHA-256 of a label, the root and the profile id, separated by NUL characters. A record
    /// copied to another root or profile fails to unprotect.
    /// </summary>
    private byte[] Entropy() => SHA256.HashData(Encoding.UTF8.GetBytes(
        "Peldedex.Terraria.WorldCreation.v1\0" + paths.RootDirectory + "\0" + Binding.ProfileId.ToString("D")));
    /// <summary>
    /// A directory at the world path gives Unavailable, and so does a zero-length file. A non-empty
    /// file gives ExistingRegularWorld. With no file, any entry in the world root gives
    /// AbsentNonemptyRoot and an empty root gives AbsentEmptyRoot.
    /// </summary>
    private TerrariaWorldTargetObservation ObserveTarget()
    {
        string worldFile = paths.ResolveRootRelative(target.WorldFileRelativePath), root = paths.ResolveRootRelative(target.WorldRootRelativePath);
        ConsoleOwnerFileSafety.NoLinks(worldFile); if (Directory.Exists(worldFile)) return TerrariaWorldTargetObservation.Unavailable;
        // The handle is opened once and reused, and Verify checks that it still refers to the file
        // at worldFile before its length is read.
        if (File.Exists(worldFile)) { observedWorld ??= new(worldFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); ConsoleOwnerPinnedFile.Verify(observedWorld, worldFile); return observedWorld.Length > 0 ? TerrariaWorldTargetObservation.ExistingRegularWorld : TerrariaWorldTargetObservation.Unavailable; }
        // Throws DirectoryNotFoundException if the root is missing; PopulateAsync creates it
        // before the first observation.
        return Directory.EnumerateFileSystemEntries(root).Take(1).Any() ? TerrariaWorldTargetObservation.AbsentNonemptyRoot : TerrariaWorldTargetObservation.AbsentEmptyRoot;
    }

    /// <summary>
    /// Any one of three locations counts as evidence: the save directory from the second launch
    /// argument, the runtime session directory and the backup directory.
    /// </summary>
    private bool HasPriorProfileEvidence(CompiledGameAdapterPackageV2 package)
    {
        // Pin the exact effective relative spelling used by this reservation,
        // not merely the profile's factory default substitution.
        string exactSaveDirectory = package.Manifest.Launch.Arguments[1].Value
            .Replace("{profile-id}", Binding.ProfileId.ToString("D"), StringComparison.Ordinal);
        return HasAny(paths.ResolveRootRelative(exactSaveDirectory))
            || HasAny(Path.Combine(paths.RuntimeDirectory, "ConsoleOwners", "Sessions", Binding.ProfileId.ToString("N")))
            || HasAny(paths.ResolveRootRelative($"Data/Backups/Servers/{Binding.ProfileId:D}"));
    }
    /// <summary>
    /// A file counts as evidence; a directory counts only if it has at least one entry; a missing
    /// path gives false.
    /// </summary>
    private static bool HasAny(string path) { ConsoleOwnerFileSafety.NoLinks(path); return File.Exists(path) || (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Take(1).Any()); }
    /// <summary>
    /// Creates the path one '/' segment at a time, pinning the parent tree for each step and
    /// checking for links before and after creation. For example, "A/B" pins the root and creates
    /// A, then pins A and creates B.
    /// </summary>
    private void EnsureWorldDirectory(string relative)
    {
        string current = paths.RootDirectory;
        foreach (string segment in relative.Split('/'))
        {
            using var pinnedParent = ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory, current);
            string next = Path.Combine(current, segment);
            ConsoleOwnerFileSafety.NoLinks(next); Directory.CreateDirectory(next); ConsoleOwnerFileSafety.NoLinks(next); current = next;
        }
    }
    /// <summary>
    /// Uses the same preconditions as RequireConfigurationDecision, then hands the decision, record
    /// phase and current observation to the execution policy.
    /// </summary>
    private void RequireExecutionWorld(ConsoleOwnerGameOwnerLifetime.InitialAdmission exactProof)
    {
        if (!ReferenceEquals(exactProof, admission) || !populationCompleted || failed || selectedPackage is null || target is null)
            throw new UnauthorizedAccessException("Exact retained original world population absent.");
        exactProof.RequireRetainedWorldStore(this);
        RequireRecordUnchanged();
        TerrariaWorldExecutionPolicy.RequireOriginalTarget(
            originalDecision, record.Phase, ObserveTarget(),
            originalDecision == TerrariaWorldCreationDecision.ReserveCreation
                && HasPriorNonSessionEvidence());
    }

    /// <summary>
    /// Called only for ReserveCreation, because the &amp;&amp; in RequireExecutionWorld
    /// short-circuits for other decisions.
    /// </summary>
    private bool HasPriorNonSessionEvidence()
    {
        // This deliberately omits the runtime session directory, whose current
        // contents may be the very normal writer handoff under test.
        string exactSaveDirectory = selectedPackage.Manifest.Launch.Arguments[1].Value
            .Replace("{profile-id}", Binding.ProfileId.ToString("D"), StringComparison.Ordinal);
        return HasAny(paths.ResolveRootRelative(exactSaveDirectory))
            || HasAny(paths.ResolveRootRelative($"Data/Backups/Servers/{Binding.ProfileId:D}"));
    }
}
