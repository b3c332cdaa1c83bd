/*
 * Keeps the signed game package catalog that the Gallery lists, verified on disk and refreshed
 * from an online endpoint. Every public operation takes the same one-slot gate, so cache reads,
 * refreshes and applies never overlap and _pending changes only under the gate. RefreshAsync
 * downloads and verifies a candidate, then either activates it, reports it as unchanged, or holds
 * it as a pending update keyed by a hash token. ApplyPendingAsync writes those held bytes once the
 * caller returns that token. Failures fall back to the cached snapshot, which is marked stale.
 */
using System.Security.Cryptography;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service.Updates;

namespace Peldedex.Service;

/// <summary>
/// The signed descriptive game catalog: the verified copy on disk is what the Gallery lists. A
/// refresh downloads the catalog again; the first verified catalog becomes active at once, and a
/// newer one is held as a pending update that is applied only with its exact update token. An
/// older sequence than the active one, a catalog outside this version's window, or one that fails
/// verification never replaces the active copy.
/// </summary>
internal sealed class OnlineGamePackageCatalog : IOnlineGamePackageCatalog
{
    /// <summary>
    /// 64 KiB caps both the download and the cache file that ReadCache will accept.
    /// </summary>
    internal const int MaximumCatalogBytes = 64 * 1024;
    private readonly IGamePackageCatalogEndpoint _endpoint;
    private readonly IGamePackageCatalogTrust _trust;
    private readonly IGamePackageCatalogDownloader _downloader;
    private readonly Version _currentVersion;
    private readonly string _cachePath;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The held update lives only in this instance; each refresh either replaces it or clears it.
    /// </summary>
    private Pending? _pending;

