/*
 * Replaces a package's live game binaries with a verified, staged HTTPS ZIP payload through a
 * journaled sequence that a later recovery pass can resume or undo after a crash. PublishAsync
 * first writes a Prepared journal. It then moves the old live root aside, moves the staged payload
 * in, and records Published. Next it writes the installed.json receipt and records Committed, then
 * deletes the previous generation, the staged archive and the journal. RecoverAsync and
 * RecoverProfileAsync read a leftover journal and either finish a committed publication or roll
 * back an uncommitted one. A single-slot semaphore serializes publication and per-profile
 * recovery, and GuardJournalAsync re-checks the durable journal, profile snapshot and stopped
 * state before filesystem moves.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Core.Serialization;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

/// <summary>
/// When no process query is passed in, a WindowsUntrackedGameProcessQuery is created and used by
/// EnsureStopped.
/// </summary>
internal sealed class HttpsZipBinaryPublicationCoordinator(PeldedexPaths paths,ServerProfileStore profiles,
    ServerRuntimeStateStore runtime,GameAdapterRuntimeProfileResolver resolver,SavePublicationRecoveryState recovery,
    ILogger<HttpsZipBinaryPublicationCoordinator> logger,IUntrackedGameProcessQuery? processQuery=null){
 private readonly PeldedexPaths _paths=paths;private readonly ServerProfileStore _profiles=profiles;
 private readonly ServerRuntimeStateStore _runtime=runtime;private readonly GameAdapterRuntimeProfileResolver _resolver=resolver;
 private readonly SavePublicationRecoveryState _recovery=recovery;private readonly ILogger<HttpsZipBinaryPublicationCoordinator> _logger=logger;
 /// <summary>
 /// _json performs the writes for both the journal and the receipt through WriteAsync.
 /// </summary>
 private readonly AtomicJsonStore _json=new();private readonly IUntrackedGameProcessQuery _processes=processQuery??new WindowsUntrackedGameProcessQuery();
 /// <summary>
 /// _gate allows one PublishAsync or RecoverProfileAsync at a time. Point calls the optional
 /// Checkpoint with a phase name after each durable step, and does nothing when Checkpoint is null.
 /// </summary>
 private readonly SemaphoreSlim _gate=new(1,1);internal Func<string,Task>? Checkpoint{get;set;}
 /// <summary>
 /// The profile ID is formatted with "N" (32 hex digits, no hyphens); this per-profile directory
 /// holds journal.json and installed.json.
 /// </summary>
 internal string StateDirectory(Guid id)=>_paths.ResolveRootRelative($"Data/State/Installations/HttpsZip/{id:N}");
 /// <summary>
 /// Static, so the journal location can be computed from root paths alone without a coordinator
 /// instance.
 /// </summary>
 internal static string GetJournalPath(PeldedexPaths rootPaths,Guid id)=>rootPaths.ResolveRootRelative($"Data/State/Installations/HttpsZip/{id:N}/journal.json");
 internal string JournalPath(Guid id)=>GetJournalPath(_paths,id);
 internal string ReceiptPath(Guid id)=>Path.Combine(StateDirectory(id),"installed.json");
 /// <summary>
 /// Exactly one profile may own a package; Take(2) is enough to tell one owner from several. Zero
 /// owners gives Missing and two gives Conflict. One owner with no receipt and no live root gives
 /// Missing, and a receipt whose tree verifies gives Installed with its package version. Any of the
 /// listed exception types is reported as Conflict instead of being thrown.
 /// </summary>
 internal async Task<HttpsZipGalleryInventory>GetGalleryInventoryAsync(string packageId,CancellationToken token){
  var owned=(await _profiles.ListAsync(token).ConfigureAwait(false)).Where(item=>item.Package.PackageId==packageId).Take(2).ToArray();
  if(owned.Length==0)return new(GamePackageInstallationState.Missing,null);if(owned.Length!=1)
   return new(GamePackageInstallationState.Conflict,null);
  var profile=owned[0];try{
   _recovery.EnsureAvailable(profile.Id);
   // A journal on disk means a publication is running or was interrupted, so neither Missing nor
   // Installed can be claimed.
   if(Path.Exists(JournalPath(profile.Id)))return new(GamePackageInstallationState.Conflict,null);
   // requireStopped is false here because inventory may be read while the server runs.
   var resolved=await ResolveUnchangedAsync(profile,token,requireStopped:false).ConfigureAwait(false);
   RequireHttps(resolved);var receipt=await ReadReceiptAsync(profile,token).ConfigureAwait(false);
   // A missing live root is tolerated only when no receipt records an installation.
   await VerifyGenerationAsync(Live(packageId),receipt,allowMissing:false,allowAbsent:receipt==null,token).ConfigureAwait(false);
   return new(receipt==null?GamePackageInstallationState.Missing:GamePackageInstallationState.Installed,receipt?.PackageVersion);
  }catch(Exception exception) when(exception is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException
   or ArgumentException or JsonException or ServerStatusValidationException)
   {return new(GamePackageInstallationState.Conflict,null);}
 }
 /// <summary>
 /// Refuses launch while a journal exists or while the receipt does not describe the distribution
 /// selected by the profile's current adapter package.
 /// </summary>
 internal async Task VerifyInstalledForLaunchAsync(ServerProfile expected,CancellationToken token){
  _recovery.EnsureAvailable(expected.Id);if(Path.Exists(JournalPath(expected.Id)))throw new InvalidDataException(
   "Binary publication recovery must finish before this server can start.");
  var resolved=await ResolveUnchangedAsync(expected,token,requireStopped:false).ConfigureAwait(false);
  var package=RequireHttps(resolved);var zip=package.Manifest.Distribution.HttpsZip!;
  var receipt=await ReadReceiptAsync(expected,token).ConfigureAwait(false)??throw new InvalidDataException(
   "Install the exact owned official distribution before starting this server.");
  // A receipt left by an earlier adapter revision can still verify against its own retained
  // metadata, so it is compared again with the current manifest's version, archive hash and file
  // inventory.
  if(receipt.DistributionVersion!=zip.Version
   ||receipt.DistributionSha256!=zip.ArchiveSha256||!Same(receipt.Files,GameAdapterHttpsZipInventory.GetInstalledFiles(zip)))
   throw new InvalidDataException("Update the official distribution before starting this adapter revision.");
  // allowAbsent is false, so a missing live root also blocks launch.
  await VerifyGenerationAsync(Live(expected.Package.PackageId),receipt,allowMissing:false,allowAbsent:false,token).ConfigureAwait(false);
 }
 /// <summary>
 /// Runs the same checks as staging, then allows only the receipt file inside the state directory.
 /// Any other entry, or a directory carrying the receipt's name, refuses removal.
 /// </summary>
 internal async Task VerifyForRemovalAsync(ServerProfile expected,CancellationToken token){
  await EnsureCanStageAsync(expected,token).ConfigureAwait(false);var state=StateDirectory(expected.Id);Safe(state);
  // Each entry is reparse-checked before it is inspected.
  if(!Directory.Exists(state))return;foreach(var entry in Directory.EnumerateFileSystemEntries(state)){Safe(entry);
   if(!string.Equals(entry,ReceiptPath(expected.Id),StringComparison.OrdinalIgnoreCase)
    ||!File.Exists(entry))throw new InvalidDataException(
    "Unknown binary ownership state was retained; permanent removal was refused.");}
 }
 /// <summary>
 /// Uses the default requireStopped, so staging a new generation also requires a stopped server.
 /// </summary>
 internal async Task EnsureCanStageAsync(ServerProfile expected,CancellationToken token){
  _recovery.EnsureAvailable(expected.Id);if(Path.Exists(JournalPath(expected.Id)))throw new InvalidDataException(
   "Binary publication recovery must finish before downloading another generation.");
  RequireHttps(await ResolveUnchangedAsync(expected,token).ConfigureAwait(false));
  var receipt=await ReadReceiptAsync(expected,token).ConfigureAwait(false);
  await VerifyGenerationAsync(Live(expected.Package.PackageId),receipt,allowMissing:false,allowAbsent:receipt==null,token).ConfigureAwait(false);
 }
 /// <summary>
 /// Publication runs under _gate; every step before the journal write can fail without changing the
 /// live tree.
 /// </summary>
 internal async Task PublishAsync(ServerProfile expected,HttpsZipStagedPayload staged,CancellationToken token){
  await _gate.WaitAsync(token).ConfigureAwait(false);
  try{
  _recovery.EnsureAvailable(expected.Id);
  if(Path.Exists(JournalPath(expected.Id)))throw new InvalidDataException(
   "An interrupted binary publication requires recovery before another installation.");
  var current=await ResolveUnchangedAsync(expected,token).ConfigureAwait(false);var package=RequireHttps(current);
  // The staged download must be bound to the same package ID, envelope hash, package archive hash
  // and distribution archive hash as the profile resolved right now.
  if(staged.PackageId!=package.Manifest.PackageId||staged.PackageUnsignedEnvelopeSha256!=package.UnsignedEnvelopeSha256
   ||staged.PackageArchiveSha256!=package.ArchiveSha256||staged.ArchiveSha256!=package.Manifest.Distribution.HttpsZip!.ArchiveSha256)
   throw new InvalidDataException("The staged distribution no longer matches the exact installed adapter/profile snapshot.");
  await staged.VerifyAsync(token).ConfigureAwait(false);var previous=await ReadReceiptAsync(expected,token).ConfigureAwait(false);
  var root=Live(package.Manifest.PackageId);await VerifyGenerationAsync(root,previous,allowMissing:false,allowAbsent:previous==null,token).ConfigureAwait(false);
  // The journal records schema 1, a fresh transaction ID, the canonical profile hash, the stage
  // ID, whether a live root existed, the Prepared phase, the current receipt as Previous and the
  // receipt for the new package as Next.
  var stageId=ValidateStage(staged);var journal=new HttpsZipPublicationJournal(1,expected.Id,package.Manifest.PackageId,
   Guid.NewGuid(),ProfileHash(current.Profile),stageId,Directory.Exists(root),HttpsZipPublicationPhase.Prepared,previous,Receipt(current));
  // The profile is re-resolved and the stopped state re-checked just before the journal is
  // written. The staged files are retained so recovery can still find them if the process stops
  // after this point.
  await ResolveUnchangedAsync(expected,token).ConfigureAwait(false);EnsureStopped(current);staged.RetainForRecovery();
  // The journal is made durable before any directory moves, so recovery always has the intent to
  // act on. The profile is held from this point.
  await WriteAsync(JournalPath(expected.Id),journal,token).ConfigureAwait(false);_recovery.HoldBinary(expected.Id);await Point("prepared").ConfigureAwait(false);
  // When no live root existed (HadRoot false), nothing is moved aside and the journal's Previous
  // stays null.
  await GuardJournalAsync(journal,token).ConfigureAwait(false);if(journal.HadRoot)Move(root,Previous(journal));
  await Point("old-moved").ConfigureAwait(false);await GuardJournalAsync(journal,token).ConfigureAwait(false);
  // The payload is verified again immediately before it becomes live, because time has passed
  // since the first check.
  await staged.VerifyAsync(token).ConfigureAwait(false);Move(staged.PayloadDirectory,root);await Point("new-moved").ConfigureAwait(false);
  // From here CancellationToken.None is passed, so caller cancellation cannot stop the sequence
  // between the live swap and the commit record.
  journal=journal with{Phase=HttpsZipPublicationPhase.Published};await WriteAsync(JournalPath(expected.Id),journal,
   CancellationToken.None).ConfigureAwait(false);await Point("published").ConfigureAwait(false);
  // The live tree is checked against Next before the receipt is written, so the receipt never
  // claims files that are not in place.
  await GuardJournalAsync(journal,CancellationToken.None).ConfigureAwait(false);await VerifyGenerationAsync(root,journal.Next,
   allowMissing:false,allowAbsent:false,CancellationToken.None).ConfigureAwait(false);
  // The receipt is written while the phase is still Published. A crash before the Committed write
  // therefore rolls back, and RestoreReceiptAsync accepts a receipt equal to either Previous or
  // Next.
  await WriteAsync(ReceiptPath(expected.Id),journal.Next,CancellationToken.None).ConfigureAwait(false);await Point("receipt-written")
   .ConfigureAwait(false);journal=journal with{Phase=HttpsZipPublicationPhase.Committed};
  await WriteAsync(JournalPath(expected.Id),journal,CancellationToken.None).ConfigureAwait(false);await Point("committed").ConfigureAwait(false);
  // Staged retention is released and the hold lifted only after cleanup and journal deletion
  // succeed.
  await CompleteCommittedAsync(journal,CancellationToken.None).ConfigureAwait(false);staged.ReleaseRecoveryRetention();
  await ReleaseAsync(expected.Id,CancellationToken.None).ConfigureAwait(false);
  }catch{if(Path.Exists(JournalPath(expected.Id)))_recovery.HoldBinary(expected.Id);else staged.ReleaseRecoveryRetention();throw;}
  finally{_gate.Release();}
 }
 /// <summary>
 /// Profiles that neither use the HttpsZip provider nor have a journal are skipped. A recoverable
 /// failure holds the profile and logs only the exception type name. It then stores the held
 /// status, and a failing runtime store is logged without overwriting the stored status.
 /// </summary>
 internal async Task RecoverAsync(CancellationToken token){
  foreach(var profile in await _profiles.ListAsync(token).ConfigureAwait(false)){token.ThrowIfCancellationRequested();
   if(profile.Package.Distribution.Provider!=DistributionProvider.HttpsZip&&!Path.Exists(JournalPath(profile.Id)))
    continue;try{await RecoverProfileAsync(profile,token).ConfigureAwait(false);}
   catch(Exception exception) when(exception is IOException or InvalidDataException or UnauthorizedAccessException
    or InvalidOperationException or ArgumentException or JsonException or ServerStatusValidationException)
   {_recovery.HoldBinary(profile.Id);_logger.LogError("Binary publication recovery held profile {ProfileId}; category {FailureCategory}; all generations retained",
     profile.Id,exception.GetType().Name);try
    {var status=await _runtime.GetAsync(profile.Id,token).ConfigureAwait(false)??
      ServerStatus.Stopped(profile.Id,null);await _runtime.SaveAsync(_recovery.Present(status),token).ConfigureAwait(false);}
    catch(Exception storeFailure) when(SavePublicationRecoveryState.IsProfileStateFailure(storeFailure))
    {_logger.LogError("Binary recovery hold persistence unavailable for profile {ProfileId}; existing runtime bytes retained",profile.Id);}}
  }
 }
 /// <summary>
 /// Recovery takes _gate, so it cannot interleave with PublishAsync for any profile.
 /// </summary>
 internal async Task RecoverProfileAsync(ServerProfile expected,CancellationToken token){await _gate.WaitAsync(token).ConfigureAwait(false);
  try{
  var resolved=await ResolveUnchangedAsync(expected,token,requireStopped:false).ConfigureAwait(false);RequireHttps(resolved);
  new ConsoleOwnerGameProfileHoldGuard(_paths).RequireExternalMutation(resolved,token);
  var journal=await ReadAsync<HttpsZipPublicationJournal>(JournalPath(expected.Id),token).ConfigureAwait(false);
  // With no journal, only the consistency of the receipt and live tree is confirmed before any
  // hold is released.
  if(journal==null){var receipt=await ReadReceiptAsync(expected,token).ConfigureAwait(false);
   await VerifyGenerationAsync(Live(expected.Package.PackageId),receipt,false,receipt==null,token).ConfigureAwait(false);
   await ReleaseAsync(expected.Id,token).ConfigureAwait(false);return;}
  // The hold is set before the journal is acted on, so any failure leaves the profile blocked.
  // Committed finishes forward, RolledBack only finishes cleanup, and Prepared or Published rolls
  // back.
  _recovery.HoldBinary(expected.Id);await GuardJournalAsync(journal,token).ConfigureAwait(false);
  if(journal.Phase==HttpsZipPublicationPhase.Committed)await CompleteCommittedAsync(journal,token).ConfigureAwait(false);
  else if(journal.Phase==HttpsZipPublicationPhase.RolledBack)await CompleteRolledBackAsync(journal,token).ConfigureAwait(false);
  else await RollBackAsync(journal,token).ConfigureAwait(false);await ReleaseAsync(expected.Id,token).ConfigureAwait(false);
  }finally{_gate.Release();}
 }
 /// <summary>
 /// Returns null when no receipt file exists. A present receipt must name this profile and package
 /// and must match retained signed metadata.
 /// </summary>
 internal async Task<HttpsZipInstalledReceipt?>ReadReceiptAsync(ServerProfile profile,CancellationToken token){
  var receipt=await ReadAsync<HttpsZipInstalledReceipt>(ReceiptPath(profile.Id),token).ConfigureAwait(false);
  if(receipt!=null){if(receipt.ProfileId!=profile.Id||receipt.PackageId!=profile.Package.PackageId)throw new InvalidDataException(
    "The binary ownership receipt belongs to a different profile/package.");await VerifyReceiptAsync(receipt,token).ConfigureAwait(false);}
  return receipt;
 }
 /// <summary>
 /// Rebuilds the original layout from whichever directories exist. After the prepared checkpoint,
 /// live is the old root and staging is present, so live is verified against Previous. After
 /// old-moved, previous and staging are present and previous moves back to live. After new-moved,
 /// live is the new root: it is verified against Next, moved back to the stage, and previous then
 /// moves to live. In a fresh install (HadRoot false) live ends absent.
 /// </summary>
 private async Task RollBackAsync(HttpsZipPublicationJournal journal,CancellationToken token){
  var liveRoot=Live(journal.PackageId);var previousRoot=Previous(journal);var stageRoot=StagePayload(journal);
  bool live=Directory.Exists(liveRoot),old=Directory.Exists(previousRoot),staging=Directory.Exists(stageRoot);
  // Any of the three paths existing as something other than a directory stops rollback before
  // anything moves.
  if((Path.Exists(previousRoot)&&!old)||(Path.Exists(stageRoot)&&!staging)||(Path.Exists(liveRoot)&&!live))
   throw new InvalidDataException("The interrupted binary-generation topology is not directories.");
  if(old){if(!journal.HadRoot)throw new InvalidDataException("An unexpected previous binary generation appeared.");
   await VerifyGenerationAsync(previousRoot,journal.Previous,false,false,token).ConfigureAwait(false);}
  if(staging)await VerifyGenerationAsync(stageRoot,journal.Next,false,false,token).ConfigureAwait(false);
  // A live root next to a complete stage is only the untouched old root when HadRoot is true and
  // nothing was moved aside. Otherwise which generation is live cannot be decided.
  if(live&&staging){if(old||!journal.HadRoot)throw new InvalidDataException("The binary recovery generations are ambiguous.");
   await VerifyGenerationAsync(liveRoot,journal.Previous,false,false,token).ConfigureAwait(false);}
  else if(live){await VerifyGenerationAsync(liveRoot,journal.Next,false,false,token).ConfigureAwait(false);
   if(journal.HadRoot&&!old)throw new InvalidDataException("The previous binary generation is missing.");
   await GuardJournalAsync(journal,token).ConfigureAwait(false);Move(liveRoot,stageRoot);staging=true;live=false;}
  if(!staging)throw new InvalidDataException("The complete staged binary generation is missing.");
  if(old){if(live)throw new InvalidDataException("A previous binary generation cannot overwrite a live root.");
   await GuardJournalAsync(journal,token).ConfigureAwait(false);Move(previousRoot,liveRoot);live=true;}
  // The final check requires a live root to exist exactly when one existed before publication.
  if(journal.HadRoot!=live)throw new InvalidDataException("The original binary-root topology could not be proven.");
  // The receipt is restored before RolledBack is recorded, so a crash in between rolls back again.
  await RestoreReceiptAsync(journal,token).ConfigureAwait(false);
  journal=journal with{Phase=HttpsZipPublicationPhase.RolledBack};await WriteAsync(JournalPath(journal.ProfileId),journal,
   CancellationToken.None).ConfigureAwait(false);await CompleteRolledBackAsync(journal,CancellationToken.None).ConfigureAwait(false);
 }
 /// <summary>
 /// Finishing a commit requires the live tree and the on-disk receipt to equal Next. The stage
 /// payload must be gone because it was moved into live. The journal is deleted last, so a failure
 /// during cleanup leaves the Committed journal for recovery.
 /// </summary>
 private async Task CompleteCommittedAsync(HttpsZipPublicationJournal journal,CancellationToken token){
  await GuardJournalAsync(journal,token).ConfigureAwait(false);await VerifyGenerationAsync(Live(journal.PackageId),journal.Next,
   false,false,token).ConfigureAwait(false);if(!Same(await ReadAsync<HttpsZipInstalledReceipt>(ReceiptPath(journal.ProfileId),token)
   .ConfigureAwait(false),journal.Next))throw new InvalidDataException("The committed binary receipt is absent or changed.");
  if(Path.Exists(StagePayload(journal)))throw new InvalidDataException("A duplicate staged payload exists after binary commit.");
  // The previous generation is deleted through DeleteVerifiedAsync using the Previous receipt's
  // file list, which is empty when none was recorded.
  await DeleteGenerationAsync(Previous(journal),journal.Previous,token).ConfigureAwait(false);
  await CleanStageAsync(journal,false,token).ConfigureAwait(false);DeleteJournal(journal);
 }
 /// <summary>
 /// After rollback of a fresh install, no live root may exist. Otherwise live must match Previous.
 /// includePayload is true because the payload was moved back into the stage.
 /// </summary>
 private async Task CompleteRolledBackAsync(HttpsZipPublicationJournal journal,CancellationToken token){
  await GuardJournalAsync(journal,token).ConfigureAwait(false);
  if(!journal.HadRoot&&Path.Exists(Live(journal.PackageId)))throw new InvalidDataException(
   "A new unowned live root appeared after fresh-install rollback.");
  await VerifyGenerationAsync(Live(journal.PackageId),journal.Previous,false,!journal.HadRoot,token).ConfigureAwait(false);
  if(Path.Exists(Previous(journal)))throw new InvalidDataException("An unexpected previous generation remains after rollback.");
  await RestoreReceiptAsync(journal,token).ConfigureAwait(false);await CleanStageAsync(journal,true,token).ConfigureAwait(false);
  DeleteJournal(journal);
 }
 /// <summary>
 /// The current receipt must equal Previous or Next. Previous is rewritten when one existed;
 /// otherwise any receipt is deleted. For example, a fresh install interrupted after
 /// receipt-written has current equal to Next and Previous null, so the file is removed.
 /// </summary>
 private async Task RestoreReceiptAsync(HttpsZipPublicationJournal journal,CancellationToken token){
  var current=await ReadAsync<HttpsZipInstalledReceipt>(ReceiptPath(journal.ProfileId),token).ConfigureAwait(false);
  if(!Same(current,journal.Previous)&&!Same(current,journal.Next))throw new InvalidDataException(
   "The binary receipt changed outside its publication transaction.");
  if(journal.Previous!=null)await WriteAsync(ReceiptPath(journal.ProfileId),journal.Previous,token).ConfigureAwait(false);
  else if(current!=null){Safe(ReceiptPath(journal.ProfileId));File.Delete(ReceiptPath(journal.ProfileId));}
 }
 /// <summary>
 /// Beyond the field checks, a Previous receipt is only valid when HadRoot is true. The persisted
 /// journal must equal this one, and the stored profile must still resolve to the same hash and
 /// Next receipt. Both receipts must match retained metadata, all three generation paths are
 /// reparse-checked, and the server must be stopped.
 /// </summary>
 private async Task GuardJournalAsync(HttpsZipPublicationJournal journal,CancellationToken token){
  if(journal.SchemaVersion!=1||journal.ProfileId==Guid.Empty||journal.TransactionId==Guid.Empty
   ||!Enum.IsDefined(journal.Phase)||!Guid.TryParseExact(journal.StageId,"N",out var stage)
   ||stage==Guid.Empty||journal.Next==null||journal.Next.ProfileId!=journal.ProfileId
   ||journal.Next.PackageId!=journal.PackageId||(journal.Previous!=null&&(journal.Previous.ProfileId!=journal.ProfileId
   ||journal.Previous.PackageId!=journal.PackageId||!journal.HadRoot)))
   throw new InvalidDataException("The binary publication journal identity is invalid.");
  var persisted=await ReadAsync<HttpsZipPublicationJournal>(JournalPath(journal.ProfileId),token).ConfigureAwait(false);
  if(!Same(persisted,journal))throw new InvalidDataException("The durable binary publication intent changed before a filesystem mutation.");
  var stored=await _profiles.GetAsync(journal.ProfileId,token).ConfigureAwait(false)??
   throw new InvalidDataException("The binary publication profile is missing.");
  var current=await _resolver.ResolveAsync(stored,token).ConfigureAwait(false);RequireHttps(current);
  if(stored.Package.PackageId!=journal.PackageId||ProfileHash(current.Profile)!=journal.ProfileHash||!Same(Receipt(current),journal.Next))
   throw new InvalidDataException("The binary publication profile/signed adapter snapshot changed.");
  await VerifyReceiptAsync(journal.Next,token).ConfigureAwait(false);
  if(journal.Previous!=null)await VerifyReceiptAsync(journal.Previous,token).ConfigureAwait(false);
  Safe(Live(journal.PackageId));Safe(Previous(journal));Safe(StageRoot(journal));EnsureStopped(current);
 }
 /// <summary>
 /// A receipt is accepted only if retained package metadata for its exact identity is an HttpsZip
 /// distribution whose version, archive hash and installed file list equal the receipt's.
 /// </summary>
 private async Task VerifyReceiptAsync(HttpsZipInstalledReceipt receipt,CancellationToken token){
  if(receipt.SchemaVersion!=1||receipt.ProfileId==Guid.Empty||receipt.Identity==null||receipt.Files==null)
   throw new InvalidDataException("The binary ownership receipt schema/identity is invalid.");
  var metadata=await _resolver.ResolveRetainedPackageMetadataAsync(receipt.PackageId,receipt.PackageVersion,receipt.Identity,token).ConfigureAwait(false);
  if(metadata.Manifest.Distribution.Kind==GameAdapterDistributionKind.HttpsZip&&metadata.Manifest.Distribution.HttpsZip is {} zip
   &&receipt.DistributionVersion==zip.Version&&receipt.DistributionSha256==zip.ArchiveSha256
   &&Same(receipt.Files,GameAdapterHttpsZipInventory.GetInstalledFiles(zip)))return;
  throw new InvalidDataException("The binary ownership inventory is not the exact retained signed distribution.");
 }
 /// <summary>
 /// The profile is re-read from the store and resolved, then must equal the caller's snapshot under
 /// TrustedProfileEquality.
 /// </summary>
 private async Task<ResolvedGameAdapterRuntimeProfile> ResolveUnchangedAsync(ServerProfile expected,CancellationToken token,
  bool requireStopped=true){var fresh=await _profiles.GetAsync(expected.Id,token).ConfigureAwait(false)??
   throw new InvalidDataException("The binary installation profile disappeared.");var resolved=await _resolver.ResolveAsync(fresh,token).ConfigureAwait(false);
  TrustedProfileEquality.Ensure(resolved.Profile,expected,"binary installation snapshot");if(requireStopped)EnsureStopped(resolved);return resolved;
 }
 /// <summary>
 /// The runtime status is read synchronously and must exist and be authoritatively stopped. Then
 /// the SignedSaveWriterGuard check built over the live root and the process query is invoked at
 /// once.
 /// </summary>
 private void EnsureStopped(ResolvedGameAdapterRuntimeProfile resolved){
  var status=_runtime.GetAsync(resolved.Profile.Id,CancellationToken.None).GetAwaiter().GetResult();if(status==null
   ||!CoreKeeperSupervisor.IsAuthoritativelyStopped(status))
   throw new InvalidOperationException("Stop the managed server before binary publication or recovery.");
  var package=RequireHttps(resolved);SignedSaveWriterGuard.CreateExternal(_paths,resolved,_processes,
   _ => (Live(package.Manifest.PackageId),null))(CancellationToken.None);
 }
 private async Task VerifyGenerationAsync(string root,HttpsZipInstalledReceipt? receipt,bool allowMissing,bool allowAbsent,CancellationToken token){
  // With allowAbsent, a missing root passes. Otherwise the tree is verified against the receipt's
  // files, or against an empty list when there is no receipt.
  Safe(root);if(allowAbsent&&!Path.Exists(root))return;
  await HttpsZipPayloadTree.VerifyAsync(_paths.RootDirectory,root,receipt?.Files??[],allowMissing,token).ConfigureAwait(false);
 }
 private Task DeleteGenerationAsync(string root,HttpsZipInstalledReceipt? receipt,CancellationToken token)
  =>HttpsZipPayloadTree.DeleteVerifiedAsync(_paths.RootDirectory,root,receipt?.Files??[],token);
 /// <summary>
 /// The expected stage contents are archive.zip with the distribution's length and hash, plus every
 /// installed file under payload/ when includePayload is set. After a commit only archive.zip
 /// remains, because the payload became the live root.
 /// </summary>
 private async Task CleanStageAsync(HttpsZipPublicationJournal journal,bool includePayload,CancellationToken token){
  var metadata=await _resolver.ResolveRetainedPackageMetadataAsync(journal.Next.PackageId,journal.Next.PackageVersion,
   journal.Next.Identity,token).ConfigureAwait(false);if(metadata.Manifest.Distribution.Kind!=GameAdapterDistributionKind.HttpsZip
   ||metadata.Manifest.Distribution.HttpsZip is not {} zip)
   throw new InvalidDataException("Binary staging cleanup requires the exact retained HTTPS distribution metadata.");
  List<GameAdapterHttpsZipFileDefinition> generated=[new(){SourceRelativePath="archive.zip",DestinationRelativePath="archive.zip",
   Length=zip.ArchiveLength,Sha256=zip.ArchiveSha256}];if(includePayload)generated.AddRange(GameAdapterHttpsZipInventory.GetInstalledFiles(zip)
   .Select(file=>file with{DestinationRelativePath="payload/"+file.DestinationRelativePath}));
  await HttpsZipPayloadTree.DeleteVerifiedAsync(_paths.RootDirectory,StageRoot(journal),generated,token).ConfigureAwait(false);
 }
 private static CompiledGameAdapterPackageV2 RequireHttps(ResolvedGameAdapterRuntimeProfile resolved)
  =>resolved.CompiledPackageV2 is {Manifest.Distribution.Kind:GameAdapterDistributionKind.HttpsZip}v2?
   v2:throw new InvalidDataException("The resolved profile does not select reviewed HTTPS ZIP installation.");
 private static HttpsZipInstalledReceipt Receipt(ResolvedGameAdapterRuntimeProfile current){
  var package=RequireHttps(current);var zip=package.Manifest.Distribution.HttpsZip!;
  return new(1,current.Profile.Id,package.Manifest.PackageId,package.Manifest.PackageVersion,
   current.Profile.AdapterPackageV2!,zip.Version,zip.ArchiveSha256,GameAdapterHttpsZipInventory.GetInstalledFiles(zip));
 }
 /// <summary>
 /// Backslashes are normalized so the relative path splits the same on Windows. It must be exactly
 /// Data/Installations/.HttpsZipStaging/&lt;non-empty N-format GUID&gt;, and that last segment is
 /// returned as the stage ID.
 /// </summary>
 private string ValidateStage(HttpsZipStagedPayload staged){var parts=Path.GetRelativePath(_paths.RootDirectory,staged.StagingDirectory)
   .Replace('\\','/').Split('/');if(parts.Length!=4||parts[0]!="Data"||parts[1]!="Installations"||parts[2]!=".HttpsZipStaging"
   ||!Guid.TryParseExact(parts[3],"N",out var id)||id==Guid.Empty)
   throw new InvalidDataException("The binary publication stage is outside its exact private root.");
  Safe(staged.StagingDirectory);return parts[3];}
 private string Live(string packageId)=>_paths.ResolveRootRelative("Runtime/Games/"+packageId);
 /// <summary>
 /// The aside directory is a dot-prefixed sibling of the live root that includes the transaction
 /// ID, so each transaction uses its own name.
 /// </summary>
 private string Previous(HttpsZipPublicationJournal journal)=>_paths.ResolveRootRelative($"Runtime/Games/.{journal.PackageId}.{journal.TransactionId:N}.previous");
 private string StageRoot(HttpsZipPublicationJournal journal)=>_paths.ResolveRootRelative("Data/Installations/.HttpsZipStaging/"+journal.StageId);
 private string StagePayload(HttpsZipPublicationJournal journal)=>Path.Combine(StageRoot(journal),"payload");
 private void Safe(string path)=>FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory,path);
 /// <summary>
 /// The destination is checked again after its parent is created, since creating the parent can
 /// change what the path traverses.
 /// </summary>
 private void Move(string source,string destination){Safe(source);Safe(destination);if(Path.Exists(destination))throw new InvalidDataException("Binary publication cannot overwrite an existing generation.");
  Directory.CreateDirectory(Path.GetDirectoryName(destination)!);Safe(destination);Directory.Move(source,destination);}
 /// <summary>
 /// The path is reparse-checked on both sides of the store write.
 /// </summary>
 private async Task WriteAsync<T>(string path,T value,CancellationToken token){Safe(path);await _json.WriteAsync(path,value,token).ConfigureAwait(false);Safe(path);}
 /// <summary>
 /// Returns null for a missing file. The file is opened with FileShare.None and pinned-checked
 /// before and after reading, and its size must be 2 to 524,288 bytes. A JSON literal null is
 /// rejected instead of returned.
 /// </summary>
 private async Task<T?>ReadAsync<T>(string path,CancellationToken token)where T:class{Safe(path);if(!File.Exists(path))return null;
  await using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.None,65536,FileOptions.Asynchronous);HttpsZipPinnedFile.Verify(input,path);if(input.Length<2||input.Length>524_288L)
   throw new InvalidDataException("Binary publication state exceeded its bounded schema size.");var bytes=new byte[(int)input.Length];
  await input.ReadExactlyAsync(bytes,token).ConfigureAwait(false);HttpsZipPinnedFile.Verify(input,path);
  return JsonSerializer.Deserialize<T>(bytes,PeldedexJson.Options)??throw new InvalidDataException("Binary publication state is empty.");}
 private void DeleteJournal(HttpsZipPublicationJournal journal){Safe(JournalPath(journal.ProfileId));File.Delete(JournalPath(journal.ProfileId));}
 private Task Point(string phase)=>Checkpoint?.Invoke(phase)??Task.CompletedTask;
 /// <summary>
 /// The hold is released first. Status is rewritten only when LastError is exactly the
 /// recovery-blocked message: it is presented as held if still held, given a verification message
 /// if not authoritatively stopped, or set to Stopped with no error otherwise.
 /// </summary>
 private async Task ReleaseAsync(Guid id,CancellationToken token){_recovery.ReleaseBinary(id);
  var status=await _runtime.GetAsync(id,token).ConfigureAwait(false);if(status?.LastError=="Game installation recovery needs attention. This server's start and mutations are blocked until its interrupted binary publication can be recovered safely. Existing data and transaction generations were retained.")
   await _runtime.SaveAsync(_recovery.IsHeld(id)?_recovery.Present(status):!CoreKeeperSupervisor.IsAuthoritativelyStopped(status)
    ?status with{LastError="Binary recovery completed; the retained process identity still requires verification."}
    :status with{State=ServerState.Stopped,LastError=null},token).ConfigureAwait(false);}
 /// <summary>
 /// Compares by serialized JSON structure with the shared options, so records containing lists
 /// compare by content rather than by reference.
 /// </summary>
 private static bool Same<T>(T left,T right)=>JsonElement.DeepEquals(JsonSerializer.SerializeToElement(left,PeldedexJson.Options),
  JsonSerializer.SerializeToElement(right,PeldedexJson.Options));
 /// <summary>
 /// The profile is serialized with object properties sorted ordinally at every depth and array
 /// order kept. It is then hashed with SHA-256 and lowercase hex, so property order does not change
 /// the hash.
 /// </summary>
 private static string ProfileHash(ServerProfile profile){using var document=new MemoryStream();
  using(var writer=new Utf8JsonWriter(document))WriteSorted(writer,JsonSerializer.SerializeToElement(profile,PeldedexJson.Options));
  return Convert.ToHexStringLower(SHA256.HashData(document.ToArray()));}
 private static void WriteSorted(Utf8JsonWriter writer,JsonElement element){if(element.ValueKind==JsonValueKind.Object){writer.WriteStartObject();
   foreach(var property in element.EnumerateObject().OrderBy(item=>item.Name,StringComparer.Ordinal)){writer.WritePropertyName(property.Name);
    WriteSorted(writer,property.Value);}writer.WriteEndObject();return;}
  if(element.ValueKind==JsonValueKind.Array){writer.WriteStartArray();foreach(var entry in element.EnumerateArray())WriteSorted(writer,entry);
   writer.WriteEndArray();return;}element.WriteTo(writer);}
}
