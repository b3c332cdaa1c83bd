/*
 * Checks whether a server profile belongs to the Conan Exiles adapter. It then turns the resolved
 * adapter manifest into a world-data destination path plus a stop check. ResolveAsync validates
 * the manifest's save capabilities and expands its single root path. ResolveTargetAsync reuses
 * that path and picks between a host-wide process check and a per-destination writer guard,
 * depending on whether the package allows more than one server of the same game.
 */
namespace Peldedex.Service.Games;

internal static class ConanSaveSupport
{
    /// <summary>
    /// Destination is the expanded root path; EnsureStopped holds whichever stop check
    /// ResolveTargetAsync chose and throws while a writer is still running.
    /// </summary>
    internal sealed record Target(string Destination, Action EnsureStopped);
    internal static bool Applies(Core.Configuration.ServerProfile profile)
        => profile.SchemaVersion == 2
           && profile.Package.PackageId == "conan-exiles";

    internal static async Task<string> ResolveAsync(
        Core.Paths.PeldedexPaths paths,
        GameAdapters.GameAdapterRuntimeProfileResolver resolver,
        Core.Configuration.ServerProfile profile,
        CancellationToken token)
    {
        if (!Applies(profile))
            throw new InvalidDataException("Conan saves require a signed Conan adapter profile.");
        var resolved = await (resolver
            ?? throw new InvalidOperationException("The signed adapter resolver is unavailable."))
            .ResolveAsync(profile, token).ConfigureAwait(false);
        Core.Packages.GameAdapterSaveDefinition save = resolved.CompiledPackageV2.Manifest.SaveData;
        // Every capability flag must be set, and the manifest must name exactly one root of the
        // Conan SQLite world-set provider; a package with zero or two roots is rejected rather
        // than having one picked.
        if (!save.SupportsBackup || !save.SupportsRestore || !save.SupportsImport || !save.RequiresStoppedServer
            || save.Roots.Count != 1 || save.Roots[0].Provider != Core.Packages.GameAdapterSaveProviderKind.ConanSqliteWorldSet)
            throw new NotSupportedException("Update the signed Conan package to enable its reviewed world transfer capabilities.");
        // The placeholder is matched case-sensitively and replaced with the profile id in the
        // hyphenated 36-character "D" form, so each profile expands to its own path.
        return paths.ResolveRootRelative(save.Roots[0].RelativePath.Replace(
            "{profile-id}",
            profile.Id.ToString("D"),
            StringComparison.Ordinal));
    }

    internal static async Task<Target> ResolveTargetAsync(
        Core.Paths.PeldedexPaths paths,
        GameAdapters.GameAdapterRuntimeProfileResolver resolver,
        Core.Configuration.ServerProfile profile,
        Supervisor.IUntrackedGameProcessQuery? processQuery,
        CancellationToken token)
    {
        string destination = await ResolveAsync(paths, resolver, profile, token).ConfigureAwait(false);
        // resolver is non-null here, because ResolveAsync above already threw for a null resolver.
        GameAdapters.ResolvedGameAdapterRuntimeProfile resolved = await resolver.ResolveAsync(profile, token).ConfigureAwait(false);
        // When only one server of this game may run, any live Conan server process on the host
        // blocks the transfer, so the static host-wide check is enough.
        if (!Supervisor.SameGameServers.AllowsMoreThanOne(resolved.CompiledPackageV2))
            return new(destination, EnsureStopped);
        Supervisor.IUntrackedGameProcessQuery query = processQuery ?? new Supervisor.WindowsUntrackedGameProcessQuery();
        return new(destination, Backups.SignedSaveWriterGuard
            .CreateExternal(paths, resolved, query, [destination]));
    }

    internal static void EnsureStopped()
    {
        string[] images = ["ConanSandboxServer", "ConanSandboxServer-Win64-Shipping"];
        foreach (string image in images)
        {
            var processes = System.Diagnostics.Process.GetProcessesByName(image);
            try
            {
                // The finally disposes the whole array even when this throw fires; the second
                // image name is only checked if the first had no live process.
                if (processes.Any(process => !process.HasExited))
                    throw new InvalidOperationException("Stop every Conan Exiles server process on this host before transferring world data.");
            }
            finally
            {
                foreach (System.Diagnostics.Process process in processes) process.Dispose();
            }
        }
    }
}
