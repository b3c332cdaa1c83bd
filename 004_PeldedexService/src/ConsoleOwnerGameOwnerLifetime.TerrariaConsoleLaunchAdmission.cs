/*
 * Prepares and pins the game's launch configuration file for this owner. PopulateAsync runs once.
 * It resolves the current profile's package and requires the console-owner provider, the bound
 * hashes and a verified install. It then materializes settings and builds a fresh and an
 * existing-world candidate from the base document. The world-creation store chooses one candidate,
 * which is published by writing a staged temporary file and renaming it into place, after any
 * previous file has been moved into a per-session backup directory. Each later Require method
 * rechecks the same proof, bootstrap body, profile snapshot, pinned bytes and directory inventory,
 * and any failure sets failed permanently. RetireForD zeroes the retained bytes and releases the
 * pins in fixed ticket steps.
 */
using System.Security.Cryptography;
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Core.Serialization;
using Microsoft.Extensions.Logging.Abstractions;

namespace Peldedex.Service;

internal sealed partial class ConsoleOwnerGameOwnerLifetime
{
    internal sealed class TerrariaConsoleLaunchAdmission
    {
        /// <summary>
        /// Name of the lease file held inside the configuration directory. RequireInventory accepts
        /// it as one of the allowed entries.
        /// </summary>
        private const string LeaseName = ".admission.lease";
        private readonly ConsoleOwnerGameOwnerLifetime lifetime;
        private readonly InitialAdmission proof;
        private ConsoleOwnerPrivateFiles? files;
        private ConsoleOwnerPrivateFiles.FileLease? configLease;
        private IDisposable? configParents, backupParents;
        private FileStream? basePin, derivedPin;
        private TerrariaConfigurationPublicationPin? originalPublicationPin, stagePublicationPin;
        /// <summary>
        /// These byte copies stay in memory for the later comparisons. RetireForD zeroes every copy
        /// that is non-null.
        /// </summary>
        private byte[]? baseBytes, originalBytes, freshCandidate, existingCandidate,
            expectedDerived, retainedDerived;
        private string? configDirectory, basePath, derivedPath, stagePath, backupDirectory, backupPath;
        private ResolvedGameAdapterRuntimeProfile? resolved;
        private TerrariaWorldCreationAdmissionStore.ConfigurationDecision? worldDecision;
        /// <summary>
        /// populationCompleted and stagePublicationConsumed become true only at the end of a
        /// successful population. Later checks require both.
        /// </summary>
        private bool failed, populationCompleted, originalExisted, stagePublicationConsumed;
        private int populationAttempted, publicationAttempted, dRetirementAttempted;

        private TerrariaConsoleLaunchAdmission(ConsoleOwnerGameOwnerLifetime lifetime,
            InitialAdmission proof)
        { this.lifetime = lifetime; this.proof = proof; }

        /// <summary>
        /// The proof is checked before the object is created. Population is a separate call.
        /// </summary>
        internal static TerrariaConsoleLaunchAdmission Reserve(ConsoleOwnerGameOwnerLifetime lifetime,
            InitialAdmission proof)
        { proof.RequireLifetime(lifetime); return new(lifetime, proof); }

