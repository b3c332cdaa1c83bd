/*
 * Direction of a firewall rule, inbound or outbound, numbered 0 and 1.
 */
namespace Peldedex.Core.Configuration;

public enum FirewallDirection
{
    Inbound = 0,
    Outbound = 1
}
