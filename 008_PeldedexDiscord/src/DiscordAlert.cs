/*
 * Names the alert kinds; DiscordPresentation.AlertBanner gives each one except None a banner
 * heading.
 */
namespace Peldedex.Discord;

public enum DiscordAlert
{
    None = 0,
    Warning = 1,
    Resolved = 2,
    Crash = 3,
    Digest = 4
}
