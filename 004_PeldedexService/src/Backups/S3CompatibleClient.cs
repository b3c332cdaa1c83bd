/*
 * Makes path-style requests to an S3-compatible store and signs each one with AWS Signature
 * Version 4. Every public method builds its request through SendAsync. SendAsync forms the
 * canonical path, query and sorted headers, derives the signing key from the secret and the day,
 * and sends with only the headers read. A success is returned to the caller, who must dispose it.
 * Any other status throws S3Exception with the status and, except for HEAD, the XML error code.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Peldedex.Service.Backups;

/// <summary>
/// The offsite S3 client: path-style requests to the configured endpoint and bucket, signed with
/// AWS Signature Version 4. Only what the S3 target calls: HEAD, PUT of a file, GET into a stream,
/// DELETE and a prefix listing. Object metadata travels as x-amz-meta-* headers.
/// </summary>
internal sealed class S3CompatibleClient
{
    private const string MetadataPrefix = "x-amz-meta-";
    /// <summary>
    /// Sent as the payload hash on every request that carries no body: HEAD, GET, DELETE and
    /// listing.
    /// </summary>
    private const string EmptyPayloadSha256 = "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855";
    private readonly HttpClient _http;
    private readonly OffsiteS3Credentials _credentials;
    private readonly Uri _endpoint;
    private readonly string _region;
    private readonly string _bucket;

    public S3CompatibleClient(HttpClient http, OffsiteS3Credentials credentials, string endpoint, string region, string bucket)
    {
        _http = http;
        _credentials = credentials;
        // The trailing slash is made uniform so that the endpoint's path can be trimmed and
        // prefixed the same way each time.
        _endpoint = new Uri(endpoint.TrimEnd('/') + "/");
        _region = region;
        _bucket = bucket;
    }

    public async Task<S3ObjectInfo> HeadAsync(string key, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Head, key, null, null, EmptyPayloadSha256, null, cancellationToken).ConfigureAwait(false);
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, values) in response.Headers)
        {
            if (name.StartsWith(MetadataPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // Metadata comes back keyed by the name after "x-amz-meta-", lowercased. Repeated
                // values are joined with commas.
                metadata[name[MetadataPrefix.Length..].ToLowerInvariant()] = string.Join(",", values);
            }
        }

        // A response without a Content-Length reports size 0.
        return new S3ObjectInfo(key, response.Content.Headers.ContentLength ?? 0, metadata);
    }

    public async Task UploadFileAsync(string key, string path, string sha256, IReadOnlyDictionary<string, string> metadata, CancellationToken cancellationToken)
    {
        await using var file = File.OpenRead(path);
        var content = new StreamContent(file);
        content.Headers.ContentLength = file.Length;
        // The caller's SHA-256 is sent lowercased as x-amz-content-sha256 and signed. The store
        // compares it with the uploaded bytes, so it must be the hash of the file at path.
        using var response = await SendAsync(HttpMethod.Put, key, null, content, sha256.ToLowerInvariant(), metadata, cancellationToken).ConfigureAwait(false);
    }

    public async Task DownloadAsync(string key, Stream destination, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get, key, null, null, EmptyPayloadSha256, null, cancellationToken).ConfigureAwait(false);
        await response.Content.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(string key, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Delete, key, null, null, EmptyPayloadSha256, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Every object under the prefix, following continuation tokens (ListObjectsV2).</summary>
    public async Task<IReadOnlyList<(string Key, long Size)>> ListAsync(string prefix, CancellationToken cancellationToken)
    {
        List<(string Key, long Size)> objects = [];
        string? continuation = null;
        do
        {
            // An ordinal SortedDictionary keeps the query parameters in the byte order the
            // canonical query string needs.
            var query = new SortedDictionary<string, string>(StringComparer.Ordinal) { ["list-type"] = "2", ["prefix"] = prefix };
            if (continuation is not null)
            {
                query["continuation-token"] = continuation;
            }

            // An empty key addresses the bucket itself, which is what the listing needs.
            using var response = await SendAsync(HttpMethod.Get, "", query, null, EmptyPayloadSha256, null, cancellationToken).ConfigureAwait(false);
            var document = XDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            // The namespace is taken from the root element, so Contents, Key and Size are found
            // whether or not the answer declares one.
            var ns = document.Root!.Name.Namespace;
            objects.AddRange(document.Root.Elements(ns + "Contents").Select(entry => (
                (string)entry.Element(ns + "Key")!,
                long.Parse((string)entry.Element(ns + "Size")!, CultureInfo.InvariantCulture))));
            // The loop continues only while IsTruncated is exactly "true", passing
            // NextContinuationToken back; any other value ends it.
            continuation = (string?)document.Root.Element(ns + "IsTruncated") == "true"
                ? (string?)document.Root.Element(ns + "NextContinuationToken")
                : null;
        }
        while (continuation is not null);

        return objects;
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string key,
        SortedDictionary<string, string>? query,
        HttpContent? content,
        string payloadSha256,
        IReadOnlyDictionary<string, string>? metadata,
        CancellationToken cancellationToken)
    {
        // Each '/'-separated segment is encoded on its own so that slashes survive; bucket "bk"
        // with key "daily/a b.tar" gives "/bk/daily/a%20b.tar".
        var path = "/" + Encode(_bucket) + "/" + string.Join("/", key.Split('/').Select(Encode));
        if (key.Length == 0)
        {
            path = "/" + Encode(_bucket) + "/";
        }

        var canonicalPath = _endpoint.AbsolutePath.TrimEnd('/') + path;
        var canonicalQuery = query is null ? "" : string.Join("&", query.Select(pair => Encode(pair.Key) + "=" + Encode(pair.Value)));
        var now = DateTimeOffset.UtcNow;
        var amzDate = now.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        // The first eight characters are the yyyyMMdd day, which the scope and the signing key
        // both use.
        var day = amzDate[..8];

        var headers = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["host"] = _endpoint.IsDefaultPort ? _endpoint.Host : _endpoint.Host + ":" + _endpoint.Port,
            ["x-amz-content-sha256"] = payloadSha256,
            ["x-amz-date"] = amzDate,
        };
        foreach (var (name, value) in metadata ?? new Dictionary<string, string>())
        {
            // Metadata names are lowercased and values trimmed before signing, and the same values
            // are then sent, so the signature and the headers agree.
            headers[MetadataPrefix + name.ToLowerInvariant()] = value.Trim();
        }

        // The headers are already sorted and lowercase, so joining the keys gives SignedHeaders in
        // canonical order, for example "host;x-amz-content-sha256;x-amz-date".
        var signedHeaders = string.Join(";", headers.Keys);
        var canonicalRequest = string.Join("\n",
            method.Method, canonicalPath, canonicalQuery,
            string.Concat(headers.Select(pair => pair.Key + ":" + pair.Value + "\n")),
            signedHeaders, payloadSha256);
        var scope = $"{day}/{_region}/s3/aws4_request";
        var stringToSign = string.Join("\n", "AWS4-HMAC-SHA256", amzDate, scope, Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest))));
        var signingKey = new[] { day, _region, "s3", "aws4_request" }
            .Aggregate(Encoding.UTF8.GetBytes("AWS4" + _credentials.SecretAccessKey), (current, part) => HMACSHA256.HashData(current, Encoding.UTF8.GetBytes(part)));
        var signature = Hex(HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes(stringToSign)));

        var uri = new UriBuilder(_endpoint) { Path = canonicalPath, Query = canonicalQuery }.Uri;
        using var request = new HttpRequestMessage(method, uri) { Content = content };
        // Host is signed but not added here, because HttpClient sets it from the URI.
        foreach (var (name, value) in headers.Where(pair => pair.Key != "host"))
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }

        request.Headers.Authorization = new AuthenticationHeaderValue(
            "AWS4-HMAC-SHA256",
            $"Credential={_credentials.AccessKeyId}/{scope}, SignedHeaders={signedHeaders}, Signature={signature}");
        // The response is read only up to its headers. On success the caller owns it and reads or
        // copies the body.
        var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        using (response)
        {
            string? code = null;
            // A HEAD error has no body to parse, so its exception carries the status alone.
            if (method != HttpMethod.Head)
            {
                try
                {
                    // Code is looked up without a namespace, and a body that is not XML leaves the
                    // code null.
                    code = (string?)XDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Root?.Element("Code");
                }
                catch (System.Xml.XmlException)
                {
                }
            }

            // The message has the form "The S3 storage answered 403 (AccessDenied)." and leaves
            // out the part in parentheses when no code was found.
            throw new S3Exception($"The S3 storage answered {(int)response.StatusCode}{(code is null ? "" : " (" + code + ")")}.", response.StatusCode, code);
        }
    }

    private static string Encode(string value) => Uri.EscapeDataString(value);

    private static string Hex(byte[] bytes) => Convert.ToHexStringLower(bytes);
}
