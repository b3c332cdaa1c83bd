/*
 * Builds the payload for an automatic save of the bot settings. It copies the stored configuration
 * with the four form values replaced and turns blank token or webhook text into null so nothing is
 * submitted for them. A non-blank webhook is wrapped in a one-entry dictionary. The users list
 * passes through unchanged.
 */
using System;
using System.Collections.Generic;
using Peldedex.Core.Discord;
namespace Peldedex.Desktop;

internal static class DiscordAutosavePayload
{
    internal static SaveDiscordConfigurationPayload Create(
        DiscordConfiguration stored,
        bool outbound,
        bool commands,
        bool heartbeat,
        int minutes,
        string? token,
        bool clearToken,
        string? webhook,
        IReadOnlyList<string>? users)
    {
        // The record `with` expression yields a modified copy, so `stored` itself is left
        // untouched.
        var configuration = stored with
        {
            Enabled = outbound,
            BotCommandsEnabled = commands,
            RunningServerHeartbeatEnabled = heartbeat,
            RunningServerHeartbeatIntervalMinutes = minutes
        };
        var botToken = string.IsNullOrWhiteSpace(token) ? null : token;
        Dictionary<Guid, string>? webhooks = null;
        // When the box is blank, the webhooks stay null; StartDiscordHeartbeat clears its webhook
        // box only when this is non-null.
        if (!string.IsNullOrWhiteSpace(webhook))
            webhooks = new Dictionary<Guid, string> { [Guid.Empty] = webhook };
        return new SaveDiscordConfigurationPayload(
            configuration,
            botToken,
            clearToken,
            webhooks,
            (IReadOnlyList<string>?)null,
            (IReadOnlyList<string>?)null,
            users);
    }
}
