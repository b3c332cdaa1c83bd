using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Peldedex.Service.ManagedPorts;

internal sealed partial class DdwrtPortForwardingClient
{
    /// <summary>
    /// This PC's IPv4 default gateway: the configured router address when it is one of them, else the
    /// first gateway of an adapter that is up; null where none has one.
    /// </summary>
    internal static string? DiscoverGatewayIpv4(string? routerAddress)
    {
        var gateways = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up &&
                adapter.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .SelectMany(adapter => adapter.GetIPProperties().GatewayAddresses)
            .Select(gateway => gateway.Address)
            .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(IPAddress.Any))
            .ToArray();
        return IPAddress.TryParse(routerAddress?.Trim(), out var router) && gateways.Contains(router)
            ? router.ToString()
            : gateways.FirstOrDefault()?.ToString();
    }
}
