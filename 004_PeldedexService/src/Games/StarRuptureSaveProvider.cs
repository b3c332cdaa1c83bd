/*
 * Turns a server profile into a StarRupture save operation when its resolved adapter package
 * declares a single world-set save root. A save operation here means a backup store, the save
 * definition, a stopped-server writer guard and the package. Normal resolution also requires
 * backup, restore or import support, while recovery only needs the provider. Every path builds the
 * same operation through CreateOperation, which enforces the root rules.
 */
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service.Backups;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Supervisor;

namespace Peldedex.Service.Games;

internal sealed class StarRuptureSaveProvider(PeldedexPaths paths, GameAdapterRuntimeProfileResolver resolver, IUntrackedGameProcessQuery? processQuery = null)
{
    /// <summary>
    /// With no process query supplied, the Windows implementation is used.
    /// </summary>
    private readonly IUntrackedGameProcessQuery _processQuery = processQuery ?? new WindowsUntrackedGameProcessQuery();
    /// <summary>
    /// Returns null when no root uses the world-set provider, or when backup, restore and import
    /// are all unsupported. A null resolver throws before any work starts.
    /// </summary>
    internal async Task<StarRuptureSaveOperation?> ResolveAsync(ServerProfile profile, CancellationToken cancellationToken) { var selected = await (resolver ?? throw new InvalidOperationException("Signed save operations require the installed adapter resolver.")).ResolveAsync(profile, cancellationToken).ConfigureAwait(false); var package = selected.CompiledPackageV2; var saves = package.Manifest.SaveData; if (!saves.Roots.Any(root => root.Provider == GameAdapterSaveProviderKind.StarRuptureWorldSet)) return null; return !saves.SupportsBackup && !saves.SupportsRestore && !saves.SupportsImport ? null : CreateOperation(profile, package, saves); }
    /// <summary>
    /// Recovery skips the support flags, so incomplete transactions can still be handled when
    /// backup and restore are turned off.
    /// </summary>
    internal async Task<StarRuptureSaveOperation?> ResolveRecoveryAsync(ServerProfile profile, CancellationToken cancellationToken) { var selected = await (resolver ?? throw new InvalidOperationException("Signed save recovery requires the installed adapter resolver.")).ResolveAsync(profile, cancellationToken).ConfigureAwait(false); var package = selected.CompiledPackageV2; var saves = package.Manifest.SaveData; return saves.Roots.Any(root => root.Provider == GameAdapterSaveProviderKind.StarRuptureWorldSet) ? CreateOperation(profile, package, saves) : null; }
    /// <summary>
    /// Builds a full operation, with its guard and store, only to ask the store about unfinished
    /// transactions for this profile.
    /// </summary>
    internal bool HasIncompleteForVerifiedCandidate(ResolvedGameAdapterRuntimeProfile selected) { var package = selected.CompiledPackageV2; var saves = package.Manifest.SaveData; return saves.Roots.Any(root => root.Provider == GameAdapterSaveProviderKind.StarRuptureWorldSet) && CreateOperation(selected.Profile, package, saves).Store.HasIncompleteTransactions(selected.Profile.Id); }

    private StarRuptureSaveOperation CreateOperation(ServerProfile profile, CompiledGameAdapterPackageV2 package, GameAdapterSaveDefinition saves)
    {
        // Requires a stopped server and exactly one root, which must be the world-set provider.
        // Anything else throws rather than returning null.
        if (!saves.RequiresStoppedServer || saves.Roots.Count != 1 || saves.Roots.Any(root => root.Provider != GameAdapterSaveProviderKind.StarRuptureWorldSet)) throw new NotSupportedException("The reviewed StarRupture save provider requires its stopped native save roots.");
        // "{profile-id}" is replaced with the profile GUID in hyphenated D format before resolving
        // under the root.
        var roots = saves.Roots.Select(root => paths.ResolveRootRelative(root.RelativePath.Replace("{profile-id}", profile.Id.ToString("D"), StringComparison.Ordinal))).ToArray();
        // The guard covers only these resolved roots, tied to this profile's save location.
        var guard = SignedSaveWriterGuard.Create(paths, package, _processQuery, roots);
        return new(new StarRuptureSaveBackupStore(paths, package), saves, guard, package);
    }
}
