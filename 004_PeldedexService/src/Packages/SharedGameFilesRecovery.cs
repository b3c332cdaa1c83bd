using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Service.SaveFolders;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Packages;

/// <summary>
/// Startup recovery of interrupted file moves: a game folder left renamed by a save-folder move
/// that did not finish is set aside, so it never competes with the linked copy in Data.
/// </summary>
internal static class SharedGameFilesRecovery
{
    internal static int RecoverLeftovers(
        PeldedexPaths paths,
        IReadOnlyList<ServerProfile> profiles,
        ILogger logger,
        SaveFolderLinker linker)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(profiles);
        var recovered = linker.SetAsideInterruptedMoves(profiles.Select(static profile => profile.Id));
        if (recovered > 0)
        {
            logger.LogWarning("Set aside {Count} game save folder(s) left by an interrupted move", recovered);
        }
        return recovered;
    }
}
