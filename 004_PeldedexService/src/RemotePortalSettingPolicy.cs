/*
 * Static checks for Remote Portal setting ids: a case-insensitive allow list of ordinary settings,
 * two password ids, and a shape rule allowing 1 to 64 ASCII letters, digits, '-', '.' or '_'.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldedex.Service;

internal static class RemotePortalSettingPolicy
{
    internal const int MaximumSettings = 10;
    internal const int MaximumSettingIdLength = 64;
    internal const int MaximumSettingValueLength = 512;
    private static readonly HashSet<string> AllowedIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "server-name", "world-name", "max-players", "game-port", "query-port",
        "use-direct-connection", "direct-connection-port", "crossplay"
    };

    internal static bool IsAllowed(string id) => AllowedIds.Contains(id);

    /// <summary>
    /// Password ids are matched exactly and case-sensitively, unlike the allow list above.
    /// </summary>
    internal static bool IsAllowedPassword(string id) =>
        id is "password" or "admin-password";

    internal static bool IsValidIdShape(string id)
    {
        return id is not null && id.Length is > 0 and <= MaximumSettingIdLength &&
            id.All(static character =>
                char.IsAsciiLetterOrDigit(character) ||
                character is '-' or '.' or '_');
    }
}
