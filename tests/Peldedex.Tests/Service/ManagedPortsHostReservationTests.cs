/*
 * Tests how ManagedPortsHostReservationPlanner turns the host adapter and the router's DHCP
 * reservations into a reservation state. ClassifyAdapter first rules out adapters the router
 * cannot reserve for, and returns null when reserving is possible. Classify then matches the
 * reservations against the adapter's hardware address and address.
 */
using Peldedex.Core.ManagedPorts;
using Peldedex.Service.ManagedPorts;

namespace Peldedex.Tests.Service;

public sealed class ManagedPortsHostReservationTests
{
    /// <summary>
    /// A DHCP adapter whose DHCP server equals the gateway passed to ClassifyAdapter, so only the
    /// with-copies in the tests change the adapter verdict.
    /// </summary>
    private static readonly ManagedPortsHostAdapter Host =
        new("Ethernet", "Wired", "00:11:22:33:44:55", "192.168.1.20", true, "192.168.1.1", false);

    /// <summary>
    /// Wraps the reservations in an inventory flagged true with an empty second list, and keeps
    /// only the state.
    /// </summary>
    private static ManagedPortsHostReservationState Classify(params ManagedPortsDhcpReservation[] reservations) =>
        ManagedPortsHostReservationPlanner.Classify(Host, new ManagedPortsDhcpInventory(true, reservations, []), "The router").State;

    [Fact]
    public void TheAdapterDecidesWhetherTheRouterCanReserveAtAll()
    {
        Assert.Equal(ManagedPortsHostReservationState.FixedInWindows,
            ManagedPortsHostReservationPlanner.ClassifyAdapter(Host with { IsDhcp = false }, "192.168.1.1")!.State);
        Assert.Equal(ManagedPortsHostReservationState.OtherDhcpServer,
            ManagedPortsHostReservationPlanner.ClassifyAdapter(Host with { DhcpServerIpv4 = "192.168.1.2" }, "192.168.1.1")!.State);
        Assert.Null(ManagedPortsHostReservationPlanner.ClassifyAdapter(Host, "192.168.1.1"));
    }

    [Fact]
    public void ReservationsAreMatchedByHardwareAddressAndAddress()
    {
        // No reservation gives NotReserved. The same hardware address on this address gives
        // Reserved, and on another address gives ReservedDifferentAddress. Another device holding
        // this address gives AddressTaken.
        Assert.Equal(ManagedPortsHostReservationState.NotReserved, Classify());
        Assert.Equal(ManagedPortsHostReservationState.Reserved,
            Classify(new ManagedPortsDhcpReservation("1", "pc", "00:11:22:33:44:55", "192.168.1.20", true)));
        Assert.Equal(ManagedPortsHostReservationState.ReservedDifferentAddress,
            Classify(new ManagedPortsDhcpReservation("1", "pc", "00:11:22:33:44:55", "192.168.1.30", false)));
        Assert.Equal(ManagedPortsHostReservationState.AddressTaken,
            Classify(new ManagedPortsDhcpReservation("2", "tv", "00:AA:BB:CC:DD:EE", "192.168.1.20", false)));
    }
}
