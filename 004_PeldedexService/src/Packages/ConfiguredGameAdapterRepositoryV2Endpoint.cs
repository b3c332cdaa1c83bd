/*
 * Turns the configured catalog address into this endpoint's catalog URI; when parsing fails, the
 * URI stays null and the display name is set to the invalid constant, so a malformed address does
 * not stop construction.
 */
using Peldedex.Core.Configuration;

namespace Peldedex.Service.Packages;

internal sealed class ConfiguredGameAdapterRepositoryV2Endpoint :
    IGameAdapterRepositoryV2Endpoint
{
    internal const string InvalidDisplayName =
        "Invalid declarative game adapter repository endpoint";

    internal ConfiguredGameAdapterRepositoryV2Endpoint(
        OfficialEndpointOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Only argument, data-format and URI-format errors are absorbed here: a null options
        // object has already thrown above, and any other exception type escapes.
        try
        {
            CatalogUri = OfficialEndpointOptionsValidator
                .ParseGameAdapterCatalogV2Uri(options.GameAdapterCatalogV2Uri);
            DisplayName = "Signed game adapter repository";
        }
        catch (Exception ex) when (ex is ArgumentException
            or InvalidDataException or UriFormatException)
        {
            CatalogUri = null;
            DisplayName = InvalidDisplayName;
        }
    }

    public Uri? CatalogUri { get; }
    internal string DisplayName { get; }
}
