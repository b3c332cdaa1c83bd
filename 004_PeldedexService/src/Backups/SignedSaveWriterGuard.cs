using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service.ConsoleOwnerGame;
using Peldedex.Service.Firewall;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Supervisor;
using System.IO;

namespace Peldedex.Service.Backups;

/// <summary>Constructs real exact-package writer guards from the signed process process.</summary>
internal static class SignedSaveWriterGuard
{
    /// <summary>
    /// Wraps the process guard with a console owner hold check before and after it, so a hold taken
    /// while processes are inspected still blocks the mutation.
    /// </summary>
    internal static Action CreateExternal(
        PeldedexPaths paths,
        ResolvedGameAdapterRuntimeProfile selected,
        IUntrackedGameProcessQuery processQuery,
        IReadOnlyCollection<string> saveRoots)
    {
        ArgumentNullException.ThrowIfNull(selected);
        // A null CompiledPackageV2 fails here at construction, not on first use.
        var processOnly = Create(paths, selected.CompiledPackageV2
            ?? throw new InvalidDataException("Exact signed writer package absent."), processQuery, saveRoots);
        var owners = new ConsoleOwnerGameProfileHoldGuard(paths);
        return () =>
        {
            owners.RequireExternalMutation(selected, CancellationToken.None);
            processOnly();
            owners.RequireExternalMutation(selected, CancellationToken.None);
        };
    }

    internal static Action Create(
        PeldedexPaths paths,
        CompiledGameAdapterPackageV2 package,
        IUntrackedGameProcessQuery processQuery,
        IReadOnlyCollection<string> saveRoots)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(processQuery);
        ArgumentNullException.ThrowIfNull(saveRoots);

        // Managed and auxiliary paths are resolved and normalized, then compared ignoring case, so
        // two spellings of one file count once.
        var executables = package.Manifest.Process.ManagedExecutableRelativePaths
            .Concat(package.Manifest.Process.AuxiliaryExecutableRelativePaths)
            .Select(paths.ResolveRootRelative)
            .Select(Path.GetFullPath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An empty writer set is refused outright rather than reported as nothing running.
        if (executables.Count == 0)
        {
            throw new InvalidDataException("The signed save writer set is empty.");
        }

        var roots = saveRoots.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (roots.Length == 0)
        {
            throw new InvalidDataException("The signed save root set is empty.");
        }
        // Names narrow the query by image name; the path predicate then admits only the exact
        // resolved writer executables.
        var names = executables.Select(Path.GetFileNameWithoutExtension).Where(name => !string.IsNullOrEmpty(name)).Select(name => name!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Every call repeats all checks, so each mutation is judged at the moment it runs, not
        // when the guard was built.
        return () =>
        {
            // Roots and executables are checked for reparse point traversal from the root
            // directory before any process state is relied on.
            foreach (var root in roots)
            {
                FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, root);
            }
            foreach (var file in executables)
            {
                FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, file);
            }
            // Any state other than Stopped, including one that cannot be decided, blocks the
            // mutation.
            if (processQuery.GetState(names, candidate => executables.Contains(Path.GetFullPath(candidate))) != UntrackedGameProcessState.NoTrustedProcess)
            {
                throw new InvalidOperationException(
                    "Stop the signed server processes before changing save data. Peldedex could not prove that every applicable save writer is stopped.");
            }
            // Signed process metadata chooses the writer set; the install folder
            // remains the non-forgeable containing directory.
            foreach (var directory in executables.Select(Path.GetDirectoryName).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // A null result counts as nothing running.
                var running = InstallFolderProcesses.RunningUnder(directory);
                if (running is not null && running.Count > 0)
                {
                    throw new InvalidOperationException(
                        "Stop the server before changing save data: "
                        + string.Join(", ", running.Distinct(StringComparer.OrdinalIgnoreCase))
                        + " is still running from its game folder.");
                }
            }
        };
    }
}
