/*
 * Transport protocol for a network port, TCP or UDP, numbered 0 and 1.
 */
namespace Peldedex.Core.Configuration;

public enum NetworkProtocol
{
    Tcp = 0,
    Udp = 1
}
