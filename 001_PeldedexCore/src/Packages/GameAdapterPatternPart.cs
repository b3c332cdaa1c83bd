/*
 * Immutable record pairing a pattern-part kind with a required string value.
 */
namespace Peldedex.Core.Packages;

public sealed record GameAdapterPatternPart
{
    public GameAdapterPatternPartKind Kind { get; init; }

    public required string Value { get; init; }
}
