/*
 * Validates a profile's signed save package for the named-save formats and exposes the resulting
 * destination, provider and stop guard. ResolveAsync yields a binding only for schema-2 profiles
 * whose package has a named root. The constructor rejects any package that isn't a single,
 * glob-free, atomic-directory root. Selects falls back to per-game checks for schema-1 profiles
 * with no binding. The pending checks scan for leftover entries with a provider prefix, and for
 * WindRose they also ask the settings and world coordinators.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;

namespace Peldedex.Service;

internal sealed class NamedSaveProviderBinding
{
    private NamedSaveProviderBinding(
        PeldedexPaths paths,
        ResolvedGameAdapterRuntimeProfile resolved,
        IUntrackedGameProcessQuery processQuery)
    {
        ResolvedProfile = resolved;
        var package = resolved.CompiledPackageV2 ??
            throw new InvalidDataException("The signed save plan is missing.");
        Package = package;
        Definition = package.Manifest.SaveData;
        // The accepted shape is exact replay with exactly one root and no include or exclude
        // globs, restored as an atomic directory. The plan must either enable no backup, restore
        // or import, or require a stopped server.
        if (!(package.IsExactReplay && Definition.Roots.Count == 1 &&
            Definition.Roots[0].IncludeGlobs.Count == 0 &&
            Definition.Roots[0].ExcludeGlobs.Count == 0 &&
            Definition.RestoreKind == GameAdapterSaveRestoreKind.AtomicDirectory &&
            ((!Definition.SupportsBackup && !Definition.SupportsRestore && !Definition.SupportsImport) ||
                Definition.RequiresStoppedServer)))
        {
            throw new NotSupportedException(
                "The named save format requires one stopped atomic save root without glob overrides.");
        }
        Root = Definition.Roots[0];
        // The "D" format gives the hyphenated 36-character form, which replaces every
        // "{profile-id}" token before the path is resolved against the root.
        var identifier = resolved.Profile.Id.ToString("D");
        Destination = paths.ResolveRootRelative(
            Root.RelativePath.Replace("{profile-id}", identifier, StringComparison.Ordinal));
        if (Provider == GameAdapterSaveProviderKind.WindRoseNamedWorlds)
        {
            // The binding is created only for its validation: a WindRose package that fails throws
            // here, and the result is discarded.
            _ = WindRoseSignedDocumentBinding.Create(resolved);
            Destination = Path.Combine(Destination, "SaveProfiles");
        }
        // The final directory name is compared case-insensitively. For example, a Valheim root
        // ending in "WORLDS_LOCAL" passes, but one ending in "worlds" throws.
        if ((Provider == GameAdapterSaveProviderKind.ValheimWorldFiles &&
                !Path.GetFileName(Destination).Equals("worlds_local", StringComparison.OrdinalIgnoreCase)) ||
            (Provider == GameAdapterSaveProviderKind.IcarusProspects &&
                !Path.GetFileName(Destination).Equals("Prospects", StringComparison.OrdinalIgnoreCase)))
        {
            throw new NotSupportedException(
                "The signed save root does not preserve the reviewed dataset directory name.");
        }
        // This runs on the final destination, after the WindRose suffix is added, so the appended
        // directory is checked too.
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, Destination);
        EnsureStopped = SignedSaveWriterGuard.CreateExternal(
            paths,
            resolved,
            processQuery,
            new ValueHolder<string>(Destination));
    }

    internal ResolvedGameAdapterRuntimeProfile ResolvedProfile { get; }
    internal CompiledGameAdapterPackageV2 Package { get; }
    internal GameAdapterSaveDefinition Definition { get; }
    internal GameAdapterSaveRootDefinition Root { get; }
    internal GameAdapterSaveProviderKind Provider => Root.Provider;
    internal string Destination { get; }
    internal Action EnsureStopped { get; }

    /// <summary>
    /// Resolves the signed named-save binding for a profile, or null when the
    /// profile does not use a named save package.
    /// </summary>
    internal static async Task<NamedSaveProviderBinding?> ResolveAsync(
        PeldedexPaths paths,
        GameAdapterRuntimeProfileResolver resolver,
        ServerProfile profile,
        IUntrackedGameProcessQuery? processQuery,
        CancellationToken token)
    {
        // Older profiles get null, which Selects then handles through its schema-1 game checks.
        if (profile.SchemaVersion != 2)
        {
            return null;
        }
        var resolved = await (resolver ??
            throw new InvalidOperationException(
                "The signed save resolver is unavailable.")).ResolveAsync(profile, token)
            .ConfigureAwait(false);
        var package = resolved.CompiledPackageV2 ??
            throw new InvalidDataException("The signed save plan is missing.");
        // A named root anywhere qualifies, but the constructor then demands it be the only root,
        // so a mixed package throws instead of returning null.
        var supported = package.Manifest.SaveData.Roots.Any(
            root => IsNamed(root.Provider));
        return supported
            ? new NamedSaveProviderBinding(
                paths,
                resolved,
                processQuery ?? new WindowsUntrackedGameProcessQuery())
            : null;
    }

    internal static bool IsNamed(GameAdapterSaveProviderKind provider)
    {
        return provider is GameAdapterSaveProviderKind.IcarusProspects or
            GameAdapterSaveProviderKind.WindRoseNamedWorlds or
            GameAdapterSaveProviderKind.ValheimWorldFiles or
            GameAdapterSaveProviderKind.CoreKeeperWorldFiles;
    }

    internal static bool Selects(
        ServerProfile profile,
        NamedSaveProviderBinding? binding,
        GameAdapterSaveProviderKind provider)
    {
        if (binding is not null)
        {
            return binding.Provider == provider;
        }
        // With no binding, only schema-1 profiles can match, each provider through its own game
        // check. A schema-2 profile without a binding matches nothing.
        return profile.SchemaVersion == 1 && provider switch
        {
            GameAdapterSaveProviderKind.CoreKeeperWorldFiles =>
                TrustedServerProfile.IsCoreKeeper(profile),
            GameAdapterSaveProviderKind.WindRoseNamedWorlds =>
                TrustedServerProfile.IsWindRose(profile),
            GameAdapterSaveProviderKind.ValheimWorldFiles =>
                TrustedServerProfile.IsValheim(profile),
            GameAdapterSaveProviderKind.IcarusProspects =>
                TrustedServerProfile.IsIcarus(profile),
            _ => false
        };
    }

    internal void RequireBackup()
    {
        // Both the save definition and the package capabilities must allow it; neither one alone
        // is enough.
        if (!Definition.SupportsBackup || !Definition.SupportsRestore ||
            !Package.Manifest.Capabilities.SupportsBackupRestore)
        {
            throw new NotSupportedException("The signed save plan does not enable backup and restore.");
        }
    }

    internal void RequireImport()
    {
        if (!Definition.SupportsImport || !Package.Manifest.Capabilities.SupportsWorldImport)
        {
            throw new NotSupportedException("The signed save plan does not enable world import.");
        }
    }

    /// <summary>
    /// True when the parent (the save root itself for Core Keeper) holds an
    /// entry with the provider's pending-publication prefix.
    /// </summary>
    internal bool HasPendingPublication()
    {
        // Core Keeper entries are searched inside the destination and the others beside it. For a
        // destination ending in worlds_local, the search runs in its parent for
        // ".peldedex-valheim-save-*".
        var parent = Provider == GameAdapterSaveProviderKind.CoreKeeperWorldFiles
            ? Destination
            : Path.GetDirectoryName(Destination)!;
        // A missing directory is reported as nothing pending, not as an error.
        if (!Directory.Exists(parent))
        {
            return false;
        }
        var prefix = Provider switch
        {
            GameAdapterSaveProviderKind.CoreKeeperWorldFiles => ".peldedex-corekeeper-migration-",
            GameAdapterSaveProviderKind.WindRoseNamedWorlds => ".peldedex-windrose-restore-",
            GameAdapterSaveProviderKind.ValheimWorldFiles => ".peldedex-valheim-save-",
            GameAdapterSaveProviderKind.IcarusProspects => ".peldedex-icarus-save-",
            _ => throw new InvalidDataException("Unsupported named save format.")
        };
        return Directory.EnumerateFileSystemEntries(
                parent,
                prefix + "*",
                SearchOption.TopDirectoryOnly)
            .Any();
    }

    internal static async Task<bool> HasPendingForVerifiedCandidateAsync(
        PeldedexPaths paths,
        ResolvedGameAdapterRuntimeProfile selected,
        WindRoseSettingsTransactionCoordinator settings,
        WindRoseWorldDocumentCoordinator worlds,
        CancellationToken token)
    {
        // Packages without a named root return false here; HasPendingPublication would otherwise
        // throw for their provider.
        if (!selected.CompiledPackageV2.Manifest.SaveData.Roots.Any(
                root => IsNamed(root.Provider)))
        {
            return false;
        }
        // Building the binding reruns the full validation, so an unsupported candidate throws
        // rather than reporting false.
        var probe = new NamedSaveProviderBinding(paths, selected, new WindowsUntrackedGameProcessQuery());
        if (probe.HasPendingPublication())
        {
            return true;
        }
        // For WindRose, a pending settings transaction or a pending world rename for this profile
        // also counts. The rename state is read only when the settings check finds nothing.
        return probe.Provider == GameAdapterSaveProviderKind.WindRoseNamedWorlds &&
            (settings.BindToSignedProfile(selected)
                    .DiscoverPendingProfileIds()
                    .Contains(selected.Profile.Id) ||
                await worlds.BindToSignedProfile(selected).ReadPendingRenameProfileIdAsync(token)
                    .ConfigureAwait(false) == selected.Profile.Id);
    }
}
