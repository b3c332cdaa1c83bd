/*
 * Publishes a downloaded, staged HTTPS ZIP distribution into a server profile's live game
 * directory as a journaled directory swap, and recovers any swap that was interrupted. Publishing
 * writes a journal, moves the old live root aside, moves the staged payload into place, writes the
 * installed.json receipt, marks the journal committed, and then removes the old generation, the
 * staging files and the journal. Recovery reads a leftover journal and either finishes the commit,
 * finishes the rollback, or rolls the swap back. While a journal exists, the read-only checks
 * (gallery state, launch, staging, removal) report attention or refuse. One single-permit
 * semaphore serializes publishing and recovery, and _recovery holds the profile for the whole
 * transaction.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Serialization;
using Peldedex.Core.Runtime;
using Microsoft.Extensions.Logging;
using Peldedex.Service.Backups;
using Peldedex.Service.Firewall;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Supervisor;
namespace Peldedex.Service.Packages;
/// <summary>
/// Journal and receipt reads are capped at MaximumStateBytes (16 MiB), and _gate lets only one
/// publish or recovery run at a time in this instance.
/// </summary>
internal sealed class HttpsZipBinaryPublicationCoordinator
{private readonly PeldedexPaths _paths;private readonly ServerProfileStore _profiles;private readonly ServerRuntimeStateStore _runtimeStates;private readonly GameAdapterRuntimeProfileResolver _resolver;private readonly SavePublicationRecoveryState _recovery;private readonly ILogger<HttpsZipBinaryPublicationCoordinator> _logger;private readonly AtomicJsonStore _json;private readonly IUntrackedGameProcessQuery _processes;private readonly SemaphoreSlim _gate;private const int MaximumStateBytes=16*1024*1024;
/// <summary>
/// A null processQuery falls back to WindowsUntrackedGameProcessQuery; the gate starts with one
/// free permit.
/// </summary>
public HttpsZipBinaryPublicationCoordinator(PeldedexPaths paths,ServerProfileStore profiles,ServerRuntimeStateStore runtime,GameAdapterRuntimeProfileResolver resolver,SavePublicationRecoveryState recovery,ILogger<HttpsZipBinaryPublicationCoordinator> logger,IUntrackedGameProcessQuery processQuery=null){_paths=paths;_profiles=profiles;_runtimeStates=runtime;_resolver=resolver;_recovery=recovery;_logger=logger;_json=new();_processes=processQuery??new WindowsUntrackedGameProcessQuery();_gate=new(1,1);}
/// <summary>
/// Awaited with each phase name in order: "prepared", "old-moved", "new-moved", "published",
/// "receipt-written", "committed". A null hook makes Point a no-op. An exception thrown here after
/// "prepared" leaves the journal on disk, so the profile stays held until recovery runs.
/// </summary>
internal Func<string,Task> Checkpoint{get;set;}
/// <summary>
/// The id is formatted with "N" (32 hex digits, no hyphens), so the folder name has no separators;
/// the journal and the receipt both live in this directory.
/// </summary>
internal string StateDirectory(Guid id)=>_paths.ResolveRootRelative($"Data/State/Installations/HttpsZip/{id:N}");
/// <summary>
/// Static so that callers holding only root paths can locate a profile's journal.
/// </summary>
internal static string GetJournalPath(PeldedexPaths rootPaths,Guid id)=>rootPaths.ResolveRootRelative($"Data/State/Installations/HttpsZip/{id:N}/journal.json");
internal string JournalPath(Guid id)=>GetJournalPath(_paths,id);
internal string ReceiptPath(Guid id)=>Path.Combine(StateDirectory(id),"installed.json");
/// <summary>
/// Only profiles for this package with no install copy count, and Take(2) is enough to tell none,
/// exactly one, or several apart. With no receipt and no live directory, the check passes through
/// allowAbsent and reports NotInstalled. The server does not have to be stopped for this query. The
/// listed exception types become NeedsAttention; any other type propagates.
/// </summary>
internal async Task<HttpsZipGalleryInventory> GetGalleryInventoryAsync(string packageId,CancellationToken token){var matches=(await _profiles.ListAsync(token).ConfigureAwait(false)).Where(a=>a.Package.PackageId==packageId&&a.InstallCopy==null).Take(2).ToArray();if(matches.Length==0)return new(GamePackageInstallationState.NotInstalled,null);if(matches.Length!=1)return new(GamePackageInstallationState.NeedsAttention,null);var profile=matches[0];try{_recovery.EnsureAvailable(profile.Id);if(Path.Exists(JournalPath(profile.Id)))return new(GamePackageInstallationState.NeedsAttention,null);var resolved=await ResolveUnchangedAsync(profile,token,false).ConfigureAwait(false);RequireHttps(resolved);var receipt=await ReadReceiptAsync(profile,token).ConfigureAwait(false);await VerifyGenerationAsync(Live(resolved),receipt,false,receipt is null,token).ConfigureAwait(false);return new(receipt is null?GamePackageInstallationState.NotInstalled:GamePackageInstallationState.Installed,receipt?.PackageVersion);}catch(Exception exception) when(exception is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or JsonException or ServerStatusValidationException){return new(GamePackageInstallationState.NeedsAttention,null);}}
/// <summary>
/// The receipt must match the current manifest's distribution version, archive hash and signed file
/// inventory, so a changed adapter revision blocks launch until the distribution is reinstalled.
/// The live tree is then checked strictly against the receipt, with an absent tree not allowed.
/// </summary>
internal async Task VerifyInstalledForLaunchAsync(ServerProfile expected,CancellationToken token){_recovery.EnsureAvailable(expected.Id);if(Path.Exists(JournalPath(expected.Id)))throw new InvalidDataException("Binary publication recovery must finish before this server can start.");var current=await ResolveUnchangedAsync(expected,token,false).ConfigureAwait(false);var zip=RequireHttps(current).Manifest.Distribution.HttpsZip;var receipt=await ReadReceiptAsync(expected,token).ConfigureAwait(false)?? throw new InvalidDataException("Install the exact owned official distribution before starting this server.");if(receipt.DistributionVersion!=zip.Version||receipt.DistributionSha256!=zip.ArchiveSha256||!GameAdapterHttpsZipInventory.Matches(zip,receipt.Files))throw new InvalidDataException("Update the official distribution before starting this adapter revision.");await VerifyGenerationAsync(Live(current),receipt,false,false,token).ConfigureAwait(false);}
/// <summary>
/// The receipt is read again after verification; a null at that point throws the same install
/// message.
/// </summary>
internal async Task<IReadOnlyList<GameAdapterHttpsZipFileDefinition>> GetVerifiedFilesForBuiltServerAsync(ServerProfile expected,CancellationToken token){await VerifyInstalledForLaunchAsync(expected,token).ConfigureAwait(false);return(await ReadReceiptAsync(expected,token).ConfigureAwait(false)??throw new InvalidDataException("Install the exact owned official distribution before starting this server.")).Files;}
/// <summary>
/// The state directory may hold only installed.json, as a regular file (compared ignoring case). A
/// journal, a subdirectory or any other name refuses removal; a missing directory passes.
/// </summary>
internal async Task VerifyForRemovalAsync(ServerProfile expected,CancellationToken token){await EnsureCanStageAsync(expected,token,false).ConfigureAwait(false);var directory=StateDirectory(expected.Id);Safe(directory);if(!Directory.Exists(directory))return;foreach(var entry in Directory.EnumerateFileSystemEntries(directory)){Safe(entry);if(!string.Equals(entry,ReceiptPath(expected.Id),StringComparison.OrdinalIgnoreCase)||!File.Exists(entry))throw new InvalidDataException("Unknown binary ownership state was retained; permanent removal was refused.");}}
/// <summary>
/// The public overload always verifies the live tree.
/// </summary>
internal Task EnsureCanStageAsync(ServerProfile expected,CancellationToken token)=>EnsureCanStageAsync(expected,token,true);
/// <summary>
/// Staging requires a stopped server and no journal. With verifyLive false and a built-server
/// manifest, it returns before checking the download directory against the receipt.
/// </summary>
private async Task EnsureCanStageAsync(ServerProfile expected,CancellationToken token,bool verifyLive){_recovery.EnsureAvailable(expected.Id);if(Path.Exists(JournalPath(expected.Id)))throw new InvalidDataException("Binary publication recovery must finish before downloading another generation.");var resolved=await ResolveUnchangedAsync(expected,token).ConfigureAwait(false);var package=RequireHttps(resolved);if(!verifyLive&&GameAdapterBuiltServerFolder.IsBuilt(package.Manifest))return;var receipt=await ReadReceiptAsync(expected,token).ConfigureAwait(false);await VerifyGenerationAsync(Live(resolved),receipt,false,receipt is null,token).ConfigureAwait(false);}
/// <summary>
/// The staged payload must carry the same package id, unsigned envelope hash, package archive hash
/// and distribution archive hash as the resolved package. The previous receipt and the live tree
/// are verified before the journal is built. The journal records schema 1, a fresh transaction id,
/// the profile hash, the stage id, whether a live root existed, phase Prepared, the previous
/// receipt, the next receipt built from the staged file list, the install copy and the built flag.
/// </summary>
internal async Task PublishAsync(ServerProfile expected,HttpsZipStagedPayload staged,CancellationToken token){await _gate.WaitAsync(token).ConfigureAwait(false);try{_recovery.EnsureAvailable(expected.Id);if(Path.Exists(JournalPath(expected.Id)))throw new InvalidDataException("An interrupted binary publication requires recovery before another installation.");var resolved=await ResolveUnchangedAsync(expected,token).ConfigureAwait(false);var package=RequireHttps(resolved);if(staged.PackageId!=package.Manifest.PackageId||staged.PackageUnsignedEnvelopeSha256!=package.UnsignedEnvelopeSha256||staged.PackageArchiveSha256!=package.ArchiveSha256||staged.ArchiveSha256!=package.Manifest.Distribution.HttpsZip.ArchiveSha256)throw new InvalidDataException("The staged distribution no longer matches the exact installed adapter/profile snapshot.");await staged.VerifyAsync(token).ConfigureAwait(false);var previous=await ReadReceiptAsync(expected,token).ConfigureAwait(false);var root=Live(resolved);await VerifyGenerationAsync(root,previous,false,previous is null,token).ConfigureAwait(false);var stageId=ValidateStage(staged);var journal=new HttpsZipPublicationJournal(1,expected.Id,package.Manifest.PackageId,Guid.NewGuid(),ProfileHash(resolved.Profile),stageId,Directory.Exists(root),HttpsZipPublicationPhase.Prepared,previous,Receipt(resolved,staged.Files),resolved.Profile.InstallCopy,GameAdapterBuiltServerFolder.IsBuilt(package.Manifest));
// The result is discarded; this call throws if the stored profile changed or the server started
// during the awaits above.
await ResolveUnchangedAsync(expected,token).ConfigureAwait(false);
// Stage retention is set before the journal is written so that the payload outlives a crash. Each
// move is preceded by writing the journal and re-checking it with GuardJournalAsync. The staged
// tree is verified again just before it moves. From Published onward, CancellationToken.None keeps
// cancellation from stopping the swap midway. The receipt is written only after the new live tree
// matches Next. On failure, the hold is kept if the journal exists; otherwise retention is
// released.
EnsureStopped(resolved);staged.RetainForRecovery();await WriteAsync(JournalPath(expected.Id),journal,token).ConfigureAwait(false);_recovery.HoldBinary(expected.Id);await Point("prepared").ConfigureAwait(false);await GuardJournalAsync(journal,token).ConfigureAwait(false);if(journal.HadRoot)Move(root,Previous(journal));await Point("old-moved").ConfigureAwait(false);await GuardJournalAsync(journal,token).ConfigureAwait(false);await staged.VerifyAsync(token).ConfigureAwait(false);Move(staged.PayloadDirectory,root);await Point("new-moved").ConfigureAwait(false);journal=journal with{Phase=HttpsZipPublicationPhase.Published};await WriteAsync(JournalPath(expected.Id),journal,CancellationToken.None).ConfigureAwait(false);await Point("published").ConfigureAwait(false);await GuardJournalAsync(journal,CancellationToken.None).ConfigureAwait(false);await VerifyGenerationAsync(root,journal.Next,false,false,CancellationToken.None).ConfigureAwait(false);await WriteAsync(ReceiptPath(expected.Id),journal.Next,CancellationToken.None).ConfigureAwait(false);await Point("receipt-written").ConfigureAwait(false);journal=journal with{Phase=HttpsZipPublicationPhase.Committed};await WriteAsync(JournalPath(expected.Id),journal,CancellationToken.None).ConfigureAwait(false);await Point("committed").ConfigureAwait(false);await CompleteCommittedAsync(journal,CancellationToken.None).ConfigureAwait(false);staged.ReleaseRecoveryRetention();await ReleaseAsync(expected.Id,CancellationToken.None).ConfigureAwait(false);}catch{if(Path.Exists(JournalPath(expected.Id)))_recovery.HoldBinary(expected.Id);else staged.ReleaseRecoveryRetention();throw;}finally{_gate.Release();}}
/// <summary>
/// Visits profiles that use the HttpsZip provider or still have a journal. A failure of a listed
/// type holds the profile, logs only the exception type name, and records the hold in runtime
/// state; if saving that state fails, this is also only logged. Other exception types end the loop.
/// </summary>
internal async Task RecoverAsync(CancellationToken token){var profiles=await _profiles.ListAsync(token).ConfigureAwait(false);foreach(var profile in profiles){token.ThrowIfCancellationRequested();if(profile.Package.Distribution.Provider==DistributionProvider.HttpsZip||Path.Exists(JournalPath(profile.Id))){try{await RecoverProfileAsync(profile,token).ConfigureAwait(false);}catch(Exception exception) when(exception is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or JsonException or ServerStatusValidationException){_recovery.HoldBinary(profile.Id);_logger.LogError("Binary publication recovery held profile {ProfileId}; category {FailureCategory}; all generations retained",profile.Id,exception.GetType().Name);try{var status=await _runtimeStates.GetAsync(profile.Id,token).ConfigureAwait(false)??ServerStatus.Stopped(profile.Id);await _runtimeStates.SaveAsync(_recovery.Present(status),token).ConfigureAwait(false);}catch(Exception cleanup) when(SavePublicationRecoveryState.IsProfileStateFailure(cleanup)){_logger.LogError("Binary recovery hold persistence unavailable for profile {ProfileId}; existing runtime bytes retained",profile.Id);}}}}}
/// <summary>
/// Resolution here skips the stopped check, but GuardJournalAsync enforces it before any mutation.
/// With no journal, the live tree is checked against the receipt and the hold is released.
/// Otherwise, Committed finishes the commit, RolledBack finishes cleanup, and Prepared or Published
/// roll back, even when the new tree is already live.
/// </summary>
internal async Task RecoverProfileAsync(ServerProfile expected,CancellationToken token){await _gate.WaitAsync(token).ConfigureAwait(false);try{var resolved=await ResolveUnchangedAsync(expected,token,false).ConfigureAwait(false);RequireHttps(resolved);new Peldedex.Service.ConsoleOwnerGame.ConsoleOwnerGameProfileHoldGuard(_paths).RequireExternalMutation(resolved,token);var journal=await ReadAsync<HttpsZipPublicationJournal>(JournalPath(expected.Id),token).ConfigureAwait(false);if(journal is null){var receipt=await ReadReceiptAsync(expected,token).ConfigureAwait(false);await VerifyGenerationAsync(Live(resolved),receipt,false,receipt is null,token).ConfigureAwait(false);await ReleaseAsync(expected.Id,token).ConfigureAwait(false);return;}_recovery.HoldBinary(expected.Id);await GuardJournalAsync(journal,token).ConfigureAwait(false);if(journal.Phase==HttpsZipPublicationPhase.Committed)await CompleteCommittedAsync(journal,token).ConfigureAwait(false);else if(journal.Phase==HttpsZipPublicationPhase.RolledBack)await CompleteRolledBackAsync(journal,token).ConfigureAwait(false);else await RollBackAsync(journal,token).ConfigureAwait(false);await ReleaseAsync(expected.Id,token).ConfigureAwait(false);}finally{_gate.Release();}}
/// <summary>
/// Returns null when installed.json is absent. A receipt naming another profile or package throws
/// before being checked against retained signed metadata.
/// </summary>
internal async Task<HttpsZipInstalledReceipt> ReadReceiptAsync(ServerProfile profile,CancellationToken token){var receipt=await ReadAsync<HttpsZipInstalledReceipt>(ReceiptPath(profile.Id),token).ConfigureAwait(false);if(receipt is not null){if(receipt.ProfileId!=profile.Id||receipt.PackageId!=profile.Package.PackageId)throw new InvalidDataException("The binary ownership receipt belongs to a different profile/package.");await VerifyReceiptAsync(receipt,token).ConfigureAwait(false);}return receipt;}
/// <summary>
/// Each path must be a directory if it exists. When live and stage both exist, the new payload
/// never moved, so live must be the old root with no previous copy. When only live exists, it holds
/// the new generation and is moved back to stage. Example: a crash after "new-moved" with an old
/// root moves live to stage, then previous to live. A fresh install moves only live to stage,
/// leaving HadRoot false and equal to hasLive.
/// </summary>
private async Task RollBackAsync(HttpsZipPublicationJournal journal,CancellationToken token){var live=Live(journal);var previous=Previous(journal);var staged=StagePayload(journal);var hasLive=Directory.Exists(live);var hasPrevious=Directory.Exists(previous);var hasStage=Directory.Exists(staged);if((Path.Exists(previous)&&!hasPrevious)||(Path.Exists(staged)&&!hasStage)||(Path.Exists(live)&&!hasLive))throw new InvalidDataException("The interrupted binary-generation topology is not directories.");if(hasPrevious){if(!journal.HadRoot)throw new InvalidDataException("An unexpected previous binary generation appeared.");await VerifyGenerationAsync(previous,journal.Previous,false,false,token).ConfigureAwait(false);}if(hasStage)await VerifyGenerationAsync(staged,journal.Next,false,false,token).ConfigureAwait(false);if(hasLive&&hasStage){if(hasPrevious||!journal.HadRoot)throw new InvalidDataException("The binary recovery generations are ambiguous.");await VerifyGenerationAsync(live,journal.Previous,false,false,token).ConfigureAwait(false);}else if(hasLive){await VerifyGenerationAsync(live,journal.Next,false,false,token).ConfigureAwait(false);if(journal.HadRoot&&!hasPrevious)throw new InvalidDataException("The previous binary generation is missing.");await GuardJournalAsync(journal,token).ConfigureAwait(false);Move(live,staged);hasStage=true;hasLive=false;}if(!hasStage)throw new InvalidDataException("The complete staged binary generation is missing.");if(hasPrevious){if(hasLive)throw new InvalidDataException("A previous binary generation cannot overwrite a live root.");await GuardJournalAsync(journal,token).ConfigureAwait(false);Move(previous,live);hasLive=true;}if(journal.HadRoot!=hasLive)throw new InvalidDataException("The original binary-root topology could not be proven.");await RestoreReceiptAsync(journal,token).ConfigureAwait(false);journal=journal with{Phase=HttpsZipPublicationPhase.RolledBack};await WriteAsync(JournalPath(journal.ProfileId),journal,CancellationToken.None).ConfigureAwait(false);await CompleteRolledBackAsync(journal,CancellationToken.None).ConfigureAwait(false);}
/// <summary>
/// The stage payload must already be gone, because it became the live root. The previous generation
/// is deleted only by the files in its receipt, and the journal is deleted last so that a crash
/// during cleanup repeats this path.
/// </summary>
private async Task CompleteCommittedAsync(HttpsZipPublicationJournal journal,CancellationToken token){await GuardJournalAsync(journal,token).ConfigureAwait(false);await VerifyGenerationAsync(Live(journal),journal.Next,false,false,token).ConfigureAwait(false);var receipt=await ReadAsync<HttpsZipInstalledReceipt>(ReceiptPath(journal.ProfileId),token).ConfigureAwait(false);if(!Same(receipt,journal.Next))throw new InvalidDataException("The committed binary receipt is absent or changed.");if(Path.Exists(StagePayload(journal)))throw new InvalidDataException("A duplicate staged payload exists after binary commit.");await DeleteGenerationAsync(Previous(journal),journal.Previous,token).ConfigureAwait(false);await CleanStageAsync(journal,false,token).ConfigureAwait(false);DeleteJournal(journal);}
/// <summary>
/// For a fresh install, the live path must be absent, which allowAbsent then accepts. Otherwise the
/// live tree must match the previous receipt and no .previous directory may remain. The payload is
/// removed together with the stage files.
/// </summary>
private async Task CompleteRolledBackAsync(HttpsZipPublicationJournal journal,CancellationToken token){await GuardJournalAsync(journal,token).ConfigureAwait(false);if(!journal.HadRoot&&Path.Exists(Live(journal)))throw new InvalidDataException("A new unowned live root appeared after fresh-install rollback.");await VerifyGenerationAsync(Live(journal),journal.Previous,false,!journal.HadRoot,token).ConfigureAwait(false);if(Path.Exists(Previous(journal)))throw new InvalidDataException("An unexpected previous generation remains after rollback.");await RestoreReceiptAsync(journal,token).ConfigureAwait(false);await CleanStageAsync(journal,true,token).ConfigureAwait(false);DeleteJournal(journal);}
/// <summary>
/// The current receipt must equal either the previous one (not yet replaced) or the next one
/// (already written), so repeating this step gives the same result. Restoring means rewriting the
/// previous receipt, or deleting the file for a fresh install.
/// </summary>
private async Task RestoreReceiptAsync(HttpsZipPublicationJournal journal,CancellationToken token){var current=await ReadAsync<HttpsZipInstalledReceipt>(ReceiptPath(journal.ProfileId),token).ConfigureAwait(false);if(!Same(current,journal.Previous)&&!Same(current,journal.Next))throw new InvalidDataException("The binary receipt changed outside its publication transaction.");if(journal.Previous is not null)await WriteAsync(ReceiptPath(journal.ProfileId),journal.Previous,token).ConfigureAwait(false);
else if(current is not null){Safe(ReceiptPath(journal.ProfileId));File.Delete(ReceiptPath(journal.ProfileId));}}
/// <summary>
/// Runs before every filesystem mutation. Carrying a previous receipt implies HadRoot. The on-disk
/// journal must serialize identically to the in-memory one. A receipt rebuilt from the current
/// manifest with Next's files must equal Next, and the profile hash, install copy and built flag
/// must match. The method ends by requiring the server to be stopped.
/// </summary>
private async Task GuardJournalAsync(HttpsZipPublicationJournal journal,CancellationToken token){if(journal.SchemaVersion!=1||journal.ProfileId==Guid.Empty||journal.TransactionId==Guid.Empty||!Enum.IsDefined(journal.Phase)||!Guid.TryParseExact(journal.StageId,"N",out var stage)||stage==Guid.Empty||journal.Next is null||journal.Next.ProfileId!=journal.ProfileId||journal.Next.PackageId!=journal.PackageId||(journal.Previous is not null&&(journal.Previous.ProfileId!=journal.ProfileId||journal.Previous.PackageId!=journal.PackageId||!journal.HadRoot)))throw new InvalidDataException("The binary publication journal identity is invalid.");if(!Same(await ReadAsync<HttpsZipPublicationJournal>(JournalPath(journal.ProfileId),token).ConfigureAwait(false),journal))throw new InvalidDataException("The durable binary publication intent changed before a filesystem mutation.");var stored=await _profiles.GetAsync(journal.ProfileId,token).ConfigureAwait(false)??throw new InvalidDataException("The binary publication profile is missing.");var current=await _resolver.ResolveAsync(stored,token).ConfigureAwait(false);var package=RequireHttps(current);if(stored.Package.PackageId!=journal.PackageId||stored.InstallCopy!=journal.InstallCopy||GameAdapterBuiltServerFolder.IsBuilt(package.Manifest)!=journal.BuiltFromDownload||ProfileHash(current.Profile)!=journal.ProfileHash||!Same(Receipt(current,journal.Next.Files),journal.Next))throw new InvalidDataException("The binary publication profile/signed adapter snapshot changed.");await VerifyReceiptAsync(journal.Next,token).ConfigureAwait(false);if(journal.Previous is not null)await VerifyReceiptAsync(journal.Previous,token).ConfigureAwait(false);Safe(Live(journal));Safe(Previous(journal));Safe(StageRoot(journal));EnsureStopped(current);}
/// <summary>
/// The package is looked up by the receipt's id, version and identity, so the check runs against
/// the retained signed metadata, not whatever adapter is current.
/// </summary>
private async Task VerifyReceiptAsync(HttpsZipInstalledReceipt receipt,CancellationToken token){if(receipt.SchemaVersion!=1||receipt.ProfileId==Guid.Empty||receipt.Identity is null||receipt.Files is null)throw new InvalidDataException("The binary ownership receipt schema/identity is invalid.");var package=await _resolver.ResolveRetainedPackageMetadataAsync(receipt.PackageId,receipt.PackageVersion,receipt.Identity,token).ConfigureAwait(false);if(package.Manifest.Distribution.Kind!=GameAdapterDistributionKind.HttpsZip||package.Manifest.Distribution.HttpsZip is not{} zip||receipt.DistributionVersion!=zip.Version||receipt.DistributionSha256!=zip.ArchiveSha256||!GameAdapterHttpsZipInventory.Matches(zip,receipt.Files))throw new InvalidDataException("The binary ownership inventory is not the exact retained signed distribution.");}
/// <summary>
/// The stored profile is reloaded by id, resolved, and checked against the caller's snapshot with
/// TrustedProfileEquality.Ensure. The server must be stopped unless requireStopped is false.
/// </summary>
private async Task<ResolvedGameAdapterRuntimeProfile> ResolveUnchangedAsync(ServerProfile expected,CancellationToken token,bool requireStopped=true){var stored=await _profiles.GetAsync(expected.Id,token).ConfigureAwait(false)??throw new InvalidDataException("The binary installation profile disappeared.");var resolved=await _resolver.ResolveAsync(stored,token).ConfigureAwait(false);TrustedProfileEquality.Ensure(resolved.Profile,expected,"binary installation snapshot");if(requireStopped)EnsureStopped(resolved);return resolved;}
/// <summary>
/// A missing runtime state is refused the same way as a running one. For built-server manifests,
/// the writer guard covers both the download directory and the install directory; otherwise it
/// covers the live root only.
/// </summary>
private void EnsureStopped(ResolvedGameAdapterRuntimeProfile resolved){var state=_runtimeStates.GetAsync(resolved.Profile.Id).GetAwaiter().GetResult();if(state is null||!GameServerSupervisor.IsAuthoritativelyStopped(state))throw new InvalidOperationException("Stop the managed server before binary publication or recovery.");var package=RequireHttps(resolved);SignedSaveWriterGuard.CreateExternal(_paths,resolved,_processes,GameAdapterBuiltServerFolder.IsBuilt(package.Manifest)?[Live(resolved),_paths.ResolveRootRelative(resolved.Profile.Package.Distribution.InstallDirectoryRelativePath)]:[Live(resolved)]).Invoke();}
/// <summary>
/// A null receipt verifies against an empty file list. allowAbsent returns early only when the root
/// does not exist; every caller here passes allowMissing false.
/// </summary>
private async Task VerifyGenerationAsync(string root,HttpsZipInstalledReceipt receipt,bool allowMissing,bool allowAbsent,CancellationToken token){Safe(root);if(allowAbsent&&!Path.Exists(root))return;await HttpsZipPayloadTree.VerifyAsync(_paths.RootDirectory,root,receipt?.Files??[],allowMissing,token).ConfigureAwait(false);}
/// <summary>
/// Deletion goes through DeleteVerifiedAsync with the receipt's file list; a null receipt gives an
/// empty list.
/// </summary>
private Task DeleteGenerationAsync(string root,HttpsZipInstalledReceipt receipt,CancellationToken token)=>HttpsZipPayloadTree.DeleteVerifiedAsync(_paths.RootDirectory,root,receipt?.Files??[],token);
/// <summary>
/// Builds the exact set of stage files: archive.zip with the manifest's length and hash,
/// runtime.zip when a .NET runtime archive is declared, and, if includePayload, each Next file
/// under payload/. After a commit the payload has already become the live root, so it is excluded.
/// </summary>
private async Task CleanStageAsync(HttpsZipPublicationJournal journal,bool includePayload,CancellationToken token){var package=await _resolver.ResolveRetainedPackageMetadataAsync(journal.Next.PackageId,journal.Next.PackageVersion,journal.Next.Identity,token).ConfigureAwait(false);if(package.Manifest.Distribution.Kind!=GameAdapterDistributionKind.HttpsZip||package.Manifest.Distribution.HttpsZip is not{} zip)throw new InvalidDataException("Binary staging cleanup requires the exact retained HTTPS distribution metadata.");var exact=new List<GameAdapterHttpsZipFileDefinition>{new(){SourceRelativePath="archive.zip",DestinationRelativePath="archive.zip",Length=zip.ArchiveLength,Sha256=zip.ArchiveSha256}};if(zip.DotNetRuntime is{} runtime)exact.Add(new(){SourceRelativePath="runtime.zip",DestinationRelativePath="runtime.zip",Length=runtime.ArchiveLength,Sha256=runtime.ArchiveSha256});if(!GameAdapterHttpsZipInventory.Matches(zip,journal.Next.Files))throw new InvalidDataException("Binary staging cleanup requires the exact signed file list.");if(includePayload)exact.AddRange(journal.Next.Files.Select(file=>file with{DestinationRelativePath="payload/"+file.DestinationRelativePath}));await HttpsZipPayloadTree.DeleteVerifiedAsync(_paths.RootDirectory,StageRoot(journal),exact,token).ConfigureAwait(false);}
/// <summary>
/// The null-conditional chain turns a missing compiled package, manifest or distribution into the
/// same InvalidDataException.
/// </summary>
private static CompiledGameAdapterPackageV2 RequireHttps(ResolvedGameAdapterRuntimeProfile resolved){if(resolved.CompiledPackageV2?.Manifest?.Distribution?.Kind!=GameAdapterDistributionKind.HttpsZip)throw new InvalidDataException("The resolved profile does not select reviewed HTTPS ZIP installation.");return resolved.CompiledPackageV2;}
/// <summary>
/// Used both to build Next at publish time and to rebuild it in GuardJournalAsync, so a manifest
/// change makes the comparison fail.
/// </summary>
private static HttpsZipInstalledReceipt Receipt(ResolvedGameAdapterRuntimeProfile current,IReadOnlyList<GameAdapterHttpsZipFileDefinition> files){var package=RequireHttps(current);var zip=package.Manifest.Distribution.HttpsZip;if(!GameAdapterHttpsZipInventory.Matches(zip,files))throw new InvalidDataException("The binary file list is not the exact signed distribution inventory.");return new(1,current.Profile.Id,package.Manifest.PackageId,package.Manifest.PackageVersion,current.Profile.AdapterPackageV2,zip.Version,zip.ArchiveSha256,files);}
/// <summary>
/// For example, &lt;root&gt;\Data\Installations\.HttpsZipStaging\&lt;32 hex&gt; normalizes to four
/// segments and passes. Any deeper, shallower or non-GUID path throws. The returned segment is what
/// StageRoot rebuilds the path from.
/// </summary>
private string ValidateStage(HttpsZipStagedPayload staged){var relative=Path.GetRelativePath(_paths.RootDirectory,staged.StagingDirectory).Replace('\\','/').Split('/');if(relative.Length!=4||relative[0]!="Data"||relative[1]!="Installations"||relative[2]!=".HttpsZipStaging"||!Guid.TryParseExact(relative[3],"N",out var id)||id==Guid.Empty)throw new InvalidDataException("The binary publication stage is outside its exact private root.");Safe(staged.StagingDirectory);return relative[3];}
/// <summary>
/// Built-server manifests publish into the install directory's download folder instead of the
/// install directory itself.
/// </summary>
private string Live(ResolvedGameAdapterRuntimeProfile resolved){var relative=resolved.Profile.Package.Distribution.InstallDirectoryRelativePath;return _paths.ResolveRootRelative(GameAdapterBuiltServerFolder.IsBuilt(RequireHttps(resolved).Manifest)?GameAdapterBuiltServerFolder.DownloadDirectoryFor(relative):relative);}
/// <summary>
/// Rebuilt only from journal fields (Runtime/Games/&lt;package&gt;, the install-copy folder, the
/// download folder), so recovery does not depend on the profile's stored path.
/// </summary>
private string Live(HttpsZipPublicationJournal journal){var relative=$"Runtime/Games/{journal.PackageId}";relative=journal.InstallCopy is null?relative:GameAdapterInstallCopy.DirectoryFor(relative,journal.InstallCopy.Value);return _paths.ResolveRootRelative(journal.BuiltFromDownload?GameAdapterBuiltServerFolder.DownloadDirectoryFor(relative):relative);}
internal string BuiltDownloadDirectory(ResolvedGameAdapterRuntimeProfile resolved)=>resolved.CompiledPackageV2 is{} package&&GameAdapterBuiltServerFolder.IsBuilt(package.Manifest)?_paths.ResolveRootRelative(GameAdapterBuiltServerFolder.DownloadDirectoryFor(resolved.Profile.Package.Distribution.InstallDirectoryRelativePath)):null;
/// <summary>
/// A dot-prefixed sibling named with the transaction id gives each transaction its own previous
/// path.
/// </summary>
private string Previous(HttpsZipPublicationJournal journal)=>_paths.ResolveRootRelative($"Runtime/Games/.{journal.PackageId}.{journal.TransactionId:N}.previous");
private string StageRoot(HttpsZipPublicationJournal journal)=>_paths.ResolveRootRelative("Data/Installations/.HttpsZipStaging/"+journal.StageId);
/// <summary>
/// The payload subfolder is what moves into the live root; CleanStageAsync lists it under payload/.
/// </summary>
private string StagePayload(HttpsZipPublicationJournal journal)=>Path.Combine(StageRoot(journal),"payload");
/// <summary>
/// Called on each path before it is read, written, moved or deleted, with checks anchored at the
/// root directory.
/// </summary>
private void Safe(string path)=>FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory,path);
/// <summary>
/// An existing destination is refused rather than merged. The destination is checked again after
/// its parent directory is created.
/// </summary>
private void Move(string source,string destination){Safe(source);Safe(destination);if(Path.Exists(destination))throw new InvalidDataException("Binary publication cannot overwrite an existing generation.");Directory.CreateDirectory(Path.GetDirectoryName(destination)!);Safe(destination);HttpsZipPinnedFile.MoveDirectory(source,destination,40,250);}
/// <summary>
/// The path is checked both before and after the atomic write.
/// </summary>
private async Task WriteAsync<T>(string path,T value,CancellationToken token){Safe(path);await _json.WriteAsync(path,value,token).ConfigureAwait(false);Safe(path);}
/// <summary>
/// The file is opened without sharing and verified with HttpsZipPinnedFile before and after
/// reading; its size must be 2 bytes to 16 MiB. A file containing the JSON literal null passes the
/// size check but deserializes to null, so it throws "state is empty".
/// </summary>
private async Task<T> ReadAsync<T>(string path,CancellationToken token) where T:class{Safe(path);if(!File.Exists(path))return null;await using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.None,64*1024,FileOptions.Asynchronous);HttpsZipPinnedFile.Verify(input,path);if(input.Length<2||input.Length>MaximumStateBytes)throw new InvalidDataException("Binary publication state exceeded its bounded schema size.");var bytes=new byte[(int)input.Length];await input.ReadExactlyAsync(bytes,token).ConfigureAwait(false);HttpsZipPinnedFile.Verify(input,path);return JsonSerializer.Deserialize<T>(bytes,PeldedexJson.Options)??throw new InvalidDataException("Binary publication state is empty.");}
private void DeleteJournal(HttpsZipPublicationJournal journal){Safe(JournalPath(journal.ProfileId));File.Delete(JournalPath(journal.ProfileId));}
/// <summary>
/// Completes immediately when no Checkpoint hook is set.
/// </summary>
private Task Point(string phase)=>Checkpoint?.Invoke(phase)??Task.CompletedTask;
/// <summary>
/// Runtime state is rewritten only when its last error is the binary recovery message. It shows the
/// hold if the profile is still held, becomes Stopped with no error if the server is
/// authoritatively stopped, and otherwise carries a process-verification note.
/// </summary>
private async Task ReleaseAsync(Guid id,CancellationToken token){_recovery.ReleaseBinary(id);var state=await _runtimeStates.GetAsync(id,token).ConfigureAwait(false);if(state?.LastError==SavePublicationRecoveryState.BinaryErrorMessage)await _runtimeStates.SaveAsync(_recovery.IsHeld(id)?_recovery.Present(state):GameServerSupervisor.IsAuthoritativelyStopped(state)?state with{State=ServerState.Stopped,LastError=null}:state with{LastError="Binary recovery completed; the retained process identity still requires verification."},token).ConfigureAwait(false);}
/// <summary>
/// Structural equality over serialized JSON with the shared options; two nulls compare equal, and
/// null against an object does not.
/// </summary>
private static bool Same<T>(T left,T right)=>JsonElement.DeepEquals(JsonSerializer.SerializeToElement(left,PeldedexJson.Options),JsonSerializer.SerializeToElement(right,PeldedexJson.Options));
/// <summary>
/// Property names are sorted ordinally at every depth before hashing with SHA-256 to lowercase hex,
/// so property order does not affect the hash while array order still does.
/// </summary>
private static string ProfileHash(ServerProfile profile){using var stream=new MemoryStream();using(var writer=new Utf8JsonWriter(stream))WriteSorted(writer,JsonSerializer.SerializeToElement(profile,PeldedexJson.Options));return Convert.ToHexStringLower(SHA256.HashData(stream.ToArray()));}
/// <summary>
/// Arrays keep their element order; only object properties are reordered, and scalars are copied
/// as-is.
/// </summary>
private static void WriteSorted(Utf8JsonWriter writer,JsonElement element){if(element.ValueKind==JsonValueKind.Object){writer.WriteStartObject();foreach(var property in element.EnumerateObject().OrderBy(item=>item.Name,StringComparer.Ordinal)){writer.WritePropertyName(property.Name);WriteSorted(writer,property.Value);}writer.WriteEndObject();}else if(element.ValueKind==JsonValueKind.Array){writer.WriteStartArray();foreach(var item in element.EnumerateArray())WriteSorted(writer,item);writer.WriteEndArray();}else element.WriteTo(writer);}}
