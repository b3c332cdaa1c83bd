/*
 * Downloads a signed game distribution over HTTPS and streams it into a caller's stream. The
 * source URL shape, the exact byte length, the media type, the absence of content encoding and of
 * partial content are all checked before any byte is written. A GitHub release download may take
 * one redirect, and only to GitHub's release file hosts. The default handler turns off automatic
 * redirects, proxies, cookies and decompression. It resolves hostnames itself and connects only
 * when every resolved address is public. HttpsZipStagedPayload ties a staging directory to the
 * signed file inventory and, on disposal, either cleans it or leaves it for recovery.
 */
using System.Diagnostics.CodeAnalysis;
using Peldedex.Core.Packages;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Service.Packages;

/// <summary>
/// DownloadRawAsync has a default body that throws, so an implementation that provides only
/// DownloadAsync refuses raw objects.
/// </summary>
internal interface IHttpsZipArchiveDownloader
{
    Task DownloadAsync(
        Uri source,
        Stream destination,
        long expectedLength,
        Func<long, long, CancellationToken, Task>? progress,
        CancellationToken cancellationToken
    );

    /// <summary>
    /// A pinned raw HTTPS object: no ZIP Accept, only opaque binary media
    /// types, and its bytes are written as transferred. Transports that do
    /// not support it refuse.
    /// </summary>
    Task DownloadRawAsync(
        Uri source,
        Stream destination,
        long expectedLength,
        Func<long, long, CancellationToken, Task>? progress,
        CancellationToken cancellationToken
    ) => throw new NotSupportedException("This transport does not support pinned raw HTTPS objects.");
}

internal sealed class HttpsZipArchiveDownloader : IHttpsZipArchiveDownloader, IDisposable
{
    /// <summary>
    /// The client timeout is infinite because DownloadCoreAsync applies its own ten-minute
    /// deadline, linked with the caller's token.
    /// </summary>
    private readonly HttpClient _client;
    /// <summary>
    /// Only a response from GitHubReleaseHost may redirect. The asset and object hosts are the only
    /// targets that redirect may go to.
    /// </summary>
    internal const string GitHubReleaseHost = "github.com";
    internal const string GitHubReleaseAssetHost = "release-assets.githubusercontent.com";
    internal const string GitHubReleaseObjectHost = "objects.githubusercontent.com";

    internal HttpsZipArchiveDownloader()
        : this(CreateHandler()) { }

