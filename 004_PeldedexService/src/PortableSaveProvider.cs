/*
 * Builds portable atomic-directory save operations for schema-version-2 profiles from their
 * resolved signed adapter package. ResolveAsync returns one operation for normal backup, restore
 * or import. ResolveRecoveryAsync and HasIncompleteForVerifiedCandidate build one recovery
 * operation per portable root. CreateOperation pairs a backup store with a destination path and a
 * composed guard. On each call, that guard checks console-owner holds, reparse points along save
 * and executable paths, untracked writer processes and, for roots outside the profile folder,
 * exclusive ownership. PortableSaveOperation carries these, and Mutate holds the profile for
 * recovery when a failed mutation leaves incomplete transactions.
 */
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace Peldedex.Service;
/// <summary>
/// Shares its paths, optional resolver and process query with every operation it builds; each
/// resolve path and import selection throw when the resolver is null.
/// </summary>
internal sealed class PortableSaveProvider
{
    readonly PeldedexPaths _paths;
    readonly GameAdapterRuntimeProfileResolver? _resolver; readonly IUntrackedGameProcessQuery _processQuery;
    public PortableSaveProvider(PeldedexPaths paths, GameAdapterRuntimeProfileResolver? resolver, IUntrackedGameProcessQuery? processQuery = null)
    {
        _paths = paths; _resolver = resolver;
        // A null process query falls back to the Windows implementation.
        _processQuery = processQuery ?? new WindowsUntrackedGameProcessQuery();
    }
    internal async Task<PortableSaveOperation?> ResolveAsync(ServerProfile profile, CancellationToken cancellationToken) 
    {
        // Other schema versions get null before the resolver is touched, so a missing resolver
        // only throws for version 2.
        if (profile.SchemaVersion != 2) return null;
        var resolved = await (_resolver
            ?? throw new InvalidOperationException("Signed save operations require the installed adapter resolver.")).ResolveAsync(
                profile, cancellationToken).ConfigureAwait(false); var package = resolved.CompiledPackageV2;
        var saves = package.Manifest.SaveData;
        // Order matters: null when no save feature is enabled, then null when no root is portable,
        // and only then a throw for an unsupported layout. For example, two roots with one
        // portable throws NotSupportedException instead of returning null.
        if (!saves.SupportsBackup && !saves.SupportsRestore && !saves.SupportsImport) return null;
        if (!saves.Roots.Any(root => root.Provider == GameAdapterSaveProviderKind.PortableAtomicDirectory)) return null;
        if (!saves.RequiresStoppedServer || saves.Roots.Count != 1 || saves.Roots[0].Provider != GameAdapterSaveProviderKind.PortableAtomicDirectory) throw new NotSupportedException("The portable save provider requires one stopped-server save root.");
        return CreateOperation(resolved,
            saves,
            recoveryOnly: false);
    }
    internal async Task<IReadOnlyList<PortableSaveOperation>> ResolveRecoveryAsync(ServerProfile profile,
        CancellationToken cancellationToken)
    {
        // Recovery mirrors the schema gate but returns an empty list instead of null.
        if (profile.SchemaVersion != 2) return Array.Empty<PortableSaveOperation>();
        var resolved = await (_resolver ?? throw new InvalidOperationException(
            "Signed save recovery requires the installed adapter resolver.")).ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
        var package = resolved.CompiledPackageV2;
        var saves = package.Manifest.SaveData;
        // Each portable root becomes its own operation, with the definition narrowed by `with` so
        // that CreateOperation's Roots[0] is that root; no feature flags, root count or
        // stopped-server requirement are checked here.
        return saves.Roots.Where(root => root.Provider == GameAdapterSaveProviderKind.PortableAtomicDirectory)
            .Select(root => CreateOperation(resolved, saves with { Roots = [root] }, recoveryOnly: true)).ToArray();
    }
    PortableSaveOperation CreateOperation(ResolvedGameAdapterRuntimeProfile resolved,
        GameAdapterSaveDefinition saves, bool recoveryOnly)
    {
        var profile=resolved.Profile;
        var package=resolved.CompiledPackageV2 ?? throw new InvalidDataException("Exact signed save package absent.");
        var validator = CreateSelectedFilesValidator(resolved);
        // A recovery store is keyed by the root id, while the normal store gets null.
        var store = recoveryOnly
            ? PortableDirectorySaveBackupStore.CreateRecoveryStore(_paths, package, saves.Roots[0].Id, validator)
            : new PortableDirectorySaveBackupStore(_paths, package, null, validator);
        // Import setup is bound only when the root names an import subdirectory setting, using the
        // profile's settings, ports and firewall flags.
        if (saves.Roots[0].ImportSubdirectorySettingId is not null)
            store = store.BindImportSetup(new() { ProfileId = profile.Id, Settings = profile.GameSettings, 
                Ports = profile.Network.Ports, 
                ManageWindowsFirewall = profile.ManageWindowsFirewall,
                AllowPublicFirewallProfile = profile.AllowPublicFirewallProfile });
        // The "{profile-id}" token is replaced with the profile GUID in "D" form (hyphenated, 36
        // characters) before resolving against the install root.
        var destination=_paths.ResolveRootRelative(saves.Roots[0].RelativePath.Replace("{profile-id}",
            profile.Id.ToString("D"), StringComparison.Ordinal));
        // With an import setting, the guard also covers the subdirectory named by that setting's
        // value under the destination.
        var writerRoots=saves.Roots[0].ImportSubdirectorySettingId is { } rootSetting
            ? new[]{destination,Path.Combine(destination,profile.GameSettings[rootSetting])} : new[]{destination};
        var ensureWriterStopped=SignedSaveWriterGuard.CreateExternal(_paths, resolved, _processQuery, writerRoots);
        // Roots outside the per-profile "Data/Servers/{profile-id}/" prefix get an exclusivity
        // check once now and again before and after every writer check.
        if (!saves.Roots[0].RelativePath.StartsWith("Data/Servers/{profile-id}/", StringComparison.Ordinal))
        {
            PortableInstallSaveOwnershipGuard.RequireExclusive(_paths, profile, destination);
            // The old guard is captured in a separate local because the lambda is assigned back to
            // ensureWriterStopped; calling that variable inside would recurse into itself.
            var previousGuard = ensureWriterStopped;
            ensureWriterStopped = () =>
            {
                PortableInstallSaveOwnershipGuard.RequireExclusive(_paths, profile, destination);
                previousGuard();
                PortableInstallSaveOwnershipGuard.RequireExclusive(_paths, profile, destination);
            };
        }
        // The selection participant must be bound after the wrapping above so it receives the
        // fully composed guard.
        if (saves.Roots[0].SelectImportedSubdirectory)
            store = store.BindSelectionParticipant(PortableImportSelectionBinding.Create(_paths,
                _resolver ?? throw new InvalidDataException("Import selection requires its exact installed resolver."), resolved, ensureWriterStopped));
        return new(store, destination, saves, ensureWriterStopped, package);
    }
    /// <summary>
    /// Builds a recovery operation per portable root and returns true at the first root whose store
    /// reports incomplete transactions for the profile; unlike ResolveRecoveryAsync it applies no
    /// schema check.
    /// </summary>
    internal bool HasIncompleteForVerifiedCandidate(ResolvedGameAdapterRuntimeProfile selected)
    {
        var saves = selected.CompiledPackageV2.Manifest.SaveData;
        return saves.Roots.Where(root => root.Provider == GameAdapterSaveProviderKind.PortableAtomicDirectory)
            .Any(root => CreateOperation(selected, saves with { Roots = [root] }, recoveryOnly: true).Store.HasIncompleteTransactions(selected.Profile.Id));
    }
    /// <summary>
    /// Returns null when Terraria world preparation is not selected or any identity check fails,
    /// which leaves file selection unvalidated. Once identity matches, a wrong save layout throws
    /// instead.
    /// </summary>
    internal static Action<IReadOnlyList<KeyValuePair<string,long>>>? CreateSelectedFilesValidator(ResolvedGameAdapterRuntimeProfile resolved)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        var package=resolved.CompiledPackageV2 ?? throw new InvalidDataException("Exact signed save package absent.");
        if (!TerrariaV2WorldPreparation.IsSelected(package.Manifest)) return null;
        var profile=resolved.Profile;
        // Every check must hold: not built-in, schema 2, non-empty id, exact replay, matching
        // package id and version, and matching publisher, signing key, sequence, archive and
        // envelope hashes, with a TerrariaTShock console owner.
        if (resolved.IsBuiltIn || profile.SchemaVersion!=2 || profile.Id==Guid.Empty || !package.IsExactReplay
            || profile.AdapterPackageV2 is not { } identity || profile.Package.PackageId!=package.Manifest.PackageId
            || profile.Package.PackageVersion!=package.Manifest.PackageVersion
            || identity.PublisherId!=package.Manifest.PublisherId || identity.SigningKeyId!=package.SigningKeyId
            || identity.Sequence!=package.Manifest.Sequence || identity.ArchiveSha256!=package.ArchiveSha256
            || identity.UnsignedEnvelopeSha256!=package.UnsignedEnvelopeSha256 || package.Manifest.Process.ConsoleOwner?.Provider
            is not Peldedex.Core.Packages.GameAdapterConsoleOwnerKind.TerrariaTShock) return null;
        // After identity matches, the manifest must validate, come from the official HTTPS zip
        // distribution, and rematerialize from the profile's own setup into a profile equal to the
        // stored one.
        GameAdapterPackageV2Codec.ValidateManifestAndThrow(package.Manifest);ConsoleOwnerFrozenLaunchPlan.RequireOfficialDistribution(package.Manifest.PackageId,package.Manifest.PublisherId,package.SigningKeyId,
            package.Manifest.Distribution.HttpsZip);
        TrustedProfileEquality.Ensure(profile,
            GameAdapterProfileV2Materializer.Materialize(package,
                new GameAdapterProfileSetupV2
                {
                    ProfileId=profile.Id,Settings=profile.GameSettings,Ports=profile.Network.Ports,
                    ManageWindowsFirewall=profile.ManageWindowsFirewall,AllowPublicFirewallProfile=profile.AllowPublicFirewallProfile
                }),"Terraria portable saves");
        var saves=package.Manifest.SaveData;
        var provider=package.Manifest.Process.ConsoleOwner
            ?? throw new InvalidDataException("Terraria save provider absent.");
        var owner=package.SettingsDocumentsById[provider.BaseSettingsDocumentId];
        // Single throws unless exactly one mapping targets each destination. For example,
        // worldpath "Worlds" requires world "Worlds/main.wld" and a root RelativePath of "Worlds".
        var expectedRoot=owner.Mappings.Single(mapping=>mapping.Destination=="worldpath").SourceValue;
        var expectedMain=owner.Mappings.Single(mapping=>mapping.Destination=="world").SourceValue;
        if (saves.Roots.Count!=1 || saves.Roots[0].Provider!=GameAdapterSaveProviderKind.PortableAtomicDirectory
            || saves.Roots[0].RelativePath!=expectedRoot || expectedMain!=expectedRoot+"/main.wld")
            throw new InvalidDataException("Terraria portable saves must select the exact configured main world directory.");
        return RequireTerrariaSelectedFiles;
    }
    /// <summary>
    /// Accepts 1 to 3 entries, names limited to main.wld and its .bak and .bak2 companions compared
    /// by exact case, no duplicate names, no negative sizes, and a main.wld larger than zero.
    /// [main.wld:10, main.wld.bak:0] passes; [main.wld:0] and [main.wld:10, main.wld:10] throw.
    /// </summary>
    static void RequireTerrariaSelectedFiles(IReadOnlyList<KeyValuePair<string,long>> files)
    {
        if (files.Count is < 1 or > 3 || !files.Any(file=>file.Key=="main.wld" && file.Value>0)
            || files.Any(file=>file.Value<0 || file.Key is not ("main.wld"or"main.wld.bak"or"main.wld.bak2"))
            || files.Select(file=>file.Key).Distinct(StringComparer.Ordinal).Count()!=files.Count)
            throw new InvalidDataException("Terraria saves require a nonempty main.wld and only its known backup companions.");
    }
}
/// <summary>
/// Builds the closures that callers run before mutating save data to confirm no package writer is
/// running.
/// </summary>
internal static class SignedSaveWriterGuard
{
    /// <summary>
    /// Brackets the process check with console-owner hold checks before and after, without
    /// cancellation.
    /// </summary>
    internal static Action CreateExternal(PeldedexPaths paths,
        ResolvedGameAdapterRuntimeProfile selected,IUntrackedGameProcessQuery processQuery,
        IReadOnlyCollection<string> saveRoots)
    {
        ArgumentNullException.ThrowIfNull(selected);
        var processOnly=Create(paths,selected.CompiledPackageV2
            ?? throw new InvalidDataException("Exact signed writer package absent."),processQuery,saveRoots);
        var owners=new ConsoleOwnerGameProfileHoldGuard(paths);
        return () =>
        {
            owners.RequireExternalMutation(selected, CancellationToken.None);
            processOnly();
            owners.RequireExternalMutation(selected, CancellationToken.None);
        };
    }
    /// <summary>
    /// Executable full paths, deduplicated roots and bare process names are computed once here.
    /// Empty executable or root sets throw when the guard is created, not when it runs.
    /// </summary>
    internal static Action Create(PeldedexPaths paths,CompiledGameAdapterPackageV2 package,
        IUntrackedGameProcessQuery processQuery,IReadOnlyCollection<string> saveRoots)
    {
        ArgumentNullException.ThrowIfNull(paths);ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(processQuery);ArgumentNullException.ThrowIfNull(saveRoots);
        var executables=package.Manifest.Process.ManagedExecutableRelativePaths
            .Concat(package.Manifest.Process.AuxiliaryExecutableRelativePaths).Select(paths.ResolveRootRelative)
            .Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (executables.Count==0) throw new InvalidDataException("The signed save writer set is empty.");
        var roots=saveRoots.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (roots.Length==0) throw new InvalidDataException("The signed save root set is empty.");
        // Names are the executables' file names without extension, deduplicated
        // case-insensitively, and passed to the process query, whose candidates must also match a
        // full executable path.
        var names=executables.Select(Path.GetFileNameWithoutExtension).Where(name=>!string.IsNullOrEmpty(name))
            .Select(name=>name!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return () =>
        {
            // Reparse-point checks rerun on every call, so path changes made after creation are
            // still seen.
            foreach (var root in roots) FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory,root);
            foreach (var executable in executables) FirewallCommand.EnsureNoReparsePointTraversal(
                paths.RootDirectory,executable);
            // Any state other than Stopped throws, including states where stopping cannot be
            // proven.
            if (processQuery.GetState(names,candidate=>executables.Contains(Path.GetFullPath(candidate)))
                != UntrackedGameProcessState.Stopped)
                throw new InvalidOperationException("Stop the signed server processes before changing save data. Peldedex could not prove that every applicable save writer is stopped.");
        };
    }
}
/// <summary>
/// Bundles the store, resolved destination, narrowed save definition, composed writer guard and
/// package for one root.
/// </summary>
internal sealed record PortableSaveOperation(PortableDirectorySaveBackupStore Store,string Destination,GameAdapterSaveDefinition Definition,Action EnsureStopped,CompiledGameAdapterPackageV2 Package)
{
    /// <summary>
    /// Computed on each access; throws when the factory yields no presentation.
    /// </summary>
    internal Peldedex.Core.Ipc.SaveProviderPresentation Presentation => SaveProviderPresentationFactory.Create(Package)
        ?? throw new InvalidDataException("The installed portable save provider has no host presentation.");
    /// <summary>
    /// Backup requires both the backup and restore flags.
    /// </summary>
    internal void RequireBackup() { if (!Definition.SupportsBackup || !Definition.SupportsRestore) throw new NotSupportedException("The installed signed package does not enable portable backup/restore."); }
    internal void RequireImport() { if (!Definition.SupportsImport) throw new NotSupportedException("The installed signed package does not enable portable ZIP import."); }
    /// <summary>
    /// Runs the mutation and, on any exception with a recovery state present, holds the profile if
    /// the store still has incomplete transactions.
    /// </summary>
    internal T Mutate<T>(Guid profileId,SavePublicationRecoveryState? recoveryState,Func<T> operation)
    {
        try { return operation(); }
        catch
        {
            if (recoveryState is not null)
            try
            {
                if(Store.HasIncompleteTransactions(profileId))
                    recoveryState.Hold(profileId);
            }
            catch (Exception exception) when (SavePublicationRecoveryState.IsProfileStateFailure(exception))
            {
                recoveryState.Hold(profileId);
            }
            // Rethrows the operation's original exception with its stack intact.
            throw;
        }
    }
}
