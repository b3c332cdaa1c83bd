/*
 * Declares the catalog endpoint, signature trust and size-capped downloader contracts for the game
 * package catalog.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Packages;

namespace Peldedex.Service;

internal interface IGamePackageCatalogEndpoint
{
    Uri CatalogUri { get; }
    string DisplayUri { get; }
    /// <summary>
    /// This is a nullable string, so callers must allow for null.
    /// </summary>
    string? ValidationFailure { get; }
}

internal interface IGamePackageCatalogTrust
{
    string SigningKeyId { get; }
    bool Verify(ReadOnlySpan<byte> content, ReadOnlySpan<byte> signature);
}

internal interface IGamePackageCatalogDownloader
{
    Task<byte[]> DownloadAsync(Uri uri, int maximumBytes, CancellationToken cancellationToken);
}
