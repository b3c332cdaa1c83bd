/*
 * Names which of two OPNsense DHCP services applies: Dnsmasq or Kea.
 */
namespace Peldedex.Service.ManagedPorts;

internal enum OpnSenseDhcpService { Dnsmasq, Kea }
