/*
 * Downloads signed distribution objects over HTTPS and holds the resulting staged tree. The
 * downloader accepts only a bare https URL on port 443 with a DNS host. It connects only when
 * every resolved address passes the public-address check, refuses redirects and encodings, and
 * streams exactly the expected byte count into the caller's stream with throttled progress
 * callbacks. The staged payload wraps a stage ownership object and verifies the payload against
 * the installed-file inventory. On disposal it cleans the stage, or leaves it when recovery has
 * claimed it or cleaning fails.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using Peldedex.Core.Packages;

namespace Peldedex.Service;

/// <summary>
/// DownloadRawAsync has a default body that throws NotSupportedException, so an implementation
/// supports raw objects only if it overrides it.
/// </summary>
internal interface IHttpsZipArchiveDownloader
{
    /// <summary>
    /// Transfers one exact archive object. Implementations must reject redirects.
    /// </summary>
    Task DownloadAsync(
        Uri source,
        Stream destination,
        long expectedLength,
        Func<long, long, CancellationToken, Task>? progress,
        CancellationToken cancellationToken
    );

    /// <summary>Transfers one exact raw leaf object.</summary>
    Task DownloadRawAsync(
        Uri source,
        Stream destination,
        long expectedLength,
        Func<long, long, CancellationToken, Task>? progress,
        CancellationToken cancellationToken
    ) => throw new NotSupportedException(
        "This transport does not support pinned raw HTTPS objects."
    );
}

internal sealed class HttpsZipArchiveDownloader : IHttpsZipArchiveDownloader, IDisposable
{
    private readonly HttpClient _client;

    internal HttpsZipArchiveDownloader()
        : this(CreateHandler())
    {
    }

    internal HttpsZipArchiveDownloader(HttpMessageHandler handler)
    {
        // The client owns and disposes the handler. Its own timeout is disabled because each
        // download applies a ten-minute deadline through a linked token instead.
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
    ) => DownloadCoreAsync(source, destination, expectedLength, progress, cancellationToken, false);

    public Task DownloadRawAsync(
        Uri source,
        Stream destination,
        long expectedLength,
        Func<long, long, CancellationToken, Task>? progress,
        CancellationToken cancellationToken
    ) => DownloadCoreAsync(source, destination, expectedLength, progress, cancellationToken, true);

    private async Task DownloadCoreAsync(
        Uri source,
        Stream destination,
        long expectedLength,
        Func<long, long, CancellationToken, Task>? progress,
        CancellationToken cancellationToken,
        bool raw
    )
    {
        // Uri.Port reports 443 for https URLs without an explicit port, so those pass. The length
        // must be 1 to 536,870,912 bytes (512 MiB), and zero or negative lengths are rejected
        // before any request is sent.
        if (!source.IsAbsoluteUri
            || source.Scheme != Uri.UriSchemeHttps
            || source.Port != 443
            || source.HostNameType != UriHostNameType.Dns
            || source.UserInfo.Length != 0
            || source.Query.Length != 0
            || source.Fragment.Length != 0
            || expectedLength is < 1 or > 512L * 1024 * 1024)
            throw new InvalidDataException(
                "The verified distribution download identity is invalid."
            );
        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            deadline.Token
        );
        using var request = new HttpRequestMessage(HttpMethod.Get, source);
        request.Headers.Accept.ParseAdd(
            raw
                ? "application/octet-stream, application/java-archive, application/x-java-archive"
                : "application/zip"
        );
        using HttpResponseMessage response = await _client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            linked.Token
        ).ConfigureAwait(false);
        // Comparing the final request URI with the source catches any redirect. Content-Length
        // must match exactly, and any Content-Encoding or Content-Range is refused because
        // decompression is off and an encoded or partial body would not match the signed length.
        // Archive mode also accepts application/octet-stream, although its Accept header asked
        // only for application/zip.
        if (response.StatusCode != HttpStatusCode.OK
            || response.RequestMessage?.RequestUri?.AbsoluteUri != source.AbsoluteUri
            || response.Content.Headers.ContentLength != expectedLength
            || response.Content.Headers.ContentEncoding.Count != 0
            || response.Content.Headers.ContentRange is not null
            || (raw
                ? response.Content.Headers.ContentType?.MediaType
                is not ("application/octet-stream" or "application/java-archive"
                    or "application/x-java-archive")
                : response.Content.Headers.ContentType?.MediaType
                is not ("application/zip" or "application/octet-stream")))
            throw new InvalidDataException(
                "The distribution response identity, status, type or exact byte length was not accepted. Redirects are forbidden."
            );
        await using Stream input = await response.Content.ReadAsStreamAsync(linked.Token)
            .ConfigureAwait(false);
        byte[] buffer = new byte[64 * 1024];
        long total = 0;
        long reported = 0;
        while (true)
        {
            int read = await input.ReadAsync(buffer, linked.Token).ConfigureAwait(false);
            if (read == 0)
                break;
            total += read;
            // The total is checked before writing, so the chunk that would overflow is never
            // written, though earlier chunks already are.
            if (total > expectedLength)
                throw new InvalidDataException(
                    "The distribution response exceeded its signed byte length."
                );
            await destination.WriteAsync(buffer.AsMemory(0, read), linked.Token).ConfigureAwait(false);
            // Progress fires after every 256 KiB of new data and at completion. For example, with
            // 64 KiB reads and a 300 KiB object it fires at 256 KiB and again at 300 KiB.
            if (progress is not null && (total - reported >= 256L * 1024 || total == expectedLength))
            {
                reported = total;
                await progress(total, expectedLength, linked.Token).ConfigureAwait(false);
            }
        }
        // An early end of stream throws here. Nothing rewinds or truncates the destination, so it
        // may hold a partial body.
        if (total != expectedLength)
            throw new InvalidDataException("The distribution response was incomplete.");
    }

    /// <summary>
    /// Every connection goes through ConnectPublicAsync with live DNS and a plain TCP socket. With
    /// the proxy disabled, the callback's endpoint is the download host itself.
    /// </summary>
    private static SocketsHttpHandler CreateHandler() => new()
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None,
        UseCookies = false,
        UseProxy = false,
        ConnectTimeout = TimeSpan.FromSeconds(30),
        ConnectCallback = static (context, token) => ConnectPublicAsync(
            context.DnsEndPoint.Host,
            context.DnsEndPoint.Port,
            static (host, cancellation) => Dns.GetHostAddressesAsync(host, cancellation),
            ConnectSocketAsync,
            token
        ),
    };

    /// <summary>
    /// The resolver and connector are parameters, so the address policy can be exercised without
    /// real DNS or sockets.
    /// </summary>
    internal static async ValueTask<Stream> ConnectPublicAsync(
        string host,
        int port,
        Func<string, CancellationToken, Task<IPAddress[]>> resolve,
        Func<IPEndPoint, CancellationToken, ValueTask<Stream>> connect,
        CancellationToken token
    )
    {
        if (port != 443)
            throw new HttpRequestException(
                "The distribution connection port is not approved."
            );
        IPAddress[] addresses = await resolve(host, token).ConfigureAwait(false);
        // All resolved addresses must pass, not just the one used, and at most 32 are accepted. A
        // single non-public address in the answer rejects the host.
        if (addresses.Length is 0 or > 32
            || addresses.Any(address => !IsPublicAddress(address)))
            throw new HttpRequestException(
                "The distribution hostname did not resolve exclusively to bounded public addresses."
            );
        // Duplicates are removed and addresses are tried in resolver order. A SocketException
        // moves on to the next address, while cancellation and other errors propagate.
        foreach (IPAddress address in addresses.Distinct())
        {
            token.ThrowIfCancellationRequested();
            try
            {
                return await connect(new IPEndPoint(address, port), token).ConfigureAwait(false);
            }
            catch (SocketException)
            {
            }
        }
        throw new HttpRequestException(
            "No approved public distribution address was reachable."
        );
    }

    internal static bool IsPublicAddress(IPAddress address)
    {
        // IPv4-mapped IPv6 addresses are refused outright rather than judged by their embedded
        // IPv4 value. Plain IPv4 goes through the portal validator using its string form.
        if (address.IsIPv4MappedToIPv6)
            return false;
        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            return Peldedex.Core.RemotePortal.RemotePortalConfigurationValidator
                .TryParsePublicIpv4(address.ToString(), out _);
        // Non-IP families and scoped IPv6 addresses with a nonzero ScopeId are refused.
        if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6
            || address.ScopeId != 0)
            return false;
        byte[] bytes = address.GetAddressBytes();
        // The first three bits must be 001 (2000::/3), and then 2001::/23, 2001:db8::/32,
        // 2002::/16 and 3ffe::/15 are excluded. For example, 2a00::1 passes since 0x2a & 0xE0 =
        // 0x20, while fe80::1 fails that first test.
        return (bytes[0] & 0b1110_0000) == 0b0010_0000
            && !(bytes[0] == 0x20 && bytes[1] == 0x01 && (bytes[2] & 0b1111_1110) == 0)
            && !(bytes[0] == 0x20 && bytes[1] == 0x01 && bytes[2] == 0x0d && bytes[3] == 0xb8)
            && !(bytes[0] == 0x20 && bytes[1] == 0x02)
            && !(bytes[0] == 0x3f && bytes[1] is >= 0xfe and <= 0xff);
    }

    private static async ValueTask<Stream> ConnectSocketAsync(
        IPEndPoint endpoint,
        CancellationToken token
    )
    {
        var socket = new System.Net.Sockets.Socket(
            endpoint.AddressFamily,
            System.Net.Sockets.SocketType.Stream,
            System.Net.Sockets.ProtocolType.Tcp
        );
        try
        {
            await socket.ConnectAsync(endpoint, token).ConfigureAwait(false);
            // The returned stream owns the socket. If connecting fails, the socket is disposed
            // here so it does not leak.
            return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Disposing the client also disposes the handler it was given.
    /// </summary>
    public void Dispose() => _client.Dispose();
}

internal sealed record HttpsZipStagingProgress(
    HttpsZipStagingPhase Phase,
    long CompletedBytes,
    long TotalBytes
);

/// <summary>
/// Owns a verified HTTPS ZIP tree until Core commits it or the service creates
/// an explicit recovery record. Disposal only removes tracked service-owned stage.
/// </summary>
internal sealed class HttpsZipStagedPayload : IAsyncDisposable
{
    private readonly HttpsZipStageOwnership _ownership;
    private readonly GameAdapterHttpsZipDistributionDefinition _distribution;
    /// <summary>
    /// When set, disposal leaves the stage on disk for a recovery record to own.
    /// </summary>
    private bool _recoveryOwnsStage;

    internal HttpsZipStagedPayload(
        HttpsZipStageOwnership ownership,
        string packageId,
        GameAdapterHttpsZipDistributionDefinition zip,
        string packageUnsignedEnvelopeSha256,
        string packageArchiveSha256
    )
    {
        _ownership = ownership;
        _distribution = zip;
        PackageUnsignedEnvelopeSha256 = packageUnsignedEnvelopeSha256;
        PackageArchiveSha256 = packageArchiveSha256;
        PackageId = packageId;
        ArchiveVersion = zip.Version;
        ArchiveSha256 = zip.ArchiveSha256;
        IReadOnlyList<GameAdapterHttpsZipFileDefinition> files =
            GameAdapterHttpsZipInventory.GetInstalledFiles(zip);
        // InstalledBytes and FileCount are computed once from the distribution's installed-file
        // inventory, not from what is on disk.
        InstalledBytes = files.Sum(static file => file.Length);
        FileCount = files.Count;
    }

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
    /// Verification reloads the installed-file inventory and checks the staged payload against it
    /// through the ownership object.
    /// </summary>
    internal Task VerifyAsync(CancellationToken token) => _ownership.VerifyPayloadAsync(
        GameAdapterHttpsZipInventory.GetInstalledFiles(_distribution),
        token
    );

    /// <summary>
    /// Releasing retention before disposal makes disposal try to clean the stage again.
    /// </summary>
    internal void RetainForRecovery() => _recoveryOwnsStage = true;
    internal void ReleaseRecoveryRetention() => _recoveryOwnsStage = false;

    public ValueTask DisposeAsync()
    {
        // When recovery owns the stage, the short-circuit skips TryClean entirely. Otherwise a
        // failed clean sets CleanupRetained. Either way, disposal completes synchronously.
        CleanupRetained = _recoveryOwnsStage || !_ownership.TryClean();
        return ValueTask.CompletedTask;
    }
}