        /// <summary>
        /// Every step is bracketed by RequireOriginalContext, and savers is called again after each
        /// later step, so the surrounding checks are rerun between stages.
        /// </summary>
        internal async Task PopulateAsync(GameAdapterRepositoryV2ActivationCoordinator activation,
            HttpsZipBinaryPublicationCoordinator installation, CancellationToken token)
        {
            // Claimed first, so a failed or cancelled population cannot run again on this object.
            if (Interlocked.CompareExchange(ref populationAttempted, 1, 0) != 0)
                throw new InvalidOperationException("Configuration population cannot be retried.");
            try
            {
                RequireOriginalContext(); token.ThrowIfCancellationRequested();
                var paths = lifetime.paths;
                var current = await ReadCurrentProfileAsync(token).ConfigureAwait(false);
                var resolver = new GameAdapterRuntimeProfileResolver(activation);
                resolved = await resolver.ResolveAsync(current, token).ConfigureAwait(false);
                RequireOriginalContext(resolved.Profile);
                // Only a compiled v2 package is accepted.
                var selected = resolved.CompiledPackageV2 ?? throw Invalid();
                GameAdapterPackageV2Codec.ValidateManifestAndThrow(selected.Manifest);
                var consoleOwner = selected.Manifest.Process.ConsoleOwner;
                // The package must declare the console-owner provider with frozen configuration or
                // world, and the game-save stop kind.
                if (consoleOwner == null || consoleOwner.Provider !=
                    GameAdapterConsoleOwnerProvider.TerrariaFrozenConfigurationOrWorld ||
                    selected.Manifest.Process.StopKind != GameAdapterStopKind.GameSaveChoiceV1)
                    throw Invalid();
                var distribution = selected.Manifest.Distribution.HttpsZip;
                ConsoleOwnerFrozenLaunchPlan.RequireOfficialDistribution(
                    selected.Manifest.PackageId, selected.Manifest.PublisherId,
                    selected.SigningKeyId, distribution);
                ConsoleOwnerGameBootstrapPolicy.RequireProfileBinding(resolved.Profile, lifetime.binding);
                // The signing key, envelope, archive and installed inventory hashes must all equal
                // the values bound at bootstrap.
                if (selected.SigningKeyId != lifetime.binding.SigningKeyId ||
                    selected.UnsignedEnvelopeSha256 != lifetime.binding.UnsignedEnvelopeSha256 ||
                    selected.ArchiveSha256 != lifetime.binding.AdapterArchiveSha256 ||
                    ConsoleOwnerFrozenLaunchPlan.InventoryHash(distribution) !=
                    lifetime.binding.InstalledPayloadSha256)
                    throw Invalid();
                await installation.VerifyInstalledForLaunchAsync(resolved.Profile, token)
                    .ConfigureAwait(false);
                RequireOriginalContext(resolved.Profile);
                // Exactly one game-data-directory prerequisite must be declared, and the
                // evaluation must report it satisfied.
                if (selected.Manifest.Prerequisites.Count(p => p.Kind ==
                    GameAdapterPrerequisiteKind.GameDataDirectory) != 1 ||
                    !new GameAdapterV2PrerequisiteEvaluator(paths).Evaluate(
                        resolved, token).IsSatisfied)
                    throw Invalid();
                RequireOriginalContext(resolved.Profile);
                token.ThrowIfCancellationRequested();
                RequireStartupEvidence(proof, resolved);

                var baseDocument = selected.SettingsDocumentsById[
                    consoleOwner.BaseSettingsDocumentId];
                // "{profile-id}" in each relative path is replaced with the profile id before
                // resolving against the root.
                basePath = ResolveConfigurationPath(baseDocument.RelativePath);
                derivedPath = ResolveConfigurationPath(consoleOwner.LaunchConfigRelativePath);
                configDirectory = Path.GetDirectoryName(basePath) ?? throw Invalid();
                // The base document must have exactly one mapping to "worldpath"; Single throws on
                // none or several.
                var worldPath = ResolveConfigurationPath(
                    baseDocument.Mappings.Single(m => m.Destination == "worldpath").SourceValue);
                var savers = SignedSaveWriterGuard.Create(paths, selected,
                    new WindowsUntrackedGameProcessQuery(),
                    [worldPath, configDirectory]);
                savers();
                // The configuration directory's ancestors are created one level at a time, then
                // the whole tree is pinned.
                files = new(paths); EnsureConfigDirectory(configDirectory);
                configParents = ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory, configDirectory);
                RequireInventory();
                // A null lease means the lease file could not be taken, and population stops with
                // an IOException.
                configLease = files.TryLease(Path.Combine(configDirectory, LeaseName))
                    ?? throw new IOException("Private console configuration already retained.");
                // The inventory is checked again after the lease file exists, since it is now one
                // of the allowed entries.
                RequireInventory();
                RequireOriginalContext(resolved.Profile);
                savers();

                token.ThrowIfCancellationRequested();
                await new PackageSettingsMaterializer(paths, resolver)
                    .MaterializeForConsoleOwnerPreparationAsync(proof, current, token)
                    .ConfigureAwait(false);
                RequireOriginalContext(resolved.Profile);
                savers();

                // The base file is opened for reading while others are denied write access, and it
                // stays open until RetireForD.
                basePin = new(basePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                baseBytes = ReadPinned(basePin, basePath);
                var writer = new GameAdapterV2SettingsDocumentWriter(paths, resolver);
                // The base bytes and the declared values produce two candidates: one for an
                // existing world and one for a fresh world.
                var outputs = TerrariaConsoleConfigurationPolicy.Prepare(baseBytes,
                    writer.ResolveFlatDeclaredValues(resolved, baseDocument.Id));
                existingCandidate = outputs.Existing;
                freshCandidate = outputs.Fresh;
                ReadOriginalTarget();
                RequireOriginalContext(resolved.Profile); savers(); token.ThrowIfCancellationRequested();
                RequireStartupEvidence(proof, resolved);
                await lifetime.RetainWorldCreationStateAsync(proof, activation,
                    installation, token).ConfigureAwait(false);
                RequireOriginalContext(resolved.Profile);
                if (lifetime.worldCreationStore is not { } worldStore)
                    throw Invalid();
                // The decision is taken once and chosen once. Choosing fresh while an earlier
                // launch file exists is refused.
                worldDecision = worldStore.TakeConfigurationDecisionOnce(proof);
                var worldMode = worldDecision.ChooseOnce(proof);
                if (worldMode == TerrariaWorldCreationAdmissionStore.ConfigurationMode.Fresh &&
                    originalExisted) throw Invalid();
                expectedDerived = worldMode == TerrariaWorldCreationAdmissionStore.ConfigurationMode.Fresh
                    ? freshCandidate : existingCandidate;
                // Only the chosen candidate is published. If that candidate is missing, population
                // fails.
                if (expectedDerived == null) throw Invalid();
                // Zeroing the unselected candidate minimizes retained private bytes before publish.
                if (worldMode == TerrariaWorldCreationAdmissionStore.ConfigurationMode.Fresh)
                { CryptographicOperations.ZeroMemory(existingCandidate!); existingCandidate = null; }
                else { CryptographicOperations.ZeroMemory(freshCandidate!); freshCandidate = null; }
                // The profile is read and resolved again just before publishing. The package
                // identity must still match the first resolution.
                var publishingProfile = await ReadCurrentProfileAsync(token).ConfigureAwait(false);
                var publishingResolved = await resolver.ResolveAsync(publishingProfile, token).ConfigureAwait(false);
                RequireSameSelection(publishingResolved);
                RequireOriginalContext(publishingResolved.Profile); savers(); token.ThrowIfCancellationRequested();
                worldDecision.RecheckBeforePublication(proof);
                PublishDerivedOnce(expectedDerived, token);
                // Set after the rename, so RequireInventory no longer accepts the stage file's
                // name in the directory.
                stagePublicationConsumed = true;
                RequireOriginalContext(publishingResolved.Profile); savers(); token.ThrowIfCancellationRequested();
                RequirePinnedDocuments();
                worldStore.RequireRecordUnchanged();
                worldDecision.RecheckBeforePublication(proof);
                populationCompleted = true;
            } catch { failed = true; throw; }
        }

