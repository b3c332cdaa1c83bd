/*
 * Firewall network profiles Domain, Private and Public, numbered 0 to 2.
 */
namespace Peldedex.Core.Configuration;

public enum FirewallNetworkProfile
{
    Domain = 0,
    Private = 1,
    Public = 2
}
