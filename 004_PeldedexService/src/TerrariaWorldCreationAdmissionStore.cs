/*
 * Admits one Terraria server profile to first-world creation, or to reuse of an existing world,
 * and holds the files that decision rests on. Reserve checks the binding against the lifetime and
 * root. PopulateAsync then resolves the signed adapter package, derives the world target and reads
 * or publishes a DPAPI-protected intent record. It also pins the record, the world parents and a
 * lease. TakeConfigurationDecisionOnce issues a single ConfigurationDecision whose checks
 * re-verify that retained state before each launch step, and RetireForD releases the pins, parents
 * and lease in that order. Any failure sets failed, after which every later check throws.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Peldedex.Core.Configuration; using Peldedex.Core.Packages; using Peldedex.Core.Paths; using Peldedex.Core.Persistence;
namespace Peldedex.Service;
internal sealed class TerrariaWorldCreationAdmissionStore {
  /// <summary>
  /// Handles held from PopulateAsync until RetireForD: files writes the private state, lease holds
  /// the state directory, and worldParents pins the directories leading to the world.
  /// </summary>
  private ConsoleOwnerPrivateFiles? files; private ConsoleOwnerPrivateFiles.FileLease? lease; private IDisposable? worldParents;
  /// <summary>
  /// recordPin keeps the intent record open for reading while the store lives; observedWorld is
  /// opened the first time ObserveTarget finds the world file and is then reused.
  /// </summary>
  private FileStream? recordPin; private FileStream? observedWorld;
  private TerrariaWorldCreationTarget? target; private TerrariaWorldCreationRecord? record;
  /// <summary>
  /// dRetirementAttempted and the other int flags are claimed with Interlocked.CompareExchange
  /// before any work runs, so a failed attempt can never be retried; failed is sticky.
  /// </summary>
  private string? stateDirectory; private string? recordPath; private int dRetirementAttempted; private bool failed;
  /// <summary>
  /// originalDecision is the policy result taken during population; ChooseOnce and the execution
  /// checks compare against it rather than a fresh evaluation.
  /// </summary>
  private int populationAttempted; private bool populationCompleted; private TerrariaWorldCreationDecision? originalDecision;
  private CompiledGameAdapterPackageV2? selectedPackage; private int configurationDecisionAttempted; private int configurationDecisionIssued;
  private readonly ConsoleOwnerGameOwnerLifetime lifetime; private readonly ConsoleOwnerGameOwnerLifetime.InitialAdmission admission;
  private readonly PeldedexPaths paths;
  /// <summary>
  /// The claim comes after ticket.RequireWorld, so a ticket for another store never burns this
  /// store's one attempt. Each ticket step opens and closes around one kind of handle, in the order
  /// pins, parents, lease. Any throw refuses the ticket and marks the store failed.
  /// </summary>
  internal void RetireForD(ConsoleOwnerGameCommand.DTicket ticket){ ticket.RequireWorld(this); if (Interlocked.CompareExchange(ref dRetirementAttempted,1,0)!=0) throw new InvalidOperationException("World pin retirement cannot repeat.");
    try { ticket.BeginStep(ConsoleOwnerGameCommand.DStep.WorldPins); if (recordPin is null) throw new InvalidDataException("Actual world record pin absent.");
      // After Dispose a FileStream reports CanRead false, so a true value here means a handle was
      // not released.
      observedWorld?.Dispose(); recordPin.Dispose(); if(recordPin.CanRead||observedWorld?.CanRead==true)throw new InvalidDataException("Managed world pin retirement incomplete."); ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.WorldPins);
      ticket.BeginStep(ConsoleOwnerGameCommand.DStep.WorldParents); if(worldParents is null) throw new InvalidDataException("Actual world parents absent."); worldParents.Dispose(); ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.WorldParents);
      ticket.BeginStep(ConsoleOwnerGameCommand.DStep.WorldLease); if(lease is null) throw new InvalidDataException("Actual world lease absent."); lease.Dispose(); if(lease.File.CanRead)throw new InvalidDataException("Managed world lease retirement incomplete."); ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.WorldLease);
    } catch { ticket.Refuse(); failed = true; throw; } }
  /// <summary>
  /// The attempt flag is set before RequireConfigurationDecision runs, so a refused check also ends
  /// all further decisions.
  /// </summary>
  internal ConfigurationDecision TakeConfigurationDecisionOnce(ConsoleOwnerGameOwnerLifetime.InitialAdmission exactProof){if(Interlocked.CompareExchange(ref configurationDecisionAttempted,1,0)!=0)throw new InvalidOperationException("Original world configuration decision cannot be replayed.");try{RequireConfigurationDecision(exactProof);return ConfigurationDecision.Issue(this,exactProof);}catch{failed=true;throw;}}
  internal ConsoleOwnerBinding Binding { get; }
  internal string Root => paths.RootDirectory;
  private TerrariaWorldCreationAdmissionStore(ConsoleOwnerGameOwnerLifetime lifetime,ConsoleOwnerGameOwnerLifetime.InitialAdmission admission,PeldedexPaths paths,ConsoleOwnerBinding binding){this.lifetime=lifetime;this.admission=admission;this.paths=paths;Binding=binding;}
  /// <summary>
  /// The binding's root must equal the paths root exactly, because state, entropy and world paths
  /// are all resolved under paths.RootDirectory.
  /// </summary>
  internal static TerrariaWorldCreationAdmissionStore Reserve(ConsoleOwnerGameOwnerLifetime lifetime,ConsoleOwnerGameOwnerLifetime.InitialAdmission admission,PeldedexPaths paths,ConsoleOwnerBinding binding){admission.RequireLifetime(lifetime);ConsoleOwnerJson.Validate(binding);if(binding.Root!=paths.RootDirectory)throw new InvalidDataException("World store root differs.");return new TerrariaWorldCreationAdmissionStore(lifetime,admission,paths,binding);}

  internal async Task PopulateAsync(GameAdapterRepositoryV2ActivationCoordinator activation,HttpsZipBinaryPublicationCoordinator installation,CancellationToken token){
    // A second call throws even when the first one failed; population is a single attempt.
    if(Interlocked.CompareExchange(ref populationAttempted,1,0)!=0)throw new InvalidOperationException("World store population cannot be retried.");
    try{
    // RequireRetainedWorldStore is asked again after each await, at first with no profile and
    // later with the loaded or resolved profile.
    admission.RequireLifetime(lifetime);admission.RequireRetainedWorldStore(this,null);token.ThrowIfCancellationRequested();
    ServerProfile profile=await new ServerProfileStore(paths).GetAsync(Binding.ProfileId,token).ConfigureAwait(false)??throw new InvalidDataException("Selected world profile unavailable.");
    admission.RequireRetainedWorldStore(this,profile);
    var resolved=await new GameAdapterRuntimeProfileResolver(activation).ResolveAsync(profile,token).ConfigureAwait(false);
    CompiledGameAdapterPackageV2 package=resolved.CompiledPackageV2??throw new InvalidDataException("Signed world provider unavailable.");
    GameAdapterPackageV2Codec.ValidateManifestAndThrow(package.Manifest);selectedPackage=package;var owner=package.Manifest.Process.ConsoleOwner;
    // Only a manifest whose console owner uses WindowsGracefulSave and whose stop kind is Script
    // is accepted; others are refused before any file work.
    if(owner is null||owner.Provider!=GameAdapterConsoleOwnerProvider.WindowsGracefulSave||package.Manifest.Process.StopKind!=GameAdapterStopKind.Script)throw new InvalidDataException("Fixed world provider selection unavailable.");
    GameAdapterHttpsZipDistributionDefinition d=package.Manifest.Distribution.HttpsZip;ConsoleOwnerFrozenLaunchPlan.RequireOfficialDistribution(package.Manifest.PackageId,package.Manifest.PublisherId,package.SigningKeyId,d);ConsoleOwnerGameBootstrapPolicy.RequireProfileBinding(resolved.Profile,Binding);
    // All four identity values must match the binding: signing key, unsigned envelope hash,
    // archive hash and the inventory hash of the distribution.
    if(package.SigningKeyId!=Binding.SigningKeyId||package.UnsignedEnvelopeSha256!=Binding.UnsignedEnvelopeSha256||package.ArchiveSha256!=Binding.AdapterArchiveSha256||ConsoleOwnerFrozenLaunchPlan.InventoryHash(d)!=Binding.InstalledPayloadSha256)throw new InvalidDataException("Exact signed world provider identity differs.");
    await installation.VerifyInstalledForLaunchAsync(resolved.Profile,token).ConfigureAwait(false);admission.RequireRetainedWorldStore(this,resolved.Profile);
    GameAdapterSettingsDocumentDefinition doc=package.SettingsDocumentsById[owner.BaseSettingsDocumentId];
    // Single throws when the settings document has zero mappings, or more than one, for the key.
    // The {profile-id} placeholder becomes the hyphenated GUID form.
    string MappedSetting(string key)=>doc.Mappings.Single(m=>m.Destination==key).SourceValue.Replace("{profile-id}",Binding.ProfileId.ToString("D"),StringComparison.Ordinal);
    target=new TerrariaWorldCreationTarget(Binding.ProfileId,MappedSetting("worldpath"),MappedSetting("world"),Binding.InstalledPayloadSha256,Binding.AdapterArchiveSha256);TerrariaWorldCreationPolicy.ValidateTarget(target);
    string fileRelative=paths.ResolveRootRelative(target.WorldRootRelativePath);
    // requireWriters is built once and called at each later checkpoint to re-run the save-writer
    // guard against the world root.
    Action requireWriters=SignedSaveWriterGuard.Create(paths,package,new WindowsUntrackedGameProcessQuery(),()=>paths.ResolveRootRelative(target.WorldRootRelativePath));
    requireWriters();token.ThrowIfCancellationRequested();
    files=new ConsoleOwnerPrivateFiles(paths);string stateParent=paths.ResolveRootRelative("Data/State/TerrariaWorldCreation");
    // The parent of the state directory stays pinned until the try block ends, which covers the
    // creation of the two state directories below it.
    using var stateParentPin=ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory,Path.GetDirectoryName(stateParent)!);
    // State lives in Data/State/TerrariaWorldCreation/<profile id in N form>, one directory per
    // profile.
    files.EnsureDirectory(stateParent,false);stateDirectory=Path.Combine(stateParent,Binding.ProfileId.ToString("N"));files.EnsureDirectory(stateDirectory,false);
    // TryLease returning null means another holder has this profile's state, so population stops
    // before reading anything.
    lease=files.TryLease(Path.Combine(stateDirectory,".lease"))??throw new IOException("World state already retained.");
    // The directory inventory is checked before the record's presence is trusted, so leftovers or
    // an interrupted write are refused rather than read.
    recordPath=Path.Combine(stateDirectory,"initialization.v1.dpapi");RequireInventory();var recordState=File.Exists(recordPath)?TerrariaWorldRecordState.Present:TerrariaWorldRecordState.Absent;
    if(recordState==TerrariaWorldRecordState.Present)record=ReadRecord();
    // The world root is created segment by segment, and the pin on the tree up to the world file
    // is taken before the target is first observed.
    ConsoleOwnerFileSafety.NoLinks(fileRelative);EnsureWorldDirectory(target.WorldRootRelativePath);worldParents=ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory,fileRelative);
    var target0=ObserveTarget();bool profileEvidence=HasPriorProfileEvidence(package);
    var evaluated=TerrariaWorldCreationPolicy.Evaluate(target,recordState,record,target0,profileEvidence);
    // PreserveAndRefuse leaves every file as found; nothing is written and the store is marked
    // failed.
    if(evaluated==TerrariaWorldCreationDecision.PreserveAndRefuse)throw new InvalidDataException("World state requires explicit recovery; nothing was recreated.");
    originalDecision=evaluated;
    // Between evaluation and publication the admission, writers and cancellation are checked
    // again, and the target must still classify exactly as target0.
    admission.RequireRetainedWorldStore(this,resolved.Profile);requireWriters();token.ThrowIfCancellationRequested();if(ObserveTarget()!=target0)throw new InvalidDataException("World target changed before intent publication.");
    // Covers evidence that shows up after Evaluate but before a first-creation intent is written
    // for an absent record and an empty root.
    if(recordState==TerrariaWorldRecordState.Absent&&target0==TerrariaWorldTargetObservation.AbsentEmptyRoot&&HasPriorProfileEvidence(package))throw new InvalidDataException("Prior profile evidence appeared before first-world intent.");
    // A new record takes phase PrepareAgent when the decision is ReserveCreation, otherwise
    // ProveExisting. An existing record is kept as read.
    if(recordState==TerrariaWorldRecordState.Absent){record=TerrariaWorldCreationPolicy.CreateRecord(target,Guid.NewGuid(),evaluated==TerrariaWorldCreationDecision.ReserveCreation?TerrariaWorldCreationPhase.PrepareAgent:TerrariaWorldCreationPhase.ProveExisting);WriteRecordNew(record);}
    // The record is opened with FileShare.Read, so while the pin is held no other handle can open
    // it for writing.
    recordPin=new FileStream(recordPath,FileMode.Open,FileAccess.Read,FileShare.Read);files.Verify(recordPin,recordPath);RequireRecordUnchanged();
    admission.RequireRetainedWorldStore(this,resolved.Profile);requireWriters();token.ThrowIfCancellationRequested();if(ObserveTarget()!=target0)throw new InvalidDataException("World target changed during intent publication.");
    // populationCompleted is set only here, after the last recheck; RequireConfigurationDecision
    // and RequireExecutionWorld refuse without it.
    populationCompleted=true;
    } catch { failed=true; throw; } }

  /// <summary>
  /// Any missing handle, a failed store, or an original decision of PreserveAndRefuse counts as
  /// unavailable. Otherwise the record is decrypted again and compared with != against the record
  /// held in memory.
  /// </summary>
  internal void RequireRecordUnchanged(){if(failed||files is null||record is null||recordPath is null||lease is null||worldParents is null||recordPin is null||originalDecision is null or TerrariaWorldCreationDecision.PreserveAndRefuse)throw new InvalidDataException("Retained world record unavailable.");RequireInventory();files.Verify(recordPin,recordPath);if(ReadRecord()!=record)throw new InvalidDataException("Retained world intent changed.");}
  /// <summary>
  /// Take(4) caps the enumeration while still exposing a third entry. Only .lease and
  /// initialization.v1.dpapi are allowed, as non-directories, so three entries or any other name is
  /// treated as unknown or interrupted state.
  /// </summary>
  private void RequireInventory(){files!.RequireDirectory(stateDirectory!);var names=Directory.EnumerateFileSystemEntries(stateDirectory!).Take(4).ToArray();if(names.Length>2||names.Any(static p=>Path.GetFileName(p) is not (".lease" or "initialization.v1.dpapi")||Directory.Exists(p)))throw new InvalidDataException("Unknown or interrupted world state was preserved.");foreach(string path in names)ConsoleOwnerFileSafety.NoLinks(path);}
  /// <summary>
  /// The ciphertext is read with a 16 KiB bound and the JSON with an 8 KiB bound. Both buffers are
  /// zeroed even when Unprotect, parsing or validation throws.
  /// </summary>
  private TerrariaWorldCreationRecord ReadRecord(){byte[] protectedBytes=files!.ReadPrivate(recordPath!,16*1024);byte[]? plain=null;try{plain=ProtectedData.Unprotect(protectedBytes,Entropy(),DataProtectionScope.CurrentUser);var value=ConsoleOwnerJson.Read<TerrariaWorldCreationRecord>(plain,8*1024);TerrariaWorldCreationPolicy.ValidateRecord(value);return value;}finally{if(plain is not null)CryptographicOperations.ZeroMemory(plain);CryptographicOperations.ZeroMemory(protectedBytes);}}
  /// <summary>
  /// The write is confirmed twice: the bytes read back must equal the ciphertext, and the decrypted
  /// record must equal value. The plaintext is limited to 8 KiB, matching ReadRecord.
  /// </summary>
  private void WriteRecordNew(TerrariaWorldCreationRecord value){byte[] plain=ConsoleOwnerJson.Write(value);try{if(plain.Length>8*1024)throw new InvalidDataException("World record bound exceeded.");byte[] encrypted=ProtectedData.Protect(plain,Entropy(),DataProtectionScope.CurrentUser);try{files!.WriteNew(recordPath!,encrypted,16*1024);byte[] same=files.ReadPrivate(recordPath!,16*1024);try{if(!encrypted.AsSpan().SequenceEqual(same))throw new InvalidDataException("World intent readback differs.");}finally{CryptographicOperations.ZeroMemory(same);} if(ReadRecord()!=value)throw new InvalidDataException("World intent canonical readback differs.");}finally{CryptographicOperations.ZeroMemory(encrypted);}}finally{CryptographicOperations.ZeroMemory(plain);}}
  /// <summary>
  /// Unprotect needs the same entropy, so a record copied under another root or profile id fails to
  /// decrypt even for the same Windows user.
  /// </summary>
  private byte[] Entropy()=>SHA256.HashData(Encoding.UTF8.GetBytes("Peldedex.Terraria.WorldCreation.v1\0"+paths.RootDirectory+"\0"+Binding.ProfileId.ToString("D")));
  /// <summary>
  /// A directory at the world file path, or an empty world file, is Unavailable, and a file with
  /// content is ExistingRegularWorld. With no file, the root's contents choose between
  /// AbsentNonemptyRoot and AbsentEmptyRoot. The world stream opens with ReadWrite and Delete
  /// sharing, so holding it does not block the game's own access.
  /// </summary>
  private TerrariaWorldTargetObservation ObserveTarget(){string file=paths.ResolveRootRelative(target!.WorldFileRelativePath),root=paths.ResolveRootRelative(target.WorldRootRelativePath);ConsoleOwnerFileSafety.NoLinks(file);if(Directory.Exists(file))return TerrariaWorldTargetObservation.Unavailable;if(File.Exists(file)){observedWorld??=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);ConsoleOwnerPinnedFile.Verify(observedWorld,file);return observedWorld.Length>0?TerrariaWorldTargetObservation.ExistingRegularWorld:TerrariaWorldTargetObservation.Unavailable;}return Directory.EnumerateFileSystemEntries(root).Any()?TerrariaWorldTargetObservation.AbsentNonemptyRoot:TerrariaWorldTargetObservation.AbsentEmptyRoot;}
  /// <summary>
  /// Evidence is anything in the session root from launch argument 1, the runtime
  /// ConsoleOwners/Sessions directory for the profile, or the profile's backup directory.
  /// </summary>
  private bool HasPriorProfileEvidence(CompiledGameAdapterPackageV2 package){string sessionRoot=package.Manifest.Launch.Arguments[1].Value.Replace("{profile-id}",Binding.ProfileId.ToString("D"),StringComparison.Ordinal);return HasAny(paths.ResolveRootRelative(sessionRoot))||HasAny(Path.Combine(paths.RuntimeDirectory,"ConsoleOwners","Sessions",Binding.ProfileId.ToString("N")))||HasAny(paths.ResolveRootRelative($"Data/Backups/Servers/{Binding.ProfileId:D}"));}
  /// <summary>
  /// A path that exists as a file, or as a directory with at least one entry, counts; an empty
  /// directory does not.
  /// </summary>
  private static bool HasAny(string path){ConsoleOwnerFileSafety.NoLinks(path);return File.Exists(path)||(Directory.Exists(path)&&Directory.EnumerateFileSystemEntries(path).Any());}
  /// <summary>
  /// Each segment is created with its parent pinned, and link checks run before and after
  /// CreateDirectory. For "a/b" the loop pins the root, then root/a.
  /// </summary>
  private void EnsureWorldDirectory(string relative){string parent=paths.RootDirectory;foreach(string part in relative.Split('/')){using var pin=ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory,parent);string next=Path.Combine(parent,part);ConsoleOwnerFileSafety.NoLinks(next);Directory.CreateDirectory(next);ConsoleOwnerFileSafety.NoLinks(next);parent=next;}}
  internal enum ConfigurationMode { OriginalFreshSmall, ExistingWorld }
  internal sealed class ConfigurationDecision {
    private readonly TerrariaWorldCreationAdmissionStore store; private readonly ConsoleOwnerGameOwnerLifetime.InitialAdmission proof; private readonly TerrariaWorldCreationRecord original; private int consumed;
    private ConfigurationDecision(TerrariaWorldCreationAdmissionStore store,ConsoleOwnerGameOwnerLifetime.InitialAdmission proof){this.store=store;this.proof=proof;original=store.record!;}
    /// <summary>
    /// Issue works only after TakeConfigurationDecisionOnce has claimed the attempt flag, and the
    /// issued flag allows one object per store.
    /// </summary>
    internal static ConfigurationDecision Issue(TerrariaWorldCreationAdmissionStore store,ConsoleOwnerGameOwnerLifetime.InitialAdmission proof){store.RequireConfigurationDecision(proof);if(store.configurationDecisionAttempted!=1||Interlocked.CompareExchange(ref store.configurationDecisionIssued,1,0)!=0)throw new InvalidDataException("World configuration decision unclaimed or already issued.");return new ConfigurationDecision(store,proof);}
    /// <summary>
    /// The proof must be the same object given to Issue. ReserveCreation maps to OriginalFreshSmall
    /// and every other kept decision to ExistingWorld.
    /// </summary>
    internal ConfigurationMode ChooseOnce(ConsoleOwnerGameOwnerLifetime.InitialAdmission exactProof){if(Interlocked.CompareExchange(ref consumed,1,0)!=0)throw new InvalidOperationException("World configuration decision already consumed.");try{if(!ReferenceEquals(exactProof,proof))throw new UnauthorizedAccessException("World configuration proof differs.");store.RequireConfigurationDecision(exactProof);if(store.record!=original)throw new InvalidDataException("Original world attempt changed.");return store.originalDecision==TerrariaWorldCreationDecision.ReserveCreation?ConfigurationMode.OriginalFreshSmall:ConfigurationMode.ExistingWorld;}catch{store.failed=true;throw;}}
    /// <summary>
    /// Unlike ChooseOnce this can run more than once, but only after the decision has been
    /// consumed, and it fails the whole store on any mismatch.
    /// </summary>
    internal void RecheckBeforePublication(ConsoleOwnerGameOwnerLifetime.InitialAdmission exactProof){try{if(Volatile.Read(in consumed)!=1||!ReferenceEquals(exactProof,proof))throw new UnauthorizedAccessException("Original consumed world configuration proof absent or different.");store.RequireConfigurationDecision(exactProof);if(store.record!=original)throw new InvalidDataException("Original world attempt changed.");}catch{store.failed=true;throw;}}
    private void RequireConsumedOriginal(ConsoleOwnerGameOwnerLifetime.InitialAdmission exactProof){if(Volatile.Read(in consumed)!=1||!ReferenceEquals(exactProof,proof)||store.record!=original)throw new UnauthorizedAccessException("Exact consumed original world decision differs.");}
    /// <summary>
    /// The prepared launch journal is checked both before and after the writer guard and the world
    /// check, so the journal must stay prepared across them.
    /// </summary>
    internal void RecheckBeforeCreate(ConsoleOwnerGameOwnerLifetime.InitialAdmission exactProof,ConsoleOwnerGameSessionStore exactJournal,ConsoleOwnerFrozenLaunchPlan exactPlan){try{RequireConsumedOriginal(exactProof);exactProof.RequirePreparedLaunchJournal(exactJournal,exactPlan);SignedSaveWriterGuard.Create(store.paths,store.selectedPackage!,new WindowsUntrackedGameProcessQuery(),()=>store.paths.ResolveRootRelative(store.target!.WorldRootRelativePath))();store.RequireExecutionWorld(exactProof);exactProof.RequirePreparedLaunchJournal(exactJournal,exactPlan);}catch{store.failed=true;throw;}}
    /// <summary>
    /// The child must be the sole official writer and still suspended. The journal state checked
    /// here is the child-recorded one; RecheckBeforeResume checks the resume-intent state instead.
    /// </summary>
    internal void RecheckBeforeResumeIntent(ConsoleOwnerGameOwnerLifetime.InitialAdmission exactProof,ConsoleOwnerGameSessionStore exactJournal,ConsoleOwnerFrozenLaunchPlan exactPlan,WindowsConsoleOwnerChild exactChild){try{RequireConsumedOriginal(exactProof);exactProof.RequireChildRecordedLaunchJournal(exactJournal,exactPlan,exactChild);exactChild.RequireSoleOfficialSuspendedWriter(exactPlan);store.RequireExecutionWorld(exactProof);exactProof.RequireChildRecordedLaunchJournal(exactJournal,exactPlan,exactChild);}catch{store.failed=true;throw;}}
    internal void RecheckBeforeResume(ConsoleOwnerGameOwnerLifetime.InitialAdmission exactProof,ConsoleOwnerGameSessionStore exactJournal,ConsoleOwnerFrozenLaunchPlan exactPlan,WindowsConsoleOwnerChild exactChild){try{RequireConsumedOriginal(exactProof);exactProof.RequireResumeIntentLaunchJournal(exactJournal,exactPlan,exactChild);exactChild.RequireSoleOfficialSuspendedWriter(exactPlan);store.RequireExecutionWorld(exactProof);exactProof.RequireResumeIntentLaunchJournal(exactJournal,exactPlan,exactChild);}catch{store.failed=true;throw;}}
  }
  private void RequireConfigurationDecision(ConsoleOwnerGameOwnerLifetime.InitialAdmission exactProof){if(!ReferenceEquals(exactProof,admission)||!populationCompleted||failed||selectedPackage is null||target is null)throw new UnauthorizedAccessException("Exact successful retained world population absent.");exactProof.RequireRetainedWorldStore(this,null);RequireRecordUnchanged();SignedSaveWriterGuard.Create(paths,selectedPackage,new WindowsUntrackedGameProcessQuery(),()=>paths.ResolveRootRelative(target.WorldRootRelativePath))();
    // For ReserveCreation the root must still be empty, the record still in PrepareAgent and no
    // evidence present; for any other decision the world file must still hold content.
    var expected=originalDecision==TerrariaWorldCreationDecision.ReserveCreation?TerrariaWorldTargetObservation.AbsentEmptyRoot:TerrariaWorldTargetObservation.ExistingRegularWorld;if(ObserveTarget()!=expected||(originalDecision==TerrariaWorldCreationDecision.ReserveCreation&&(record!.Phase!=TerrariaWorldCreationPhase.PrepareAgent||HasPriorProfileEvidence(selectedPackage))))throw new InvalidDataException("Original world configuration target changed.");}
  /// <summary>
  /// The ReserveCreation evidence flag uses HasPriorNonSessionEvidence and is passed to
  /// TerrariaWorldExecutionPolicy together with the decision, phase and current observation.
  /// </summary>
  private void RequireExecutionWorld(ConsoleOwnerGameOwnerLifetime.InitialAdmission exactProof){if(!ReferenceEquals(exactProof,admission)||!populationCompleted||failed||selectedPackage is null||target is null)throw new UnauthorizedAccessException("Exact retained original world population absent.");exactProof.RequireRetainedWorldStore(this,null);RequireRecordUnchanged();TerrariaWorldExecutionPolicy.RequireOriginalTarget(originalDecision,record!.Phase,ObserveTarget(),originalDecision==TerrariaWorldCreationDecision.ReserveCreation&&HasPriorNonSessionEvidence());}
  /// <summary>
  /// Same checks as HasPriorProfileEvidence except the runtime ConsoleOwners/Sessions directory,
  /// which is left out for execution checks made after a launch journal is in place.
  /// </summary>
  private bool HasPriorNonSessionEvidence(){string sessionRoot=selectedPackage!.Manifest.Launch.Arguments[1].Value.Replace("{profile-id}",Binding.ProfileId.ToString("D"),StringComparison.Ordinal);return HasAny(paths.ResolveRootRelative(sessionRoot))||HasAny(paths.ResolveRootRelative($"Data/Backups/Servers/{Binding.ProfileId:D}"));}
}
