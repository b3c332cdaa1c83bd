/*
 * Holds one saved snapshot of an accepted catalog: its source URI and signing key ID, the accepted
 * catalog and packages, and its verification time.
 */
using Peldedex.Core.Packages;

namespace Peldedex.Service;

internal sealed record GameAdapterRepositoryV2HighWaterState
{
    /// <summary>
    /// The record itself never checks SchemaVersion or Role against these constants.
    /// </summary>
    internal const int CurrentSchemaVersion = 1;
    internal const string ExpectedRole = "game-adapter-repository-v2-high-water";

    public int SchemaVersion { get; init; }
    public required string Role { get; init; }
    public required string CatalogUri { get; init; }
    public required string CatalogSigningKeyId { get; init; }
    public required GameAdapterCatalogV2Acceptance Catalog { get; init; }
    public required IReadOnlyList<GameAdapterPackageV2Acceptance> Packages { get; init; }
    public DateTimeOffset VerifiedAtUtc { get; init; }
}
