/*
 * Checks conflict detection between port-forwarding rules, and the loading and combining of router
 * definitions.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Tests.Core;

public class ManagedPortsTests
{
    /// <summary>
    /// By default a rule is an enabled UDP rule named Game for one fixed LAN address.
    /// </summary>
    private static ManagedPortRule Rule(int start, int end, NetworkProtocol protocol = NetworkProtocol.Udp, bool enabled = true)
        => new("Game", start, end, protocol, "192.168.1.20", enabled);

    [Fact]
    public void OverlappingEnabledRulesOfOneProtocolConflict()
    {
        // The two UDP ranges 2456–2458 and 2458–2460 share only port 2458, reported as a single
        // conflict of exactly that port. The TCP rule overlaps both ranges but is ignored because
        // its protocol differs.
        var conflicts = ManagedPortConflictDetector.Find([Rule(2456, 2458), Rule(2458, 2460), Rule(2456, 2460, NetworkProtocol.Tcp)]);

        var conflict = Assert.Single(conflicts);
        Assert.Equal(NetworkProtocol.Udp, conflict.Protocol);
        Assert.Equal(2458, conflict.StartPort);
        Assert.Equal(2458, conflict.EndPort);
    }

    [Fact]
    public void DisabledOrSeparateRulesDoNotConflict()
    {
        // Neither a disabled rule nor a rule of another protocol conflicts. More than MaximumRules
        // rules must throw InvalidDataException even though none of them overlap.
        Assert.Empty(ManagedPortConflictDetector.Find([Rule(2456, 2458), Rule(2458, 2460, enabled: false), Rule(2459, 2470, NetworkProtocol.Tcp)]));
        Assert.Throws<InvalidDataException>(() => ManagedPortConflictDetector.Find(
            Enumerable.Range(1, ManagedPortConflictDetector.MaximumRules + 1).Select(port => Rule(port, port)).ToArray()));
    }

    [Fact]
    public void ShippedRouterDefinitionsLoadForEveryKnownRouter()
    {
        // The known router ids and the built-in definition ids must be the same set.
        // arcadyan-nh20a lists models, while upnp-igd lists none.
        Assert.Equal(RouterDefinitionCodec.KnownRouters.Keys.Order(), RouterDefinitionSet.BuiltInById.Keys.Order());
        Assert.NotEmpty(RouterDefinitionSet.BuiltIn.For("arcadyan-nh20a").Models);
        Assert.Empty(RouterDefinitionSet.BuiltIn.For("upnp-igd").Models);
    }

    [Fact]
    public void CatalogDefinitionReplacesOnlyWithHigherUsableRevision()
    {
        var shipped = RouterDefinitionSet.BuiltIn.For("upnp-igd");
        var newer = shipped with { Revision = shipped.Revision + 1 };
        var tooNew = shipped with { Revision = shipped.Revision + 2, MinimumPeldedexVersion = "99.0.0" };

        // Assert.Same checks the exact instance. A catalog definition one revision higher replaces
        // the shipped one. A definition needing version 99.0.0 is ignored when the app is 1.0.0. A
        // definition with the same revision but other models does not replace it.
        Assert.Same(newer, RouterDefinitionSet.Combine([newer], new Version(1, 0, 0)).For("upnp-igd"));
        Assert.Same(shipped, RouterDefinitionSet.Combine([tooNew], new Version(1, 0, 0)).For("upnp-igd"));
        Assert.Same(shipped, RouterDefinitionSet.Combine([shipped with { Models = ["X1"] }], new Version(1, 0, 0)).For("upnp-igd"));
    }
}
