using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;

namespace Peldedex.Service.Supervisor;

/// <summary>
/// Rules for more than one server of the same game: whether a package allows it, whether two
/// profiles run the same game, and whether a game folder is already used by another server.
/// </summary>
internal static class SameGameServers
{
    internal static bool AllowsMoreThanOne(CompiledGameAdapterPackageV2 package)
    {
        ArgumentNullException.ThrowIfNull(package);
        return package.Manifest.Presentation.MaximumInstances > 1;
    }

    internal static bool AreSameGame(ServerProfile first, ServerProfile second)
        => string.Equals(first.Package.PackageId, second.Package.PackageId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the portable-relative folder is one of the given folders or lies inside one.
    /// Separators and a trailing slash are ignored, and case does not matter.
    /// </summary>
    internal static bool IsUsedBy(string folder, IEnumerable<string> folders)
    {
        var candidate = Normalize(folder);
        return folders.Select(Normalize).Any(used => used.Length > 0 &&
            (string.Equals(candidate, used, StringComparison.OrdinalIgnoreCase) ||
             candidate.StartsWith(used + "/", StringComparison.OrdinalIgnoreCase)));
    }

    private static string Normalize(string folder) => (folder ?? string.Empty).Replace('\\', '/').Trim().TrimEnd('/');
}
