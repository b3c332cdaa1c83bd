/*
 * Backs up, restores and imports StarRupture world saves for one server profile across three
 * places: the native save folders, a working copy that a PortableDirectorySaveBackupStore archives
 * as ZIP, and journaled transaction folders. Save sets read from native folders or archives become
 * maps keyed by canonical names such as worlds/Session/Slot.sav. Each is bounded in size and count
 * and checked for save/metadata pairing, zlib framing with Adler-32, strict metadata JSON and the
 * optional selection index. Restore and import stage the new set, record tree digests in a
 * journal, swap folders, and let Recover finish or roll back from the committed flag. Backup,
 * preview, import, restore and startup selection refuse to run while a transaction folder remains.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Core.Backup;

/// <summary>Strict StarRupture save adapter; the native selection index must resolve exactly.</summary>
public sealed class StarRuptureSaveBackupStore
{
    /// <summary>
    /// Must equal the installed package's id or construction fails; it also names the per-profile
    /// backup folder that GetCatalog scans.
    /// </summary>
    public const string PackageId = "starrupture";
    /// <summary>
    /// Caps one archive entry or native file at 256 MiB; MaximumExpandedSaveBytes caps the sum of
    /// uncompressed sizes declared in .sav headers, and MaximumDatasetBytes caps the running total
    /// of file sizes within one archive or tree.
    /// </summary>
    public const long MaximumFileBytes = 256 * 1024 * 1024;
    public const long MaximumExpandedSaveBytes = 512 * 1024 * 1024;
    /// <summary>
    /// MaximumArchiveBytes bounds the ZIP file itself before it is opened; the per-file and total
    /// caps are then enforced entry by entry while reading.
    /// </summary>
    public const long MaximumArchiveBytes = 512 * 1024 * 1024, MaximumDatasetBytes = 1024L * 1024 * 1024;
    /// <summary>
    /// Limits the files read from one directory tree by ReadTree; archives are bounded separately
    /// at 1024 entries.
    /// </summary>
    public const int MaximumFiles = 512;
    /// <summary>
    /// Throws on malformed bytes instead of substituting replacement characters, so metadata and
    /// index bytes that are not valid UTF-8 are rejected.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Matches 1 to 96 characters starting with a letter or digit; ValidName adds trailing-dot,
    /// trailing-space and reserved device-name checks on top.
    /// </summary>
    private static readonly Regex SafeName = new(@"\A[A-Za-z0-9][A-Za-z0-9 _.-]{0,95}\z", RegexOptions.CultureInvariant);
    private readonly PeldedexPaths _paths;
    private readonly GameAdapterSaveDefinition _definition;
    /// <summary>
    /// Archive catalog and ZIP creation are delegated to this store, which is rooted at the
    /// profile's working directory rather than at the native save folders.
    /// </summary>
    private readonly PortableDirectorySaveBackupStore _archives;
    // Bounded by distinct verified archives; entries self-invalidate by content hash.
    private readonly ConcurrentDictionary<string, string> _verifiedArchiveHashes =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Optional hook called at each publication step; the int is the root index, or -1 for steps
    /// that cover the whole transaction.
    /// </summary>
    private readonly Action<StarRuptureSaveCheckpoint,int>? _checkpoint;
    public StarRuptureSaveBackupStore(PeldedexPaths paths, CompiledGameAdapterPackageV2 package):this(paths,package,null){}
    /// <summary>
    /// Binds to one package only: its id must match, its manifest must validate, and it must
    /// declare at least one root, with every root using the StarRupture world-set provider.
    /// </summary>
    internal StarRuptureSaveBackupStore(PeldedexPaths paths, CompiledGameAdapterPackageV2 package, Action<StarRuptureSaveCheckpoint,int>? checkpoint)
    {
        ArgumentNullException.ThrowIfNull(package);
        if(package.PackageMetadata.PackageId!=PackageId) throw new InvalidDataException("The StarRupture save provider is bound to its reviewed package.");
        GameAdapterPackageV2Codec.ValidateManifestAndThrow(package.Manifest); _paths=paths; _definition=package.Manifest.SaveData;
        if(_definition.Roots.Count==0||_definition.Roots.Any(r=>r.Provider!=GameAdapterSaveProviderKind.StarRuptureWorldSet)) throw new InvalidDataException("The installed package does not select StarRupture saves.");
        // The working tree uses the canonical worlds/Session/Slot.sav and
        // metadata/Session/Slot.met layout plus metadata/SaveData.dat, so these globs cover the
        // names ValidateCanonical accepts; RequiresStoppedServer and the directory-swap restore
        // kind are fixed here rather than taken from the package.
        _checkpoint=checkpoint; _archives=new(paths,PackageId,new(){SupportsBackup=_definition.SupportsBackup,SupportsRestore=_definition.SupportsRestore,SupportsImport=_definition.SupportsImport,RequiresStoppedServer=true,RestoreKind=GameAdapterSaveRestoreKind.AtomicDirectorySwap,Roots=[new()
        {Id=PackageId,DisplayName="StarRupture world archives",Provider=GameAdapterSaveProviderKind.PortableDirectory,RelativePath="Data/Servers/{profile-id}/StarRuptureSaveWorking",IncludeGlobs=["worlds/*/*.sav","metadata/*/*.met","metadata/SaveData.dat"],ExcludeGlobs=[]}]});
    }
    /// <summary>
    /// Returns only backups that fully validate; an archive that fails with an I/O, data, access or
    /// argument error is dropped from the list instead of failing the whole catalog.
    /// </summary>
    public ServerBackupCatalogResult GetCatalog(Guid profileId)
    {
        string dir=_paths.ResolveRootRelative($"Data/Backups/Servers/{profileId:D}/Portable/{PackageId}/{PackageId}");
        // Enumerates at most 33 entries, so a count above 32 is detected without walking an
        // arbitrarily large folder.
        Guard(dir); if(Directory.Exists(dir)&&Directory.EnumerateFileSystemEntries(dir).Take(33).Count()>32) throw new InvalidDataException("The StarRupture archive directory exceeds its bounded catalog scan.");
        ServerBackupCatalogResult raw=_archives.GetCatalog(profileId); List<ServerBackupItem> valid=[];
        foreach(ServerBackupItem item in raw.Backups)
        {
            try
            {
                string path=_archives.ResolveBackupPath(profileId,item.BackupId); Guard(path);
                using FileStream verify=new(path,FileMode.Open,FileAccess.Read,FileShare.Read); if(verify.Length>MaximumArchiveBytes) throw new InvalidDataException("StarRupture archive exceeds its bound.");
                // Hashing the full file lets an unchanged archive skip decompression on the next
                // scan; if the bytes change at the same path, the stored hash differs and
                // ReadArchive runs again.
                string archiveHash=Convert.ToHexString(SHA256.HashData(verify));
                // ReadArchive opens its own stream, so the position left by hashing verify does
                // not matter; requireSinglePair is false because backups may hold several
                // sessions.
                if(!_verifiedArchiveHashes.TryGetValue(path,out string? verifiedHash)||verifiedHash!=archiveHash){ReadArchive(path,false,CancellationToken.None);
                    // Bound the cache to distinct verified archives rather than scan frequency.
                    if(_verifiedArchiveHashes.Count>=32)_verifiedArchiveHashes.Clear(); _verifiedArchiveHashes[path]=archiveHash;}
                valid.Add(item);
            }
            catch(Exception exception) when(exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException){}
        }
        // The filtered list replaces the raw one, and the presentation describes the set as a
        // ZIP-based world set restored by atomic directory swap.
        return raw with {Backups=valid.ToArray(),SavePresentation=new(GameAdapterSaveProviderKind.StarRuptureWorldSet,true,false,"Zip",GameAdapterSaveRestoreKind.AtomicDirectorySwap,SaveProviderPresentationKind.SessionSlotWorldSet)};
    }
    /// <summary>
    /// Throws instead of returning a path when the archive's contents fail validation.
    /// </summary>
    public string ResolveBackupPath(Guid profileId,string backupId){string path=_archives.ResolveBackupPath(profileId,backupId);ReadArchive(path,false,CancellationToken.None);return path;}
    public CreateServerBackupResult Create(Guid profileId,ServerBackupKind kind,CancellationToken cancellationToken=default)
    {
        // ValidateSet throws on an empty set, so a profile with no native saves cannot be backed
        // up; the validated set is written into the working tree that _archives reads.
        Require(_definition.SupportsBackup,"backup"); EnsureRecovered(profileId); Dictionary<string,byte[]> initial=ReadNative(profileId,cancellationToken); ValidateSet(initial,false,cancellationToken); WriteWorking(profileId,initial);
        // Re-reading the native folders after the copy and comparing tree digests rejects a
        // snapshot taken while the game was writing; the archive is created only when both reads
        // match.
        if(Digest(initial)!=Digest(ReadNative(profileId,cancellationToken))) throw new IOException("The StarRupture native generation changed during its backup snapshot.");
        return _archives.Create(profileId,kind,cancellationToken);
    }
    /// <summary>
    /// With requireSinglePair true, an imported archive must contain exactly one session, though
    /// that session may hold several slots. Nothing is written; the result reports the first native
    /// root, file and byte counts, whether saves already exist, and the slot that would be
    /// selected.
    /// </summary>
    public ReviewedGameSavePreview PreviewImportArchive(Guid profileId,string archivePath,CancellationToken cancellationToken=default)
    {Require(_definition.SupportsImport,"import");EnsureRecovered(profileId);Dictionary<string,byte[]> incoming=ReadArchive(archivePath,true,cancellationToken);Dictionary<string,byte[]> existing=ReadNative(profileId,cancellationToken);RequireCompleteReplacementIndex(existing,incoming);return new(Path.GetFullPath(archivePath),NativeRoots(profileId)[0],1,incoming.Count,incoming.Sum(item=>(long)item.Value.Length),existing.Count!=0,existing.Count,Selected(incoming));}
    /// <summary>
    /// Reads and validates the archive from disk again rather than reusing a preview, then
    /// publishes through the same journaled swap as Restore.
    /// </summary>
    public ReviewedGameSaveImportResult ImportArchive(Guid profileId,string archivePath,Action verifyStoppedImmediatelyBeforeCommit,CancellationToken cancellationToken=default)
    {Require(_definition.SupportsImport,"import");EnsureRecovered(profileId);Dictionary<string,byte[]> incoming=ReadArchive(archivePath,true,cancellationToken);return Publish(profileId,Path.GetFullPath(archivePath),incoming,verifyStoppedImmediatelyBeforeCommit,cancellationToken);}
    /// <summary>
    /// ResolveBackupPath and the following ReadArchive each validate the archive; unlike import, a
    /// restore accepts several sessions, and it reports the safety backup made from the replaced
    /// saves.
    /// </summary>
    public RestoreServerBackupResult Restore(Guid profileId,string backupId,Action verifyStoppedImmediatelyBeforeCommit,CancellationToken cancellationToken=default)
    {Require(_definition.SupportsRestore,"restore");EnsureRecovered(profileId);string path=ResolveBackupPath(profileId,backupId);var result=Publish(profileId,path,ReadArchive(path,false,cancellationToken),verifyStoppedImmediatelyBeforeCommit,cancellationToken);return new(backupId,result.SafetyBackupId,result.FilesCopied,result.BytesCopied,result.SelectedWorldName);}
    /// <summary>
    /// Any entry at all, including a stray file, counts as incomplete;
    /// RecoverIncompleteTransactions then decides whether it can be resolved.
    /// </summary>
    public bool HasIncompleteTransactions(Guid profileId)
    {string parent=TransactionParent(profileId);Guard(parent);return Directory.Exists(parent)&&Directory.EnumerateFileSystemEntries(parent).Any();}
    /// <summary>Non-empty native data is startable only with a signed, exact selection identity.</summary>
    public StarRuptureSaveSelection ResolveStartupSelection(Guid profileId)
    {
        return TryResolveStartupSelection(profileId)??throw new InvalidDataException("Select/import a validated StarRupture world before starting this profile.");
    }

    /// <summary>Opening the launcher alone is valid; a launch still requires an exact identity.</summary>
    public StarRuptureSaveSelection? TryResolveStartupSelection(Guid profileId)
    {
        // Refuses to answer while a transaction is unresolved, since the native folders may be
        // mid-swap.
        EnsureRecovered(profileId);
        Dictionary<string,byte[]> data=ReadNative(profileId,CancellationToken.None);
        // An empty native set means no world exists yet, which is allowed when only opening the
        // launcher.
        if(data.Count==0)return null;
        string selected=Selected(data)??throw new InvalidDataException("Select/import a validated StarRupture world before starting this profile.");
        // Selected returns Session/Slot.sav, so worlds/MyWorld/Slot1.sav yields the pair (MyWorld,
        // Slot1.sav); the second part keeps its extension.
        string[] parts=selected.Split('/');return new(parts[0],parts[1]);
    }
    public void RecoverIncompleteTransactions(Guid profileId)
    {
        // Reads at most 33 entries, so more than 32 is rejected without a full scan.
        string parent=TransactionParent(profileId);Guard(parent);if(!Directory.Exists(parent))return;string[] transactions=Directory.EnumerateFileSystemEntries(parent).Take(33).ToArray();
        if(transactions.Length>32)throw new InvalidDataException("Too many unresolved StarRupture transactions.");
        // Each entry must be a directory named by a GUID in 32-digit N form and must hold a
        // readable journal; the first entry that fails throws, and later ones are left untouched.
        foreach(string transaction in transactions){Guard(transaction);if(!Directory.Exists(transaction)||!Guid.TryParseExact(Path.GetFileName(transaction),"N",out Guid id))throw new InvalidDataException("An unrecognized StarRupture recovery item requires attention.");string journalPath=Path.Combine(transaction,"journal.json");Guard(journalPath);StarRuptureSaveJournal j=DurableTransactionJournal.Read<StarRuptureSaveJournal>(journalPath)??throw new InvalidDataException("A StarRupture recovery journal is absent.");Recover(profileId,transaction,id,j);}
    }
    /// <summary>
    /// Order matters: the server-stopped check runs before anything is written, and the replaced
    /// saves become a PreRestoreSafety backup. The new set is staged and its digests journaled, and
    /// the server is checked again. Each root is then swapped by directory moves, and only
    /// afterwards is the journal marked committed.
    /// </summary>
    private ReviewedGameSaveImportResult Publish(Guid id,string source,Dictionary<string,byte[]> incoming,Action stopped,CancellationToken token)
    {
        // The existing set is copied to the working tree before _archives.Create, so the safety
        // backup captures what is about to be replaced; when no saves exist, no safety backup is
        // made and its id stays null.
        ArgumentNullException.ThrowIfNull(stopped);stopped();Dictionary<string,byte[]> existing=ReadNative(id,token);if(existing.Count!=0)ValidateSet(existing,false);RequireCompleteReplacementIndex(existing,incoming);string? safety=null;if(existing.Count!=0){WriteWorking(id,existing);safety=_archives.Create(id,ServerBackupKind.PreRestoreSafety,token).Backup.BackupId;}
        // The transaction folder is a new GUID under the profile's transaction parent, so
        // HasIncompleteTransactions reports it until Recover deletes it.
        Dictionary<string,byte[]> root=new(incoming,StringComparer.OrdinalIgnoreCase);ValidateSet(root,false,token);string[] roots=NativeRoots(id);Guid transactionId=Guid.NewGuid();string transaction=Path.Combine(TransactionParent(id),transactionId.ToString("N"));GuardOwned(transaction);Directory.CreateDirectory(transaction);
        List<StarRuptureRootGeneration> generations=[];
        // ToNativeRoot drops the worlds/ or metadata/ prefix so the stage matches the native
        // layout. NewHash is taken from the stage as read back from disk, not from the in-memory
        // map, and OldHash is null when the root did not exist.
        for(int i=0;i<roots.Length;i++){string stageRelative="stage"+i.ToString(CultureInfo.InvariantCulture);string stage=Path.Combine(transaction,stageRelative);Dictionary<string,byte[]> old=ReadTree(roots[i],token);WriteTree(stage,ToNativeRoot(root,i));generations.Add(new(PortableRelative(roots[i]),Directory.Exists(roots[i]),Directory.Exists(roots[i])?Digest(old):null,Digest(ReadTree(stage,token))));}
        // The uncommitted journal is written before any native folder moves, so an interruption
        // from here on can be rolled back by Recover; stopped runs again just before the first
        // move.
        StarRuptureSaveJournal journal=new(1,id,transactionId,false,generations);DurableTransactionJournal.Write(Path.Combine(transaction,"journal.json"),journal);_checkpoint?.Invoke(StarRuptureSaveCheckpoint.Prepared,-1);stopped();
        // Each root is re-read and compared against OldHash, so saves written after staging abort
        // the swap; the original moves to previous{i} first, and the stage then takes its place.
        for(int i=0;i<roots.Length;i++){token.ThrowIfCancellationRequested();Guard(roots[i]);bool present=Directory.Exists(roots[i]);if(present!=generations[i].HadOriginal||generations[i].HadOriginal&&Digest(ReadTree(roots[i],token))!=generations[i].OldHash)throw new IOException("StarRupture saves changed before publication.");Directory.CreateDirectory(Path.GetDirectoryName(roots[i])!);string previous="previous"+i.ToString(CultureInfo.InvariantCulture);if(generations[i].HadOriginal)Directory.Move(roots[i],Path.Combine(transaction,previous));_checkpoint?.Invoke(StarRuptureSaveCheckpoint.OriginalMoved,i);Directory.Move(Path.Combine(transaction,"stage"+i.ToString(CultureInfo.InvariantCulture)),roots[i]);_checkpoint?.Invoke(StarRuptureSaveCheckpoint.Published,i);}
        // Recover keeps the new saves when it reads a committed journal and rolls them back
        // otherwise, so this flag decides the outcome.
        journal=journal with {Committed=true};
        DurableTransactionJournal.Write(Path.Combine(transaction,"journal.json"),journal);_checkpoint?.Invoke(StarRuptureSaveCheckpoint.Committed,-1);
        // Publication outcome depends only on the durable marker.
        Recover(id,transaction,transactionId,journal);
        // The world count is the number of distinct session folders under worlds/, compared
        // case-insensitively.
        return new(source,roots[0],incoming.Keys.Where(k=>k.StartsWith("worlds/",StringComparison.Ordinal)).Select(k=>k.Split('/')[1]).Distinct(StringComparer.OrdinalIgnoreCase).Count(),incoming.Count,incoming.Sum(pair=>(long)pair.Value.Length),safety,Selected(incoming));
    }
    /// <summary>
    /// Called right after commit and by RecoverIncompleteTransactions. It first proves every folder
    /// in the transaction matches a journaled digest, then rolls back an uncommitted swap, and
    /// finally deletes the transaction folder.
    /// </summary>
    private void Recover(Guid id,string transaction,Guid transactionId,StarRuptureSaveJournal journal)
    {
        string[] roots=NativeRoots(id);
        // A journal for another profile, another transaction folder, a different root count or an
        // unknown schema is rejected; the defaults of the parameterless journal constructor fail
        // here.
        if(journal.SchemaVersion!=1||journal.ProfileId!=id||journal.TransactionId!=transactionId||journal.Roots==null||journal.Roots.Count!=roots.Length)throw new InvalidDataException("StarRupture recovery identity does not match its signed profile.");GuardOwned(transaction);
        // Only journal.json as a file and stage0, previous0 or discarded0 as folders may exist;
        // anything else stops recovery and is left in place.
        HashSet<string> allowed=new(StringComparer.Ordinal){"journal.json","stage0","previous0","discarded0"};foreach(string entry in Directory.EnumerateFileSystemEntries(transaction)){GuardOwned(entry);if(!allowed.Contains(Path.GetFileName(entry))||Path.GetFileName(entry)=="journal.json"&&!File.Exists(entry)||Path.GetFileName(entry)!="journal.json"&&!Directory.Exists(entry))throw new InvalidDataException("Unknown StarRupture transaction content was retained for review.");}
        // The recorded relative path must still resolve to the same root, NewHash must be a
        // 64-digit hex digest, and OldHash must be present exactly when the root had an original.
        for(int i=0;i<roots.Length;i++){StarRuptureRootGeneration root=journal.Roots[i];string previous=Path.Combine(transaction,"previous"+i.ToString(CultureInfo.InvariantCulture)),stage=Path.Combine(transaction,"stage"+i.ToString(CultureInfo.InvariantCulture)),discarded=Path.Combine(transaction,"discarded"+i.ToString(CultureInfo.InvariantCulture));Guard(previous);Guard(stage);Guard(roots[i]);Guard(discarded);if(root.RelativePath!=PortableRelative(roots[i])||!IsDigest(root.NewHash)||root.HadOriginal!=(root.OldHash!=null)||root.OldHash!=null&&!IsDigest(root.OldHash))throw new InvalidDataException("StarRupture recovery generation is invalid.");
            // Unexpected content remains owner-controlled evidence; never delete or promote it.
            string? currentRoot=Directory.Exists(roots[i])?Digest(ReadTree(roots[i],CancellationToken.None)):null;string? oldTree=Directory.Exists(previous)?Digest(ReadTree(previous,CancellationToken.None)):null;string? stageTree=Directory.Exists(stage)?Digest(ReadTree(stage,CancellationToken.None)):null;string? discardedTree=Directory.Exists(discarded)?Digest(ReadTree(discarded,CancellationToken.None)):null;
            // Each folder present must hold the bytes the journal expects: previous the old tree,
            // stage or discarded the new one, and the root either old or new. After commit, the
            // root must be new and nothing may be discarded. Before commit, an unmoved original
            // must still be in the root, and a root without an original must have no previous
            // folder.
            if(oldTree is not null&&oldTree!=root.OldHash||stageTree!=null&&stageTree!=root.NewHash||discardedTree!=null&&discardedTree!=root.NewHash||journal.Committed&&discardedTree!=null||currentRoot!=null&&currentRoot!=root.NewHash&&currentRoot!=root.OldHash||journal.Committed&&currentRoot!=root.NewHash||!journal.Committed&&root.HadOriginal&&oldTree==null&&currentRoot!=root.OldHash||!journal.Committed&&!root.HadOriginal&&oldTree!=null)throw new InvalidDataException("StarRupture recovery topology changed; saved bytes were retained.");}
        // Rollback runs per root only when its original was moved aside or it never had one: the
        // current root, if any, goes to discarded{i}, and previous{i} moves back. A root whose
        // move never happened still holds the old tree and is skipped.
        if(!journal.Committed)for(int i=0;i<roots.Length;i++){string previous=Path.Combine(transaction,"previous"+i.ToString(CultureInfo.InvariantCulture));if(Directory.Exists(previous)||!journal.Roots[i].HadOriginal){if(Directory.Exists(roots[i]))Directory.Move(roots[i],Path.Combine(transaction,"discarded"+i.ToString(CultureInfo.InvariantCulture)));if(Directory.Exists(previous))Directory.Move(previous,roots[i]);}}
        // A matching committed journal is the durable publication result.
        GuardOwned(transaction);Directory.Delete(transaction,true);
    }
    /// <summary>
    /// Re-adds the worlds/ or metadata/ prefix by extension, so SaveData.dat and Session/Slot.met
    /// map under metadata/ and Session/Slot.sav under worlds/; the same name, ignoring case, from
    /// two roots throws.
    /// </summary>
    private Dictionary<string,byte[]> ReadNative(Guid id,CancellationToken token)
    {
        string[] roots=NativeRoots(id);Dictionary<string,byte[]> map=new(StringComparer.OrdinalIgnoreCase);for(int i=0;i<roots.Length;i++)foreach(KeyValuePair<string,byte[]> pair in ReadTree(roots[i],token)){string prefix=pair.Key.EndsWith(".sav",StringComparison.Ordinal)?"worlds/":"metadata/";if(!map.TryAdd(prefix+pair.Key,pair.Value))throw new InvalidDataException("Duplicate native StarRupture save.");}if(map.Count!=0)ValidateSet(map,false,token);return map;
    }
    /// <summary>
    /// Strips everything up to the first slash: worlds/S/A.sav becomes S/A.sav, metadata/S/A.met
    /// becomes S/A.met, and metadata/SaveData.dat becomes SaveData.dat, which is how ReadNative
    /// reads them back.
    /// </summary>
    private Dictionary<string,byte[]> ToNativeRoot(Dictionary<string,byte[]> data,int rootIndex)=>data.ToDictionary(pair=>pair.Key[(pair.Key.IndexOf('/')+1)..],pair=>pair.Value,StringComparer.OrdinalIgnoreCase);
    private string[] NativeRoots(Guid id)
    {
        // Expands {profile-id} in each package root with the profile GUID in D form; the empty
        // GUID is rejected before any path is built.
        if(id==Guid.Empty)throw new ArgumentException("A profile identity is required.");string[] roots=_definition.Roots.ToArray().Select(root=>_paths.ResolveRootRelative(root.RelativePath.Replace("{profile-id}",id.ToString("D"),StringComparison.Ordinal))).ToArray();
        // The signed descriptors must remain a distinct save surface; native storage is never
        // a working tree, transaction journal, backup catalog, or another profile's data.
        string working=Working(id);foreach(string root in roots){Guard(root);if(Overlaps(root,working)||Overlaps(root,TransactionParent(id)))throw new InvalidDataException("StarRupture save and working roots overlap.");}return roots;
    }
    private static void RequireCompleteReplacementIndex(Dictionary<string,byte[]> existing, Dictionary<string,byte[]> incoming)
    {
        // Only blocks dropping an existing selection index; an incoming index where none existed
        // is allowed.
        if(existing.ContainsKey("metadata/SaveData.dat")&&!incoming.ContainsKey("metadata/SaveData.dat"))throw new InvalidDataException("The destination has a native selection index. Include the source world index; its omission semantics are unverified.");
    }
    /// <summary>
    /// Opens read-only with read sharing, so other readers may coexist while the archive is parsed
    /// but writers are refused.
    /// </summary>
    private Dictionary<string,byte[]> ReadArchive(string path,bool requireSinglePair,CancellationToken token)
    {
        // Bound hostile compressed archives before staging them.
        path=Path.GetFullPath(path);Guard(path);using FileStream file=new(path,FileMode.Open,FileAccess.Read,FileShare.Read);return ReadArchiveContents(file,requireSinglePair,token);
    }
    /// <summary>
    /// Applies the same single-session rules as an import to a starter world supplied as a stream
    /// and returns its (session, slot file) selection.
    /// </summary>
    internal static StarRuptureSaveSelection ValidateStarterWorldContainer(Stream input)
    {
        Dictionary<string,byte[]> data=ReadArchiveContents(input,true,CancellationToken.None);string selected=Selected(data)??throw new InvalidDataException("The starter world has no validated selection.");
        string[] parts=selected.Split('/');return new(parts[0],parts[1]);
    }

    private static Dictionary<string,byte[]> ReadArchiveContents(Stream input,bool requireSinglePair,CancellationToken token)
    {
        // 22 bytes is the size of an empty ZIP's end-of-central-directory record, so anything
        // shorter cannot be a ZIP; the archive is opened leaving the caller's stream open.
        if(input.Length<22||input.Length>MaximumArchiveBytes)throw new InvalidDataException("The StarRupture ZIP size is invalid.");using ZipArchive zip=new(input,ZipArchiveMode.Read,true);if(zip.Entries.Count>1024)throw new InvalidDataException("The StarRupture ZIP has too many entries.");Dictionary<string,byte[]> map=new(StringComparer.OrdinalIgnoreCase);HashSet<string> observedEntries=new(StringComparer.OrdinalIgnoreCase);long total=0;
        // Names are compared after trimming a trailing slash, so a file and a folder of the same
        // name clash. 0xA000 in the high 16 bits is the Unix symlink file type, and 0x400 is the
        // Windows reparse-point attribute. Empty directory entries with valid segments are
        // skipped, and the map slot is claimed before reading so a second name normalizing the
        // same way is rejected.
        foreach(ZipArchiveEntry entry in zip.Entries){token.ThrowIfCancellationRequested();string entryName=entry.FullName;if(!observedEntries.Add(entryName.TrimEnd('/'))||entryName.Contains('\\')||entryName.StartsWith('/')||entryName.Contains(':')||entryName.Split('/').Any(part=>part is "."or"..")||((entry.ExternalAttributes>>16)&0xF000)==0xA000||(entry.ExternalAttributes&0x400)!=0)throw new InvalidDataException("The StarRupture ZIP contains an unsafe or duplicate entry.");if(entryName.EndsWith('/')){if(entry.Length==0&&entryName.Split('/').SkipLast(1).All(ValidName))continue;throw new InvalidDataException("Invalid ZIP directory.");}string normalized=NormalizeArchiveName(entryName);if(!map.TryAdd(normalized,[]))throw new InvalidDataException("Duplicate normalized StarRupture save.");total=checked(total+entry.Length);
            // Example: an entry compressed to 1,000 bytes may declare at most 2,000,000; a zero
            // compressed length counts as 1, allowing 2,000. These limits use declared lengths,
            // and ReadBounded then confirms the stream matches them.
            if(entry.Length<1||entry.Length>MaximumFileBytes||total>MaximumDatasetBytes||entry.Length>Math.Max(1L,entry.CompressedLength)*2000L)throw new InvalidDataException("The StarRupture ZIP exceeds safe expansion limits.");
            using Stream stream=entry.Open();map[normalized]=ReadBounded(stream,entry.Length);}
        // DeclaredExpansion sums the sizes claimed in .sav headers, so an oversized set fails
        // before ValidateSet inflates any save.
        if(DeclaredExpansion(map)>MaximumExpandedSaveBytes)throw new InvalidDataException("The StarRupture world set exceeds its total validation expansion budget.");ValidateSet(map,requireSinglePair,token);return map;
    }

    private static string NormalizeArchiveName(string name)
    {
        // save/Saved/SaveGames/MyWorld/Slot1.sav and SaveGames/MyWorld/Slot1.sav both become
        // worlds/MyWorld/Slot1.sav, and SaveGames/SaveData.dat becomes metadata/SaveData.dat;
        // names already under worlds/ or metadata/ are only validated.
        if(name.StartsWith("save/",StringComparison.Ordinal))name=name[5..];if(name.StartsWith("worlds/",StringComparison.Ordinal)||name.StartsWith("metadata/",StringComparison.Ordinal))return ValidateCanonical(name);foreach(string prefix in new[]{"Saved/SaveGames/","SaveGames/"})if(name.StartsWith(prefix,StringComparison.Ordinal)){name=name[prefix.Length..];break;}return ValidateCanonical((name.EndsWith(".sav",StringComparison.Ordinal)?"worlds/":"metadata/")+name);
    }
    private static string ValidateCanonical(string name)
    {
        // Accepts metadata/SaveData.dat, or exactly three parts with a valid session and file
        // stem, .sav under worlds and .met under metadata; extension checks are case-sensitive, so
        // Slot1.SAV is rejected.
        if(name=="metadata/SaveData.dat")return name;string[] parts=name.Split('/');if(parts.Length!=3||!ValidName(parts[1])||!ValidName(Path.GetFileNameWithoutExtension(parts[2]))||!(parts[0]=="worlds"&&parts[2].EndsWith(".sav",StringComparison.Ordinal)||parts[0]=="metadata"&&parts[2].EndsWith(".met",StringComparison.Ordinal)))throw new InvalidDataException("Only StarRupture session save/metadata pairs and the optional index may be imported.");return name;
    }
    private static void ValidateSet(Dictionary<string,byte[]> data,bool requireSinglePair,CancellationToken token=default)
    {
        // Every .sav needs a .met with the same session and stem, and the reverse; declared sizes
        // must total at most 512 MiB. Selected runs last, so a set whose selection is ambiguous
        // fails here too.
        string[] saves=data.Keys.Where(key=>key.StartsWith("worlds/",StringComparison.Ordinal)).ToArray();if(saves.Length==0||(requireSinglePair&&saves.Select(key=>key.Split('/')[1]).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=1))throw new InvalidDataException("Select exactly one StarRupture session with matched save/metadata slots; ambiguous archives are not imported.");long uncompressed=0;foreach(string save in saves)
        {if(data[save].Length<4)throw new InvalidDataException("The StarRupture save header is truncated.");uncompressed=checked(uncompressed+BinaryPrimitives.ReadUInt32LittleEndian(data[save]));if(uncompressed>MaximumExpandedSaveBytes)throw new InvalidDataException("The StarRupture world set exceeds its aggregate expansion bound.");}foreach(KeyValuePair<string,byte[]> pair in data){token.ThrowIfCancellationRequested();ValidateCanonical(pair.Key);if(pair.Key.EndsWith(".sav",StringComparison.Ordinal)){if(!data.ContainsKey("metadata/"+pair.Key["worlds/".Length..^4]+".met"))throw new InvalidDataException("A StarRupture save is missing its matching metadata.");ValidateSave(pair.Value,token);}else if(pair.Key.EndsWith(".met",StringComparison.Ordinal)){if(!data.ContainsKey("worlds/"+pair.Key["metadata/".Length..^4]+".sav"))throw new InvalidDataException("StarRupture metadata has no matching save.");ValidateMetadata(pair.Value);}else ParseIndex(pair.Value,data);}Selected(data);
    }
    private static void ValidateSave(byte[] bytes,CancellationToken token)
    {
        // A save is a 4-byte little-endian uncompressed size followed by a zlib stream. The header
        // must name deflate (low nibble 8), have its two bytes form a big-endian number divisible
        // by 31, and carry no preset dictionary. For example, 78 9C passes: 0x789C is 30876, which
        // is 31 times 996.
        if(bytes.Length<12)throw new InvalidDataException("The StarRupture save container is truncated.");uint expected=BinaryPrimitives.ReadUInt32LittleEndian(bytes);if(expected<1||expected>MaximumExpandedSaveBytes||(bytes[4]&0xF)!=8||(((bytes[4]<<8)+bytes[5])%31)!=0||(bytes[5]&0x20)!=0)throw new InvalidDataException("The StarRupture save container header is invalid.");
        // The span excludes the size, the 2-byte header and the 4-byte trailer. Inflation then
        // stops as soon as output exceeds the declared size, and the Adler-32 of the output (sums
        // modulo 65521) must equal the big-endian last four bytes; short output, a bad checksum or
        // trailing bytes all fail.
        StarRuptureDeflateBoundary.Validate(bytes.AsSpan(6,bytes.Length-10),expected,token);
        using MemoryStream compressed=new(bytes,4,bytes.Length-4,false);using ZLibStream deflate=new(compressed,CompressionMode.Decompress);byte[] buffer=new byte[64*1024];long total=0;uint s1=1,s2=0;int read;while((read=deflate.Read(buffer))!=0){token.ThrowIfCancellationRequested();total+=read;if(total>expected)throw new InvalidDataException("The StarRupture save expands beyond its declared bound.");for(int i=0;i<read;i++){s1=(s1+buffer[i])%65521;s2=(s2+s1)%65521;}}if(total!=expected||(s2<<16|s1)!=BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(bytes.Length-4)))throw new InvalidDataException("The StarRupture save is truncated, corrupt or has trailing data.");
    }
    private static void ValidateMetadata(byte[] bytes)
    {
        // Metadata must be at most 64 KiB of strict UTF-8 JSON whose root object has exactly the
        // seven expected, distinct properties of the expected kinds, with either boolean accepted
        // where true is listed; decoding, JSON and non-object-root errors become
        // InvalidDataException, and the timestamp must also parse.
        if(bytes.Length>65536)throw new InvalidDataException("StarRupture metadata is oversized.");try{StrictUtf8.GetString(bytes);using JsonDocument json=JsonDocument.Parse(bytes,new(){MaxDepth=16});JsonProperty[] root=json.RootElement.EnumerateObject().ToArray();Dictionary<string,JsonValueKind> expected=new(StringComparer.Ordinal){["timestamp"]=JsonValueKind.String,["worldTimeSeconds"]=JsonValueKind.Number,["bIsInTutorial"]=JsonValueKind.True,["gameVersion"]=JsonValueKind.Object,["bCustomGame"]=JsonValueKind.True,["customGameSettings"]=JsonValueKind.Object,["onlineSessionMode"]=JsonValueKind.String};if(root.Length!=expected.Count||root.Select(property=>property.Name).Distinct(StringComparer.Ordinal).Count()!=root.Length||root.Any(property=>!expected.TryGetValue(property.Name,out var kind)||property.Value.ValueKind!=kind&&(kind!=JsonValueKind.True||property.Value.ValueKind!=JsonValueKind.False)))throw new InvalidDataException("StarRupture metadata does not match the reviewed container schema.");_ = MetadataTimestamp(bytes);}catch(Exception exception) when(exception is JsonException or DecoderFallbackException or InvalidOperationException){throw new InvalidDataException("StarRupture metadata is invalid.",exception);}
    }
    private Dictionary<string,byte[]> ReadTree(string root,CancellationToken token)
    {
        // Walks at most one level of session folders: deeper folders throw, a file directly under
        // the root must be SaveData.dat, and files in a session folder must be .sav or .met. An
        // absent root yields an empty map, and more than 1024 entries or 512 files throws.
        Guard(root);Dictionary<string,byte[]> map=new(StringComparer.OrdinalIgnoreCase);if(!Directory.Exists(root))return map;Stack<(string path,int depth)> pending=[];pending.Push((root,0));long total=0;int entries=0;while(pending.TryPop(out var item))foreach(string path in Directory.EnumerateFileSystemEntries(item.path)){token.ThrowIfCancellationRequested();Guard(path);if(++entries>1024)throw new InvalidDataException("StarRupture save hierarchy exceeds its entry bound.");if(Directory.Exists(path)){if(item.depth!=0||!ValidName(Path.GetFileName(path)))throw new InvalidDataException("Unexpected StarRupture save hierarchy.");pending.Push((path,1));}else{string relative=Path.GetRelativePath(root,path).Replace('\\','/');ValidateCanonical((relative.EndsWith(".sav",StringComparison.Ordinal)?"worlds/":"metadata/")+relative);using FileStream file=new(path,FileMode.Open,FileAccess.Read,FileShare.Read);total=checked(total+file.Length);if(file.Length<1||file.Length>MaximumFileBytes||total>MaximumDatasetBytes||map.Count>=MaximumFiles)throw new InvalidDataException("StarRupture saves exceed safe file bounds.");map.Add(relative,ReadBounded(file,file.Length));}}return map;
    }
    private static byte[] ReadBounded(Stream input,long length)
    {
        // Allocates exactly the expected length and then requires end of stream, so input that
        // grew or shrank since its length was read throws.
        byte[] bytes=new byte[checked((int)length)];input.ReadExactly(bytes);
        if(input.ReadByte()!=-1)throw new InvalidDataException("The save input changed length.");return bytes;
    }
    /// <summary>
    /// WriteTree creates files with CreateNew, so an old working tree must be deleted first;
    /// ReadWorking throws on unexpected content before the delete, leaving that content in place.
    /// </summary>
    private void WriteWorking(Guid id,Dictionary<string,byte[]> data){string root=Working(id);GuardOwned(root);if(Directory.Exists(root)){ReadWorking(root);Directory.Delete(root,true);}WriteTree(root,data);}
    private Dictionary<string,byte[]> ReadWorking(string root){Dictionary<string,byte[]> map=new();foreach(string entry in Directory.EnumerateFileSystemEntries(root)){GuardOwned(entry);if(!Directory.Exists(entry)||Path.GetFileName(entry) is not ("worlds" or "metadata"))throw new InvalidDataException("Unknown StarRupture working content was retained for review.");}foreach(string part in new[]{"worlds","metadata"})foreach(KeyValuePair<string,byte[]> pair in ReadTree(Path.Combine(root,part),CancellationToken.None))map.Add(part+"/"+pair.Key,pair.Value);return map;}
    private void WriteTree(string root,Dictionary<string,byte[]> data)
    {
        // Each file is created new with write-through and flushed to disk before the next, so an
        // existing file at a target path throws rather than being overwritten.
        GuardOwned(root);Directory.CreateDirectory(root);foreach(KeyValuePair<string,byte[]> pair in data){string path=Path.Combine(root,pair.Key.Replace('/',Path.DirectorySeparatorChar));GuardOwned(path);Directory.CreateDirectory(Path.GetDirectoryName(path)!);using FileStream output=new(path,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.WriteThrough);output.Write(pair.Value);output.Flush(true);}
    }
    /// <summary>
    /// Checks attribute flags only for the parts of the path that exist, so a path not yet created
    /// still has its existing parents checked.
    /// </summary>
    private void Guard(string path)
    {
        // Guard this path and every existing ancestor.
        for(string? probe=Path.GetFullPath(path);probe!=null;probe=Path.GetDirectoryName(probe))if(File.Exists(probe)||Directory.Exists(probe))if((File.GetAttributes(probe)&(FileAttributes.ReparsePoint|FileAttributes.Device))!=0)throw new InvalidDataException("StarRupture saves cannot traverse links or special files.");
    }
    /// <summary>
    /// The full path must lie strictly below the portable root, compared case-insensitively, before
    /// the link check runs; the root itself is not accepted.
    /// </summary>
    private void GuardOwned(string path){if(!Path.GetFullPath(path).StartsWith(_paths.RootDirectory+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("StarRupture publication must stay below the portable root.");Guard(path);}
    /// <summary>
    /// Besides SafeName, rejects names ending in a space or dot and names whose part before the
    /// first dot is a reserved Windows device name, so nul.backup fails.
    /// </summary>
    private static bool ValidName(string value)=>SafeName.IsMatch(value)&&value.TrimEnd(' ','.')==value&&!Regex.IsMatch(value.Split('.')[0],@"\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\z",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
    /// <summary>
    /// True when the paths are equal or either lies below the other, case-insensitively; a shared
    /// prefix without a separator, such as Save and Saves, does not count.
    /// </summary>
    private static bool Overlaps(string first,string second)=>first.Equals(second,StringComparison.OrdinalIgnoreCase)||first.StartsWith(second+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||second.StartsWith(first+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Hashes each file, then hashes the ordinally sorted key:filehash lines joined by newlines, so
    /// the digest depends on names and contents but not on enumeration order; key case counts.
    /// </summary>
    private static string Digest(Dictionary<string,byte[]> tree)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n',tree.OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>p.Key+":"+Convert.ToHexString(SHA256.HashData(p.Value)))))));
    private static bool IsDigest(string value)=>value.Length==64&&value.All(Uri.IsHexDigit);
    private static string? Selected(Dictionary<string,byte[]> data)
    {
        // With an index present, it alone decides the slot. Otherwise all saves must belong to one
        // session, and the slot whose metadata timestamp is newest wins; two slots sharing the
        // newest timestamp throw. Returns Session/Slot.sav, or null when there are no saves.
        string[] saves=data.Keys.Where(key=>key.StartsWith("worlds/",StringComparison.Ordinal)).ToArray();if(saves.Length==0)return null;if(data.TryGetValue("metadata/SaveData.dat",out byte[]? index))return ParseIndex(index,data);if(saves.Select(key=>key.Split('/')[1]).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=1)throw new InvalidDataException("Multiple StarRupture sessions require a valid native selection index.");(string Save,DateTime Timestamp)[] ordered=saves.Select(key=>(Save:key,Timestamp:MetadataTimestamp(data["metadata/"+key["worlds/".Length..^4]+".met"]))).OrderByDescending(item=>item.Timestamp).ToArray();if(ordered.Length>1&&ordered[0].Timestamp==ordered[1].Timestamp)throw new InvalidDataException("StarRupture save timestamps do not identify a unique slot.");return ordered[0].Save["worlds/".Length..];
    }
    /// <summary>
    /// Parses timestamp as exactly yyyyMMddHHmmss in the invariant culture; any other shape throws
    /// InvalidDataException.
    /// </summary>
    private static DateTime MetadataTimestamp(byte[] bytes){using JsonDocument json=JsonDocument.Parse(bytes);if(!DateTime.TryParseExact(json.RootElement.GetProperty("timestamp").GetString(),"yyyyMMddHHmmss",CultureInfo.InvariantCulture,DateTimeStyles.None,out DateTime timestamp))throw new InvalidDataException("StarRupture metadata timestamp is not the reviewed calendar format.");return timestamp;}
    private static string ParseIndex(byte[] bytes,Dictionary<string,byte[]> data)
    {
        // The index is a 4-to-196-byte strict UTF-8 string of the form /Session/Slot, so the
        // shortest, /a/b, selects a/b.sav, which must exist under worlds/.
        if(bytes.Length<4||bytes.Length>196)throw new InvalidDataException("StarRupture native index is oversized or absent.");string[] parts=StrictUtf8.GetString(bytes).Split('/');if(parts.Length!=3||parts[0].Length!=0||!ValidName(parts[1])||!ValidName(parts[2]))throw new InvalidDataException("StarRupture native index does not match the observed selection-pointer format.");string selected=parts[1]+"/"+parts[2]+".sav";if(!data.ContainsKey("worlds/"+selected))throw new InvalidDataException("StarRupture native index references a missing save slot.");return selected;
    }
    /// <summary>
    /// Per-profile working tree that _archives reads; NativeRoots rejects any native root
    /// overlapping it.
    /// </summary>
    private string Working(Guid id)=>_paths.ResolveRootRelative($"Data/Servers/{id:D}/StarRuptureSaveWorking");
    /// <summary>
    /// Root-relative path with forward slashes, recorded in the journal and compared again by
    /// Recover.
    /// </summary>
    private string PortableRelative(string path)=>Path.GetRelativePath(_paths.RootDirectory,path).Replace('\\','/');
    // Profile-owned and sibling to native SaveGames and backups, never below
    // starrupture/starrupture, which the archive provider advertises.
    private string TransactionParent(Guid id)=>_paths.ResolveRootRelative($"Data/Servers/{id:D}/StarRuptureSaveTransactions");
    /// <summary>
    /// Resolving the native roots first validates the profile id and root layout, even when no
    /// transaction exists.
    /// </summary>
    private void EnsureRecovered(Guid id){NativeRoots(id);if(HasIncompleteTransactions(id))throw new InvalidOperationException("StarRupture save recovery must complete before another save operation.");}
    /// <summary>
    /// Sums the uncompressed sizes declared by all .sav headers; a header shorter than 4 bytes
    /// throws.
    /// </summary>
    private static long DeclaredExpansion(Dictionary<string,byte[]> data)=>data.Where(pair=>pair.Key.EndsWith(".sav",StringComparison.Ordinal)).Sum(pair=>{if(pair.Value.Length<4)throw new InvalidDataException("StarRupture save header is truncated.");return checked((long)BinaryPrimitives.ReadUInt32LittleEndian(pair.Value));});
    private static void Require(bool allowed,string operation){if(!allowed)throw new NotSupportedException("The installed StarRupture package does not enable "+operation+".");}
}
/// <summary>
/// Stored as journal.json inside each transaction folder; the parameterless constructor gives
/// schema 0 and empty ids, which Recover rejects.
/// </summary>
[Serializable] public sealed record StarRuptureSaveJournal(int SchemaVersion,Guid ProfileId,Guid TransactionId,bool Committed,IReadOnlyList<StarRuptureRootGeneration> Roots){public StarRuptureSaveJournal():this(0,Guid.Empty,Guid.Empty,false,[]){}}
/// <summary>
/// One record per native root: its portable relative path, whether it existed before, its old tree
/// digest (null when absent) and the digest of the staged tree.
/// </summary>
[Serializable] public sealed record StarRuptureRootGeneration(string RelativePath,bool HadOriginal,string? OldHash,string NewHash){public StarRuptureRootGeneration():this("",false,null,""){}}