    public OnlineGamePackageCatalog(
        PeldedexPaths paths,
        IGamePackageCatalogEndpoint endpoint,
        IGamePackageCatalogTrust trust,
        IGamePackageCatalogDownloader downloader,
        ICurrentPeldedexVersion currentVersion)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _endpoint = endpoint;
        _trust = trust;
        _downloader = downloader;
        _currentVersion = currentVersion.Version;
        // The active catalog is always this one file under the data directory's State folder.
        _cachePath = Path.Combine(paths.DataDirectory, "State", "game-package-catalog.signed.json");
    }

    public string SourceUri => _endpoint.DisplayUri;

    public async Task<OnlineGamePackageCatalogSnapshot> GetCachedAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // GetCachedAsync never downloads; with no usable cache it returns an Unavailable
            // snapshot.
            return ReadCache(out _) ?? OnlineGamePackageCatalogSnapshot.Unavailable(
                "No verified game package catalog is on this PC yet. Refresh to download it.");
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<OnlineGamePackageCatalogSnapshot> RefreshAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The cached snapshot and the parsed active catalog come from one read, so the
            // sequence checks compare with exactly what is shown.
            var cached = ReadCache(out var active);
            SignedGamePackageCatalog candidate;
            byte[] content;
            try
            {
                // A misconfigured endpoint throws inside this try, so it is reported like a failed
                // download.
                if (_endpoint.ValidationFailure is not null || _endpoint.CatalogUri is null)
                    throw new InvalidOperationException(_endpoint.ValidationFailure ?? "The game package catalog endpoint is not configured.");
                content = await _downloader.DownloadAsync(_endpoint.CatalogUri, MaximumCatalogBytes, cancellationToken).ConfigureAwait(false);
                candidate = SignedGamePackageCatalogCodec.Read(content, _trust);
                if (!SignedGamePackageCatalogCodec.IsCompatible(candidate, _currentVersion))
                    throw new InvalidDataException("The online game package catalog does not support this Peldedex version.");
                if (active is not null && candidate.Sequence < active.Sequence)
                    throw new InvalidDataException("The online game package catalog is older than the verified copy on this PC.");
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _pending = null;
                var message = "The game package catalog could not be checked: " + exception.Message;
                return (cached ?? OnlineGamePackageCatalogSnapshot.Unavailable(message)) with
                {
                    IsStaleCache = cached is not null,
                    RepositoryCheckSucceeded = false,
                    RepositoryStatusMessage = message,
                };
            }

            var verifiedAtUtc = DateTimeOffset.UtcNow;
            if (active is null)
            {
                // Nothing is active yet, so the first verified catalog becomes the active one.
                WriteCache(content);
                _pending = null;
                return Snapshot(candidate, GamePackageCatalogSourceKind.Online, verifiedAtUtc) with
                {
                    RepositoryCheckSucceeded = true,
                    RepositoryStatusMessage = "The signed game package catalog was verified.",
                };
            }

            // An equal sequence writes nothing; the cached packages are shown as confirmed online
            // now.
            if (candidate.Sequence == active.Sequence)
            {
                _pending = null;
                return cached! with
                {
                    SourceKind = GamePackageCatalogSourceKind.Online,
                    VerifiedAtUtc = verifiedAtUtc,
                    RepositoryCheckSucceeded = true,
                    RepositoryStatusMessage = "The signed game package catalog is up to date.",
                };
            }

            // The token is the lowercase hex SHA-256 of the downloaded bytes, so it names exactly
            // those bytes; a later refresh replaces or clears it.
            var token = Convert.ToHexStringLower(SHA256.HashData(content));
            _pending = new Pending(token, content);
            // The active packages stay as they are, and the candidate comes alongside for the
            // caller to compare.
            return cached! with
            {
                RepositoryCheckSucceeded = true,
                CandidatePackages = candidate.Packages,
                CandidateSequence = candidate.Sequence,
                ExpectedUpdateToken = token,
                RepositoryStatusMessage = "A newer signed game package catalog is available.",
            };
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<OnlineGamePackageCatalogSnapshot> ApplyPendingAsync(string expectedUpdateToken, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedUpdateToken);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var pending = _pending;
            // A token from an older refresh, or an apply after a failed refresh cleared the held
            // update, is refused with Ordinal comparison.
            if (pending is null || !string.Equals(pending.Token, expectedUpdateToken, StringComparison.Ordinal))
                throw new InvalidOperationException("The checked game package catalog update is no longer current. Refresh and try again.");
            // Verified again before it replaces the active copy, so only the exact checked bytes
            // are ever written.
            var catalog = SignedGamePackageCatalogCodec.Read(pending.Content, _trust);
            WriteCache(pending.Content);
            // The held update is cleared after the write, so the same token cannot be applied
            // twice.
            _pending = null;
            return Snapshot(catalog, GamePackageCatalogSourceKind.Online, DateTimeOffset.UtcNow) with
            {
                RepositoryCheckSucceeded = true,
                RepositoryStatusMessage = "The signed game package catalog update was applied.",
            };
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The verified copy on disk, or null when there is none, it fails verification, or it does
    /// not support this version.
    /// </summary>
    private OnlineGamePackageCatalogSnapshot? ReadCache(out SignedGamePackageCatalog? catalog)
    {
        catalog = null;
        try
        {
            var info = new FileInfo(_cachePath);
            // A missing file, one over the size cap, or a reparse point is treated as no cache and
            // is never read.
            if (!info.Exists || info.Length > MaximumCatalogBytes || (info.Attributes & FileAttributes.ReparsePoint) != 0)
                return null;
            var read = SignedGamePackageCatalogCodec.Read(File.ReadAllBytes(_cachePath), _trust);
            if (!SignedGamePackageCatalogCodec.IsCompatible(read, _currentVersion))
                return null;
            catalog = read;
            // The file's last write time serves as its verification time.
            return Snapshot(read, GamePackageCatalogSourceKind.VerifiedCache, info.LastWriteTimeUtc);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// The bytes are written in full to a .tmp file beside the cache first and only then moved over
    /// the cache path.
    /// </summary>
    private void WriteCache(byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
        var temporary = _cachePath + ".tmp";
        File.WriteAllBytes(temporary, content);
        File.Move(temporary, _cachePath, overwrite: true);
    }

    /// <summary>
    /// Snapshots built here are always verified and never stale; callers override fields with
    /// `with` where needed.
    /// </summary>
    private static OnlineGamePackageCatalogSnapshot Snapshot(SignedGamePackageCatalog catalog,
        GamePackageCatalogSourceKind source, DateTimeOffset verifiedAtUtc) =>
        new(catalog.Packages, source, IsVerified: true, catalog.Sequence, catalog.PublishedAtUtc, verifiedAtUtc,
            IsStaleCache: false, StatusMessage: $"Signed game package catalog {catalog.Sequence} is verified.");

    private sealed record Pending(string Token, byte[] Content);
}
