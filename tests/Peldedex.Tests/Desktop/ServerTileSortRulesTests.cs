/*
 * Checks ServerTileSortRules.Order, which arranges server tiles in the given manual order or with
 * running servers first. It can also group servers by a game key taken from a selector.
 */
using Peldedex.Core.Ipc;
using Peldedex.Core.Runtime;
using Peldedex.Desktop;

namespace Peldedex.Tests.Desktop;

public class ServerTileSortRulesTests
{
    /// <summary>
    /// The desired state is the same for every server, so only the current state drives the order.
    /// </summary>
    private static ServerListItem Server(string name, ServerState state) =>
        new(Guid.NewGuid(), name, state, DesiredServerState.Stopped);

    [Fact]
    public void Manual_mode_keeps_the_given_order()
    {
        var servers = new[] { Server("A", ServerState.Stopped), Server("B", ServerState.Running) };

        Assert.Equal(servers, ServerTileSortRules.Order(servers, ServerTileSortMode.Manual));
    }

    [Fact]
    public void Running_first_moves_running_servers_ahead_and_keeps_manual_order_within_each_group()
    {
        var a = Server("A", ServerState.Stopped);
        var b = Server("B", ServerState.Running);
        var c = Server("C", ServerState.Stopped);
        var d = Server("D", ServerState.Running);

        // A stable split: running B and D lead in their given order, followed by stopped A and C.
        Assert.Equal([b, d, a, c], ServerTileSortRules.Order([a, b, c, d], ServerTileSortMode.RunningFirst));
    }

    [Fact]
    public void Running_first_moves_a_whole_game_group_when_one_of_its_servers_runs()
    {
        var games = new Dictionary<string, string> { ["A"] = "valheim", ["B"] = "terraria", ["C"] = "Terraria" };
        var a = Server("A", ServerState.Stopped);
        var b = Server("B", ServerState.Stopped);
        var c = Server("C", ServerState.Running);

        // B and C have game keys that differ only in case, yet they are grouped together. Without
        // grouping B would stay behind A, so [c, b, a] shows the whole group moving ahead with
        // running C leading it.
        var order = ServerTileSortRules.Order([a, b, c], ServerTileSortMode.RunningFirst, server => games[server.DisplayName]);

        Assert.Equal([c, b, a], order);
    }
}
