/*
 * Wraps a resolved game adapter profile whose signed package declares a named save provider. It
 * checks that the save plan has the single stopped, atomically swapped root these providers need,
 * and exposes the resolved save folder and a stop guard. Construction throws on any mismatch, so
 * an existing binding means all checks passed. ResolveAsync returns null for packages with no
 * named root, and HasPendingForVerifiedCandidateAsync looks for leftover in-progress entries next
 * to the save folder, plus, for WindRose, pending settings or world renames for the profile.
 */
using Peldedex.Core.Paths;
using Peldedex.Core.Packages;
using Peldedex.Service.Firewall;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;
using Peldedex.Service.Supervisor;

namespace Peldedex.Service.Backups;

internal sealed class NamedSaveProviderBinding
{
    private NamedSaveProviderBinding(PeldedexPaths paths, ResolvedGameAdapterRuntimeProfile resolved,
        IUntrackedGameProcessQuery processQuery)
    {
        ResolvedProfile = resolved;
        // Every member below reads from the version 2 package, so its absence stops construction
        // first.
        Package = resolved.CompiledPackageV2 ?? throw new InvalidDataException("The signed save plan is missing.");
        Definition = Package.Manifest.SaveData;
        // The plan needs exact replay, exactly one root with no include or exclude globs, and
        // atomic directory swap restore. If backup, restore or import is enabled, a stopped server
        // must also be required, since && binds tighter than || in the last clause.
        if (!Package.IsExactReplay ||
            Definition.Roots.Count != 1 || Definition.Roots[0].IncludeGlobs.Count != 0 ||
            Definition.Roots[0].ExcludeGlobs.Count != 0 ||
            Definition.RestoreKind != GameAdapterSaveRestoreKind.AtomicDirectorySwap ||
            (Definition.SupportsBackup || Definition.SupportsRestore || Definition.SupportsImport) &&
            !Definition.RequiresStoppedServer)
        {
            throw new NotSupportedException("The named save format requires one stopped atomic save root without glob overrides.");
        }
        Root = Definition.Roots[0];
        // The root's "{profile-id}" placeholder is replaced with the profile id in "D" form before
        // resolving against the data root.
        Destination = paths.ResolveRootRelative(Root.RelativePath.Replace(
            "{profile-id}", resolved.Profile.Id.ToString("D"), StringComparison.Ordinal));
        // The WindRose binding's return value is discarded, so only whatever it checks or throws
        // matters here, and the save folder moves one level down into SaveProfiles.
        if (Provider == GameAdapterSaveProviderKind.WindRoseRocksDb)
        {
            WindRoseSignedDocumentBinding.Create(resolved);
            Destination = Path.Combine(Destination, "SaveProfiles");
        }
        // Valheim roots must end in "worlds_local" and Icarus roots in "Prospects", compared
        // ignoring case; other providers are not checked here.
        if (Provider == GameAdapterSaveProviderKind.ValheimWorldSet &&
                !Path.GetFileName(Destination).Equals("worlds_local", StringComparison.OrdinalIgnoreCase) ||
            Provider == GameAdapterSaveProviderKind.IcarusProspects &&
                !Path.GetFileName(Destination).Equals("Prospects", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException("The signed save root does not preserve the reviewed dataset directory name.");
        }
        // Refuses a save folder reached through a reparse point from the data root.
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, Destination);
        // The guard covers only the resolved save folder; callers run it through EnsureStopped
        // before touching the saves.
        EnsureStopped = SignedSaveWriterGuard.CreateExternal(paths, resolved, processQuery, [Destination]);
    }

    internal ResolvedGameAdapterRuntimeProfile ResolvedProfile { get; }

    internal CompiledGameAdapterPackageV2 Package { get; }

    internal GameAdapterSaveDefinition Definition { get; }

    internal GameAdapterSaveRootDefinition Root { get; }

    internal GameAdapterSaveProviderKind Provider => Root.Provider;

    internal string Destination { get; }

    internal Action EnsureStopped { get; }

    internal bool AllowsMoreThanOneServer => SameGameServers.AllowsMoreThanOne(Package);

