/*
 * Picks the sentence shown when a server's players cannot be messaged: none for an unknown or
 * warnable server, a package-read sentence when the service's detail says so, otherwise a
 * game-limit sentence.
 */
using Peldedex.Core.Notifications;

namespace Peldedex.Desktop;

/// <summary>The player-messages card's wording.</summary>
internal static class PlayerMessagePresentation
{
    public static string? CannotMessageLine(PlayerWarningServer? server) =>
        server is null or { CanWarn: true } ? null
        : server.Detail == "Peldedex could not read this server's game package, so its players are not warned."
            ? "Peldedex could not read this server's game package, so it cannot send messages to its players."
            : $"{server.GameName} gives Peldedex no way to send a message to players. This is a limit of the game.";
}
