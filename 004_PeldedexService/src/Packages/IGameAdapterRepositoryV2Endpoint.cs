namespace Peldedex.Service.Packages;

using System.Diagnostics.CodeAnalysis;

/// <summary>Service test/local-config seam for the immutable Peldedex adapter repository. Package payload trust remains required; unavailable endpoint is a safe no-op.</summary>
internal interface IGameAdapterRepositoryV2Endpoint
{
    /// <summary>
    /// Null means no endpoint is available, which callers treat as a no-op.
    /// </summary>
    Uri? CatalogUri { get; }
}