    internal static async Task<NamedSaveProviderBinding?> ResolveAsync(
        PeldedexPaths paths,
        GameAdapterRuntimeProfileResolver? resolver,
        Core.Configuration.ServerProfile profile,
        IUntrackedGameProcessQuery? processQuery,
        CancellationToken token)
    {
        // A missing resolver is an error here rather than a null result.
        var selected = await (resolver ?? throw new InvalidOperationException("The signed save resolver is unavailable.")).ResolveAsync(profile, token).ConfigureAwait(false);
        // Null means no root uses a named provider, so there is nothing for this binding to
        // handle.
        if (!(selected.CompiledPackageV2 ?? throw new InvalidDataException("The signed save plan is missing."))
            .Manifest.SaveData.Roots.Any(root => IsNamed(root.Provider)))
        {
            return null;
        }
        return new NamedSaveProviderBinding(paths, selected, processQuery ?? new WindowsUntrackedGameProcessQuery());
    }

    internal static bool IsNamed(GameAdapterSaveProviderKind provider) => provider is
        GameAdapterSaveProviderKind.WindRoseRocksDb or GameAdapterSaveProviderKind.CoreKeeperCompressedWorld or
        GameAdapterSaveProviderKind.ValheimWorldSet or GameAdapterSaveProviderKind.IcarusProspects;

    internal static async Task<bool> HasPendingForVerifiedCandidateAsync(
        PeldedexPaths paths,
        ResolvedGameAdapterRuntimeProfile selected,
        WindRoseSettingsTransactionCoordinator settings,
        WindRoseWorldDocumentCoordinator worlds,
        CancellationToken token)
    {
        // Checked before construction so packages without a named root do not hit the
        // constructor's exceptions; the package is assumed present.
        if (!selected.CompiledPackageV2!.Manifest.SaveData.Roots.Any(root => IsNamed(root.Provider)))
        {
            return false;
        }
        // The guard is built with the real process query but is not run by this check.
        var binding = new NamedSaveProviderBinding(paths, selected, new WindowsUntrackedGameProcessQuery());
        if (binding.HasPendingPublication())
        {
            return true;
        }
        // For WindRose, a pending settings transaction for this profile id, or a pending world
        // rename naming it, also counts as pending.
        return binding.Provider == GameAdapterSaveProviderKind.WindRoseRocksDb &&
            (settings.BindToSignedProfile(selected).DiscoverPendingProfileIds().Contains(selected.Profile.Id) ||
             (await worlds.BindToSignedProfile(selected).ReadPendingRenameProfileIdAsync(token).ConfigureAwait(false)) == selected.Profile.Id);
    }

    internal static bool Selects(
        Core.Configuration.ServerProfile profile,
        NamedSaveProviderBinding? binding,
        GameAdapterSaveProviderKind provider)
    {
        // A null binding never matches, since a null provider never equals a concrete kind.
        return binding?.Provider == provider;
    }

    internal void RequireBackup()
    {
        // Backup needs backup and restore both enabled in the save definition and the manifest's
        // backup and restore capability.
        if (!Definition.SupportsBackup || !Definition.SupportsRestore || !Package.Manifest.Capabilities.SupportsBackupRestore)
        {
            throw new NotSupportedException("The signed save plan does not enable backup and restore.");
        }
    }

    internal void RequireImport()
    {
        // Import needs both the save definition's flag and the manifest's world import capability.
        if (!Definition.SupportsImport || !Package.Manifest.Capabilities.SupportsWorldImport)
        {
            throw new NotSupportedException("The signed save plan does not enable world import.");
        }
    }

    internal bool HasPendingPublication()
    {
        // Core Keeper leftovers sit inside the save folder; the other providers leave them beside
        // it in the parent.
        var parent = Provider == GameAdapterSaveProviderKind.CoreKeeperCompressedWorld
            ? Destination
            : Path.GetDirectoryName(Destination);
        // A missing parent, including a null one from a root path, means nothing can be pending.
        if (!Directory.Exists(parent))
        {
            return false;
        }
        var prefix = Provider switch
        {
            GameAdapterSaveProviderKind.CoreKeeperCompressedWorld => ".peldedex-corekeeper-migration-",
            GameAdapterSaveProviderKind.WindRoseRocksDb => ".peldedex-windrose-restore-",
            GameAdapterSaveProviderKind.ValheimWorldSet => ".peldedex-valheim-save-",
            GameAdapterSaveProviderKind.IcarusProspects => ".peldedex-icarus-save-",
            _ => throw new InvalidDataException("Unsupported named save format."),
        };
        // Any top-level file or folder starting with the provider's prefix counts, so a
        // ".peldedex-valheim-save-" entry beside worlds_local marks a pending publication.
        return Directory.EnumerateFileSystemEntries(
            parent, prefix + "*", SearchOption.TopDirectoryOnly).Any();
    }
}
