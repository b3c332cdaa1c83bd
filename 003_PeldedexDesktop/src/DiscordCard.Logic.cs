/*
 * Builds the autosave payload from the stored configuration. The stored record is copied with its
 * four toggle and interval fields replaced. Blank or whitespace token and webhook text becomes
 * null, a non-blank webhook is wrapped in a one-entry dictionary, and the users list passes
 * through unchanged.
 */
using System;
using System.Collections.Generic;
using Peldedex.Core.Discord;

namespace Peldedex.Desktop;

internal static class DiscordAutosavePayload
{
    /// <summary>
    /// For example, a token of "  " is sent as null, while a webhook of "x" is sent as a dictionary
    /// whose single value is "x".
    /// </summary>
    internal static SaveDiscordConfigurationPayload Create(
        DiscordConfiguration stored,
        bool outbound,
        bool commands,
        bool heartbeat,
        int minutes,
        string? token,
        bool clearToken,
        string? webhook,
        IReadOnlyList<string>? users) =>
        new(
            stored with
            {
                Enabled = outbound,
                BotCommandsEnabled = commands,
                RunningServerHeartbeatEnabled = heartbeat,
                RunningServerHeartbeatIntervalMinutes = minutes
            },
            string.IsNullOrWhiteSpace(token) ? null : token,
            clearToken,
            string.IsNullOrWhiteSpace(webhook)
                ? null
                : new Dictionary<Guid, string> { [Guid.Empty] = webhook },
            null,
            null,
            users);
}