        /// <summary>
        /// A missing profile is treated as invalid.
        /// </summary>
        private async Task<ServerProfile> ReadCurrentProfileAsync(CancellationToken token)
        {
            var current = await new ServerProfileStore(lifetime.paths).GetAsync(lifetime.binding.ProfileId,
                token).ConfigureAwait(false) ?? throw Invalid();
            RequireOriginalContext(current); return current;
        }

        /// <summary>
        /// Confirms this object is still the lifetime's admission and nothing has failed, and
        /// rechecks authentication, clock and bootstrap body. With a profile, its serialized bytes
        /// must equal the bootstrap snapshot.
        /// </summary>
        private void RequireOriginalContext(ServerProfile? profile = null)
        {
            proof.RequireLifetime(lifetime);
            if (failed || !ReferenceEquals(lifetime.consoleLaunchAdmission, this))
                throw Invalid();
            lifetime.RequireAuthenticated();
            lifetime.clock!.Remaining(ConsoleOwnerStatusClock.Now());
            lifetime.bootstrap.RequireUnchanged(lifetime.body!,
                ConsoleOwnerStatusClock.Now());
            if (profile == null) return;
            var actual = ConsoleOwnerJson.Write(profile);
            try
            {
                if (!actual.AsSpan().SequenceEqual(lifetime.body!.ProfileSnapshot))
                    throw Invalid();
            }
            finally { CryptographicOperations.ZeroMemory(actual); }
        }

        /// <summary>
        /// Compares the signing key and the envelope and archive hashes against the first
        /// resolution. A missing package on either side is refused.
        /// </summary>
        private void RequireSameSelection(ResolvedGameAdapterRuntimeProfile other)
        {
            var expected = resolved?.CompiledPackageV2; var actual = other.CompiledPackageV2;
            if (expected == null || actual == null ||
                expected.SigningKeyId != actual.SigningKeyId ||
                expected.UnsignedEnvelopeSha256 != actual.UnsignedEnvelopeSha256 ||
                expected.ArchiveSha256 != actual.ArchiveSha256) throw Invalid();
        }

        /// <summary>
        /// Can be used only after a completed population. It rechecks the pinned documents and the
        /// world record.
        /// </summary>
        internal void RequirePinsUnchanged()
        {
            if (failed || !populationCompleted || worldDecision == null) throw Invalid();
            RequirePinnedDocuments();
            lifetime.worldCreationStore!.RequireRecordUnchanged();
        }

