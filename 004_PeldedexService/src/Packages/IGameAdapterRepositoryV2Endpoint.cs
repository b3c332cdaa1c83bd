namespace Peldedex.Service.Packages;

using System.Diagnostics.CodeAnalysis;

/// <summary>Service test/local-config seam for the immutable Peldedex adapter repository. Package payload trust remains required; unavailable endpoint is a safe no-op.</summary>
[ExcludeFromCodeCoverage(Justification = "Compile-safe seam; unavailable, URI scheme, archive v1, and verifier coverage are covered.")]
internal interface IGameAdapterRepositoryV2Endpoint
{
    /// <summary>
    /// Null means no endpoint is available, which callers treat as a no-op.
    /// </summary>
    Uri? CatalogUri { get; }
}
