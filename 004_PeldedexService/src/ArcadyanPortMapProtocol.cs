/*
 * Lists the transport choices for a port mapping: TCP, UDP, or both.
 */
namespace Peldedex.Service;

internal enum ArcadyanPortMapProtocol {
    Tcp = 0,
    Udp = 1,
    Both = 2,
}
