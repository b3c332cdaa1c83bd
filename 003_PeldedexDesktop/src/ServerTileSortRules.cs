/*
 * Orders server tiles for display: manual mode keeps the given order, passed through
 * ServerGroupOrder.Normalize when a game selector is given. Running-first mode puts game groups
 * holding a running server ahead of the rest, with running servers first inside each group.
 */
using Peldedex.Core.Configuration;

namespace Peldedex.Desktop
{
    internal static class ServerTileSortRules
    {
        internal static System.Collections.Generic.IReadOnlyList<Peldedex.Core.Ipc.ServerListItem> Order(
            System.Collections.Generic.IReadOnlyList<Peldedex.Core.Ipc.ServerListItem> manual,
            ServerTileSortMode mode,
            Func<Peldedex.Core.Ipc.ServerListItem, string>? gameOf = null)
        {
            var manualOrder = gameOf is null
                ? manual.ToArray()
                : ServerGroupOrder.Normalize(manual, gameOf);
            if (mode != ServerTileSortMode.RunningFirst)
            {
                return manualOrder.ToArray();
            }

            // OrderBy is stable, so ties keep manual order; a server without a game name forms its
            // own group, keyed by its profile id.
            return manualOrder
                .GroupBy(server => gameOf?.Invoke(server) is { Length: > 0 } game ? game : server.ProfileId.ToString("N"), StringComparer.OrdinalIgnoreCase)
                .OrderBy(game => game.Any(IsRunning) ? 0 : 1)
                .SelectMany(game => game.OrderBy(server => IsRunning(server) ? 0 : 1))
                .ToArray();
        }

        private static bool IsRunning(Peldedex.Core.Ipc.ServerListItem server)
        {
            return server.State == Peldedex.Core.Runtime.ServerState.Running;
        }
    }
}
