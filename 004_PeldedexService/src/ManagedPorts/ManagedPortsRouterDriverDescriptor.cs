using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

// Describes one supported router driver: its identifier, display name, how it
// authenticates, and an optional short name used as its label.
internal sealed record ManagedPortsRouterDriverDescriptor(
    string Id,
    string DisplayName,
    string AuthenticationDescription,
    string? ShortName = null)
{
    /// <summary>
    /// Falls back only when ShortName is null. An empty ShortName is used as it stands.
    /// </summary>
    public string Label => this.ShortName ?? this.DisplayName;
}
