/*
 * Persists the server tile sort mode as a single JSON string under the root's desktop state
 * folder. Load returns Manual when the file is absent, larger than 1024 bytes, or holds any value
 * but RunningFirst, and also when one of the four caught exception types is thrown, so those cases
 * yield a mode instead of an error.
 */
using System.IO;
using System.Text.Json;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Desktop
{
    internal sealed class ServerTileSortSettingsStore
    {
        public ServerTileSortSettingsStore(PeldedexPaths paths)
        {
            _paths = paths;
        }

        private string FilePath => _paths.ResolveRootRelative("Data/State/Desktop/server-tile-sort.json");

        internal ServerTileSortMode Load()
        {
            try
            {
                OwnedArtifactRetention.EnsurePlainPath(_paths.RootDirectory, FilePath);
                if (!File.Exists(FilePath) || new FileInfo(FilePath).Length > 1024)
                {
                    return ServerTileSortMode.Manual;
                }

                var mode = JsonSerializer.Deserialize<string>(File.ReadAllText(FilePath));
                // The match is exact, so "runningfirst" or a JSON null reads as Manual.
                return mode == nameof(ServerTileSortMode.RunningFirst) ? ServerTileSortMode.RunningFirst : ServerTileSortMode.Manual;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
            {
                return ServerTileSortMode.Manual;
            }
        }

        internal Task SaveAsync(ServerTileSortMode mode)
        {
            OwnedArtifactRetention.EnsurePlainPath(_paths.RootDirectory, FilePath);
            // The mode is stored by name rather than numeric value, matching the string compare in
            // Load; nothing is caught here, so failures reach the caller.
            return new AtomicJsonStore().WriteAsync(FilePath, mode == ServerTileSortMode.RunningFirst ? nameof(ServerTileSortMode.RunningFirst) : nameof(ServerTileSortMode.Manual));
        }

        private readonly PeldedexPaths _paths;
    }
}
