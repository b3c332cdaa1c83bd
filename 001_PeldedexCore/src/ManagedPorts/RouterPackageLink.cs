/*
 * Immutable record of three required strings, From, List and By, each set at initialization.
 */
namespace Peldedex.Core.ManagedPorts;

public sealed record RouterPackageLink
{
    public required string From { get; init; }
    public required string List { get; init; }
    public required string By { get; init; }
}
