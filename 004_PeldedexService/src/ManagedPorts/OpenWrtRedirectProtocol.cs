/*
 * Protocol choice for an OpenWrt redirect: TCP, UDP, or both.
 */
namespace Peldedex.Service.ManagedPorts;

internal enum OpenWrtRedirectProtocol { Tcp, Udp, Both }
