using Peldedex.Core.Configuration;

namespace Peldedex.Desktop;

/// <summary>
/// The Desktop's connection between the Move Worlds page and the service.
/// The page never names a profile, a pipe, or a live service: it sees only
/// the servers whose package matches the one it was opened for, and any
/// failure as the text the service reported.
/// </summary>
internal sealed class DesktopMoveWorldsHost : IMoveWorldsHost
{
    private readonly IDesktopShell _shell;
    private readonly GameServersViewModel _servers;

    public DesktopMoveWorldsHost(IDesktopShell shell, GameServersViewModel servers)
    {
        _shell = shell;
        _servers = servers;
    }

    /// <summary>
    /// A card with no known profile is left out. Package ids match case-sensitively, and an empty
    /// list comes back when none match.
    /// </summary>
    public IReadOnlyList<MoveWorldsServer> ServersFor(string packageId)
    {
        return _servers.Cards
            .Where(card => _servers.Profiles.TryGetValue(card.ProfileId, out var profile)
                && string.Equals(profile.Package.PackageId, packageId, StringComparison.Ordinal))
            .Select(card => new MoveWorldsServer(card.ProfileId, card.DisplayName))
            .ToArray();
    }

    public Task ImportIntoServerAsync(MoveWorldsServer server, string gameName, string importZip)
    {
        return _servers.ImportTransferZipAsync(server.ProfileId, importZip);
    }

    /// <summary>
    /// A null outcome maps to Info, true to Success and false to Error.
    /// </summary>
    public void Notify(string message, bool? succeeded)
    {
        _shell.Feedback(message, succeeded is null ? FeedbackKind.Info
            : succeeded == true ? FeedbackKind.Success : FeedbackKind.Error, false);
    }
}
