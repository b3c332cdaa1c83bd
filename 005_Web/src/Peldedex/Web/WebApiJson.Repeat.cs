/*
 * Sets up System.Text.Json options so the web API uses camelCase property names, dictionary keys
 * and enum strings. CreateSerializerOptions starts from the Web defaults and then applies
 * Configure.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Web;

internal static class WebApiJson
{
    internal static void Configure(JsonSerializerOptions options)
    {
        options.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
        options.DictionaryKeyPolicy = JsonNamingPolicy.CamelCase;
        // The check means repeated calls add at most one string enum converter.
        if (!options.Converters.OfType<JsonStringEnumConverter>().Any())
        {
            options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
        }
    }

    internal static JsonSerializerOptions CreateSerializerOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        Configure(options);
        return options;
    }
}
