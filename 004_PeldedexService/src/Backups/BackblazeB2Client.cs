/*
 * Talks to Backblaze B2's native API: list names under a prefix, upload, download by name and
 * delete one file version. Every public call first goes through AuthorizeAsync. That method
 * authorizes once, looks up the bucket's ID and caches the result in _account. Later calls use the
 * API URL, download URL and token from that cached account. Error answers from any call become a
 * BackblazeB2Exception that carries only the HTTP status and B2's error code.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Peldedex.Service.Backups;

/// <summary>
/// The offsite Backblaze B2 client over the native API (v2). The account is authorized at the
/// client's BaseAddress when it has one, else at api.backblazeb2.com; every later call goes to the
/// API and download addresses that authorization returns. Only what the B2 target calls: list file
/// names under a prefix, upload a file, download by name and delete a file version.
/// </summary>
internal sealed class BackblazeB2Client
{
    /// <summary>
    /// Only the authorize request uses this address, and only when the HttpClient has no
    /// BaseAddress; every other request goes to a URL the authorize answer returned.
    /// </summary>
    private static readonly Uri DefaultBaseAddress = new("https://api.backblazeb2.com/");
    private const string InfoHeaderPrefix = "X-Bz-Info-";
    private readonly HttpClient _http;
    private readonly OffsiteB2Credentials _credentials;
    private readonly string _bucketName;
    private readonly Uri _base;
    /// <summary>
    /// Lets only one caller at a time run the authorize and bucket lookup, so concurrent first
    /// calls make a single authorization.
    /// </summary>
    private readonly SemaphoreSlim _authorizeLock = new(1, 1);
    /// <summary>
    /// Null until authorization and the bucket lookup both succeed; after that it is never
    /// replaced, so the token is reused for the client's whole life.
    /// </summary>
    private Account? _account;

    public BackblazeB2Client(HttpClient http, OffsiteB2Credentials credentials, string bucketName)
    {
        _http = http;
        _credentials = credentials;
        _bucketName = bucketName;
        // The base is fixed here, so a BaseAddress set on the HttpClient after construction is
        // never used.
        _base = http.BaseAddress ?? DefaultBaseAddress;
    }

    public async Task<IReadOnlyList<B2FileVersion>> ListFileNamesAsync(string prefix, CancellationToken cancellationToken)
    {
        var account = await AuthorizeAsync(cancellationToken).ConfigureAwait(false);
        List<B2FileVersion> files = [];
        string? start = null;
        do
        {
            // Pages hold up to 1000 names. Every page repeats the same bucket and prefix and
            // differs only in startFileName.
            var body = new JsonObject { ["bucketId"] = account.BucketId, ["prefix"] = prefix, ["maxFileCount"] = 1000 };
            if (start is not null)
            {
                // Passes back the previous page's nextFileName unchanged so that B2 continues the
                // listing from there.
                body["startFileName"] = start;
            }

            var answer = await CallAsync(account, "b2_list_file_names", body, cancellationToken).ConfigureAwait(false);
            files.AddRange(answer["files"]!.AsArray().Select(file => ReadFile(file!)));
            // A missing or JSON-null nextFileName casts to null, and that ends the loop after the
            // last page.
            start = (string?)answer["nextFileName"];
        }
        while (start is not null);

        return files;
    }

    public async Task<B2FileVersion> UploadFileAsync(
        string fileName, string path, string sha1, IReadOnlyDictionary<string, string> fileInfo, CancellationToken cancellationToken)
    {
        var account = await AuthorizeAsync(cancellationToken).ConfigureAwait(false);
        // Each upload asks for its own upload URL. That answer's authorizationToken, not the
        // account token, authorizes the POST.
        var target = await CallAsync(account, "b2_get_upload_url", new JsonObject { ["bucketId"] = account.BucketId }, cancellationToken)
            .ConfigureAwait(false);
        await using var file = File.OpenRead(path);
        using var request = new HttpRequestMessage(HttpMethod.Post, (string)target["uploadUrl"]!)
        {
            Content = new StreamContent(file)
        };
        request.Headers.TryAddWithoutValidation("Authorization", (string)target["authorizationToken"]!);
        // The name is percent-encoded with '/' kept, so "a/b c.zip" is sent as "a/b%20c.zip".
        request.Headers.TryAddWithoutValidation("X-Bz-File-Name", EncodeName(fileName));
        // B2 checks the body against this SHA-1, so the caller's hash must be that of the file at
        // path.
        request.Headers.TryAddWithoutValidation("X-Bz-Content-Sha1", sha1);
        foreach (var (name, value) in fileInfo)
        {
            // Header names are sent as given and values are percent-encoded; ReadFile unescapes
            // the values when they come back in a file's fileInfo.
            request.Headers.TryAddWithoutValidation(InfoHeaderPrefix + name, EncodeName(value));
        }

        // B2 picks the stored content type itself when given b2/x-auto.
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("b2/x-auto");
        // The length is set from the opened file, so a file that changes size during the upload
        // will not match it.
        request.Content.Headers.ContentLength = file.Length;
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The upload answer has the same fields as a list entry, so ReadFile parses both.
        return ReadFile(await ReadAnswerAsync(response, cancellationToken).ConfigureAwait(false));
    }

    public async Task DownloadFileByNameAsync(string fileName, Stream destination, CancellationToken cancellationToken)
    {
        var account = await AuthorizeAsync(cancellationToken).ConfigureAwait(false);
        using var request = new HttpRequestMessage(
            HttpMethod.Get, $"{account.DownloadUrl.TrimEnd('/')}/file/{EncodeName(_bucketName)}/{EncodeName(fileName)}");
        request.Headers.TryAddWithoutValidation("Authorization", account.Token);
        // ResponseHeadersRead lets the body stream into destination instead of being buffered
        // first.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // This runs only for an error status, where ReadAnswerAsync always throws, so nothing
            // is copied on failure.
            await ReadAnswerAsync(response, cancellationToken).ConfigureAwait(false);
        }

        await response.Content.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteFileVersionAsync(string fileName, string fileId, CancellationToken cancellationToken)
    {
        var account = await AuthorizeAsync(cancellationToken).ConfigureAwait(false);
        await CallAsync(account, "b2_delete_file_version", new JsonObject { ["fileName"] = fileName, ["fileId"] = fileId }, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Authorizes once per client, then finds the bucket's ID by its name.</summary>
    private async Task<Account> AuthorizeAsync(CancellationToken cancellationToken)
    {
        // Fast path without the lock once the account is cached.
        if (_account is { } known)
        {
            return known;
        }

        await _authorizeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again under the lock because another caller may have finished authorizing
            // while this one waited.
            if (_account is { } again)
            {
                return again;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_base, "b2api/v2/b2_authorize_account"));
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(_credentials.KeyId + ":" + _credentials.ApplicationKey)));
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var answer = await ReadAnswerAsync(response, cancellationToken).ConfigureAwait(false);
            var account = new Account(
                (string)answer["accountId"]!,
                (string)answer["authorizationToken"]!,
                (string)answer["apiUrl"]!,
                (string)answer["downloadUrl"]!,
                string.Empty);
            var buckets = await CallAsync(
                account, "b2_list_buckets", new JsonObject { ["accountId"] = account.AccountId, ["bucketName"] = _bucketName }, cancellationToken)
                .ConfigureAwait(false);
            var bucketId = buckets["buckets"]!.AsArray()
                .Where(bucket => (string?)bucket!["bucketName"] == _bucketName)
                .Select(bucket => (string?)bucket!["bucketId"])
                .FirstOrDefault()
                ?? throw new BackblazeB2Exception(HttpStatusCode.NotFound, "bucket_not_found");
            // The account is cached only once the bucket ID is known.
            _account = account with { BucketId = bucketId };
            return _account;
        }
        finally
        {
            // Released in finally so that a failed or cancelled authorization does not block later
            // callers.
            _authorizeLock.Release();
        }
    }

    private async Task<JsonNode> CallAsync(Account account, string operation, JsonObject body, CancellationToken cancellationToken)
    {
        // Every operation is a JSON POST to the API URL; for example, "b2_list_file_names" goes to
        // "{apiUrl}/b2api/v2/b2_list_file_names".
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{account.ApiUrl.TrimEnd('/')}/b2api/v2/{operation}")
        {
            Content = JsonContent.Create(body)
        };
        // B2 takes the bare token in Authorization, with no scheme, so the header is added without
        // validation.
        request.Headers.TryAddWithoutValidation("Authorization", account.Token);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadAnswerAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The answer's JSON; an error answer throws with its status and B2 code only.</summary>
    private static async Task<JsonNode> ReadAnswerAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            // A success body that parses to JSON null is treated as having no body.
            return JsonNode.Parse(text) ?? throw new InvalidDataException("Backblaze B2 answered with no body.");
        }

        string? code = null;
        try
        {
            // The error code is read from the body's "code" field. A body that is not JSON leaves
            // it null, so the exception still carries the status.
            code = (string?)JsonNode.Parse(text)?["code"];
        }
        catch (JsonException)
        {
        }

        throw new BackblazeB2Exception(response.StatusCode, code);
    }

    /// <summary>
    /// Maps one file entry from a listing or upload answer. A missing contentSha1 becomes an empty
    /// string and a missing fileInfo an empty dictionary, and fileInfo values are unescaped.
    /// </summary>
    private static B2FileVersion ReadFile(JsonNode file) => new(
        (string)file["fileId"]!,
        (string)file["fileName"]!,
        (long)file["contentLength"]!,
        (string?)file["contentSha1"] ?? string.Empty,
        file["fileInfo"] is JsonObject info
            ? info.ToDictionary(pair => pair.Key, pair => Uri.UnescapeDataString((string?)pair.Value ?? string.Empty), StringComparer.Ordinal)
            : new Dictionary<string, string>(StringComparer.Ordinal));

    /// <summary>B2 takes names percent-encoded, with '/' left as it is.</summary>
    private static string EncodeName(string name) => Uri.EscapeDataString(name).Replace("%2F", "/", StringComparison.Ordinal);

    /// <summary>
    /// BucketId is empty only in the account used for the bucket lookup; the cached one always has
    /// it.
    /// </summary>
    private sealed record Account(string AccountId, string Token, string ApiUrl, string DownloadUrl, string BucketId);
}
