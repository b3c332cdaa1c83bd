using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// This decides whether a computer's address is reserved on the router's DHCP service, and
/// explains why when it is not.
///
/// Every refusal here is a value, not an exception: a refusal changes only what one action says.
/// </summary>
internal static class ManagedPortsHostReservationPlanner
{
    /// <summary>
    /// Appended when a Wi-Fi adapter uses a locally administered (random) hardware address.
    /// </summary>
    internal const string RandomAddressWarning =
        " This Wi-Fi adapter uses a random hardware address. Keep Windows' random hardware address " +
        "setting off (or not changing daily) for this network, or the reservation stops matching.";

    /// <summary>
    /// Returns null only when the adapter uses DHCP and its lease server is the router or unknown;
    /// the caller then goes on to Classify. Any non-null result is final.
    /// </summary>
    internal static ManagedPortsHostReservationStatus? ClassifyAdapter(ManagedPortsHostAdapter? adapter, string routerAddress)
    {
        if (adapter is null)
        {
            return new ManagedPortsHostReservationStatus(ManagedPortsHostReservationState.Unavailable, "Peldedex couldn't find the network adapter this PC uses to reach the router.");
        }

        if (!adapter.IsDhcp)
        {
            return new ManagedPortsHostReservationStatus(ManagedPortsHostReservationState.FixedInWindows, $"This PC's address {adapter.Ipv4} is set in Windows, so the router doesn't hand it out and there's nothing to reserve. Keep it outside the router's DHCP pool.") { Adapter = adapter };
        }

        string? leaseServer = adapter.DhcpServerIpv4;
        // A missing lease server is treated as the router. Otherwise this is an exact string
        // comparison of the two addresses.
        return leaseServer is null || leaseServer == routerAddress
            ? null
            : new ManagedPortsHostReservationStatus(ManagedPortsHostReservationState.OtherDhcpServer, $"This PC gets its address from {leaseServer}, not from the managed router at {routerAddress}, so a reservation there would have no effect.") { Adapter = adapter };
    }

