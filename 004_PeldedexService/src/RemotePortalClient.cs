/*
 * Talks to a remote portal over HTTP: it discovers this machine's public IPv4 address, posts
 * signed bridge requests and host notices, and uploads signed update packages. Each public method
 * first normalizes the configuration and validates its inputs. It then signs a timestamp, a random
 * nonce and the exact body bytes with HMAC-SHA256 and hands the request to SendJsonAsync.
 * SendJsonAsync applies a per-request deadline and rejects redirects and oversized bodies, and
 * ReadJsonAsync deserializes the bounded reply, which the caller then checks field by field before
 * returning it. Both HttpClients connect through a callback that only dials public addresses.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Power;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Serialization;

using Peldedex.Service.RemotePortal;

namespace Peldedex.Service;

/// <summary>
/// Holds two HttpClients for the life of the instance: one for signed POSTs and one for IPv4
/// discovery.
/// </summary>
internal sealed class RemotePortalClient : IRemotePortalClient, IDisposable
{
    /// <summary>
    /// Upper bound of 262,144 bytes (256 KiB) on the serialized bridge payload; PostAsync checks it
    /// after serialization and before signing.
    /// </summary>
    public const int MaximumRequestBytes = 262_144;
    /// <summary>
    /// Cap of 4,194,304 bytes. SendJsonAsync applies it to a declared Content-Length and
    /// ReadJsonAsync to the bytes actually streamed, so a missing or wrong length header cannot get
    /// past it.
    /// </summary>
    public const int MaximumResponseBytes = 4 * 1024 * 1024;
    /// <summary>
    /// With this true, the default POST handler also resolves and connects over IPv4 only, like the
    /// discovery handler.
    /// </summary>
    internal const bool DefaultBridgeIpv4Only = true;
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Ceiling for a probe's aggregate timeout in GetRequestTimeout, however many external checks
    /// the probe carries.
    /// </summary>
    internal static readonly TimeSpan MaximumProbeRequestTimeout = TimeSpan.FromSeconds(25);

    private readonly HttpClient _postClient;
    private readonly HttpClient _ipv4Client;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Returns the requested number of random bytes; each signed call asks for 16 and hex-encodes
    /// them into a 32-character lowercase nonce.
    /// </summary>
    private readonly Func<int, byte[]> _randomBytes;
    private readonly TimeSpan _requestTimeout;
    private readonly bool _ownsClients;

    public RemotePortalClient(
        HttpMessageHandler? postHandler = null,
        HttpMessageHandler? ipv4Handler = null,
        TimeProvider? timeProvider = null,
        Func<int, byte[]>? randomBytes = null,
        TimeSpan? requestTimeout = null)
    {
        // Each injected dependency falls back to a system default when it is null.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _randomBytes = randomBytes ?? RandomNumberGenerator.GetBytes;
        _requestTimeout = requestTimeout ?? RequestTimeout;
        // Only a positive budget is accepted; a zero timeout would cancel every request as soon as
        // it is sent.
        if (_requestTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(requestTimeout));
        // True only when neither handler was injected.
        _ownsClients = postHandler is null && ipv4Handler is null;
        // Each client is created with disposeHandler: true, so disposing this instance also
        // disposes an injected handler.
        _postClient = CreateClient(postHandler ?? CreateDefaultHandler(ipv4Only: DefaultBridgeIpv4Only));
        _ipv4Client = CreateClient(ipv4Handler ?? CreateDefaultHandler(ipv4Only: true));
    }

    /// <summary>
    /// Always uses the IPv4-only client, so the connection to the portal is made over IPv4 whatever
    /// the bridge setting is.
    /// </summary>
    public async Task<PublicIpv4DiscoveryResponse> DiscoverPublicIpv4Async(
        RemotePortalConfiguration configuration,
        CancellationToken cancellationToken)
    {
        var normalized = RemotePortalConfigurationValidator.NormalizeAndValidate(configuration);
        using var request = new HttpRequestMessage(HttpMethod.Get, RemotePortalConfigurationValidator.GetIpv4DiscoveryUri(normalized));
        var response = await SendJsonAsync<PublicIpv4DiscoveryResponse>(_ipv4Client, request, _requestTimeout, cancellationToken).ConfigureAwait(false);
        // An explicit false in the body fails even after a 2xx status, and a non-2xx status fails
        // whatever the body says; both surface the portal's bounded message.
        if (!response.Success || response.Value.Success is false)
            throw new InvalidOperationException(Bound(response.Value.Message, "The portal did not return a public IPv4 address."));
        // The returned text must pass the validator's public-IPv4 check, which also yields the
        // parsed address.
        if (!RemotePortalConfigurationValidator.TryParsePublicIpv4(response.Value.Ipv4, out var address))
            throw new InvalidDataException("The portal returned an invalid or non-public IPv4 discovery result.");
        // The caller gets the address re-rendered from the parsed value and the family fixed to
        // IPv4, never the portal's raw text.
        return response.Value with { Ipv4 = address.ToString(), AddressFamily = "IPv4" };
    }

    /// <summary>
    /// Sends one bridge request (ping, probe or sync) and validates the portal's reply, including
    /// the commands and capability lists it advertises.
    /// </summary>
    public async Task<RemotePortalBridgeResponse> PostAsync(
        RemotePortalConfiguration configuration,
        string apiKey,
        RemotePortalBridgeRequest payload,
        CancellationToken cancellationToken)
    {
        var normalized = RemotePortalConfigurationValidator.NormalizeAndValidate(configuration);
        ValidateApiKey(apiKey);
        ValidatePayload(payload);

        // These exact bytes are both signed and sent as the body; serializing again between the
        // two steps could produce different bytes and break the signature.
        var raw = JsonSerializer.SerializeToUtf8Bytes(payload, PeldedexJson.Options);
        if (raw.Length <= 0 || raw.Length > MaximumRequestBytes)
            throw new InvalidDataException($"The remote portal snapshot exceeds Peldedex's {MaximumRequestBytes}-byte safety budget.");
        // Whole Unix seconds formatted with the invariant culture, so the header digits never vary
        // with the service's locale.
        var timestamp = _timeProvider.GetUtcNow().ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        var nonce = Convert.ToHexString(_randomBytes(16)).ToLowerInvariant();
        // Binds timestamp, nonce and body together under the API key; see ComputeSignature for the
        // byte layout.
        var signature = ComputeSignature(timestamp, nonce, raw, apiKey);

        using var request = new HttpRequestMessage(HttpMethod.Post, RemotePortalConfigurationValidator.GetBridgeUri(normalized));
        // TryAddWithoutValidation stores the header values as given, without header parsing.
        request.Headers.TryAddWithoutValidation("X-DSM-Site", normalized.SiteId);
        request.Headers.TryAddWithoutValidation("X-DSM-Timestamp", timestamp);
        request.Headers.TryAddWithoutValidation("X-DSM-Nonce", nonce);
        request.Headers.TryAddWithoutValidation("X-DSM-Signature", signature);
        request.Content = new ByteArrayContent(raw);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
        {
            CharSet = "utf-8"
        };
        // A probe with external checks gets the longer budget from GetRequestTimeout; every other
        // request gets the configured one.
        var response = await SendJsonAsync<RemotePortalBridgeResponse>(
            _postClient,
            request,
            GetRequestTimeout(payload),
            cancellationToken).ConfigureAwait(false);
        // Checked before the content limits below, so a refused request reports the portal's own
        // message rather than a shape error.
        if (!response.Success || response.Value.Success is false)
            throw new InvalidOperationException(Bound(response.Value.Message, "Remote portal authentication or request processing failed."));
        // A reply with more than five commands fails as a whole; it is not trimmed.
        if (response.Value.Commands.Count > 5)
            throw new InvalidDataException("The remote portal returned too many commands.");
        // Ordinal comparison makes any case variant of the two echo protocol names count as an
        // unknown value.
        if (response.Value.ExternalProbeProtocols.Count > 4
            || response.Value.ExternalProbeProtocols.Any(protocol =>
                protocol is not ("peldedex-tcp-echo" or "peldedex-udp-echo"))
            // Fail closed against a noncompliant portal: a capability list may
            // contain each exact protocol at most once.
            || response.Value.ExternalProbeProtocols
                .Distinct(StringComparer.Ordinal)
                .Count() != response.Value.ExternalProbeProtocols.Count)
            throw new InvalidDataException("The remote portal returned an invalid external-probe capability list.");
        // The native-update list must be empty or hold the single known capability exactly once.
        if (response.Value.PortalCapabilities.Count > 1
            || response.Value.PortalCapabilities.Any(capability =>
                capability != "peldedex-portal-update-v1")
            || response.Value.PortalCapabilities.Distinct(StringComparer.Ordinal).Count()
                != response.Value.PortalCapabilities.Count)
            throw new InvalidDataException("The remote portal returned an invalid native-update capability list.");
        // Whether the capability is present decides which set of identity rules below applies.
        var updateCapabilityPresent = response.Value.PortalCapabilities.Contains(
            "peldedex-portal-update-v1",
            StringComparer.Ordinal);
        // With the capability, the endpoint must be exactly api/portal-update.php, the signing key
        // id 64 lowercase hex characters, and the portal version a strict major.minor.patch.
        // Without it, neither an endpoint nor a key id may be sent.
        if (updateCapabilityPresent
                ? !string.Equals(
                    response.Value.PortalUpdateEndpoint,
                    "api/portal-update.php",
                    StringComparison.Ordinal)
                    || !IsLowerHex(response.Value.PortalUpdateSigningKeyId, 64)
                    || !IsStrictVersion(response.Value.PortalVersion)
                : response.Value.PortalUpdateEndpoint is not null
                    || response.Value.PortalUpdateSigningKeyId is not null)
            throw new InvalidDataException("The remote portal returned an incomplete or incompatible native-update identity.");
        // The caller gets a copy of the reply carrying the request and response sizes, counted in
        // bytes actually sent and read.
        return response.Value with
        {
            SerializedRequestBytes = raw.Length,
            SerializedResponseBytes = response.ResponseBytes
        };
    }

    /// <summary>
    /// Uploads a package the caller has already verified. It re-checks the package's size, identity
    /// and hash, signs the full update identity with the API key, and validates the updater's reply
    /// before looking at its success flag.
    /// </summary>
    public async Task<RemotePortalUpdateInstallResponse> InstallUpdateAsync(
        RemotePortalConfiguration configuration,
        string apiKey,
        string signingKeyId,
        string targetVersion,
        string packageSha256,
        ReadOnlyMemory<byte> package,
        CancellationToken cancellationToken)
    {
        var normalized = RemotePortalConfigurationValidator.NormalizeAndValidate(configuration);
        ValidateApiKey(apiKey);
        // The package must be 1 to 2,097,152 bytes (2 MiB).
        if (package.Length <= 0 || package.Length > 2 * 1024 * 1024)
            throw new InvalidDataException("The signed Remote Portal update package is empty or exceeds the 2 MiB safety limit.");
        // Key id and hash must both be 64 lowercase hex characters; an uppercase digest fails, so
        // it must be lowercased before the call.
        if (!IsLowerHex(signingKeyId, 64) || !IsStrictVersion(targetVersion)
            || packageSha256.Length != 64
            || packageSha256.Any(character => character is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
            throw new InvalidDataException("The verified Remote Portal package identity is invalid.");
        // Hashing the bytes again catches a package that changed after verification, and
        // FixedTimeEquals takes the same time whichever character differs.
        var actualSha256 = Convert.ToHexString(SHA256.HashData(package.Span)).ToLowerInvariant();
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(actualSha256),
                Encoding.ASCII.GetBytes(packageSha256)))
            throw new InvalidDataException("The verified Remote Portal package bytes no longer match their SHA-256 identity.");

        var timestamp = _timeProvider.GetUtcNow().ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        var nonce = Convert.ToHexString(_randomBytes(16)).ToLowerInvariant();
        // Unlike a bridge request, this signature also covers site, protocol, key id, version,
        // content type and hash; see ComputeUpdateSignature.
        var signature = ComputeUpdateSignature(
            normalized.SiteId,
            timestamp,
            nonce,
            "peldedex-portal-update-v1",
            signingKeyId,
            targetVersion,
            "application/vnd.peldedex.portal-update+zip",
            packageSha256,
            package.Span,
            apiKey);
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            RemotePortalConfigurationValidator.GetPortalUpdateUri(normalized));
        request.Headers.TryAddWithoutValidation("X-DSM-Site", normalized.SiteId);
        request.Headers.TryAddWithoutValidation("X-DSM-Timestamp", timestamp);
        request.Headers.TryAddWithoutValidation("X-DSM-Nonce", nonce);
        request.Headers.TryAddWithoutValidation("X-DSM-Signature", signature);
        // These headers repeat identity fields in plain text; every one of them is also inside the
        // signature.
        request.Headers.TryAddWithoutValidation("X-Peldedex-Update-Protocol",
            "peldedex-portal-update-v1");
        request.Headers.TryAddWithoutValidation("X-Peldedex-Signing-Key-Id", signingKeyId);
        request.Headers.TryAddWithoutValidation("X-Peldedex-Target-Version", targetVersion);
        request.Headers.TryAddWithoutValidation("X-Peldedex-Package-Sha256", packageSha256);
        // ByteArrayContent needs an array, so the package memory is copied once here.
        request.Content = new ByteArrayContent(package.ToArray());
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.peldedex.portal-update+zip");
        // A fixed 45 s budget replaces the configured one. isPortalUpdate turns a non-JSON error
        // body into RemotePortalUpdateHttpFailureException carrying the status code.
        var response = await SendJsonAsync<RemotePortalUpdateInstallResponse>(
            _postClient,
            request,
            TimeSpan.FromSeconds(45),
            cancellationToken,
            isPortalUpdate: true).ConfigureAwait(false);
        var value = response.Value;
        // Protocol and field shapes are checked before success, so even a rejection must look like
        // a well-formed updater reply before its message is shown.
        if (!string.Equals(value.Protocol,
                "peldedex-portal-update-v1", StringComparison.Ordinal))
            throw new InvalidDataException("The Remote Portal updater returned an unexpected protocol identity.");
        // Optional fields may be null. When present, the message must be at most 1,000 characters
        // with no control characters, the error code an identifier of 1 to 64 characters, both
        // versions strict, and the hash 64 lowercase hex characters.
        if (!IsOptionalBoundedText(value.Message, 1000)
            || !IsOptionalBoundedIdentifier(value.ErrorCode, 64)
            || !IsOptionalStrictVersion(value.PreviousVersion)
            || !IsOptionalStrictVersion(value.InstalledVersion)
            || value.PackageSha256 is not null && !IsLowerHex(value.PackageSha256, 64))
            throw new InvalidDataException("The Remote Portal updater returned an invalid result.");
        if (!response.Success || value.Success is false)
            throw new InvalidOperationException(Bound(value.Message,
                "The Remote Portal rejected the signed update package."));
        return value;
    }

    /// <summary>
    /// Only a probe with external checks gets a longer timeout. Example: three checks of 3,000 ms
    /// give 14 s, since 9,000 + 5,000 = 14,000 ms. That is above the default 8 s, so 14 s is used.
    /// Twenty seconds of checks would cap at 25 s.
    /// </summary>
    /// <summary>Where the Portal keeps a PC's presence and its wake pairing.</summary>
    internal const string HostNoticePath = "api/presence.php";

    /// <summary>
    /// One host notice (going to sleep, wake pairing on or off, wake status), signed with the API
    /// key exactly as a bridge request is and sent to the Portal's presence endpoint.
    /// </summary>
    public async Task<RemotePortalHostNoticeResponse> PostHostNoticeAsync(
        RemotePortalConfiguration configuration,
        string apiKey,
        RemotePortalHostNotice notice,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(notice);
        var normalized = RemotePortalConfigurationValidator.NormalizeAndValidate(configuration);
        ValidateApiKey(apiKey);
        var raw = JsonSerializer.SerializeToUtf8Bytes(notice, PeldedexJson.Options);
        var timestamp = _timeProvider.GetUtcNow().ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        var nonce = Convert.ToHexString(_randomBytes(16)).ToLowerInvariant();
        // The trailing slash makes the relative path extend the portal's base path: a portal URL
        // ending in the segment dsm resolves to .../dsm/api/presence.php instead of replacing dsm.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(normalized.PortalUrl + "/", UriKind.Absolute), HostNoticePath));
        request.Headers.TryAddWithoutValidation("X-DSM-Site", normalized.SiteId);
        request.Headers.TryAddWithoutValidation("X-DSM-Timestamp", timestamp);
        request.Headers.TryAddWithoutValidation("X-DSM-Nonce", nonce);
        // Signed with the same layout as a bridge request, over the timestamp, the nonce and these
        // body bytes.
        request.Headers.TryAddWithoutValidation("X-DSM-Signature", ComputeSignature(timestamp, nonce, raw, apiKey));
        request.Content = new ByteArrayContent(raw);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        var response = await SendJsonAsync<RemotePortalHostNoticeResponse>(_postClient, request, _requestTimeout, cancellationToken).ConfigureAwait(false);
        // The body must carry Success true for the notice to count as accepted; a non-2xx status
        // fails regardless.
        if (!response.Success || !response.Value.Success)
            throw new InvalidOperationException(Bound(response.Value.Message, "The Remote Portal refused the host notice."));
        return response.Value;
    }

    /// <summary>
    /// Gives a probe room for every check's timeout plus 5 s. With the default 8 s budget, one 250
    /// ms check yields 5,250 ms, so 8 s is kept; 16 checks of 3,000 ms yield 53 s, which is cut to
    /// 25 s.
    /// </summary>
    internal TimeSpan GetRequestTimeout(RemotePortalBridgeRequest payload)
    {
        // Any other type, or a probe with a null or empty check list, keeps the configured timeout
        // unchanged.
        if (!string.Equals(payload.Type, "probe", StringComparison.Ordinal)
            || payload.ExternalChecks is not { Count: > 0 } externalChecks)
        {
            return _requestTimeout;
        }

        // The aggregate budget covers every check's timeout plus fixed room for
        // parsing and network overhead, bounded by the probe maximum.
        var expected = TimeSpan.FromMilliseconds(
            externalChecks.Sum(check => check.TimeoutMilliseconds) + 5_000L);
        if (expected < _requestTimeout)
            return _requestTimeout;
        return expected <= MaximumProbeRequestTimeout ? expected : MaximumProbeRequestTimeout;
    }

    /// <summary>
    /// After this call, any further request fails because both clients are disposed.
    /// </summary>
    public void Dispose()
    {
        _postClient.Dispose();
        _ipv4Client.Dispose();
    }

    /// <summary>
    /// Keyed with the UTF-8 bytes of the API key, over the timestamp, a line feed, the nonce and
    /// another line feed, followed by the raw body, and returned as 64 lowercase hex characters.
    /// With timestamp 1000, nonce abc and a 20-byte body, the signed buffer is 9 prefix bytes plus
    /// 20 body bytes.
    /// </summary>
    internal static string ComputeSignature(string timestamp, string nonce, ReadOnlySpan<byte> raw, string apiKey)
    {
        var prefix = Encoding.UTF8.GetBytes(timestamp + "\n" + nonce + "\n");
        var canonical = new byte[prefix.Length + raw.Length];
        prefix.CopyTo(canonical, 0);
        raw.CopyTo(canonical.AsSpan(prefix.Length));
        return Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(apiKey), canonical)).ToLowerInvariant();
    }

    /// <summary>
    /// Uses the same HMAC scheme, but the prefix is eight fields, each followed by a line feed,
    /// before the package bytes.
    /// </summary>
    internal static string ComputeUpdateSignature(
        string siteId,
        string timestamp,
        string nonce,
        string protocol,
        string signingKeyId,
        string targetVersion,
        string contentType,
        string packageSha256,
        ReadOnlySpan<byte> package,
        string apiKey)
    {
        // Closed line order binds the request to the exact signed package and
        // purpose without a JSON canonicalization dependency.
        var prefix = Encoding.UTF8.GetBytes(string.Join("\n",
            siteId, timestamp, nonce, protocol, signingKeyId, targetVersion,
            contentType, packageSha256) + "\n");
        var canonical = new byte[prefix.Length + package.Length];
        prefix.CopyTo(canonical, 0);
        package.CopyTo(canonical.AsSpan(prefix.Length));
        return Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(apiKey), canonical)).ToLowerInvariant();
    }

    /// <summary>
    /// With the client timeout infinite, SendJsonAsync's own deadline is the only one, so
    /// HttpClient cannot cancel with its own timeout alongside it. Every request also carries
    /// Cache-Control no-cache and no-store.
    /// </summary>
    private static HttpClient CreateClient(HttpMessageHandler handler) =>
        new(handler, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan,
            DefaultRequestHeaders = { CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true } }
        };

    /// <summary>
    /// Redirects, decompression, cookies and proxies are all off, and every connection goes through
    /// the public-address callback. ConnectTimeout bounds connection setup to 5 s, and the 5-minute
    /// pooled lifetime makes long-lived connections reconnect and resolve again.
    /// </summary>
    internal static SocketsHttpHandler CreateDefaultHandler(bool ipv4Only) => new()
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(5),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        UseCookies = false,
        UseProxy = false,
        ConnectCallback = ipv4Only ? ConnectIpv4Async : ConnectPublicAsync
    };

    /// <summary>
    /// Adapts the three-argument connector to the ConnectCallback signature, with IPv4-only
    /// resolution.
    /// </summary>
    private static async ValueTask<Stream> ConnectIpv4Async(
        SocketsHttpConnectionContext context,
        CancellationToken cancellationToken) =>
        await ConnectPublicAsync(context, ipv4Only: true, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Same adaptation, letting the resolver return IPv4 and IPv6 addresses.
    /// </summary>
    private static async ValueTask<Stream> ConnectPublicAsync(
        SocketsHttpConnectionContext context,
        CancellationToken cancellationToken) =>
        await ConnectPublicAsync(context, ipv4Only: false, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Resolves the host itself and tries each public address in resolver order. The first
    /// successful connect returns a NetworkStream that owns the socket, a socket error moves on to
    /// the next address, and cancellation disposes the socket and rethrows at once.
    /// </summary>
    private static async ValueTask<Stream> ConnectPublicAsync(
        SocketsHttpConnectionContext context,
        bool ipv4Only,
        CancellationToken cancellationToken)
    {
        var addresses = ipv4Only
            ? await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, AddressFamily.InterNetwork, cancellationToken).ConfigureAwait(false)
            : await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, cancellationToken).ConfigureAwait(false);
        Exception? connectionFailure = null;
        // Non-public addresses are skipped before any socket is opened, so a name resolving to
        // loopback or a private range is never connected.
        foreach (var address in addresses.Where(static candidate => IsPublicAddress(candidate)))
        {
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                await socket.ConnectAsync(new IPEndPoint(address, context.DnsEndPoint.Port), cancellationToken).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception exception) when (exception is SocketException or OperationCanceledException)
            {
                // Only the latest socket error is kept; it becomes the inner exception of the
                // final failure.
                connectionFailure = exception;
                socket.Dispose();
                if (exception is OperationCanceledException)
                    throw;
            }
        }
        // Reached when no public address was resolved or every connect failed; in the first case
        // the inner exception is null.
        throw new HttpRequestException(ipv4Only
            ? "The remote portal hostname did not resolve to a reachable public IPv4 endpoint."
            : "The remote portal hostname did not resolve to a reachable public IP endpoint.", connectionFailure);
    }

    /// <summary>
    /// An IPv6 address passes only if it is not loopback, unspecified, link-local, multicast or
    /// site-local, lies in the 2000::/3 global unicast range, and is outside the 2001:db8::/32
    /// documentation prefix.
    /// </summary>
    internal static bool IsPublicAddress(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (address.AddressFamily == AddressFamily.InterNetwork)
            return RemotePortalConfigurationValidator.TryParsePublicIpv4(address.ToString(), out _);
        if (address.AddressFamily != AddressFamily.InterNetworkV6
            || IPAddress.IsLoopback(address)
            || address.Equals(IPAddress.IPv6Any)
            || address.Equals(IPAddress.IPv6None)
            || address.IsIPv6LinkLocal
            || address.IsIPv6Multicast
            || address.IsIPv6SiteLocal)
            return false;
        var bytes = address.GetAddressBytes();
        // A first byte of 0x26 gives 0x26 & 0xE0 = 0x20 and passes; 0xFC, a unique-local prefix,
        // gives 0xE0 and fails.
        return (bytes[0] & 0xE0) == 0x20
            && (bytes[0] != 0x20 || bytes[1] != 0x01 || bytes[2] != 0x0D || bytes[3] != 0xB8);
    }

    /// <summary>
    /// Reads headers first so the body can be streamed through the size cap. It returns the HTTP
    /// success flag, the parsed body and its byte count; a non-2xx reply is still parsed, so
    /// callers can show the portal's error message.
    /// </summary>
    private static async Task<(bool Success, T Value, int ResponseBytes)> SendJsonAsync<T>(
        HttpClient client,
        HttpRequestMessage request,
        TimeSpan requestTimeout,
        CancellationToken cancellationToken,
        bool isPortalUpdate = false)
        where T : class
    {
        // The deadline has its own source so the catch below can tell a timeout from caller
        // cancellation.
        using var timeout = new CancellationTokenSource(requestTimeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        try
        {
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
            var statusCode = (int)response.StatusCode;
            // Any 3xx status is refused outright, so a redirect response is never parsed as a
            // reply.
            if (statusCode is >= 300 and <= 399)
                throw new InvalidDataException("Remote portal redirects are not permitted.");
            // A declared length over the cap fails before any body is read; a reply without one is
            // capped while reading.
            if (response.Content.Headers.ContentLength is { } contentLength && contentLength > MaximumResponseBytes)
                throw new InvalidDataException("The remote portal response is too large.");
            try
            {
                var pair = await ReadJsonAsync<T>(response, linked.Token).ConfigureAwait(false);
                return (response.IsSuccessStatusCode, pair.Value, pair.ResponseBytes);
            }
            catch (InvalidDataException) when (isPortalUpdate && !response.IsSuccessStatusCode)
            {
                // Only for updates: a non-2xx reply whose body is not usable JSON becomes a
                // status-code failure instead of a parse error.
                throw new RemotePortalUpdateHttpFailureException((int)response.StatusCode);
            }
        }
        catch (OperationCanceledException exception) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Raised only when the deadline fired and the caller had not cancelled; a caller
            // cancellation stays an OperationCanceledException.
            throw new TimeoutException("The remote portal request timed out.", exception);
        }
    }

    /// <summary>
    /// Copies the body into memory in 16 KiB reads and throws before writing a chunk that would
    /// pass the cap. For example, with 4,190,000 bytes buffered, a full 16,384-byte read would make
    /// 4,206,384, which is over 4,194,304.
    /// </summary>
    private static async Task<(T Value, int ResponseBytes)> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
        where T : class
    {
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var bounded = new MemoryStream();
        var buffer = new byte[16_384];
        while (true)
        {
            var count = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (count is 0) break;
            if (bounded.Length + count > MaximumResponseBytes)
                throw new InvalidDataException("The remote portal response is too large.");
            bounded.Write(buffer, 0, count);
        }
        // An empty body fails here, and a body that is the JSON literal null fails below, so
        // callers always receive an object.
        if (bounded.Length == 0)
            throw new InvalidDataException("The remote portal returned an empty response.");
        bounded.Position = 0;
        try
        {
            var value = await JsonSerializer.DeserializeAsync<T>(bounded, PeldedexJson.Options, cancellationToken).ConfigureAwait(false);
            if (value is null) throw new InvalidDataException("The remote portal response contains no JSON object.");
            return (value, checked((int)bounded.Length));
        }
        catch (JsonException exception)
        {
            // A JsonException is rewrapped as InvalidDataException, with only a sanitized path
            // appended.
            var location = GetSafeJsonFailureLocation(exception);
            throw new InvalidDataException("The remote portal response JSON is malformed or incompatible with this Peldedex version" + location + ".", exception);
        }
    }

    private static string GetSafeJsonFailureLocation(JsonException exception)
    {
        // Only a filtered, length-bounded JSON path is reported; byte positions
        // and line numbers are never retained.
        if (string.IsNullOrWhiteSpace(exception.Path))
            return string.Empty;
        // Keeps ASCII letters, digits and $ . _ [ ] - up to 160 characters. A path like
        // $.commands[0].type survives intact, while quotes and spaces are dropped.
        var path = new string(exception.Path
            .Where(character => char.IsAsciiLetterOrDigit(character)
                || character is '$' or '.' or '_' or '[' or ']' or '-')
            .Take(160)
            .ToArray());
        return path.Length == 0 ? string.Empty : " at " + path;
    }

    /// <summary>
    /// Rejects a bridge payload before serialization. Besides the type and count limits, every
    /// setting must pass both the display-value rule and the directory-choice rule.
    /// </summary>
    private static void ValidatePayload(RemotePortalBridgeRequest payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        if (payload.Type is not ("ping" or "probe" or "sync"))
            throw new InvalidDataException("The remote portal bridge request type is invalid.");
        if (payload.ExternalChecks is { Count: > 16 }
            || payload.ExternalChecks?.Any(check => !IsValidExternalCheck(check)) is true)
            throw new InvalidDataException("The code-trusted external check definitions are invalid.");
        if (payload.Snapshot is { Servers.Count: > 16 } or { Jobs.Count: > 20 })
            throw new InvalidDataException("The remote portal snapshot exceeds its bounded collection limits.");
        // A null display value is always accepted. Otherwise the setting must not be a password,
        // whether flagged or allowed by policy, must be an Integer input, and its value must pass
        // the safe-display check.
        if (payload.Snapshot?.Servers.Any(server => server.Settings?.Any(setting =>
            {
                if (setting.DisplayValue is null)
                    return false;
                return setting.IsPassword
                    || RemotePortalSettingPolicy.IsAllowedPassword(setting.Id)
                    || setting.InputKind != "Integer"
                    || !ServerSettingChoicePresentation.IsSafeDisplayValue(setting.DisplayValue);
            }) is true) is true)
            throw new InvalidDataException("The remote portal setting display metadata is invalid.");
        if (payload.Snapshot?.Servers.Any(server => server.Settings?.Any(setting =>
                !ValidDirectoryChoices(setting)) is true) is true)
            throw new InvalidDataException("The remote portal directory choice metadata is invalid.");
    }

    /// <summary>
    /// A setting that is not choices-only must send no choices. A choices-only one must be a
    /// non-password Text setting with up to 64 non-null choices, and SelectDirectoryChoices must
    /// keep every one of them, so no sent choice is filtered away.
    /// </summary>
    private static bool ValidDirectoryChoices(RemotePortalServerSettingSnapshot setting)
    {
        if (!setting.ChoicesOnly)
            return setting.Choices is null;
        if (setting.IsPassword || RemotePortalSettingPolicy.IsAllowedPassword(setting.Id) || setting.InputKind != "Text"
            || setting.Choices is not { Count: <= 64 } choices
            || choices.Any(choice => choice is null))
            return false;
        // Rebuilds the snapshot as a package-declared, choices-only Text setting so
        // ServerSettingChoicePresentation can judge it.
        var portalSetting = new EditableServerSetting(
            setting.Id,
            setting.DisplayName,
            setting.HelpText,
            Peldedex.Core.Packages.GamePackageSetupFieldKind.Text,
            setting.Value,
            Minimum: null,
            Maximum: null,
            CanEdit: true,
            DisabledReason: setting.DisabledReason)
        {
            ChoicesOnly = true,
            IsPackageDeclared = true,
            Choices = choices.Select(choice => new Peldedex.Core.Packages.GameAdapterSettingChoice(choice.Value, choice.Label)).ToArray()
        };
        return ServerSettingChoicePresentation.SelectDirectoryChoices(portalSetting, Array.Empty<string>())?.Count == choices.Count;
    }

    /// <summary>
    /// Checks one external check definition: shared identifier, text and numeric ranges first, then
    /// rules that differ between echo receipts and ordinary checks.
    /// </summary>
    private static bool IsValidExternalCheck(ExternalCheckDefinition check)
    {
        var echoReceipt = check.Protocol is "peldedex-tcp-echo" or "peldedex-udp-echo";
        var display = IsBoundedIdentifier(check.CheckId, minimum: 2, maximum: 96)
            && IsBoundedIdentifier(check.ServerId, minimum: 1, maximum: 64)
            && IsBoundedText(check.ServerName, maximum: 120)
            && IsBoundedText(check.DisplayName, maximum: 120)
            && IsBoundedText(check.Description, maximum: 600, allowEmpty: true)
            && check.Port is >= 1 and <= 65_535
            && check.Port is not 8080
            && check.CheckIntervalSeconds is >= 300 and <= 3_600
            && check.FailureConfirmationSeconds is >= 10 and <= 300
            && check.FailureThreshold is >= 1 and <= 5
            && check.TimeoutMilliseconds is >= 250 and <= 3_000;
        // Only four protocols are known, and a definition failing any shared range is rejected
        // before the protocol rules run.
        if (!display || check.Protocol is not ("steam-a2s-udp"
            or "tcp-connect" or "peldedex-tcp-echo" or "peldedex-udp-echo"))
            return false;

        if (echoReceipt)
        {
            // An echo receipt must carry the exact one-use identity derived from
            // its server id, transport and port, with a bounded lease and nonce.
            if (!Guid.TryParseExact(check.ServerId, "D", out var serverId) || serverId == Guid.Empty)
                return false;
            // The transport word inside the expected check id comes from the protocol: udp for the
            // UDP echo and tcp otherwise.
            var transport = check.Protocol == "peldedex-udp-echo" ? "udp" : "tcp";
            // Server id 0f8fad5b-d9cb-469f-a165-70867728950e on UDP port 27015 must give check id
            // echo-0f8fad5bd9cb469fa16570867728950e-udp-27015. A check id reserved for Steam UDP
            // readiness must also match that identity exactly, with the fixed server name, display
            // name and description.
            return string.Equals(check.CheckId, $"echo-{serverId:N}-{transport}-{check.Port}", StringComparison.Ordinal)
                && !check.Online
                && check.RequiredWhenOnline
                && check.TemporaryEndpointReady
                && check.LeaseSeconds is >= 5 and <= 30
                && check.TimeoutMilliseconds <= check.LeaseSeconds!.Value * 1_000
                && check.ChallengeNonce is { Length: 64 } nonce
                && nonce.All(value => value is (>= '0' and <= '9') or (>= 'a' and <= 'f')) is true
                && (!ConventionalSteamUdpReadiness.IsReservedIdentity(check.ServerId, check.CheckId)
                    || (ConventionalSteamUdpReadiness.IsExactIdentity(
                            check.ServerId,
                            check.CheckId,
                            check.Protocol,
                            check.Port)
                        && string.Equals(check.ServerName, "Steam UDP readiness", StringComparison.Ordinal)
                        && string.Equals(check.DisplayName, ConventionalSteamUdpReadiness.GetDisplayName(check.Port), StringComparison.Ordinal)
                        && string.Equals(check.Description, "A profile-independent, one-use Peldedex UDP readiness check for a conventional Steam port. Success proves only that the public IPv4 router path reached Peldedex on this exact port; it does not prove Steam A2S, any game protocol, or a gameplay join.", StringComparison.Ordinal)));
        }

        // The steam-a2s-udp and tcp-connect checks must carry no echo-only data: no ready
        // temporary endpoint, nonce or lease.
        return !check.TemporaryEndpointReady
            && check.ChallengeNonce is null
            && check.LeaseSeconds is null;
    }

    /// <summary>
    /// Only ASCII letters, digits, underscore and hyphen are allowed, so non-ASCII letters fail.
    /// </summary>
    private static bool IsBoundedIdentifier(string value, int minimum, int maximum) =>
        value.Length >= minimum
        && value.Length <= maximum
        && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '_' or '-');

    /// <summary>
    /// Whitespace-only text passes only with allowEmpty, and any control character, such as a
    /// newline or tab, fails.
    /// </summary>
    private static bool IsBoundedText(string value, int maximum, bool allowEmpty = false) =>
        (allowEmpty || !string.IsNullOrWhiteSpace(value))
        && value.Length <= maximum
        && !value.Any(char.IsControl);

    private static bool IsOptionalBoundedText(string? value, int maximum) =>
        value is null || IsBoundedText(value, maximum, allowEmpty: true);

    private static bool IsOptionalBoundedIdentifier(string? value, int maximum) =>
        value is null || IsBoundedIdentifier(value, 1, maximum);

    private static bool IsOptionalStrictVersion(string? value) =>
        value is null || IsStrictVersion(value);

    /// <summary>
    /// Null fails, and so does uppercase A-F.
    /// </summary>
    private static bool IsLowerHex(string? value, int exactLength) =>
        value is { Length: var length } && length == exactLength
        && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// 1.10.0 passes; 1.02.3 fails on the leading zero, 1.2 on the part count, and 1.2.3-beta on
    /// the hyphen. Nine digits per part keep each number within int range.
    /// </summary>
    private static bool IsStrictVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 32)
            return false;
        var components = value.Split('.');
        return components.Length == 3 && components.All(component =>
            component.Length is >= 1 and <= 9
            && (component.Length == 1 || component[0] != '0')
            && component.All(character => character is >= '0' and <= '9'));
    }

    private static string Bound(string? message, string fallback)
    {
        // A null or blank portal message falls back to the caller's text; any other message is
        // trimmed, then cut to 1,000 characters.
        var value = string.IsNullOrWhiteSpace(message) ? fallback : message.Trim();
        return value.Length <= 1000 ? value : value[..1000];
    }

    private static void ValidateApiKey(string apiKey)
    {
        // Besides these checks, the key's UTF-8 bytes become the HMAC key in both signature
        // methods.
        if (string.IsNullOrWhiteSpace(apiKey) || apiKey.Length > 512 || apiKey.Any(char.IsControl))
            throw new ArgumentException("A valid remote portal API key is required.", nameof(apiKey));
    }
}
