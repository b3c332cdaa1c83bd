/*
 * Refuses to work on a native save root when any other stored profile's install directory is the
 * same folder, contains it or lies inside it. Before comparing, it blocks reparse-point traversal
 * under the data root and rejects install paths with segments Windows may alias, since plain
 * string comparison could miss those.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Service;

internal static class PortableInstallSaveOwnershipGuard
{
    internal static void RequireExclusive(
        PeldedexPaths paths,
        ServerProfile selected,
        string nativeRoot)
    {
        var selectedRoot = Path.GetFullPath(nativeRoot);
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, selectedRoot);
        foreach (var profile in new ServerProfileStore(paths).ListAsync(CancellationToken.None).GetAwaiter().GetResult())
        {
            // The selected profile is skipped so it is not compared with itself.
            if (profile.Id == selected.Id)
            {
                continue;
            }
            var installDirectory = profile.Package.Distribution.InstallDirectoryRelativePath;
            // Windows can collapse a trailing dot/space or expose an 8.3 alias.
            // Refuse such shared, opaque stored paths rather than discovering the
            // same installation through two distinct strings.
            if (installDirectory.Split('/', '\\')
                .Any(static segment => segment.Contains('~') || segment.EndsWith('.') || segment != segment.Trim()))
            {
                throw new InvalidOperationException("Another stored server installation uses an ambiguous Windows path alias. Resolve its native path before operating on this save collection.");
            }
            var root = paths.ResolveRootRelative(installDirectory);
            if (Overlaps(selectedRoot, root))
            {
                throw new InvalidOperationException("Another stored server profile overlaps this native save installation. Resolve the shared-root conflict before operating on save data.");
            }
        }
    }

    private static bool Overlaps(string first, string second)
    {
        first = Path.TrimEndingDirectorySeparator(Path.GetFullPath(first));
        second = Path.TrimEndingDirectorySeparator(Path.GetFullPath(second));
        // Case is ignored and a separator is appended before the prefix tests, so C:\a overlaps
        // C:\a\b while C:\a\b does not overlap C:\a\bc.
        return first.Equals(second, StringComparison.OrdinalIgnoreCase)
            || first.StartsWith(second + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || second.StartsWith(first + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