        /// <summary>
        /// Rereads both pinned files and compares them with the retained bytes. The derived bytes
        /// must also equal the chosen candidate.
        /// </summary>
        private void RequirePinnedDocuments()
        {
            if (files == null || configLease == null || configParents == null || basePin == null ||
                derivedPin == null || baseBytes == null || retainedDerived == null ||
                expectedDerived == null || configDirectory == null || basePath == null ||
                derivedPath == null) throw Invalid();
            RequireInventory();
            RequireBytes(basePin, basePath, baseBytes); RequireBytes(derivedPin, derivedPath, retainedDerived);
            if (!retainedDerived.AsSpan().SequenceEqual(expectedDerived)) throw Invalid();
            // When an earlier file existed, the backup directory must contain exactly the backup
            // file and the original's pin must still match it.
            if (originalExisted)
            {
                if (backupParents == null || backupDirectory == null || backupPath == null ||
                    originalPublicationPin == null || originalBytes == null)
                    throw Invalid();
                files.RequireDirectory(backupDirectory);
                var backupEntries = Directory.EnumerateFileSystemEntries(backupDirectory)
                    .Take(2).ToArray();
                if (backupEntries.Length != 1 ||
                    !string.Equals(backupEntries[0], backupPath, StringComparison.Ordinal))
                    throw Invalid();
                originalPublicationPin.RequireUnchanged(backupPath);
            }
        }

        /// <summary>
        /// Files over 1 MiB are refused. The stream is verified before and after reading, and the
        /// buffer is zeroed on failure.
        /// </summary>
        private byte[] ReadPinned(FileStream file, string path)
        {
            files!.Verify(file, path); if (file.Length > 1024 * 1024) throw Invalid();
            var bytes = new byte[checked((int)file.Length)];
            try { file.Position = 0; file.ReadExactly(bytes); files.Verify(file, path); return bytes; }
            catch { CryptographicOperations.ZeroMemory(bytes); throw; }
        }
        private void RequireBytes(FileStream file, string path, byte[] expected)
        {
            var actual = ReadPinned(file, path);
            try { if (!actual.AsSpan().SequenceEqual(expected)) throw Invalid(); }
            finally { CryptographicOperations.ZeroMemory(actual); }
        }

        /// <summary>
        /// A directory at the target path is refused. An existing file is captured through a
        /// publication pin and must parse as a flat key-value document.
        /// </summary>
        private void ReadOriginalTarget()
        {
            RequireInventory();
            if (Directory.Exists(derivedPath)) throw Invalid();
            originalExisted = File.Exists(derivedPath);
            if (!originalExisted) return;
            originalPublicationPin = new(lifetime.paths, files!);
            originalBytes = originalPublicationPin.OpenAndCapture(derivedPath!);
            GameAdapterFlatKeyValueDocument.Parse(originalBytes, "previous-derived");
        }

        /// <summary>
        /// Only one publication attempt is allowed. The target must be either unchanged since
        /// capture, or still absent.
        /// </summary>
        private void PublishDerivedOnce(byte[] output, CancellationToken token)
        {
            if (Interlocked.CompareExchange(ref publicationAttempted, 1, 0) != 0)
                throw Invalid();
            RequireOriginalContext(resolved!.Profile); RequireInventory(); token.ThrowIfCancellationRequested();
            if (originalExisted)
            {
                if (originalPublicationPin == null || originalBytes == null) throw Invalid();
                originalPublicationPin.RequireUnchanged(derivedPath!);
            }
            else if (Path.Exists(derivedPath!)) throw Invalid();
            // The stage file uses a unique name in the same configuration directory.
            // RequireInventory accepts that name until publication has been consumed.
            stagePath = Path.Combine(configDirectory!,
                ".derived-" + Guid.NewGuid().ToString("N") + ".tmp");
            files!.WriteNew(stagePath, output, 1024 * 1024);
            stagePublicationPin = new(lifetime.paths, files);
            // The stage file is reopened and compared with the output before it is parsed as a
            // flat key-value document.
            stagePublicationPin.OpenAndValidate(stagePath, output);
            GameAdapterFlatKeyValueDocument.Parse(output, "derived");
            RequireInventory(); RequireOriginalContext(resolved.Profile); token.ThrowIfCancellationRequested();
            if (originalExisted)
            {
                originalPublicationPin!.RequireUnchanged(derivedPath!);
                // The backup directory is created and checked for emptiness only when an earlier
                // file exists.
                ReservePreviousConfigurationBackup();
            }
            else if (Path.Exists(derivedPath!)) throw Invalid();
            RequireOriginalContext(resolved.Profile); token.ThrowIfCancellationRequested();
            worldDecision!.RecheckBeforePublication(proof);
            // The earlier file is moved aside first, so the derived path is vacant when the stage
            // file is renamed onto it.
            if (originalExisted) originalPublicationPin!.RenameNoReplace(backupPath!);
            stagePublicationPin.RenameNoReplace(derivedPath!);
            // The published file is pinned and read back, and it must equal the chosen output
            // exactly.
            derivedPin = stagePublicationPin.AcquireGameReadOnlyPin();
            retainedDerived = ReadPinned(derivedPin, derivedPath!);
            if (!retainedDerived.AsSpan().SequenceEqual(output)) throw Invalid();
        }

