/*
 * Builds one feed snapshot for the desk gadgets. Servers are listed in the supervisor's
 * presentation order, with status fetched for each and telemetry only for running ones. The first
 * running activity from the recent list is then attached. Values a server cannot supply stay null
 * rather than becoming zero.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Service.Supervisor;
using Peldedex.Service.Updates;

namespace Peldedex.Service.DeskGadgets;

/// <summary>
/// Builds the feed from the servers as the dashboard lists them, their live telemetry and the
/// activity now running. Nothing secret (passwords, addresses, paths) enters it.
/// </summary>
internal sealed class DeskGadgetsFeedSource(
    GameServerSupervisor supervisor,
    PeldedexActivityStore activities,
    ICurrentPeldedexVersion version) : IDeskGadgetsFeedSource
{
    internal const string FeedName = "peldedex";
    internal const int FeedVersion = 1;

    /// <summary>
    /// Always returns a snapshot. The closing flag is passed straight into it.
    /// </summary>
    public async Task<DeskGadgetsSnapshot?> ReadAsync(bool closing, CancellationToken cancellationToken)
    {
        var servers = new List<DeskGadgetsServer>();
        foreach (var item in await supervisor.ListForPresentationAsync(cancellationToken).ConfigureAwait(false))
        {
            var status = await supervisor.GetStatusAsync(item.ProfileId, cancellationToken).ConfigureAwait(false);
            // A server that is not running gets no telemetry, so its player count, maximum
            // players, uptime and roster are all null.
            var telemetry = item.State == ServerState.Running
                ? await supervisor.GetTelemetrySnapshotAsync(item.ProfileId, cancellationToken).ConfigureAwait(false)
                : null;
            var players = telemetry?.PlayerActivity;
            // The profile id uses the hyphenated "D" form, and uptime is cut to whole seconds, so
            // 90.9 seconds becomes 90.
            servers.Add(new DeskGadgetsServer(
                item.ProfileId.ToString("D"),
                item.DisplayName,
                status.GameId,
                null,
                item.State.ToString(),
                players?.OnlineCount,
                telemetry?.MaximumPlayers,
                telemetry?.Uptime is { } uptime ? (long)uptime.TotalSeconds : null,
                status.LastError)
            {
                // Names are sent only from a roster the game itself vouches for.
                PlayerList = players?.RosterIsReliable == true
                    ? players.OnlinePlayerNames.Select(name => new DeskGadgetsPlayer(name, null)).ToArray()
                    : null
            });
        }

        // Picks the first running entry in the recent list's order, or null when none is running.
        var running = (await activities.GetRecentAsync(cancellationToken).ConfigureAwait(false)).Activities
            .FirstOrDefault(activity => activity.Status == PeldedexActivityStatus.Running);
        return new DeskGadgetsSnapshot(
            FeedName,
            FeedVersion,
            version.Version.ToString(),
            servers,
            running is null ? null : new DeskGadgetsActivity(running.Title, running.ProgressPercent),
            null,
            closing);
    }
}
