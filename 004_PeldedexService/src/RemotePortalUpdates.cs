/*
 * Provides the game-package catalog plumbing: a snapshot record that carries a package list with
 * its verification and repository status, an endpoint that validates the configured catalog URI
 * once at construction, a trust adapter that forwards signature checks to the update trust, and an
 * HTTP downloader that fetches catalog bytes under a byte cap. The endpoint exposes either a
 * validated URI or a failure message. It never exposes both.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Headers;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Service.Updates;

namespace Peldedex.Service;

/// <summary>
/// The trailing optional members default to an unchecked repository with no candidate packages,
/// sequence or update token.
/// </summary>
internal sealed record OnlineGamePackageCatalogSnapshot(
    IReadOnlyList<OnlineGamePackageDescription> Packages,
    GamePackageCatalogSourceKind SourceKind,
    bool IsVerified,
    long? Sequence,
    DateTimeOffset? PublishedAtUtc,
    DateTimeOffset? VerifiedAtUtc,
    bool IsStaleCache,
    string StatusMessage,
    bool RepositoryCheckSucceeded = false,
    IReadOnlyList<OnlineGamePackageDescription>? CandidatePackages = null,
    long? CandidateSequence = null,
    string? ExpectedUpdateToken = null,
    string RepositoryStatusMessage = "The signed package repository has not been checked yet.")
{
    /// <summary>
    /// Builds a snapshot with no packages, no verification, no sequence and no timestamps. The
    /// omitted members keep their defaults, so RepositoryCheckSucceeded is false.
    /// </summary>
    internal static OnlineGamePackageCatalogSnapshot Unavailable(string status) =>
        new(
            Array.Empty<OnlineGamePackageDescription>(),
            GamePackageCatalogSourceKind.Unavailable,
            IsVerified: false,
            Sequence: null,
            PublishedAtUtc: null,
            VerifiedAtUtc: null,
            IsStaleCache: false,
            StatusMessage: status);
}

internal sealed class ConfiguredGamePackageCatalogEndpoint : IGamePackageCatalogEndpoint
{
    public ConfiguredGamePackageCatalogEndpoint(OfficialEndpointOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var configured = options.GamePackageCatalogUri;
        // The placeholder is set first so DisplayUri is never null. On failure, CatalogUri stays
        // null and ValidationFailure holds the message. On success, ValidationFailure stays null.
        DisplayUri = "Invalid game-package catalog endpoint";
        if (!TryValidate(configured, out var uri, out var failure))
        {
            ValidationFailure = failure;
            return;
        }
        CatalogUri = uri;
        DisplayUri = uri.AbsoluteUri;
    }

    public Uri? CatalogUri { get; }
    public string DisplayUri { get; }
    public string? ValidationFailure { get; }

    internal static bool TryValidate(
        string? configured,
        [NotNullWhen(true)] out Uri? uri,
        [NotNullWhen(false)] out string? failure)
    {
        try
        {
            // A null setting is passed to the parser as an empty string. Only InvalidDataException
            // is turned into a failure result; any other exception propagates.
            uri = OfficialEndpointOptionsValidator.ParseGamePackageCatalogUri(configured ?? string.Empty);
            failure = string.Empty;
            return true;
        }
        catch (InvalidDataException)
        {
            uri = null;
            failure =
                "The configured game catalog endpoint must be a bounded canonical HTTPS URI on the default port, without credentials, escapes, query, fragment, or redirects, and with the exact filename catalog-v1.json.";
            return false;
        }
    }
}

internal sealed class EmbeddedGamePackageCatalogTrust : IGamePackageCatalogTrust
{
    private readonly IRemotePortalUpdateTrust updateTrust;

    public EmbeddedGamePackageCatalogTrust(IRemotePortalUpdateTrust updateTrust)
    {
        this.updateTrust = updateTrust;
    }

    public string SigningKeyId => updateTrust.SigningKeyId;

    /// <summary>
    /// When the update trust is not configured, this returns false without calling its Verify.
    /// </summary>
    public bool Verify(ReadOnlySpan<byte> content, ReadOnlySpan<byte> signature) =>
        updateTrust.IsConfigured && updateTrust.Verify(content, signature);
}

internal sealed class HttpGamePackageCatalogDownloader : IGamePackageCatalogDownloader, IDisposable
{
    private readonly HttpClient _client;

    public HttpGamePackageCatalogDownloader()
        : this(new HttpClientHandler { AllowAutoRedirect = false })
    {
    }

    internal HttpGamePackageCatalogDownloader(HttpMessageHandler handler)
    {
        _client = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    public async Task<byte[]> DownloadAsync(Uri uri, int maximumBytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(uri);
        if (maximumBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        }
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.CacheControl = new CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true,
            MaxAge = TimeSpan.Zero,
        };
        request.Headers.Pragma.ParseAdd("no-cache");
        // Reading only the headers first lets Content-Length be checked before any body bytes are
        // buffered.
        using var response = await _client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        // Besides requiring 200, this also rejects a response whose final request URI differs from
        // the requested one.
        if (response.StatusCode != HttpStatusCode.OK ||
            !string.Equals(
                response.RequestMessage?.RequestUri?.AbsoluteUri,
                uri.AbsoluteUri,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException($"The catalog endpoint returned HTTP {(int)response.StatusCode}; redirects are not accepted.");
        }
        // This check runs only when the header is present. A declared length of zero also fails. A
        // missing header falls through to the streaming limit.
        if (response.Content.Headers.ContentLength is { } length &&
            (length < 1 || length > maximumBytes))
        {
            throw new InvalidDataException("The catalog response exceeds its byte limit.");
        }

        await using var input = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        // The initial capacity is capped at 16 KiB. For example, a limit of 1,000,000 starts at
        // 16,384 bytes, while a limit of 4,096 starts at 4,096.
        using var output = new MemoryStream(Math.Min(maximumBytes, 16 * 1024));
        var buffer = new byte[8192];
        while (true)
        {
            var read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            // The limit is checked before writing, so the buffer never exceeds it. For example,
            // with a limit of 10,000, 8,192 bytes already held and 8,192 more read, the total is
            // 16,384, so this throws.
            if (output.Length + read > maximumBytes)
            {
                throw new InvalidDataException("The catalog response exceeds its byte limit.");
            }
            output.Write(buffer, 0, read);
        }
        // An empty body is rejected even when no Content-Length was sent.
        return output.Length > 0
            ? output.ToArray()
            : throw new InvalidDataException("The catalog endpoint returned an empty response.");
    }

    public void Dispose()
    {
        // The client was created with disposeHandler true, so this also disposes the handler.
        _client.Dispose();
    }
}