        /// <summary>
        /// Builds
        /// Data/State/TerrariaConfigurationBackups/&lt;profile&gt;/&lt;session&gt;/previous.cfg.
        /// The session directory must be empty, so each session keeps only one backup.
        /// </summary>
        private void ReservePreviousConfigurationBackup()
        {
            var paths = lifetime.paths;
            var profileParent = paths.ResolveRootRelative(
                "Data/State/TerrariaConfigurationBackups");
            using (ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory,
                Path.GetDirectoryName(profileParent)))
            {
                files!.EnsureDirectory(profileParent, false);
                var profile = Path.Combine(profileParent, lifetime.binding.ProfileId.ToString("N"));
                files.EnsureDirectory(profile, false);
                backupDirectory = Path.Combine(profile, lifetime.binding.SessionId.ToString("N"));
                files.EnsureDirectory(backupDirectory, true);
                backupParents = ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory,
                    backupDirectory);
                backupPath = Path.Combine(backupDirectory, "previous.cfg");
                if (Directory.EnumerateFileSystemEntries(backupDirectory).Any()) throw Invalid();
            }
        }

        /// <summary>
        /// Creates each ancestor of the configuration directory under the root, pinning the parent
        /// and checking for links around each creation. The directory itself is created last
        /// through the private-files helper.
        /// </summary>
        private void EnsureConfigDirectory(string directory)
        {
            var root = lifetime.paths.RootDirectory;
            var relative = Path.GetRelativePath(root, Path.GetDirectoryName(directory)!)
                .Replace('\\', '/');
            var cursor = root;
            foreach (var part in relative.Split('/'))
            {
                using (ConsoleOwnerFileSafety.PinDirectoryTree(root, cursor))
                {
                    var next = Path.Combine(cursor, part);
                    ConsoleOwnerFileSafety.NoLinks(next); Directory.CreateDirectory(next);
                    ConsoleOwnerFileSafety.NoLinks(next);
                    cursor = next;
                }
            }
            files!.EnsureDirectory(directory, false);
        }

        /// <summary>
        /// Allows at most four entries, all plain files: base, derived, lease and, until
        /// publication, the stage file. Listing five entries detects any excess.
        /// </summary>
        private void RequireInventory()
        {
            files!.RequireDirectory(configDirectory!);
            var entries = Directory.EnumerateFileSystemEntries(configDirectory!)
                .Take(5).ToArray();
            if (entries.Length > 4) throw Invalid();
            foreach (var entry in entries)
            {
                var name = Path.GetFileName(entry);
                if (Directory.Exists(entry) || (name != Path.GetFileName(basePath) &&
                    name != Path.GetFileName(derivedPath) && name != LeaseName &&
                    (stagePublicationConsumed || stagePath == null ||
                     name != Path.GetFileName(stagePath))))
                    throw Invalid();
                ConsoleOwnerFileSafety.NoLinks(entry);
            }
        }

        /// <summary>
        /// The profile id is written in hyphenated form ("D") in configuration paths. Note that
        /// RequireStartupEvidence uses the "N" form for state directories.
        /// </summary>
        private string ResolveConfigurationPath(string relative) => lifetime.paths.ResolveRootRelative(
            relative.Replace("{profile-id}", lifetime.binding.ProfileId.ToString("D"),
                StringComparison.Ordinal));

        private static InvalidDataException Invalid() => new(
            "The retained fixed Terraria configuration admission is unavailable or changed.");

        /// <summary>
        /// Used before plan admission and before the journal is prepared. It requires a completed
        /// population, the same proof, paths and binding instances, and pinned documents unchanged.
        /// </summary>
        internal void RequirePlanPreparation(InitialAdmission exactProof,
            PeldedexPaths exactPaths, ConsoleOwnerBinding exactBinding,
            ServerProfile profile)
        {
            try
            {
                if (!ReferenceEquals(exactProof, proof) || !ReferenceEquals(exactPaths, lifetime.paths) ||
                    !ReferenceEquals(exactBinding, lifetime.binding) || failed ||
                    !populationCompleted || !stagePublicationConsumed ||
                    worldDecision == null || resolved == null)
                    throw Invalid();
                exactProof.RequireLifetime(lifetime);
                RequireOriginalContext(profile);
                ConsoleOwnerGameBootstrapPolicy.RequireProfileBinding(profile, lifetime.binding);
                RequirePinnedDocuments();
                lifetime.worldCreationStore!.RequireRecordUnchanged();
                worldDecision.RecheckBeforePublication(proof);
            }
            catch { failed = true; throw; }
        }

        /// <summary>
        /// In addition to the checks above, the derived path must equal what this package's launch
        /// path resolves to now.
        /// </summary>
        internal void RequirePlanPreparation(InitialAdmission exactProof, PeldedexPaths exactPaths,
            ConsoleOwnerBinding exactBinding, ResolvedGameAdapterRuntimeProfile selected)
        {
            try
            {
                ArgumentNullException.ThrowIfNull(selected);
                RequirePlanPreparation(exactProof, exactPaths, exactBinding, selected.Profile);
                RequireSameSelection(selected);
                var package = selected.CompiledPackageV2 ?? throw Invalid();
                GameAdapterPackageV2Codec.ValidateManifestAndThrow(package.Manifest);
                var owner = package.Manifest.Process.ConsoleOwner;
                if (owner == null || owner.Provider != GameAdapterConsoleOwnerProvider.
                        TerrariaFrozenConfigurationOrWorld ||
                    package.Manifest.Process.StopKind != GameAdapterStopKind.GameSaveChoiceV1 ||
                    !string.Equals(derivedPath, exactPaths.ResolveRootRelative(
                        owner.LaunchConfigRelativePath.Replace("{profile-id}",
                            exactBinding.ProfileId.ToString("D"), StringComparison.Ordinal)),
                        StringComparison.Ordinal))
                    throw Invalid();
            }
            catch { failed = true; throw; }
        }

        /// <summary>
        /// Uses the profile from the original resolution.
        /// </summary>
        internal void RequireBeforeJournalPreparation(InitialAdmission exactInitial,
            PeldedexPaths exactPaths, ConsoleOwnerBinding exactBinding)
        {
            var profile = resolved?.Profile ?? throw Invalid();
            RequirePlanPreparation(exactInitial, exactPaths, exactBinding, profile);
        }

        /// <summary>
        /// Shared by the three launch-step checks. It needs a completed and published population,
        /// then rechecks the pins and the world record.
        /// </summary>
        private void RequireExecutionPins(InitialAdmission exactInitial)
        {
            if (!ReferenceEquals(exactInitial, proof) ||
                !ReferenceEquals(lifetime.consoleLaunchAdmission, this) ||
                failed || !populationCompleted || !stagePublicationConsumed ||
                worldDecision == null) throw Invalid();
            exactInitial.RequireLifetime(lifetime); RequirePinsUnchanged();
        }

        /// <summary>
        /// The world decision then runs its own recheck for the pre-create step, given the journal
        /// and plan.
        /// </summary>
        internal void RequireBeforeNativeCreate(InitialAdmission exactInitial,
            ConsoleOwnerGameSessionStore exactJournal, ConsoleOwnerFrozenLaunchPlan exactPlan)
        {
            try
            {
                RequireExecutionPins(exactInitial); RequireStartupEvidence(exactInitial, resolved!);
                worldDecision!.RecheckBeforeCreate(exactInitial, exactJournal, exactPlan);
            }
            catch { failed = true; throw; }
        }

        /// <summary>
        /// As above, with the world decision's recheck for the resume-intent step and the child.
        /// </summary>
        internal void RequireBeforeResumeIntent(InitialAdmission exactInitial,
            ConsoleOwnerGameSessionStore exactJournal, ConsoleOwnerFrozenLaunchPlan exactPlan,
            WindowsConsoleOwnerChild exactChild)
        {
            try
            {
                RequireExecutionPins(exactInitial); RequireStartupEvidence(exactInitial, resolved!);
                worldDecision!.RecheckBeforeResumeIntent(exactInitial, exactJournal, exactPlan, exactChild);
            }
            catch { failed = true; throw; }
        }

        /// <summary>
        /// As above, with the world decision's recheck just before native resume.
        /// </summary>
        internal void RequireBeforeNativeResume(InitialAdmission exactInitial,
            ConsoleOwnerGameSessionStore exactJournal, ConsoleOwnerFrozenLaunchPlan exactPlan,
            WindowsConsoleOwnerChild exactChild)
        {
            try
            {
                RequireExecutionPins(exactInitial); RequireStartupEvidence(exactInitial, resolved!);
                worldDecision!.RecheckBeforeResume(exactInitial, exactJournal, exactPlan, exactChild);
            }
            catch { failed = true; throw; }
        }

        /// <summary>
        /// Valid only while population is under way: it has been claimed but not yet completed.
        /// </summary>
        internal void RequireSettingsPreparation(InitialAdmission exactInitial,
            ResolvedGameAdapterRuntimeProfile selected)
        {
            try
            {
                if (!ReferenceEquals(exactInitial, proof) || populationAttempted != 1 || populationCompleted)
                    throw Invalid();
                RequireOriginalContext(selected.Profile); RequireSameSelection(selected);
                var package = selected.CompiledPackageV2 ?? throw Invalid();
                GameAdapterPackageV2Codec.ValidateManifestAndThrow(package.Manifest);
                if (package.Manifest.Process.StopKind != GameAdapterStopKind.GameSaveChoiceV1 ||
                    package.Manifest.Process.ConsoleOwner is not { Provider:
                        GameAdapterConsoleOwnerProvider.TerrariaFrozenConfigurationOrWorld }) throw Invalid();
                var distribution = package.Manifest.Distribution.HttpsZip;
                ConsoleOwnerFrozenLaunchPlan.RequireOfficialDistribution(
                    package.Manifest.PackageId, package.Manifest.PublisherId,
                    package.SigningKeyId, distribution);
                ConsoleOwnerGameBootstrapPolicy.RequireProfileBinding(selected.Profile, lifetime.binding);
                if (ConsoleOwnerFrozenLaunchPlan.InventoryHash(distribution) !=
                    lifetime.binding.InstalledPayloadSha256) throw Invalid();
                RequireStartupEvidence(exactInitial, selected);
                RequireOriginalContext(selected.Profile);
            }
            catch { failed = true; throw; }
        }

        /// <summary>
        /// Requires the runtime state to show the profile stopped, each save root to be a portable
        /// directory without incomplete backup transactions, and no install journal for the
        /// profile. It also requires no pending permanent removal across the profile's directories.
        /// </summary>
        private void RequireStartupEvidence(InitialAdmission exactInitial,
            ResolvedGameAdapterRuntimeProfile selected)
        {
            try
            {
                if (!ReferenceEquals(exactInitial, proof) ||
                    !ReferenceEquals(lifetime.consoleLaunchAdmission, this))
                    throw Invalid();
                exactInitial.RequireLifetime(lifetime); RequireOriginalContext(selected.Profile);
                RequireSameSelection(selected);
                var paths = lifetime.paths; var profile = lifetime.binding.ProfileId;
                var package = selected.CompiledPackageV2 ?? throw Invalid();
                ConsoleOwnerGameBootstrapPolicy.RequireProfileBinding(selected.Profile, lifetime.binding);
                RequireRuntimeStartupEvidence(paths, profile);
                foreach (var saveRoot in package.Manifest.SaveData.Roots)
                {
                    if (saveRoot.Provider != GameAdapterSaveProviderKind.PortableDirectory)
                        throw Invalid();
                    var root = paths.ResolveRootRelative(saveRoot.RelativePath.Replace(
                        "{profile-id}", profile.ToString("D"), StringComparison.Ordinal));
                    var parent = Path.GetDirectoryName(root) ?? throw Invalid();
                    using var parentPins = ConsoleOwnerStartupEvidenceReader.PinExistingParents(paths, parent);
                    _ = ConsoleOwnerStartupEvidenceReader.DirectoryEntries(paths, parent, 4096);
                    var store = PortableDirectorySaveBackupStore.CreateRecoveryStore(paths,
                        package, saveRoot.Id);
                    // Before each save root is checked, its parent directory's existing ancestors
                    // are pinned and the parent is listed with a limit of 4096 entries.
                    if (store.HasIncompleteTransactions(profile)) throw Invalid();
                }
                var installJournal = paths.ResolveRootRelative(
                    $"Data/State/Installations/HttpsZip/{profile:N}/journal.json");
                var journalBytes = ConsoleOwnerStartupEvidenceReader.ReadOptional(paths,
                    installJournal, 1024 * 1024);
                // Any install journal counts as interrupted install evidence. Its bytes are zeroed
                // before refusing.
                if (journalBytes != null)
                {
                    CryptographicOperations.ZeroMemory(journalBytes);
                    throw Invalid();
                }
                string Root(string value) => paths.ResolveRootRelative(value);
                var roots = new[]
                {
                    paths.GetProfilePath(profile), paths.GetServerRuntimeStatePath(profile),
                    paths.GetGamePackageInstallationStatePath(profile), paths.GetPlayerActivityPath(profile),
                    Root($"Data/Servers/{profile:D}"),
                    Root($"Data/Backups/Servers/{profile:D}"),
                    Root($"Logs/Servers/{profile:D}"),
                    Root($"Logs/Installations/{profile:D}"),
                    Root(package.Manifest.Distribution.InstallDirectoryRelativePath),
                    Root($"Data/State/Installations/HttpsZip/{profile:N}"),
                    Root($"Data/State/TerrariaWorldCreation/{profile:N}"),
                    Root($"Data/State/TerrariaConfigurationBackups/{profile:N}"),
                    Root($"Runtime/ConsoleOwners/Sessions/{profile:N}")
                };
                // The removal check receives every directory belonging to this profile.
                new PermanentGameRemovalTransaction(paths, new ServerCatalogStore(paths),
                    null, NullLogger<CoreKeeperSupervisor>.Instance, null)
                    .RequireNoPendingForProfile(profile, roots);
                RequireOriginalContext(selected.Profile);
            }
            catch { failed = true; throw; }
        }

        /// <summary>
        /// Accepts the stage pin, or the original pin only when an earlier file existed.
        /// </summary>
        internal void RequireDHelperReference(TerrariaConfigurationPublicationPin helper)
        {
            if (!ReferenceEquals(stagePublicationPin, helper) &&
                (!originalExisted || !ReferenceEquals(originalPublicationPin, helper)))
                throw new UnauthorizedAccessException(
                    "Actual retained D publication helper differs.");
        }

        /// <summary>
        /// The steps run in fixed order: zero secrets, close the base pin, retire the stage pin,
        /// retire the previous pin, release the directory pins, then the lease. Each step is begun
        /// and completed on the ticket, and any failure refuses the ticket.
        /// </summary>
        internal void RetireForD(ConsoleOwnerGameCommand.DTicket ticket)
        {
            ticket.RequireConfiguration(this); if (Interlocked.CompareExchange(
                ref dRetirementAttempted, 1, 0) != 0) throw new InvalidOperationException(
                    "Configuration retirement cannot repeat.");
            try
            {
                ticket.BeginStep(ConsoleOwnerGameCommand.DStep.ConfigurationSecrets);
                foreach (var bytes in new[] { baseBytes, originalBytes, freshCandidate,
                    existingCandidate, expectedDerived, retainedDerived })
                    if (bytes != null) CryptographicOperations.ZeroMemory(bytes);
                (stagePublicationPin ?? throw Invalid()).ZeroForD(ticket);
                if (originalExisted)
                    (originalPublicationPin ?? throw Invalid()).ZeroForD(ticket);
                ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.ConfigurationSecrets);
                ticket.BeginStep(ConsoleOwnerGameCommand.DStep.BaseConfigurationPin);
                if (basePin == null) throw Invalid();
                // Disposal must leave the stream unreadable, or retirement is refused.
                basePin.Dispose(); if (basePin.CanRead) throw Invalid();
                ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.BaseConfigurationPin);
                ticket.BeginStep(ConsoleOwnerGameCommand.DStep.StagePublicationPins);
                stagePublicationPin.RetireForD(ticket);
                // The derived pin is expected to be closed once the stage pin is retired.
                if (derivedPin == null || derivedPin.CanRead) throw Invalid();
                ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.StagePublicationPins);
                ticket.BeginStep(ConsoleOwnerGameCommand.DStep.PreviousPublicationPins);
                // When no earlier file existed, no previous pin, bytes or backup pins may have
                // been created.
                if (originalExisted) originalPublicationPin!.RetireForD(ticket);
                else if (originalPublicationPin != null || originalBytes != null || backupParents != null)
                    throw Invalid();
                ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.PreviousPublicationPins);
                ticket.BeginStep(ConsoleOwnerGameCommand.DStep.ConfigurationParents);
                if (configParents == null) throw Invalid();
                backupParents?.Dispose(); configParents.Dispose();
                ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.ConfigurationParents);
                ticket.BeginStep(ConsoleOwnerGameCommand.DStep.ConfigurationLease);
                if (configLease == null) throw Invalid();
                configLease.Dispose(); if (configLease.File.CanRead) throw Invalid();
                ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.ConfigurationLease);
            }
            catch { ticket.Refuse(); failed = true; throw; }
        }
    }
}
