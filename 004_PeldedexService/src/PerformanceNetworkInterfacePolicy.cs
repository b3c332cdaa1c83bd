/*
 * Decides whether a network interface should count toward the Performance network counter. The
 * first overload reads the live interface's status, type, name, description, unicast addresses and
 * gateway addresses. It passes them to a second overload that works only on plain values, so it
 * can be called without a real adapter. An interface qualifies only if it is up, is an Ethernet or
 * 802.11 type, has no excluded marker in its name or description, and has at least one usable
 * unicast address and one usable gateway.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Peldedex.Service;

/// <summary>Classifies network interfaces for the Performance network counter.</summary>
/// <remarks>
/// The contract is a conservative, explicit allowlist (physical LAN families with
/// both configured up-status and a usable routing identity) rather than a broad blocklist
/// over <see cref="AddressFamily.Unknown"/>.
/// </remarks>
internal static class PerformanceNetworkInterfacePolicy
{
    internal static bool IsEligible(NetworkInterface networkInterface)
    {
        ArgumentNullException.ThrowIfNull(networkInterface);

        var properties = networkInterface.GetIPProperties();
        return IsEligible(
            networkInterface.OperationalStatus,
            networkInterface.NetworkInterfaceType,
            networkInterface.Name,
            networkInterface.Description,
            properties.UnicastAddresses.Select(address => address.Address),
            properties.GatewayAddresses.Select(gateway => gateway.Address));
    }

    /// <summary>
    /// Checks run cheapest first: status and type, then identity markers, then the address scans.
    /// Any failed check returns false at once.
    /// </summary>
    internal static bool IsEligible(
        OperationalStatus operationalStatus,
        NetworkInterfaceType interfaceType,
        string name,
        string description,
        IEnumerable<IPAddress> unicastAddresses,
        IEnumerable<IPAddress> gatewayAddresses)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(description);
        ArgumentNullException.ThrowIfNull(unicastAddresses);
        ArgumentNullException.ThrowIfNull(gatewayAddresses);

        if (operationalStatus != OperationalStatus.Up || !IsPhysicalLanType(interfaceType))
        {
            return false;
        }

        // The newline separator keeps a marker from matching across the join. For example, a name
        // ending "tun" followed by a description starting "nel" does not form "tunnel".
        var identity = name + "\n" + description;
        if (ExcludedIdentityMarkers.Any(marker =>
                identity.Contains(marker, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // Both sequences stop at their first match. If either is empty the result is false, so an
        // adapter with no gateway is never counted.
        return unicastAddresses.Any(IsUsableUnicastAddress)
            && gatewayAddresses.Any(IsUsableGatewayAddress);
    }

    private static bool IsPhysicalLanType(NetworkInterfaceType interfaceType) => interfaceType switch
    {
        NetworkInterfaceType.Ethernet
            or NetworkInterfaceType.Ethernet3Megabit
            or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.FastEthernetFx
            or NetworkInterfaceType.Wireless80211
            or NetworkInterfaceType.GigabitEthernet => true,
        _ => false,
    };

    private static bool IsUsableUnicastAddress(IPAddress address)
    {
        if (!IsUsableAddress(address))
        {
            return false;
        }

        // Only unicast addresses reject IPv6 link-local (fe80::/10). Gateways skip this check, so
        // a link-local IPv6 gateway still qualifies.
        return address.AddressFamily != AddressFamily.InterNetworkV6
            || !address.IsIPv6LinkLocal;
    }

    private static bool IsUsableGatewayAddress(IPAddress address) =>
        IsUsableAddress(address);

    private static bool IsUsableAddress(IPAddress address)
    {
        // A null entry in either address sequence throws instead of being skipped.
        ArgumentNullException.ThrowIfNull(address);
        if (IPAddress.IsLoopback(address))
        {
            return false;
        }

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = address.GetAddressBytes();
            return !address.Equals(IPAddress.Any)
                && !address.Equals(IPAddress.None)
                && !address.Equals(IPAddress.Broadcast)
                && bytes[0] != 0
                && !(bytes[0] == 169 && bytes[1] == 254)
                && bytes[0] < 224;
        }

        // Any family other than IPv4 or IPv6 is rejected here.
        return address.AddressFamily == AddressFamily.InterNetworkV6
            && !address.Equals(IPAddress.IPv6Any)
            && !address.Equals(IPAddress.IPv6None)
            && !address.IsIPv6Multicast;
    }

    /// <summary>
    /// Markers match as case-insensitive substrings. Broad ones such as "filter", "qos" or
    /// "miniport" also exclude any adapter whose description merely contains those words.
    /// </summary>
    private static readonly string[] ExcludedIdentityMarkers =
    [
        "virtual", "hyper-v", "vethernet", "vmware", "virtualbox", "host-only",
        "npcap", "loopback", "tunnel", "miniport", "pseudo", "kernel debug",
        "debug network", "qos", "wfp", "filter", "teredo", "isatap", "6to4",
        "wireguard", "tap-windows", "tun adapter", "vpn", "multiplexor",
        "network bridge", "wi-fi direct", "wifi direct", "bluetooth",
        "container", "docker", "wsl",
    ];
}
