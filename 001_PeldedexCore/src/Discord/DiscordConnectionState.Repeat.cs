/*
 * Connection states for the Discord integration, with numbers fixed from 0 to 4.
 */
namespace Peldedex.Core.Discord;

public enum DiscordConnectionState
{
    Disabled = 0,
    NotConfigured = 1,
    Idle = 2,
    Connected = 3,
    Unavailable = 4
}
