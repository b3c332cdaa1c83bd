/*
 * Selects PCP or NAT-PMP as the gateway port-mapping protocol.
 */
namespace Peldedex.Service.ManagedPorts;

internal enum PortMappingProtocolKind { Pcp, NatPmp }
