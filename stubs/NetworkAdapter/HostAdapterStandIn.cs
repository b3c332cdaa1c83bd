// Stand-in for the IP helper's adapter facts on this machine (Linux). HostNetworkAdapterResolver
// reads whether the adapter takes its address by DHCP, which .NET cannot tell here (it throws
// PlatformNotSupportedException). The stand-in describes the same adapter as NetworkInterface
// reports it, the one that reaches the given router (its gateway or subnet) or with none given the
// one with a default gateway, and leaves DHCP off and its server empty. The start used here hands
// it in as the wake adapter reader and as ManagedPortsCoordinator's host adapter probe.
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Peldedex.Core.ManagedPorts;
using Peldedex.Service.RemotePortal;

namespace Peldedex.Stubs;

internal sealed class HostAdapterStandIn : IWakeAdapterReader
{
    public (string Name, string Description, string HardwareAddress, bool IsWireless)? Read() =>
        Describe(null) is { } adapter ? (adapter.Name, adapter.Description, adapter.HardwareAddress, adapter.IsWireless) : null;

    internal static ManagedPortsHostAdapter? Describe(string? routerAddress)
    {
        IPAddress? router = IPAddress.TryParse(routerAddress, out var parsed) && parsed.AddressFamily == AddressFamily.InterNetwork
            ? parsed
            : null;
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up ||
                adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;
            var properties = adapter.GetIPProperties();
            var gateways = properties.GatewayAddresses.Select(gateway => gateway.Address)
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork).ToArray();
            foreach (var unicast in properties.UnicastAddresses.Where(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork))
            {
                if (router is null ? gateways.Length == 0 : !gateways.Contains(router) && !SameSubnet(unicast.Address, router, unicast.IPv4Mask))
                    continue;
                return new ManagedPortsHostAdapter(
                    adapter.Name,
                    adapter.Description,
                    ManagedPortsHardwareAddress.Normalize(adapter.GetPhysicalAddress().ToString()) ?? string.Empty,
                    unicast.Address.ToString(),
                    IsDhcp: false,
                    DhcpServerIpv4: string.Empty,
                    adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);
            }
        }

        return null;
    }

    private static bool SameSubnet(IPAddress address, IPAddress other, IPAddress? mask) =>
        mask is not null && (Bits(address) & Bits(mask)) == (Bits(other) & Bits(mask));

    private static uint Bits(IPAddress address) => BitConverter.ToUInt32(address.GetAddressBytes());
}
