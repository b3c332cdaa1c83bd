/*
 * Queries the peldedex.ca mod directory for Steam Workshop and CurseForge items. Each public
 * method builds one path under api/mods and hands it to SendAsync. SendAsync attaches the id list
 * as a JSON body for item lookups, has the installation's signer sign the finished request, sends
 * it, and reads a list of directory items. A request that cannot be signed throws before anything
 * is sent.
 */
using System.Globalization;
using System.Net.Http.Json;
using Peldedex.Core.Licensing;
using Peldedex.Core.Mods;
using Peldedex.Core.Serialization;

namespace Peldedex.Service.Mods;

/// <summary>
/// The mod directory on peldedex.ca over HTTP, each request signed by this installation. Requests
/// go to the client's BaseAddress when it has one, else to https://peldedex.ca/.
/// </summary>
internal sealed class PeldedexModDirectoryClient : IModDirectoryApi
{
    private static readonly Uri DefaultBaseAddress = new("https://peldedex.ca/");
    private readonly HttpClient _http;
    private readonly Uri _base;
    private readonly IPeldedexCaRequestSigner _signer;

    public PeldedexModDirectoryClient(HttpClient http, string userAgent, IPeldedexCaRequestSigner signer)
    {
        _http = http;
        _base = http.BaseAddress ?? DefaultBaseAddress;
        _signer = signer;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
    }

    public Task<IReadOnlyList<ModDirectoryItem>> ListWorkshopAsync(
        long appId, string query, ModSearchSort sort, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Get, $"api/mods/workshop/{Id(appId)}?{Search(query, sort)}", null, cancellationToken);

    public Task<IReadOnlyList<ModDirectoryItem>> ListWorkshopTaggedAsync(
        long appId, string query, ModSearchSort sort, IReadOnlyList<string> tags, CancellationToken cancellationToken) =>
        SendAsync(
            HttpMethod.Get,
            $"api/mods/workshop/{Id(appId)}?{Search(query, sort)}&tags={Uri.EscapeDataString(string.Join(',', tags))}",
            null,
            cancellationToken);

    public Task<IReadOnlyList<ModDirectoryItem>> GetWorkshopItemsAsync(
        long appId, IReadOnlyList<string> ids, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, $"api/mods/workshop/{Id(appId)}/items", ids, cancellationToken);

    public Task<IReadOnlyList<ModDirectoryItem>> ListCurseForgeAsync(
        string query, ModSearchSort sort, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Get, $"api/mods/curseforge?{Search(query, sort)}", null, cancellationToken);

    public Task<IReadOnlyList<ModDirectoryItem>> GetCurseForgeItemsAsync(
        IReadOnlyList<string> ids, CancellationToken cancellationToken) =>
        SendAsync(HttpMethod.Post, "api/mods/curseforge/items", ids, cancellationToken);

    private async Task<IReadOnlyList<ModDirectoryItem>> SendAsync(
        HttpMethod method, string path, IReadOnlyList<string>? ids, CancellationToken cancellationToken)
    {
        // The body is attached before signing, so the signer sees the request exactly as it will
        // be sent.
        using var request = new HttpRequestMessage(method, new Uri(_base, path));
        if (ids is not null)
        {
            request.Content = JsonContent.Create(ids, options: PeldedexJson.Options);
        }

        if (!await _signer.SignAsync(request, cancellationToken).ConfigureAwait(false))
        {
            throw new HttpRequestException("This installation could not sign its request to the mod directory.");
        }

        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A non-success status throws HttpRequestException, and a JSON null body throws
        // InvalidDataException.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<ModDirectoryItem>>(PeldedexJson.Options, cancellationToken)
                   .ConfigureAwait(false)
               ?? throw new InvalidDataException("The mod directory answered with nothing.");
    }

    /// <summary>
    /// The invariant culture keeps the app id as plain digits whatever the machine's culture is.
    /// </summary>
    private static string Id(long appId) => appId.ToString(CultureInfo.InvariantCulture);

    private static string Search(string query, ModSearchSort sort) =>
        $"query={Uri.EscapeDataString(query)}&sort={sort.ToString().ToLowerInvariant()}";
}
