/*
 * Reads Workshop item and collection details from Steam's public web API and turns Workshop links
 * or bare ids into item ids. Each call posts an indexed form with PostAsync, checks the HTTP
 * status and parses the JSON body; Number reads numeric fields whether Steam sends them as numbers
 * or as strings. Items that Steam did not find are left out, while an unknown collection throws.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Peldedex.Core.Mods;

namespace Peldedex.Service.Mods;

/// <summary>
/// Steam's public Workshop details calls (ISteamRemoteStorage) over HTTP. Requests go to the
/// client's BaseAddress when it has one, else to api.steampowered.com.
/// </summary>
internal sealed partial class SteamWorkshopApiClient : ISteamWorkshopApi
{
    private static readonly Uri DefaultBaseAddress = new("https://api.steampowered.com/");
    private readonly HttpClient _http;
    private readonly Uri _base;

    public SteamWorkshopApiClient(HttpClient http, string userAgent)
    {
        _http = http;
        // The base address is fixed when the client is built; a BaseAddress set on the HttpClient
        // later is not seen.
        _base = http.BaseAddress ?? DefaultBaseAddress;
        // The user agent goes into the HttpClient's default headers, so it is sent on every
        // request made through that client, including requests from other users of the same
        // instance.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
    }

    /// <summary>
    /// The Workshop item id in a reference: the id itself, or a Workshop or Steam Community link
    /// carrying it as <c>id=</c>. Null when the text is neither.
    /// </summary>
    public static string? ParseItemReference(string? reference)
    {
        // Leading and trailing whitespace is removed before matching, and blank or null input
        // returns null without running the pattern.
        var text = reference?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        var match = ItemReference().Match(text);
        // Both branches of the pattern fill the same named group, so the id comes from whichever
        // branch matched.
        return match.Success ? match.Groups["id"].Value : null;
    }

    public async Task<IReadOnlyList<SteamWorkshopItem>> GetItemsAsync(
        IReadOnlyCollection<string> ids, CancellationToken cancellationToken)
    {
        // An empty id set returns at once without calling Steam.
        if (ids.Count == 0)
        {
            return [];
        }

        // The form counts the ids and then lists each under its position; for the ids a and b it
        // sends itemcount=2, publishedfileids[0]=a and publishedfileids[1]=b.
        var form = new List<KeyValuePair<string, string>> { new("itemcount", ids.Count.ToString(CultureInfo.InvariantCulture)) };
        form.AddRange(ids.Select((id, index) => new KeyValuePair<string, string>($"publishedfileids[{index}]", id)));
        var body = await PostAsync("ISteamRemoteStorage/GetPublishedFileDetails/v1/", form, cancellationToken).ConfigureAwait(false);
        // Result 1 is an item Steam found; anything else (removed, private) is left out.
        return [.. (body["response"]?["publishedfiledetails"] as JsonArray ?? [])
            .Where(item => Number(item, "result") == 1)
            .Select(item => new SteamWorkshopItem(
                item?["publishedfileid"]?.GetValue<string>() ?? string.Empty,
                item?["title"]?.GetValue<string>() ?? string.Empty,
                item?["description"]?.GetValue<string>() ?? string.Empty,
                Number(item, "consumer_app_id"),
                Number(item, "banned") != 0,
                Number(item, "subscriptions"),
                DateTimeOffset.FromUnixTimeSeconds(Number(item, "time_updated"))))];
    }

    public async Task<IReadOnlyList<string>> GetCollectionAsync(string collectionId, CancellationToken cancellationToken)
    {
        var body = await PostAsync(
            "ISteamRemoteStorage/GetCollectionDetails/v1/",
            [new("collectioncount", "1"), new("publishedfileids[0]", collectionId)],
            cancellationToken).ConfigureAwait(false);
        // Only the first collection entry is read, matching the single id that was sent.
        var collection = (body["response"]?["collectiondetails"] as JsonArray)?.FirstOrDefault();
        if (collection is null || Number(collection, "result") != 1)
        {
            throw new InvalidOperationException("Steam does not know that Workshop collection.");
        }

        // Children without a publishedfileid are skipped, and the rest keep Steam's order.
        return [.. (collection["children"] as JsonArray ?? [])
            .Select(child => child?["publishedfileid"]?.GetValue<string>())
            .Where(id => id is not null)
            .Select(id => id!)];
    }

    private async Task<JsonObject> PostAsync(
        string path, IEnumerable<KeyValuePair<string, string>> form, CancellationToken cancellationToken)
    {
        using var content = new FormUrlEncodedContent(form);
        using var response = await _http.PostAsync(new Uri(_base, path), content, cancellationToken).ConfigureAwait(false);
        // A non-success HTTP status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonObject>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("Steam answered with nothing.");
    }

    /// <summary>Steam sends some numbers as JSON numbers and others as strings.</summary>
    private static long Number(JsonNode? node, string name) => node?[name] switch
    {
        JsonValue value when value.TryGetValue<long>(out var number) => number,
        JsonValue value when value.TryGetValue<string>(out var text)
            && long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) => parsed,
        _ => 0,
    };

    [GeneratedRegex(@"^(?:(?<id>[1-9][0-9]{0,19})|https?://(?:www\.)?steamcommunity\.com/(?:sharedfiles|workshop)/filedetails/?\?(?:[^#]*&)?id=(?<id>[1-9][0-9]{0,19})(?:[&#].*)?)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ItemReference();
}