    /// <summary>
    /// The client takes ownership of the given handler and disposes it together with itself.
    /// </summary>
    internal HttpsZipArchiveDownloader(HttpMessageHandler handler)
    {
        _client = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    public Task DownloadAsync(
        Uri source,
        Stream destination,
        long expectedLength,
        Func<long, long, CancellationToken, Task>? progress,
        CancellationToken cancellationToken
    ) => DownloadCoreAsync(
        source,
        destination,
        expectedLength,
        progress,
        cancellationToken,
        raw: false
    );

    public Task DownloadRawAsync(
        Uri source,
        Stream destination,
        long expectedLength,
        Func<long, long, CancellationToken, Task>? progress,
        CancellationToken cancellationToken
    ) => DownloadCoreAsync(
        source,
        destination,
        expectedLength,
        progress,
        cancellationToken,
        raw: true
    );

    private async Task DownloadCoreAsync(
        Uri source,
        Stream destination,
        long expectedLength,
        Func<long, long, CancellationToken, Task>? progress,
        CancellationToken cancellationToken,
        bool raw
    )
    {
        // Rejects IP-literal hosts, any port other than 443, credentials, a query or a fragment.
        // The length must lie between 1 byte and 512 MiB (536,870,912 bytes), so 0 or 600 MiB
        // throws before any request is sent.
        if (
            !source.IsAbsoluteUri
            || source.Scheme != Uri.UriSchemeHttps
            || source.Port != 443
            || source.HostNameType != UriHostNameType.Dns
            || source.UserInfo.Length != 0
            || source.Query.Length != 0
            || source.Fragment.Length != 0
            || expectedLength is < 1 or > 512L * 1024 * 1024
        )
        {
            throw new InvalidDataException("The verified distribution download identity is invalid.");
        }

        using CancellationTokenSource deadline = new(TimeSpan.FromMinutes(10));
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            deadline.Token
        );
        // Raw and the official zip path differ ONLY in what the sender is
        // asked for and in what it must honestly answer: opaque binary media
        // types instead of 'application/zip'. Everything else — the pinned
        // origins, the byte-exact length, no compression, and the un-
        // decompressed written-through stream — is the same.
        string accept = raw
            ? "application/octet-stream, application/java-archive, application/x-java-archive"
            : "application/zip";
        // Only the headers are awaited, so the body is not buffered before the checks below.
        HttpResponseMessage response = await SendAsync(source, accept, linked.Token)
            .ConfigureAwait(false);
        Uri finalUri = source;
        // A redirect from any other source, or any other status, is not followed and fails the
        // status check below.
        if (IsGitHubReleaseDownload(source)
            && response.StatusCode is
                System.Net.HttpStatusCode.Moved or System.Net.HttpStatusCode.Redirect or
                    System.Net.HttpStatusCode.TemporaryRedirect or
                    System.Net.HttpStatusCode.PermanentRedirect)
        {
            Uri? location = response.Headers.Location;
            // The redirect response is disposed before the second request, so only one response is
            // held at a time.
            response.Dispose();
            // The single redirect hop is checked against the release file
            // hosts before it is followed.
            if (location is null
                || !location.IsAbsoluteUri
                || !IsGitHubReleaseAsset(location))
            {
                throw new InvalidDataException(
                    "A GitHub release download redirected somewhere other than GitHub's release file host."
                );
            }

            finalUri = location;
            // If this second response redirects again, it is not followed and fails the OK check,
            // so at most one hop is taken.
            response = await SendAsync(finalUri, accept, linked.Token).ConfigureAwait(false);
        }

        using HttpResponseMessage answer = response;
        // The request URI must match the URI actually requested. A missing Content-Length counts
        // as a mismatch. Any content encoding or Content-Range is refused, because the bytes must
        // be the whole object as signed.
        if (answer.StatusCode != System.Net.HttpStatusCode.OK
            || answer.RequestMessage?.RequestUri?.AbsoluteUri != finalUri.AbsoluteUri
            || (answer.Content.Headers.ContentLength != expectedLength)
            || answer.Content.Headers.ContentEncoding.Count != 0
            || answer.Content.Headers.ContentRange is not null
            // Raw accepts only opaque binary media types, the zip path a ZIP
            // or an octet stream. Anything else is refused.
            || (raw
                ? (answer.Content.Headers.ContentType?.MediaType
                    is not ("application/octet-stream") and not
                    "application/java-archive" and not
                    "application/x-java-archive")
                : (answer.Content.Headers.ContentType?.MediaType
                    is not ("application/zip" or "application/octet-stream"))))
        {
            throw new InvalidDataException(
                "The distribution response identity, status, type or exact byte length was not accepted. Redirects are forbidden."
            );
        }

        await using Stream input = await answer.Content.ReadAsStreamAsync(linked.Token)
            .ConfigureAwait(false);
        // A 64 KiB buffer, reused across reads.
        byte[] buffer = new byte[64 * 1024];
        long total = 0, reported = 0;
        while (true)
        {
            int count = await input.ReadAsync(buffer.AsMemory(), linked.Token).ConfigureAwait(false);
            if (count == 0)
            {
                break;
            }

            total += count;
            // The overrun is checked before the write, so the destination never receives more than
            // expectedLength bytes.
            if (total > expectedLength)
            {
                throw new InvalidDataException("The distribution response exceeded its signed byte length.");
            }

            await destination.WriteAsync(buffer.AsMemory(0, count), linked.Token).ConfigureAwait(false);
            // Progress fires after at least 256 KiB more, and once at completion. If each read
            // returns 64 KiB of a 600 KiB file, reports come at 256 KiB, 512 KiB and 600 KiB.
            if (progress is not null && (total - reported >= 256L * 1024 || total == expectedLength))
            {
                reported = total;
                await progress(total, expectedLength, linked.Token).ConfigureAwait(false);
            }
        }

        // A stream that ends short throws after the bytes already received have been written, so
        // the caller must discard the destination.
        if (total != expectedLength)
        {
            throw new InvalidDataException("The distribution response was incomplete.");
        }
    }

