using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service.Firewall;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;
using Peldedex.Service.Packages;

namespace Peldedex.Service.Supervisor;

/// <summary>
/// Lists the exact portable paths a permanent game removal stages and deletes: the profile and
/// its per-profile state files, the game folders, the profile-scoped save roots, the SteamCMD app
/// manifest, the Icarus registration state and the official distribution's ownership state.
/// </summary>
internal sealed class GameServerRemovalPlanner(
    PeldedexPaths paths,
    IcarusSteamRegistrationStateStore? icarusRegistrationStateStore,
    HttpsZipBinaryPublicationCoordinator? officialDistribution)
{
    internal List<string> BuildPermanentRemovalPlan(ServerProfile profile, ResolvedGameAdapterRuntimeProfile adapterRuntime)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var targets = new List<string>();
        void Add(string? path)
        {
            if (!string.IsNullOrWhiteSpace(path)
                && !targets.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                targets.Add(path);
            }
        }

        foreach (var folder in ServerProfileStore.GameFoldersOf(profile))
        {
            Add(paths.ResolveRootRelative(folder));
        }
        // Only save roots scoped to this profile are removed; a shared root belongs to others too.
        foreach (var root in adapterRuntime?.CompiledPackageV2?.Manifest.SaveData.Roots ?? [])
        {
            if (root.RelativePath.Contains("{profile-id}", StringComparison.Ordinal))
            {
                Add(paths.ResolveRootRelative(root.RelativePath.Replace(
                    "{profile-id}", profile.Id.ToString("D"), StringComparison.Ordinal)));
            }
        }
        if (!profile.InstallCopy.HasValue && profile.Package.Distribution.SteamAppId is { } appId)
        {
            Add(paths.ResolveRootRelative($"Runtime/SteamCMD/steamapps/appmanifest_{appId}.acf"));
        }
        Add(icarusRegistrationStateStore?.GetPath(profile.Id));
        Add(officialDistribution?.StateDirectory(profile.Id));
        Add(paths.GetGamePackageInstallationStatePath(profile.Id));
        Add(paths.GetPlayerActivityPath(profile.Id));
        Add(paths.GetServerRuntimeStatePath(profile.Id));
        Add(paths.GetProfilePath(profile.Id));
        return targets;
    }

    /// <summary>
    /// Refuses the plan when an existing target is reached through a link, is a link itself, or
    /// holds one, so a delete can never follow a link out of the portable root.
    /// </summary>
    internal void EnsureNoReparsePoints(IReadOnlyList<string> plan)
    {
        foreach (var target in plan.Where(target => File.Exists(target) || Directory.Exists(target)))
        {
            FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, target);
            if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidOperationException("Peldedex refused to permanently delete a game path that is a reparse point.");
            }
            if (Directory.Exists(target)
                && Directory.EnumerateFileSystemEntries(target, "*", SearchOption.AllDirectories)
                    .Any(entry => (File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0))
            {
                throw new InvalidOperationException("Peldedex refused to permanently delete a game folder that contains a reparse point.");
            }
        }
    }
}
