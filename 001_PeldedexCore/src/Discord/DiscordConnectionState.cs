/*
 * States a Discord connection can report; Disabled is 0 and so the default.
 */
namespace Peldedex.Core.Discord;

public enum DiscordConnectionState
{
    Disabled,
    NotConfigured,
    Idle,
    Connected,
    Unavailable,
}
