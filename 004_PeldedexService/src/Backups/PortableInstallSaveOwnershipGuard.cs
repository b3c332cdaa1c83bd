/*
 * Throws if any other stored profile's install directory equals, contains or lies inside the
 * selected native root, comparing case-insensitively after full-path normalization. It first
 * checks that no reparse point is crossed between the Peldedex root and the selected root. Each
 * install path is also rejected if it has segments that Windows could treat as aliases, because
 * plain string comparison would miss them.
 */
using System.IO;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service.Firewall;

namespace Peldedex.Service.Backups;

/// <summary>Refuses to inspect or mutate selected_game_path when another stored installation overlaps it.</summary>
internal static class PortableInstallSaveOwnershipGuard
{
    internal static void RequireExclusive(PeldedexPaths paths, Peldedex.Core.Configuration.ServerProfile selected, string nativeRoot)
    {
        var selectedRoot = Path.GetFullPath(nativeRoot);
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, selectedRoot);
        foreach (var stored in new ServerProfileStore(paths).ListAsync().GetAwaiter().GetResult())
        {
            // The selected profile is skipped so it never conflicts with itself.
            if (stored.Id == selected.Id) continue;
            var distribution = stored.Package.Distribution.InstallDirectoryRelativePath;
            // A '~' may mark a short 8.3 name, and Windows drops trailing dots and spaces, so such
            // segments could refer to the same folder under another spelling.
            if (distribution.Split('/', '\\').Any(segment => segment.Contains('~') || segment.EndsWith('.') || segment != segment.Trim()))
                throw new InvalidOperationException("Another stored server installation uses an ambiguous Windows path alias. Resolve its native path before operating on this save collection.");
            var storedRoot = paths.ResolveRootRelative(distribution);
            if (Overlaps(selectedRoot, storedRoot))
                throw new InvalidOperationException("Another stored server profile overlaps this native save installation. Resolve the shared-root conflict before operating on save data.");
        }
    }

    /// <summary>
    /// Appending the separator keeps "C:\AB" from matching "C:\A", while "C:\A\B" does match
    /// "C:\A".
    /// </summary>
    private static bool Overlaps(string first, string second)
    {
        first = Path.TrimEndingDirectorySeparator(Path.GetFullPath(first));
        second = Path.TrimEndingDirectorySeparator(Path.GetFullPath(second));
        return first.Equals(second, StringComparison.OrdinalIgnoreCase)
            || first.StartsWith(second + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || second.StartsWith(first + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
