/*
 * Decides whether a cached server profile is stale: a reload is needed when no profile is cached
 * under the item's profile id, or when one tracked field differs from the fresh server data.
 */
namespace Peldedex.Desktop
{
    internal static class ServerProfileCache
    {
        internal static bool NeedsReload(System.Collections.Generic.IReadOnlyDictionary<System.Guid, Peldedex.Core.Configuration.ServerProfile> cache, Peldedex.Core.Ipc.ServerListItem server)
        {
            // List items compare only the display name, ordinally, so a change of letter case
            // alone triggers a reload.
            return !cache.TryGetValue(server.ProfileId, out var current) ||
                !string.Equals(current.DisplayName, server.DisplayName, StringComparison.Ordinal);
        }

        internal static bool NeedsReload(System.Collections.Generic.IReadOnlyDictionary<System.Guid, Peldedex.Core.Configuration.ServerProfile> cache, Peldedex.Core.Ipc.ServerManagementDetailsResult details)
        {
            // Details results compare the package version string instead; other differences keep
            // the cached profile.
            return !cache.TryGetValue(details.ProfileId, out var current) ||
                !string.Equals(current.Package.PackageVersion, details.Package.PackageVersion, StringComparison.Ordinal);
        }
    }
}
