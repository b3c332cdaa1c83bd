/*
 * Declares the version-two adapter repository contracts: an endpoint, a size-capped download,
 * per-package profile counts, activation validation, publisher trust resolution and system file
 * trust, plus enums for prerequisite and probe states.
 */
using System.Security.Cryptography;
using Peldedex.Core.Packages;

namespace Peldedex.Service;

internal interface IGameAdapterRepositoryV2Endpoint
{
    Uri CatalogUri { get; }
}

internal interface IGameAdapterRepositoryV2Downloader
{
    Task<byte[]> DownloadAsync(Uri uri, int maximumBytes, CancellationToken cancellationToken);
}

internal interface IGameAdapterPackageProfileCountSource
{
    /// <summary>
    /// The counts are keyed by package id string.
    /// </summary>
    Task<IReadOnlyDictionary<string, int>> GetCountsByPackageIdAsync(CancellationToken cancellationToken);
}

internal interface IGameAdapterPackageV2ActivationValidator
{
    /// <summary>
    /// Returns void, so it cannot report a rejection through a return value.
    /// </summary>
    void ValidateForActivation(VerifiedGameAdapterPackageV2 package);
}

internal interface IGameAdapterPackageV2TrustResolver
{
    IGameAdapterPackageV2Trust Resolve(string publisherId);
}

internal interface IGameAdapterV2SystemFileTrustVerifier
{
    GameAdapterV2SystemFileTrust Verify(string exactFilePath);
}

internal enum GameAdapterV2PrerequisiteState
{
    Available = 0,
    Unavailable = 1,
    Untrusted = 2,
    InvalidDefinition = 3,
}

internal enum GameAdapterV2ProbeReadinessState
{
    /// <summary>
    /// Unavailable is zero in both probe enums, so each defaults to Unavailable.
    /// </summary>
    Unavailable = 0,
    Unconfirmed = 1,
    Ready = 2,
    Failure = 3,
}

internal enum GameAdapterV2ProbeObservationState
{
    Unavailable = 0,
    NotMatched = 1,
    Matched = 2,
}
