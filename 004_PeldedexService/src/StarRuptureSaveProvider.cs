/*
 * Resolves the StarRupture save operation for a schema-2 profile by verifying it through the
 * adapter resolver and inspecting the package's save definition. CreateOperation is shared by
 * every path. It requires a stopped server and exactly one native root, substitutes the profile id
 * into that root path, and pairs a backup store with a writer guard over the resolved root.
 * ResolveAsync also requires at least one of backup, restore or import to be supported.
 * ResolveRecoveryAsync skips that capability check, so recovery can still build an operation when
 * all three are off. HasIncompleteForVerifiedCandidate reuses the same construction to ask the
 * store about unfinished transactions.
 */
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;

namespace Peldedex.Service;

internal sealed class StarRuptureSaveProvider(
    PeldedexPaths paths,
    GameAdapterRuntimeProfileResolver resolver,
    IUntrackedGameProcessQuery? processQuery = null)
{
    private PeldedexPaths paths = paths;
    private GameAdapterRuntimeProfileResolver resolver = resolver;
    /// <summary>
    /// Falls back to the Windows process query when none is injected.
    /// </summary>
    private readonly IUntrackedGameProcessQuery _processQuery =
        processQuery ?? new WindowsUntrackedGameProcessQuery();

    internal async Task<StarRuptureSaveOperation?> ResolveAsync(
        ServerProfile profile, CancellationToken cancellationToken)
    {
        // Profiles with any other schema version get no operation rather than an error.
        if (profile.SchemaVersion != 2) return null;
        // A missing resolver surfaces as InvalidOperationException only once a schema-2 profile
        // reaches this point.
        var verified = await (resolver ?? throw new InvalidOperationException(
            "Signed save operations require the installed adapter resolver."))
            .ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
        var package = verified.CompiledPackageV2;
        var saves = package.Manifest.SaveData;
        if (!saves.Roots.Any(root =>
            root.Provider == GameAdapterSaveProviderKind.StarRuptureNative)) return null;
        // A package with native roots but no backup, restore or import support yields null here.
        if (!saves.SupportsBackup && !saves.SupportsRestore && !saves.SupportsImport) return null;
        return CreateOperation(profile, package, saves);
    }
    internal async Task<StarRuptureSaveOperation?> ResolveRecoveryAsync(
        ServerProfile profile, CancellationToken cancellationToken)
    {
        if (profile.SchemaVersion != 2) return null;
        var verified = await (resolver ?? throw new InvalidOperationException(
            "Signed save recovery requires the installed adapter resolver."))
            .ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
        var package = verified.CompiledPackageV2;
        var saves = package.Manifest.SaveData;
        return saves.Roots.Any(root =>
            root.Provider == GameAdapterSaveProviderKind.StarRuptureNative)
            ? CreateOperation(profile, package, saves)
            : null;
    }

    internal bool HasIncompleteForVerifiedCandidate(ResolvedGameAdapterRuntimeProfile selected)
    {
        // The null-forgiving operator assumes the caller passes a candidate resolved with a V2
        // package.
        var package = selected.CompiledPackageV2!;
        var saves = package.Manifest.SaveData;
        // The && short-circuits, so CreateOperation, which may throw NotSupportedException, runs
        // only for packages with a native root.
        return saves.Roots.Any(root =>
            root.Provider == GameAdapterSaveProviderKind.StarRuptureNative) &&
            CreateOperation(selected.Profile, package, saves).Store
                .HasIncompleteTransactions(selected.Profile.Id);
    }

    private StarRuptureSaveOperation CreateOperation(
        ServerProfile profile, CompiledGameAdapterPackageV2 package,
        GameAdapterSaveDefinition saves)
    {
        // Requires exactly one root, all native, and a stopped server; anything else throws
        // instead of returning null.
        if (!saves.RequiresStoppedServer || saves.Roots.Count != 1 ||
            saves.Roots.Any(root => root.Provider !=
                GameAdapterSaveProviderKind.StarRuptureNative))
            throw new NotSupportedException(
                "The reviewed StarRupture save provider requires its stopped native save roots.");
        // Each literal "{profile-id}" in the relative path is replaced ordinally with the profile
        // id in hyphenated 36-character form before being resolved against the root.
        var roots = saves.Roots
            .Select(root => paths.ResolveRootRelative(root.RelativePath.Replace(
                "{profile-id}", profile.Id.ToString("D"), StringComparison.Ordinal)))
            .ToArray();
        var protect = SignedSaveWriterGuard.Create(paths, package, _processQuery, roots);
        return new StarRuptureSaveOperation(
            new StarRuptureSaveBackupStore(paths, package), saves, protect, package);
    }
}
