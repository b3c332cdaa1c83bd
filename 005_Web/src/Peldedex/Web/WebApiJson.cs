/*
 * Makes System.Text.Json use camelCase names, dictionary keys and enum strings for the web API.
 * Configure changes options the caller passes in, while CreateSerializerOptions builds new
 * Web-default options through it.
 */
using System.Linq;
using System.Text.Json;

namespace Peldedex.Web;

internal static class WebApiJson
{
    internal static void Configure(JsonSerializerOptions options)
    {
        options.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
        options.DictionaryKeyPolicy = JsonNamingPolicy.CamelCase;
        // Any existing string enum converter is kept as it is; the added one still accepts integer
        // enum values when reading.
        if (!options.Converters.OfType<System.Text.Json.Serialization.JsonStringEnumConverter>().Any())
            options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));
    }

    internal static JsonSerializerOptions CreateSerializerOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        Configure(options);
        return options;
    }
}
