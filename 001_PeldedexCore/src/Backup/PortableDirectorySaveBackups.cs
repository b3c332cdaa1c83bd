/*
 * Checks that a game adapter package's portable save root is a single literal folder inside a
 * SteamCmd install, and defines records for save-file fingerprints, import-selection callbacks and
 * state, and a save transaction journal. FromCompiled returns null for per-profile server roots.
 * Otherwise it requires an exact-replay package whose manifest validates and lists the root, then
 * calls ValidateDeclaration. That method enforces host version, distribution, instance and
 * backup/restore pairing rules, and rejects any root that overlaps executable, settings, log or
 * output paths. On success it returns an authority holding the install, root and root-parent
 * paths.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
namespace Peldedex.Core.Backup;
public sealed record PortableSaveFileFingerprint(string RelativePath,long Length,string Sha256);
public sealed record PortableImportSelectionParticipant(Func<string> ReadCurrentValue,Action<string,string> Publish,Action<string,string> Restore);
internal sealed record PortableImportSelectionState(string SettingId,string OriginalValue,string ImportedValue,string UnsignedEnvelopeSha256,string ArchiveSha256);
internal sealed class PortableInstallSaveRootAuthority {
    /// <summary>
    /// ParentRelativePath is the root up to its last '/', so "game/Saves/World" gives "game/Saves".
    /// ValidateDeclaration has already required the root to start with install + "/", so a slash is
    /// always present.
    /// </summary>
    private PortableInstallSaveRootAuthority(string install,string root){InstallRelativePath=install;RootRelativePath=root;ParentRelativePath=root[..root.LastIndexOf('/')];}
    internal string InstallRelativePath{get;}internal string RootRelativePath{get;}internal string ParentRelativePath{get;}
    internal static PortableInstallSaveRootAuthority? FromCompiled(Packages.CompiledGameAdapterPackageV2 package,Packages.GameAdapterSaveRootDefinition root){
        // Roots under the per-profile server data path are not handled here, and null tells the
        // caller so.
        ArgumentNullException.ThrowIfNull(package);if(root.RelativePath.StartsWith("Data/Servers/{profile-id}/",StringComparison.Ordinal))return null;
        if(!package.IsExactReplay)throw new InvalidDataException("Native portable save roots require the exact accepted compiled package.");
        Packages.GameAdapterPackageV2Codec.ValidateManifestAndThrow(package.Manifest);
        // Record value equality means the root must match a declared root in every field, not just
        // by reference.
        if(!package.Manifest.SaveData.Roots.Any(candidate=>candidate==root))throw new InvalidDataException("The native portable root is not in the compiled package.");
        return ValidateDeclaration(package.Manifest,root);
    }
    internal static PortableInstallSaveRootAuthority ValidateDeclaration(Packages.GameAdapterPackageV2Manifest manifest,Packages.GameAdapterSaveRootDefinition root){
        var install=manifest.Distribution.InstallDirectoryRelativePath;var save=manifest.SaveData;
        PortableDirectorySaveBackupStore.ValidateCanonicalRelativePath(install);
        PortableDirectorySaveBackupStore.ValidateCanonicalRelativePath(root.RelativePath);
        // Each clause rejects on its own. For example, a minimum version of "0.9.119" passes the
        // base check, but it fails if SupportsImport is set, because import needs at least
        // 0.9.120. SupportsBackup and SupportsRestore must both be true or both be false.
        if(!Version.TryParse(manifest.MinimumPeldedexVersion,out var minimum)||minimum<new Version(0,9,119)||manifest.Distribution.Kind!=Packages.GameAdapterDistributionKind.SteamCmd||manifest.Presentation.MaximumInstances!=1
            ||save.Roots.Count!=1||!save.RequiresStoppedServer||save.SupportsBackup!=save.SupportsRestore||(save.SupportsImport&&minimum<new Version(0,9,120))||root.Provider!=Packages.GameAdapterSaveProviderKind.PortableDirectory
            ||root.RelativePath.IndexOfAny(['{','}','~'])>=0||install.Contains('~')||!root.RelativePath.StartsWith(install+"/",StringComparison.Ordinal))
            throw new InvalidDataException("Native portable saves require host119, one literal stopped Steam install subtree, single-instance ownership and paired backup/restore; import additionally requires host120.");
        // Gathers every executable, settings, probe log, primary log and output path, drops the
        // optional ones that are null, and rejects the root if it overlaps any of them in either
        // direction.
        if(new[]{manifest.Launch.ExecutableRelativePath}.Concat(manifest.Process.ManagedExecutableRelativePaths).Concat(manifest.Process.AuxiliaryExecutableRelativePaths).Concat(manifest.SettingsDocuments.Select(document=>document.RelativePath)).Concat(manifest.Probes.Where(probe=>probe.SourceKind==Packages.GameAdapterProbeSourceKind.LogFile).Select(probe=>probe.SourceRelativePath)).Concat(new[]{manifest.Presentation.PrimaryLogRelativePath,manifest.Process.OutputCapture?.RelativePath,manifest.Process.NativeFileOutput?.OutputRelativePath,manifest.Process.NativeFileOutput?.ErrorRelativePath}).Where(path=>path!=null).Any(path=>Overlaps(root.RelativePath,path!)))
            throw new InvalidDataException("Native portable saves cannot contain or replace executable, settings, output, log or working-directory authority.");
        // The working directory is checked only for lying at or inside the root, so a root nested
        // within the working directory is still allowed.
        if(IsSameOrChild(root.RelativePath,manifest.Launch.WorkingDirectoryRelativePath))throw new InvalidDataException("Native portable saves cannot contain or replace executable, settings, output, log or working-directory authority.");
        return new PortableInstallSaveRootAuthority(install,root.RelativePath);
    }
    /// <summary>
    /// Comparison ignores case and appends "/", so "a/b" contains "a/b/c" but not "a/bc", and "A/B"
    /// counts as the same path as "a/b".
    /// </summary>
    internal static bool Overlaps(string first,string second)=>IsSameOrChild(first,second)||IsSameOrChild(second,first);private static bool IsSameOrChild(string parent,string child)=>parent.Equals(child,StringComparison.OrdinalIgnoreCase)||child.StartsWith(parent+"/",StringComparison.OrdinalIgnoreCase);
}
/// <summary>
/// SchemaVersion defaults to CurrentSchemaVersion unless an initializer sets it. HadOriginal
/// records whether a destination existed before the transaction began.
/// </summary>
internal sealed record ReviewedGameSaveTransactionJournal {public const int CurrentSchemaVersion=1;public int SchemaVersion{get;init;}=CurrentSchemaVersion;public Guid TransactionId{get;init;}public string PackageId{get;init;}=string.Empty;public string ArchiveRoot{get;init;}=string.Empty;public string DestinationPortableRelativePath{get;init;}=string.Empty;public ReviewedGameSaveTransactionPhase Phase{get;init;}public bool HadOriginal{get;init;}}