    /// <summary>Classifies one adapter whose configured server is the managed router.</summary>
    internal static ManagedPortsHostReservationStatus Classify(ManagedPortsHostAdapter adapter, ManagedPortsDhcpInventory inventory, string routerName)
    {
        // Only the Reserved and NotReserved messages carry this warning. The empty string lets the
        // other messages interpolate it without change.
        string randomWarning = adapter.IsWireless && adapter.IsLocallyAdministered ? RandomAddressWarning : string.Empty;

        // Checked first so a router service that can't report reservations never reaches the
        // checks below. An empty detail counts as none.
        string? unsupportedDetail = inventory.UnsupportedServiceDetail;
        if (unsupportedDetail is not null && unsupportedDetail.Length > 0)
        {
            return new ManagedPortsHostReservationStatus(ManagedPortsHostReservationState.Unsupported, unsupportedDetail) { Adapter = adapter };
        }

        if (!inventory.ServesHostNetwork)
        {
            return new ManagedPortsHostReservationStatus(ManagedPortsHostReservationState.RouterNotServing, $"{routerName} doesn't hand out addresses on this PC's network, so there's nothing to reserve there.") { Adapter = adapter };
        }

        // One hardware address may hold several reservations, so all of them are collected before
        // any is chosen.
        ManagedPortsDhcpReservation[] theirs = inventory.Reservations.Where(item => item.HardwareAddress == adapter.HardwareAddress).ToArray();

        // A reservation at the current address wins over others for the same hardware address,
        // wherever it appears in the list.
        ManagedPortsDhcpReservation? heldReservation = theirs.FirstOrDefault(item => item.Ipv4 == adapter.Ipv4);
        if (heldReservation is not null)
        {
            return new ManagedPortsHostReservationStatus(ManagedPortsHostReservationState.Reserved, $"{routerName} always gives this PC {adapter.Ipv4}.{randomWarning}") { Adapter = adapter, Reservation = heldReservation.ToPublic() };
        }

        // A reservation for this hardware address at a different address.
        ManagedPortsDhcpReservation? otherReservation = theirs.FirstOrDefault();
        // With several reservations elsewhere, the first in inventory order is reported.
        if (otherReservation is not null)
        {
            return new ManagedPortsHostReservationStatus(ManagedPortsHostReservationState.ReservedDifferentAddress, $"{routerName} reserves {otherReservation.Ipv4} for this adapter, not {adapter.Ipv4}. This PC moves there when it renews its lease; review that reservation on the router.") { Adapter = adapter, Reservation = otherReservation.ToPublic() };
        }

        // No reservation for this hardware address. Before placing one, check what would conflict.
        ManagedPortsDhcpReservation? conflict = inventory.Reservations.FirstOrDefault(item => item.Ipv4 == adapter.Ipv4);
        // This point is reached only when no reservation matches this hardware address, so any
        // match here belongs to another device.
        if (conflict is not null)
        {
            return new ManagedPortsHostReservationStatus(ManagedPortsHostReservationState.AddressTaken, $"{adapter.Ipv4} is reserved for another device ({conflict.HardwareAddress}). Peldedex won't change another device's reservation.") { Adapter = adapter, Reservation = conflict.ToPublic() };
        }

        // This PC's own lease on its address is excluded. Only another device's lease counts as a
        // conflict.
        ManagedPortsDhcpLease? leased = inventory.ActiveLeases.FirstOrDefault(item => item.Ipv4 == adapter.Ipv4 && item.HardwareAddress != adapter.HardwareAddress);
        if (leased is not null)
        {
            // No Reservation is attached because a lease is not a reservation, though the state is
            // the same as for a reserved conflict.
            return new ManagedPortsHostReservationStatus(ManagedPortsHostReservationState.AddressTaken, $"{routerName} has also leased {adapter.Ipv4} to another device ({leased.HardwareAddress}). Resolve that address conflict first.") { Adapter = adapter };
        }

        // The pool check comes after both conflict checks, so a conflict is reported before the
        // pool limit.
        ManagedPortsDhcpPool? conflictPool = inventory.PoolsRefusingReservations.FirstOrDefault(pool => pool.Contains(adapter.Ipv4));
        if (conflictPool is not null)
        {
            return new ManagedPortsHostReservationStatus(ManagedPortsHostReservationState.Unsupported, $"{adapter.Ipv4} is inside {routerName}'s DHCP pool ({conflictPool.Start} to {conflictPool.End}), and {routerName} reserves only addresses outside its pools. To reserve it, shrink the pool on the router so {adapter.Ipv4} falls outside it, then refresh.") { Adapter = adapter };
        }

        // Reached only when nothing blocks a new reservation at this address.
        return new ManagedPortsHostReservationStatus(ManagedPortsHostReservationState.NotReserved, $"Not reserved. If {routerName} gives this PC a different address, your forwards stop working until you take them over again.{randomWarning}") { Adapter = adapter };
    }

    /// <summary>
    /// Whether a removal's re-read shows exactly the reviewed table minus that one reservation,
    /// matched by reservation identifier. A removal that leaves a different table is not a success.
    /// </summary>
    internal static bool IsExactlyRemoved(IReadOnlyList<ManagedPortsDhcpReservation> before, IReadOnlyList<ManagedPortsDhcpReservation> after, ManagedPortsDhcpReservation removed)
    {
        // This is a set comparison using the reservation type's equality, so duplicates in the
        // re-read collapse. Example: before {A,B,C}, removed B, after {A,C} is true; after {A,C}
        // with C edited is false.
        return !after.Any(item => item.Id == removed.Id)
            && before.Where(item => item.Id != removed.Id).ToHashSet().SetEquals(after);
    }

    /// <summary>
    /// Whether an addition's re-read shows exactly the reviewed table plus one reservation of this
    /// MAC address at this address. An addition that leaves a different table is not a success.
    /// </summary>
    internal static bool IsExactlyAdded(IReadOnlyList<ManagedPortsDhcpReservation> before, IReadOnlyList<ManagedPortsDhcpReservation> after, string mac, string address)
    {
        var added = after.Where(item => !before.Contains(item)).ToArray();
        return added.Length == 1
            && added[0].HardwareAddress == mac
            && added[0].Ipv4 == address
            && before.Append(added[0]).ToHashSet().SetEquals(after);
    }
}
