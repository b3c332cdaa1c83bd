/*
 * Chooses an IPv4 address of this machine to advertise on the local network. TryDiscover walks the
 * adapters that are up and are neither loopback nor tunnel. When a usable IPv4 peer is given, the
 * first adapter address on the peer's subnet (checked through SelectOnSubnet and SameSubnet) wins
 * at once. Otherwise the result is the first address that Select accepts, taken from the earliest
 * adapter that has an IPv4 gateway. If enumerating the adapters fails with a network-information
 * or platform error, the result is null.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Peldedex.Core.Networking;

public static class LocalLanIpv4Resolver
{
    public static string? TryDiscover(string? peerIpv4 = null)
    {
        try
        {
            string? fallback = null;
            // A peer that is null, fails to parse or is IPv6 becomes null here, so only the
            // gateway-based fallback can produce a result.
            var peer = peerIpv4 is not null &&
                IPAddress.TryParse(peerIpv4, out var parsedPeer) &&
                parsedPeer.AddressFamily == AddressFamily.InterNetwork
                    ? parsedPeer
                    : null;
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Adapters that are down, loopback or tunnel are skipped before any of their
                // addresses are read.
                if (adapter.OperationalStatus != OperationalStatus.Up ||
                    adapter.NetworkInterfaceType is
                        NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                var properties = adapter.GetIPProperties();
                // A subnet match returns immediately, even if an earlier adapter already supplied
                // a fallback, so being on the same subnet as the peer outranks adapter order.
                if (peer is not null)
                {
                    var onSubnet = SelectOnSubnet(properties.UnicastAddresses, peer);
                    if (onSubnet is not null)
                    {
                        return onSubnet;
                    }
                }

                // The ??= keeps the earliest adapter's pick. Later adapters are still scanned, but
                // only for a subnet match.
                fallback ??= Select(
                    properties.UnicastAddresses.Select(value => value.Address),
                    properties.GatewayAddresses.Select(value => value.Address));
            }

            return fallback;
        }
        catch (Exception exception) when (
            exception is
                NetworkInformationException or
                PlatformNotSupportedException)
        {
            return null;
        }
    }

    public static string? SelectOnSubnet(
        IEnumerable<UnicastIPAddressInformation> unicastAddresses,
        IPAddress peer)
    {
        ArgumentNullException.ThrowIfNull(unicastAddresses);
        ArgumentNullException.ThrowIfNull(peer);

        foreach (var information in unicastAddresses)
        {
            var address = information.Address;
            // Addresses that are not IPv4, are loopback, or have a first octet of 224 or more
            // (multicast and the reserved range above it) are never offered.
            if (address.AddressFamily != AddressFamily.InterNetwork ||
                IPAddress.IsLoopback(address) ||
                address.GetAddressBytes()[0] >= 224)
            {
                continue;
            }

            IPAddress? mask;
            // If reading the mask throws, only that address is skipped and the rest are still
            // tried.
            try
            {
                mask = information.IPv4Mask;
            }
            catch (Exception)
            {
                continue;
            }

            if (mask is not null &&
                !mask.Equals(IPAddress.Any) &&
                SameSubnet(address, peer, mask))
            {
                return address.ToString();
            }
        }

        return null;
    }

    public static bool SameSubnet(IPAddress first, IPAddress second, IPAddress mask)
    {
        var firstBytes = first.GetAddressBytes();
        var secondBytes = second.GetAddressBytes();
        var maskBytes = mask.GetAddressBytes();
        if (firstBytes.Length != 4 || secondBytes.Length != 4 || maskBytes.Length != 4)
        {
            return false;
        }

        for (var index = 0; index < 4; index++)
        {
            if ((firstBytes[index] & maskBytes[index]) != (secondBytes[index] & maskBytes[index]))
            {
                return false;
            }
        }

        return true;
    }

    public static string? Select(
        IEnumerable<IPAddress> unicastAddresses,
        IEnumerable<IPAddress> gatewayAddresses)
    {
        ArgumentNullException.ThrowIfNull(unicastAddresses);
        ArgumentNullException.ThrowIfNull(gatewayAddresses);

        var hasUsableGateway = gatewayAddresses.Any(gateway =>
            gateway.AddressFamily == AddressFamily.InterNetwork &&
            !gateway.Equals(IPAddress.Any) &&
            !gateway.Equals(IPAddress.None));
        if (!hasUsableGateway)
        {
            return null;
        }

        // The first unicast address that passes the filters wins, in enumeration order. If every
        // address is filtered out, the result is null.
        foreach (var address in unicastAddresses)
        {
            if (address.AddressFamily != AddressFamily.InterNetwork ||
                IPAddress.IsLoopback(address) ||
                address.Equals(IPAddress.Any) ||
                address.Equals(IPAddress.None) ||
                address.GetAddressBytes()[0] >= 224)
            {
                continue;
            }

            return address.ToString();
        }

        return null;
    }
}
