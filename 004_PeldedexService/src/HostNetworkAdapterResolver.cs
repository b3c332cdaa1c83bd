/*
 * Looks for a host network adapter that is up, is neither loopback nor tunnel, and has an IPv4
 * address reaching the wanted router, and describes the first one found as a
 * ManagedPortsHostAdapter. Adapters and their unicast addresses are scanned in the order the
 * system lists them, and the first match wins with no ranking. When no adapter matches, or the
 * system's network information cannot be read, the result is null.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service;

/// <summary>
/// This PC's network adapter as the IP helper reports it: the one that reaches the given router
/// (its gateway, or the subnet it sits in), or with no router given the adapter that holds the
/// default route.
/// </summary>
internal static class HostNetworkAdapterResolver
{
    internal static ManagedPortsHostAdapter? TryDescribe(string? routerAddress)
    {
        // Only an IPv4 router counts: null, unparseable or IPv6 input leaves the router null, so
        // the search falls back to any adapter that has an IPv4 gateway.
        IPAddress? router = IPAddress.TryParse(routerAddress, out var parsed) && parsed.AddressFamily == AddressFamily.InterNetwork
            ? parsed
            : null;
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up ||
                    adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                var properties = adapter.GetIPProperties();
                var gateways = properties.GatewayAddresses
                    .Select(gateway => gateway.Address)
                    .Where(address => address.AddressFamily == AddressFamily.InterNetwork)
                    .ToArray();
                foreach (var unicast in properties.UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }

                    var reaches = router is null
                        ? gateways.Length > 0
                        : gateways.Contains(router) || SameSubnet(unicast.Address, router, unicast.IPv4Mask);
                    if (!reaches)
                    {
                        continue;
                    }

                    var ipv4 = properties.GetIPv4Properties();
                    // A hardware address that Normalize rejects becomes an empty string, and a
                    // missing IPv4 DHCP server also becomes empty. DHCP is reported false when
                    // there are no IPv4 properties.
                    return new ManagedPortsHostAdapter(
                        adapter.Name,
                        adapter.Description,
                        ManagedPortsHardwareAddress.Normalize(adapter.GetPhysicalAddress().ToString()) ?? string.Empty,
                        unicast.Address.ToString(),
                        ipv4?.IsDhcpEnabled ?? false,
                        properties.DhcpServerAddresses
                            .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? string.Empty,
                        adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);
                }
            }
        }
        catch (NetworkInformationException)
        {
        }

        return null;
    }

    private static bool SameSubnet(IPAddress address, IPAddress other, IPAddress? mask)
    {
        if (mask is null)
        {
            return false;
        }

        var a = address.GetAddressBytes();
        var b = other.GetAddressBytes();
        var m = mask.GetAddressBytes();
        for (var i = 0; i < 4; i++)
        {
            if ((a[i] & m[i]) != (b[i] & m[i]))
            {
                return false;
            }
        }

        return true;
    }
}
