using Peldedex.Core.Packages;
using Peldedex.Core.Paths;

namespace Peldedex.Service.Packages;

/// <summary>Where a game installed once for every server of a game lives, and what crosses between
/// it and each server's own directory.</summary>
/// <remarks>The relative paths are the package's own, relative to the Peldedex root as the package
/// manifest names them; the directories are those paths resolved against that root.</remarks>
internal sealed record SharedGameFilesPlan(
    string BaseRelativePath,
    string ServerRelativePath,
    string BaseDirectory,
    string ServerDirectory,
    IReadOnlyList<string> Folders,
    IReadOnlyList<string> NeverCopied,
    IReadOnlyList<string> CopiedOnce)
{
    /// <summary>The plan for one game install, from the manifest of a server that uses it.</summary>
    /// <param name="paths">The paths of the instance whose game this is.</param>
    /// <param name="serverManifest">That server's own manifest.</param>
    /// <returns>The plan.</returns>
    /// <exception cref="InvalidOperationException">The game does not allow shared files, or this
    /// server is neither built nor a further server of the game.</exception>
    internal static SharedGameFilesPlan For(PeldedexPaths paths, GameAdapterPackageV2Manifest serverManifest)
    {
        // Only the manifest is checked here; it is read at once, and a null would fail later
        // without saying which argument was wrong.
        ArgumentNullException.ThrowIfNull(serverManifest);
        // A package that does not allow sharing is refused before any path is worked out, so such
        // a game never gets a plan.
        GameAdapterSharedFilesDefinition shared = serverManifest.Distribution.SharedFiles
            ?? throw new InvalidOperationException("This game's package does not allow shared game files.");
        string serverRelative = serverManifest.Distribution.InstallDirectoryRelativePath;

        // Where the game itself lands: the download folder for a built server, or the base folder a
        // further server's copy was made from.
        string base_;
        if (GameAdapterBuiltServerFolder.IsBuilt(serverManifest))
        {
            base_ = GameAdapterBuiltServerFolder.DownloadDirectoryFor(serverRelative);
        }
        else
        {
            // The copy's folder name gives back the base folder it was copied from. A server that
            // is neither built nor such a copy has no game files to share, so this throws.
            if (!GameAdapterInstallCopy.TryParse(serverRelative, out base_, out _))
            {
                throw new InvalidOperationException(
                    "Only a further server of a game shares the first server's game files.");
            }
        }

        // What belongs to this server: the settings documents it keeps under its own folder.
        string prefix = serverRelative + "/";
        // Only settings documents under this server's folder count, and they are matched
        // ordinally, so case matters. For example, with server folder "servers/a", the document
        // "servers/a/config/" becomes "config". Null paths and paths outside the folder are
        // dropped. The remaining duplicates are then dropped ignoring case.
        string[] serverPaths = serverManifest.SettingsDocuments
            .Select(document => document.RelativePath)
            .Where(path => path is not null && path.StartsWith(prefix, StringComparison.Ordinal))
            .Select(path => path![prefix.Length..].TrimEnd('/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // And one the packages never name at all: Steam's bookkeeping under the server folder.
        string[] neverCopied = [.. GameInstallFolderCopy.ExcludedSubpaths(serverManifest), .. shared.PerServerPaths, "steamapps"];
        // NeverCopied is deduplicated ignoring case, because the copy exclusions, the package's
        // per-server paths and "steamapps" can name the same folder.
        return new SharedGameFilesPlan(
            base_,
            serverRelative,
            paths.ResolveRootRelative(base_),
            paths.ResolveRootRelative(serverRelative),
            [.. shared.Folders],
            [.. neverCopied.Distinct(StringComparer.OrdinalIgnoreCase)],
            [.. serverPaths]);
    }
}

/// <summary>Which servers of a game share one installed copy of its files.</summary>
internal static class SharedGameFilesServers
{
    /// <summary>The servers whose game files live in the folder only one of them downloaded.</summary>
    /// <param name="store">The shared game files.</param>
    /// <param name="profiles">The stored profiles, every server that could share with it.</param>
    /// <param name="first">The server that owns the game files.</param>
    /// <returns>The other servers of that package, each already adopted; none when
    /// <paramref name="first"/> is itself a further server.</returns>
    internal static IReadOnlyList<Peldedex.Core.Configuration.ServerProfile> SharingWith(
        SharedGameFilesStore store, IEnumerable<Peldedex.Core.Configuration.ServerProfile> profiles,
        Peldedex.Core.Configuration.ServerProfile first)
    {
        // A further server has an install copy, so it never owns shared files and gets none.
        // Sharers must be further servers of the same package, with package ids compared
        // ordinally, and they must already be recorded in the store. The first server is left out
        // by id.
        return first.InstallCopy is not null
            ? Array.Empty<Peldedex.Core.Configuration.ServerProfile>()
            : profiles.Where(other => other.Id != first.Id
                && other.InstallCopy is not null
                && string.Equals(other.Package.PackageId, first.Package.PackageId, StringComparison.Ordinal)
                && store.IsShared(other.Id)).ToArray();
    }

    /// <summary>The first server of a package on an instance; its game files are the ones shared.</summary>
    /// <param name="profiles">The instance's stored profiles.</param>
    /// <param name="shared">The member asking.</param>
    /// <returns>That server, or <see langword="null"/> if there is none.</returns>
    internal static Peldedex.Core.Configuration.ServerProfile? FirstServerOf(
        IEnumerable<Peldedex.Core.Configuration.ServerProfile> profiles,
        Peldedex.Core.Configuration.ServerProfile shared)
    {
        // The asker is left out by id, so a first server asking about itself gets another first
        // server or null. If several qualify, the first in enumeration order wins.
        return profiles.FirstOrDefault(other => other.Id != shared.Id
            && other.InstallCopy is null
            && string.Equals(other.Package.PackageId, shared.Package.PackageId, StringComparison.Ordinal));
    }
}
