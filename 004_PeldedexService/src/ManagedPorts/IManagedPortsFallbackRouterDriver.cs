namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// A protocol driver (UPnP IGD, NAT-PMP/PCP) that answers for any router: it is tried after the
/// router families and stands back whenever a family driver answers.
/// </summary>
internal interface IManagedPortsFallbackRouterDriver
{
}
