using Peldedex.Core.Packages;
using Peldedex.Core.Paths;

namespace Peldedex.Service.Packages;

/// <summary>Whether a server's game files can simply stay where its existing folders already are,
/// instead of being moved before the server can share them.</summary>
/// <remarks>When the shared location already holds the server's executable and the server's own
/// folder is missing or empty, the server can be recorded as sharing with no files moved.</remarks>
internal static partial class SharedGameFilesAdoption
{
    /// <summary>Whether the existing layout is exactly what sharing would build.</summary>
    /// <param name="paths">The paths to resolve relative locations against.</param>
    /// <param name="serverManifest">The package manifest this server must use.</param>
    /// <param name="ownGameFiles">Whether this server already has its own game files.</param>
    /// <returns><see langword="true"/> when sharing the game files can be recorded without moving
    /// any of the game files.</returns>
    internal static bool CanShare(
        PeldedexPaths paths,
        GameAdapterPackageV2Manifest serverManifest,
        bool ownGameFiles)
    {
        ArgumentNullException.ThrowIfNull(serverManifest);
        // These checks run before the plan because For throws both on a package without shared
        // files and on a server that is not a copy. A built server also returns false here, even
        // though For would accept it.
        if (ownGameFiles || serverManifest.Distribution.SharedFiles is null
            || !GameAdapterInstallCopy.TryParse(serverManifest.Distribution.InstallDirectoryRelativePath, out _, out _))
        {
            return false;
        }

        SharedGameFilesPlan plan = SharedGameFilesPlan.For(paths, serverManifest);
        string executable = paths.ResolveRootRelative(serverManifest.Launch.ExecutableRelativePath);
        // This moves the executable's path from the server folder into the base. For example,
        // server dir R/s2 and executable R/s2/bin/g.exe give bin/g.exe, so the file checked is
        // BaseDirectory/bin/g.exe.
        string base_ = Path.Combine(plan.BaseDirectory, Path.GetRelativePath(plan.ServerDirectory, executable));

        // The executable has to be in the shared location already.
        return File.Exists(base_)
            // Nothing of the server's own is left behind in its folder.
            && (!Directory.Exists(plan.ServerDirectory) || !Directory.EnumerateFileSystemEntries(plan.ServerDirectory).Any())
            // And both drives have to support junctions.
            && DriveHasJunctions(plan.BaseDirectory)
            && DriveHasJunctions(plan.ServerDirectory);
    }

    /// <summary>Records that a server's game files are shared, when its existing layout already is.
    /// </summary>
    /// <param name="paths">The paths to resolve relative locations against.</param>
    /// <param name="profileId">The profile to record.</param>
    /// <param name="serverManifest">The package manifest this server must use.</param>
    /// <param name="ownGameFiles">Whether this server already has its own game files.</param>
    /// <returns><see langword="true"/> when the server was adopted as is; <see langword="false"/>
    /// when the layout differs and the files must be moved the long way.</returns>
    internal static bool TryAdopt(
        PeldedexPaths paths,
        Guid profileId,
        GameAdapterPackageV2Manifest serverManifest,
        bool ownGameFiles)
    {
        if (!CanShare(paths, serverManifest, ownGameFiles))
        {
            return false;
        }

        // CanShare has already passed, so For cannot throw here.
        SharedGameFilesPlan plan = SharedGameFilesPlan.For(paths, serverManifest);
        // Complete stays false because this only records the sharing. No file is moved and no
        // junction is made.
        new SharedGameFilesStore(paths).Write(new SharedGameFilesRecord
        {
            ProfileId = profileId,
            PackageId = serverManifest.PackageId,
            BaseRelativePath = plan.BaseRelativePath,
            ServerRelativePath = plan.ServerRelativePath,
            Complete = false,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
        });
        return true;
    }
}

/// <summary>What a sync of shared game files did.</summary>
/// <param name="LinksMade">Junctions created.</param>
/// <param name="LinksRemoved">Junctions removed.</param>
/// <param name="FilesCopied">Files newly placed in the base.</param>
/// <param name="BytesCopied">Their size.</param>
/// <param name="FilesRemoved">Files removed.</param>
/// <param name="FilesKept">Shared files the base already had, so nothing was copied.</param>
internal sealed record SharedGameFilesSyncResult(
    int LinksMade,
    int LinksRemoved,
    int FilesCopied,
    long BytesCopied,
    int FilesRemoved,
    int FilesKept)
{
    /// <summary>Whether anything actually changed.</summary>
    internal bool Changed => LinksMade + LinksRemoved + FilesCopied + FilesRemoved > 0;
}
