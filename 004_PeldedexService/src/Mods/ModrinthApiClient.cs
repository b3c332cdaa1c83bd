/*
 * Talks to the Modrinth API for search, project lookup, version lookup, hash lookup and file
 * download. Every GET goes through GetJsonAsync, which resolves a relative path against the base
 * address and throws on a non-success status or a null body. ReadVersion and the small Text,
 * Strings and Side helpers turn the JSON nodes into the shared Mods records. Missing fields become
 * empty strings, zero or false, apart from date_published, which must parse.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Peldedex.Core.Mods;

namespace Peldedex.Service.Mods;

/// <summary>
/// The Modrinth API v2 over HTTP. Requests go to the client's BaseAddress when it has one, else to
/// api.modrinth.com; file downloads go to the URL each file names.
/// </summary>
internal sealed class ModrinthApiClient : IModrinthApi
{
    private static readonly Uri DefaultBaseAddress = new("https://api.modrinth.com/");
    private readonly HttpClient _http;
    private readonly Uri _base;

    public ModrinthApiClient(HttpClient http, string userAgent)
    {
        _http = http;
        _base = http.BaseAddress ?? DefaultBaseAddress;
        // Sets the header on the HttpClient passed in, which changes every later request made
        // through it. ParseAdd throws FormatException for a malformed value.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
    }

    public Task<IReadOnlyList<ModrinthSearchHit>> SearchAsync(
        string query, string gameVersion, string loader, CancellationToken cancellationToken) =>
        SearchProjectsAsync(query, gameVersion, loader, "mod", cancellationToken);

    public Task<IReadOnlyList<ModrinthSearchHit>> SearchPacksAsync(
        string query, string gameVersion, string loader, CancellationToken cancellationToken) =>
        SearchProjectsAsync(query, gameVersion, loader, "modpack", cancellationToken);

    public async Task<IReadOnlyList<ModrinthProject>> GetProjectsAsync(
        IReadOnlyCollection<string> ids, CancellationToken cancellationToken)
    {
        // An empty id set returns at once without a request.
        if (ids.Count == 0)
        {
            return [];
        }

        // The ids travel as one escaped JSON array. For example, a and b give
        // ids=%5B%22a%22%2C%22b%22%5D.
        var array = await GetJsonAsync<JsonArray>(
            "v2/projects?ids=" + Uri.EscapeDataString(JsonSerializer.Serialize(ids)), cancellationToken).ConfigureAwait(false);
        return [.. array.Select(node => new ModrinthProject(
            Text(node, "id"), Text(node, "slug"), Text(node, "title"), Text(node, "description"),
            Side(node, "client_side"), Side(node, "server_side")))];
    }

    public async Task<IReadOnlyList<ModrinthVersion>> GetProjectVersionsAsync(
        string projectId, string gameVersion, string loader, CancellationToken cancellationToken)
    {
        // Loader and game version are each sent as a one-element JSON array. For example, fabric
        // becomes loaders=%5B%22fabric%22%5D.
        var path = "v2/project/" + Uri.EscapeDataString(projectId) + "/version" +
            "?loaders=" + Uri.EscapeDataString(JsonSerializer.Serialize(new[] { loader })) +
            "&game_versions=" + Uri.EscapeDataString(JsonSerializer.Serialize(new[] { gameVersion }));
        var array = await GetJsonAsync<JsonArray>(path, cancellationToken).ConfigureAwait(false);
        return [.. array.Select(ReadVersion)];
    }

    public async Task<ModrinthVersion> GetVersionAsync(string versionId, CancellationToken cancellationToken) =>
        ReadVersion(await GetJsonAsync<JsonObject>("v2/version/" + Uri.EscapeDataString(versionId), cancellationToken)
            .ConfigureAwait(false));

    public async Task<IReadOnlyDictionary<string, ModrinthVersion>> LookupHashesAsync(
        IReadOnlyCollection<string> sha512, CancellationToken cancellationToken)
    {
        if (sha512.Count == 0)
        {
            return new Dictionary<string, ModrinthVersion>();
        }

        // The answer is an object keyed by hash. Values that are not objects are skipped, and
        // hashes Modrinth does not know are missing from the dictionary.
        using var response = await _http.PostAsJsonAsync(
            new Uri(_base, "v2/version_files"),
            new { hashes = sha512, algorithm = "sha512" },
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<JsonObject>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("Modrinth answered the hash lookup with nothing.");
        return body.Where(pair => pair.Value is JsonObject)
            .ToDictionary(pair => pair.Key, pair => ReadVersion(pair.Value), StringComparer.Ordinal);
    }

    public async Task<Stream> OpenDownloadAsync(ModrinthFile file, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead leaves the body unread, so the response must stay open while the
        // returned stream is used. On success it is not disposed here, and the caller's stream
        // holds it. The URL is the file's own absolute address, not the base address.
        var response = await _http.GetAsync(new Uri(file.Url), HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Disposed before throwing because no stream will be handed out to keep it alive. The
            // status code can still be read afterwards.
            response.Dispose();
            throw new HttpRequestException($"Modrinth refused the download of {file.FileName} ({(int)response.StatusCode}).");
        }

        return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<ModrinthSearchHit>> SearchProjectsAsync(
        string query, string gameVersion, string loader, string projectType, CancellationToken cancellationToken)
    {
        // Three one-entry groups, serialized for a mod search as
        // [["project_type:mod"],["categories:fabric"],["versions:1.20.1"]]. At most 50 hits come
        // back.
        string[][] facets =
        [
            ["project_type:" + projectType],
            ["categories:" + loader],
            ["versions:" + gameVersion],
        ];
        var path = "v2/search?limit=50&query=" + Uri.EscapeDataString(query) +
            "&facets=" + Uri.EscapeDataString(JsonSerializer.Serialize(facets));
        var body = await GetJsonAsync<JsonObject>(path, cancellationToken).ConfigureAwait(false);
        // A reply without a hits array gives an empty list, and a hit without downloads counts
        // zero.
        return [.. (body["hits"] as JsonArray ?? []).Select(node => new ModrinthSearchHit(
            Text(node, "project_id"), Text(node, "slug"), Text(node, "title"), Text(node, "description"),
            Side(node, "client_side"), Side(node, "server_side"),
            node?["downloads"]?.GetValue<long>() ?? 0))];
    }

    private async Task<T> GetJsonAsync<T>(string path, CancellationToken cancellationToken)
        where T : JsonNode
    {
        using var response = await _http.GetAsync(new Uri(_base, path), cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("Modrinth answered with nothing.");
    }

    /// <summary>
    /// A missing date_published becomes an empty string, which makes DateTimeOffset.Parse throw
    /// FormatException. A date without an offset is taken as UTC. A missing sha512 becomes empty, a
    /// missing size zero and a missing primary flag false. Any dependency_type other than the three
    /// named ones counts as optional.
    /// </summary>
    private static ModrinthVersion ReadVersion(JsonNode? node) => new(
        Text(node, "id"),
        Text(node, "project_id"),
        Text(node, "version_number"),
        Text(node, "version_type"),
        DateTimeOffset.Parse(Text(node, "date_published"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
        Strings(node?["game_versions"]),
        Strings(node?["loaders"]),
        [.. (node?["files"] as JsonArray ?? []).Select(file => new ModrinthFile(
            Text(file, "url"),
            Text(file, "filename"),
            file?["hashes"]?["sha512"]?.GetValue<string>() ?? string.Empty,
            file?["size"]?.GetValue<long>() ?? 0,
            file?["primary"]?.GetValue<bool>() ?? false)
        {
            Sha1 = file?["hashes"]?["sha1"]?.GetValue<string>()!,
        })],
        [.. (node?["dependencies"] as JsonArray ?? []).Select(dependency => new ModrinthDependency(
            dependency?["project_id"]?.GetValue<string>(),
            dependency?["version_id"]?.GetValue<string>(),
            Text(dependency, "dependency_type") switch
            {
                "required" => ModrinthDependencyKind.Required,
                "incompatible" => ModrinthDependencyKind.Incompatible,
                "embedded" => ModrinthDependencyKind.Embedded,
                _ => ModrinthDependencyKind.Optional,
            }))]);

    /// <summary>
    /// A missing or null property gives an empty string. A property that holds a non-string value
    /// makes GetValue throw.
    /// </summary>
    private static string Text(JsonNode? node, string name) =>
        node?[name]?.GetValue<string>() ?? string.Empty;

    private static IReadOnlyList<string> Strings(JsonNode? node) =>
        [.. (node as JsonArray ?? []).Select(item => item?.GetValue<string>() ?? string.Empty)];

    /// <summary>
    /// Absent or unrecognised values map to Unknown rather than failing.
    /// </summary>
    private static ModSideRequirement Side(JsonNode? node, string name) => Text(node, name) switch
    {
        "required" => ModSideRequirement.Required,
        "optional" => ModSideRequirement.Optional,
        "unsupported" => ModSideRequirement.Unsupported,
        _ => ModSideRequirement.Unknown,
    };
}
