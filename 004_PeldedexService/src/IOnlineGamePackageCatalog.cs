/*
 * Declares an online package catalog that returns snapshots from the cache, from a refresh, or
 * after applying a pending update; the last of these takes an expected update token.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Packages;

namespace Peldedex.Service;

internal interface IOnlineGamePackageCatalog
{
    string SourceUri { get; }
    Task<OnlineGamePackageCatalogSnapshot> GetCachedAsync(CancellationToken cancellationToken);
    Task<OnlineGamePackageCatalogSnapshot> RefreshAsync(CancellationToken cancellationToken);
    Task<OnlineGamePackageCatalogSnapshot> ApplyPendingAsync(string expectedUpdateToken, CancellationToken cancellationToken);
}
