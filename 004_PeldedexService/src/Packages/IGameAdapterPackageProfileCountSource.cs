namespace Peldedex.Service.Packages;

using System.Diagnostics.CodeAnalysis;

/// <summary>Provides durable, read-only provider ownership counts. Live consumers fail closed if the catalogue or schema is unavailable.</summary>
internal interface IGameAdapterPackageProfileCountSource
{
    /// <summary>
    /// Read-only counts keyed by package id; removal gating depends on them.
    /// </summary>
    Task<IReadOnlyDictionary<string, int>> GetCountsByPackageIdAsync(CancellationToken cancellationToken);
}
