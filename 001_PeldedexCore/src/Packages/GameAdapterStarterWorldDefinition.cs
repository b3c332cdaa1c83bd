/*
 * Immutable record holding the one required archive path for a starter world.
 */
namespace Peldedex.Core.Packages;

public sealed record GameAdapterStarterWorldDefinition
{
    public required string ArchivePath { get; init; }
}
