/*
 * Pairs a requirement kind and request with a required Match string map; ArrayPath is the only
 * optional member and may be null.
 */
namespace Peldedex.Core.ManagedPorts;

public sealed record RouterPackageRequirement
{
    public required RouterPackageRequirementKind Kind { get; init; }
    public required RouterPackageRequest Request { get; init; }
    public string? ArrayPath { get; init; }
    public required IReadOnlyDictionary<string, string> Match { get; init; }
}
