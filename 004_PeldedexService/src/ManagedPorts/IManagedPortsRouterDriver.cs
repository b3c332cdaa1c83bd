using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// This enum is not [Flags]. Both is 2 in its own right, and Tcp | Udp equals Udp.
/// </summary>
internal enum ArcadyanPortMapProtocol
{
    Tcp,
    Udp,
    Both
}

internal interface IManagedPortsRouterDriver
{
    ManagedPortsRouterDriverDescriptor Descriptor { get; }

    /// <summary>
    /// A driver may only report evidence derived from volatile configuration it has read in
    /// this call. Mutation machinery is deliberately absent from this first interface.
    /// </summary>
    Task<ManagedPortsRouterDetection> DetectAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken);
}