    /// <summary>
    /// Sends one GET with the given Accept header. Whether a redirect is followed is decided by
    /// DownloadCoreAsync, since the default handler does not follow them.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        Uri uri,
        string accept,
        CancellationToken token
    )
    {
        using HttpRequestMessage request = new(HttpMethod.Get, uri);
        request.Headers.Accept.ParseAdd(accept);
        return await _client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            token
        ).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches /owner/repo/releases/download/tag/file: the split gives seven segments, the first
    /// empty and each other one 1 to 100 characters long. For example,
    /// "/a/b/releases/download/v1/x.zip" passes, but an added path segment or an empty segment
    /// fails.
    /// </summary>
    internal static bool IsGitHubReleaseDownload(Uri source)
    {
        if (source.Scheme != Uri.UriSchemeHttps
            || source.Port != 443
            || source.Host != GitHubReleaseHost
            || source.UserInfo.Length != 0
            || source.Query.Length != 0
            || source.Fragment.Length != 0)
        {
            return false;
        }

        string[] segments = source.AbsolutePath.Split('/');
        return segments.Length == 7
            && segments[0].Length == 0
            && segments[3] == "releases"
            && segments[4] == "download"
            && segments.Skip(1).All(
                segment => segment.Length is >= 1 and <= 100
            );
    }

    /// <summary>
    /// Unlike the source check, a query string is allowed on the redirect target. The whole URI is
    /// capped at 4096 characters.
    /// </summary>
    internal static bool IsGitHubReleaseAsset(Uri location) =>
        location.Scheme == Uri.UriSchemeHttps
        && location.Port == 443
        && location.UserInfo.Length == 0
        && location.Fragment.Length == 0
        && location.HostNameType == UriHostNameType.Dns
        && location.Host is GitHubReleaseAssetHost or GitHubReleaseObjectHost
        && location.AbsoluteUri.Length <= 4096;

    /// <summary>
    /// With no proxy, the address checked in ConnectPublicAsync is the peer actually connected to.
    /// Automatic redirects and decompression are off so that DownloadCoreAsync sees the raw status
    /// and bytes.
    /// </summary>
    private static SocketsHttpHandler CreateHandler() => new()
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = System.Net.DecompressionMethods.None,
        UseCookies = false,
        UseProxy = false,
        ConnectTimeout = TimeSpan.FromSeconds(30),
        ConnectCallback = (context, token) => ConnectPublicAsync(
            context.DnsEndPoint.Host,
            context.DnsEndPoint.Port,
            (host, cancellation) => System.Net.Dns.GetHostAddressesAsync(
                host,
                cancellation
            ),
            ConnectSocketAsync,
            token
        ),
    };

    /// <summary>
    /// Resolution and connection are passed in as delegates. The port must be 443. Resolution must
    /// return between 1 and 32 addresses, all of them public. Distinct addresses are tried in
    /// order, moving on only after a SocketException; any other exception ends the attempt.
    /// </summary>
    internal static async ValueTask<Stream> ConnectPublicAsync(
        string host,
        int port,
        Func<string, CancellationToken, Task<System.Net.IPAddress[]>> resolve,
        Func<
            System.Net.IPEndPoint,
            CancellationToken,
            ValueTask<Stream>
        > connect,
        CancellationToken token
    )
    {
        if (port != 443)
        {
            throw new HttpRequestException(
                "The distribution connection port is not approved."
            );
        }

        System.Net.IPAddress[] addresses = await resolve(host, token).ConfigureAwait(false);
        // A single non-public address fails the whole host rather than being skipped.
        if (addresses.Length is 0 or > 32
            || addresses.Any(address => !IsPublicAddress(address)))
        {
            throw new HttpRequestException(
                "The distribution hostname did not resolve exclusively to bounded public addresses."
            );
        }

        foreach (System.Net.IPAddress address in addresses.Distinct())
        {
            token.ThrowIfCancellationRequested();
            try
            {
                return await connect(new System.Net.IPEndPoint(address, port), token)
                    .ConfigureAwait(false);
            }
            catch (System.Net.Sockets.SocketException)
            {
                // The next already-validated address is tried by direct IP.
            }
        }

        throw new HttpRequestException(
            "No approved public distribution address was reachable."
        );
    }

    /// <summary>
    /// Address families other than IPv4 and IPv6, and any scoped IPv6 address, are refused.
    /// </summary>
    internal static bool IsPublicAddress(System.Net.IPAddress address)
    {
        // No IsIPv4MappedToIPv6 loophole - a value accepted for an 'IPv4' part
        // must be an ordinary unscoped public IPv4 value AS IS.
        if (address.IsIPv4MappedToIPv6)
        {
            return false;
        }

        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            // The core's own strict public IPv4 rule decides, on the address
            // as the guard receives it.
            return RemotePortalConfigurationValidator.TryParsePublicIpv4(
                address.ToString(),
                out _
            );
        }

        if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6
            || address.ScopeId != 0)
        {
            return false;
        }

        byte[] bytes = address.GetAddressBytes();
        // Global unicast only (2000::/3), minus the 2001::/23 protocol block,
        // documentation, 6to4 and 3ffe::/15.
        return (bytes[0] & 0xE0) == 0x20
            && !(
                (bytes[0] == 0x20 && bytes[1] == 0x01 && (bytes[2] & 0xFE) == 0)
                || (bytes[0] == 0x20 && bytes[1] == 0x01 && bytes[2] == 0x0D && bytes[3] == 0xB8)
                || (bytes[0] == 0x20 && bytes[1] == 0x02)
                || (bytes[0] == 0x3F && (bytes[1] is 0xFE or 0xFF))
            );
    }

    /// <summary>
    /// The returned NetworkStream owns the socket. On a failed connect the socket is disposed and
    /// the exception rethrown, so ConnectPublicAsync can try the next address.
    /// </summary>
    private static async ValueTask<Stream> ConnectSocketAsync(
        System.Net.IPEndPoint endpoint,
        CancellationToken token
    )
    {
        System.Net.Sockets.Socket socket = new(
            endpoint.AddressFamily,
            System.Net.Sockets.SocketType.Stream,
            System.Net.Sockets.ProtocolType.Tcp
        );
        try
        {
            await socket.ConnectAsync(endpoint, token).ConfigureAwait(false);
            return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    public void Dispose() => _client.Dispose();
}

internal sealed record HttpsZipStagingProgress(
    HttpsZipStagingPhase Phase,
    long CompletedBytes,
    long TotalBytes
);

/// <summary>
/// Holds a staging directory that was checked against the signed inventory. DisposeAsync deletes
/// the directory unless recovery has claimed it.
/// </summary>
[SuppressMessage(
    "Maintainability",
    "CA1001:Types that own disposable fields should be disposable",
    Justification = "DisposeAsync below centrally retires the owned stage."
)]
internal sealed class HttpsZipStagedPayload : IAsyncDisposable
{
    private readonly HttpsZipStageOwnership _ownership;
    /// <summary>
    /// When set, DisposeAsync leaves the stage in place for recovery.
    /// </summary>
    private bool _recoveryOwnsStage;

    internal HttpsZipStagedPayload(
        HttpsZipStageOwnership ownership,
        string packageId,
        GameAdapterHttpsZipDistributionDefinition zip,
        IReadOnlyList<GameAdapterHttpsZipFileDefinition> files,
        string packageUnsignedEnvelopeSha256,
        string packageArchiveSha256
    )
    {
        // The stage may only carry exactly the signed distribution's
        // inventory; any other list is refused.
        if (!GameAdapterHttpsZipInventory.Matches(zip, files))
        {
            throw new InvalidDataException(
                "The staged file list is not the exact signed distribution inventory."
            );
        }

        // Fields are set only after the inventory match, so a refused list throws before anything
        // is assigned.
        _ownership = ownership;
        Files = files;
        PackageUnsignedEnvelopeSha256 = packageUnsignedEnvelopeSha256;
        PackageArchiveSha256 = packageArchiveSha256;
        PackageId = packageId;
        ArchiveVersion = zip.Version;
        ArchiveSha256 = zip.ArchiveSha256;
        // For example, three files of 10, 20 and 30 bytes give 60.
        InstalledBytes = files.Sum(static file => file.Length);
        FileCount = files.Count;
    }

    internal IReadOnlyList<GameAdapterHttpsZipFileDefinition> Files { get; }

    internal string StagingDirectory => _ownership.Root;

    internal string PayloadDirectory => Path.Combine(_ownership.Root, "payload");

    internal string PackageId { get; }

    internal string ArchiveVersion { get; }

    internal string ArchiveSha256 { get; }

    internal string PackageUnsignedEnvelopeSha256 { get; }

    internal string PackageArchiveSha256 { get; }

    internal long InstalledBytes { get; }

    internal int FileCount { get; }

    internal bool CleanupRetained { get; private set; }

    /// <summary>
    /// Checks the payload on disk against the same signed Files list the constructor accepted.
    /// </summary>
    internal Task VerifyAsync(CancellationToken token) =>
        _ownership.VerifyPayloadAsync(Files, token);

    /// <summary>
    /// The last call to RetainForRecovery or ReleaseRecoveryRetention before DisposeAsync decides
    /// whether the stage is kept.
    /// </summary>
    internal void RetainForRecovery() => _recoveryOwnsStage = true;

    internal void ReleaseRecoveryRetention() => _recoveryOwnsStage = false;

    public ValueTask DisposeAsync()
    {
        // When the stage is retained, TryClean is not called at all. CleanupRetained is true when
        // the stage was retained or when cleaning failed, so callers can tell whether the
        // directory may still be on disk.
        CleanupRetained =
            _recoveryOwnsStage
            || !_ownership.TryClean();
        return ValueTask.CompletedTask;
    }
}
