using System.IO;
using System.Threading;

namespace Peldedex.Desktop;

internal sealed partial class GamePackageSizeResolver
{
    /// <summary>
    /// Reads one candidate appmanifest file. A missing, unreadable or oversized file gives null,
    /// so the next candidate is tried.
    /// </summary>
    private static long? TryReadManifestSize(string path, uint appId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists || file.Length > MaximumManifestBytes)
            {
                return null;
            }
            return TryParseSteamAppManifest(File.ReadAllText(path), appId);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
