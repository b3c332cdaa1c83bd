/*
 * Immutable result of a public IPv4 lookup; apart from Success, every field may be null.
 */
namespace Peldedex.Core.RemotePortal;

public sealed record PublicIpv4DiscoveryResponse
{
    public bool Success { get; init; }
    public string? Message { get; init; }
    public string? Ipv4 { get; init; }
    public string? AddressFamily { get; init; }
    public string? ObservedAddress { get; init; }
}
