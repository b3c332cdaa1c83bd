namespace Peldedex.Core.Networking;

using System.Net;
using System.Net.NetworkInformation;

/// <summary>Default LAN IPv4 discovery for the standalone executable. It walks every network
/// interface that is up and is not a loopback or tunnel interface. From each one it takes the
/// first usable IPv4 in that interface's own address list, provided the interface has its own
/// gateway. Each interface counts on its own evidence, so addresses and gateways from different
/// interfaces are never combined.</summary>
public static class LocalLanIpv4Resolver
{
    /// <param name="peerIpv4">The companion this machine is paired with, when known — it is searched
    /// for on every interface's own subnet before falling back to address-list order.</param>
    public static string? TryDiscover(string? peerIpv4 = null)
    {
        try
        {
            string? listOrderMatch = null;
            // A peer that is not a parseable IPv4 is ignored, and list order alone decides.
            IPAddress? peer = peerIpv4 is not null
                && IPAddress.TryParse(peerIpv4, out IPAddress? parsed)
                && parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                ? parsed
                : null;
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces().Where(adapter =>
                adapter.OperationalStatus == OperationalStatus.Up
                && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel))
            {
                IPInterfaceProperties properties = adapter.GetIPProperties();
                // An interface on the paired companion's own subnet wins over list order.
                if (peer is not null && SelectOnSubnet(properties.UnicastAddresses, peer) is { } found)
                {
                    return found;
                }

                // ??= keeps the first interface's answer in enumeration order. The loop still runs
                // on, looking for a subnet match with the peer.
                listOrderMatch ??= Select(
                    properties.UnicastAddresses.Select(value => value.Address),
                    properties.GatewayAddresses.Select(value => value.Address));
            }

            return listOrderMatch;
        }
        catch (Exception exception) when (exception is NetworkInformationException or PlatformNotSupportedException)
        {
            return null;
        }
    }

    /// <summary>True when <paramref name="ipv4"/> parses as an IPv4 address on the subnet of an
    /// interface that is up right now, judged by that interface's own address and mask. False for a
    /// non-IPv4 or unparseable string, or a failure reading the host's address table.</summary>
    public static bool IsOnThisPcsNetwork(string? ipv4)
    {
        // Surrounding whitespace is ignored.
        if (ipv4 is null || !IPAddress.TryParse(ipv4.Trim(), out IPAddress? peer)
            || peer.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            return false;
        }

        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up
                    && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Any(adapter => SelectOnSubnet(adapter.GetIPProperties().UnicastAddresses, peer) is not null);
        }
        catch (Exception exception) when (exception is NetworkInformationException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>The router address this PC's own network actually has right now — a remembered
    /// <paramref name="saved"/> one that still answers on the host's own network is kept, so a
    /// manual LAN setup edit survives; one that no longer does is replaced by
    /// <paramref name="gateway"/>, so a stale address never outlives a network change. Pure; the
    /// caller supplies both the remembered address and the reality check
    /// (<see cref="IsOnThisPcsNetwork"/> in production, a lambda in a test) so this never needs to
    /// read the host's real address table to be exercised.</summary>
    public static string? RouterAddressForThisNetwork(string? saved, string? gateway, Func<string, bool> onThisPcsNetwork)
    {
        ArgumentNullException.ThrowIfNull(onThisPcsNetwork);
        // A blank or whitespace-only saved address counts as none.
        if (string.IsNullOrWhiteSpace(saved))
        {
            return gateway;
        }

        // With no gateway to fall back on, the saved address is kept without checking the network.
        // A gateway equal to it, after trimming and ignoring case, needs no check either.
        if (gateway is null || string.Equals(saved.Trim(), gateway.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return saved.Trim();
        }

        // The saved address comes back trimmed; the gateway comes back as given.
        return onThisPcsNetwork(saved.Trim()) ? saved.Trim() : gateway;
    }

    /// <summary>The usable IPv4 that shares <paramref name="peer"/>'s own network, on one
    /// interface's own address and its own mask — never mixing addresses or masks from different
    /// interfaces, which is what LAN discovery must not do. Null when no address on this one
    /// interface is on that network.</summary>
    public static string? SelectOnSubnet(IEnumerable<UnicastIPAddressInformation> unicastAddresses, IPAddress peer)
    {
        ArgumentNullException.ThrowIfNull(unicastAddresses);
        ArgumentNullException.ThrowIfNull(peer);
        foreach (UnicastIPAddressInformation value in unicastAddresses)
        {
            IPAddress address = value.Address;
            if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
                || IPAddress.IsLoopback(address)
                || address.GetAddressBytes()[0] >= 224)
            {
                continue;
            }

            IPAddress mask;
            try
            {
                // Any exception here skips just this address, not the whole interface.
                mask = value.IPv4Mask;
            }
            catch (Exception)
            {
                // Some network stacks refuse this accessor outright.
                continue;
            }

            if (mask is not null && !mask.Equals(IPAddress.Any) && SameSubnet(address, peer, mask))
            {
                return address.ToString();
            }
        }

        return null;
    }

    /// <summary>True when <paramref name="first"/> and <paramref name="second"/> are the same
    /// IPv4 network under <paramref name="mask"/>.</summary>
    public static bool SameSubnet(IPAddress first, IPAddress second, IPAddress mask)
    {
        byte[] a = first.GetAddressBytes();
        byte[] b = second.GetAddressBytes();
        byte[] m = mask.GetAddressBytes();
        // IPv6 addresses and masks have 16 bytes, so they are never judged to share a subnet.
        if (a.Length != 4 || b.Length != 4 || m.Length != 4)
        {
            return false;
        }

        for (int index = 0; index < 4; index++)
        {
            if ((a[index] & m[index]) != (b[index] & m[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The first usable IPv4 in one interface's own address list, in list order, provided
    /// that interface has a usable IPv4 gateway; null otherwise.</summary>
    public static string? Select(IEnumerable<IPAddress> unicastAddresses, IEnumerable<IPAddress> gatewayAddresses)
    {
        ArgumentNullException.ThrowIfNull(unicastAddresses);
        ArgumentNullException.ThrowIfNull(gatewayAddresses);
        if (!gatewayAddresses.Any(gateway => gateway.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
            && !gateway.Equals(IPAddress.Any) && !gateway.Equals(IPAddress.None)))
        {
            return null;
        }

        foreach (IPAddress address in unicastAddresses)
        {
            if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                && !IPAddress.IsLoopback(address)
                && !address.Equals(IPAddress.Any)
                && !address.Equals(IPAddress.None)
                && address.GetAddressBytes()[0] < 224)
            {
                return address.ToString();
            }
        }

        return null;
    }
}
