/*
 * Immutable record of output capture settings; every member is required, so an initializer must
 * set all five.
 */
namespace Peldedex.Core.Packages;

public sealed record GameAdapterOutputCaptureDefinition
{
    public required string RelativePath { get; init; }
    public required GameAdapterOutputEncoding Encoding { get; init; }
    public required int MaximumFileBytes { get; init; }
    public required int RetainedFileCount { get; init; }
    public required int MaximumLineCharacters { get; init; }
}
