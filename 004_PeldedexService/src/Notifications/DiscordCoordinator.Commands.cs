using Peldedex.Core.Configuration;
using Peldedex.Core.Persistence;
using Peldedex.Discord;

namespace Peldedex.Service.Notifications;

internal sealed partial class DiscordCoordinator
{
    /// <summary>
    /// Runs an accepted command and stores its reply before anything is sent, so a restart resends
    /// the same reply instead of running the command again. Mutating commands run only for users
    /// on the allowed list; anyone else gets the refusal the help text names.
    /// </summary>
    private async Task<DiscordMessageReceipt> ExecuteAndPrepareReplyAsync(
        DiscordCommand command,
        DiscordSecrets secrets,
        string authorId,
        string messageId,
        string managerPrefix,
        IReadOnlyList<DiscordGameCommandRegistration> registrations,
        CancellationToken token)
    {
        Guid? profileId = null;
        string reply;
        if (DiscordCommandParser.IsMutating(command.Kind) && !IsAuthorizedUser(secrets.MutatingUsers, authorId))
        {
            reply = "This command is not authorized.";
        }
        else
        {
            (profileId, reply) = await ExecuteDiscordCommandAsync(token, command, managerPrefix, registrations).ConfigureAwait(false);
        }
        // A mods reply leaves its pack and follow-ups under the command; they move to the message
        // id so ReplyAsync sends them with this reply.
        if (_commandExtras.TryRemove(command, out var extras))
        {
            HoldReplyExtras(messageId, extras);
        }
        var content = profileId is { } id
            ? (await CreateServerPresentationAsync(id, reply, token).ConfigureAwait(false)).Content
            : DiscordPresentation.Manager(reply, ProductVersion, PcName).Content;
        return await _messageReceipts.PrepareReplyAsync(
            messageId,
            content,
            CreateResponseNonce(messageId),
            _instanceId,
            Time.GetUtcNow(),
            token).ConfigureAwait(false);
    }

    /// <summary>
    /// The servers of the command's game in tile order; PickGameServer chooses by the command's
    /// server number, or answers with the numbered list.
    /// </summary>
    private async Task<(ServerProfile? Profile, string? Reply)> ResolvePackageProfileAsync(
        DiscordCommand command,
        IReadOnlyList<DiscordGameCommandRegistration> registrations,
        CancellationToken token)
    {
        if (command.PackageId is null)
        {
            return (null, null);
        }
        var ordered = await _supervisor.ListProfilesInTileOrderAsync(token).ConfigureAwait(false);
        var servers = ordered
            .Where(profile => string.Equals(profile.Package.PackageId, command.PackageId, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var registration = registrations.FirstOrDefault(candidate =>
            string.Equals(candidate.PackageId, command.PackageId, StringComparison.OrdinalIgnoreCase));
        var profile = PickGameServer(servers, command.ServerNumber, out var reply, registration?.Prefix);
        return (profile, reply);
    }

    /// <summary>
    /// One line of the update status reply: the server, its game and the installation state.
    /// </summary>
    private async Task<string> GamePackageLineAsync(ServerProfile profile, CancellationToken token)
    {
        var status = (await _installations.GetAsync(profile.Id, token).ConfigureAwait(false)).Status;
        return DiscordSafety.Present(profile.DisplayName, "The request could not be completed.") + " (" +
            DiscordSafety.Present(profile.Package.DisplayName, "The request could not be completed.") + "): " +
            status.State + (status.SteamBuildId is { Length: > 0 } build ? "; Steam build " + build : string.Empty) + ".";
    }
}
