/*
 * Parses the operator's configured v2 game adapter catalog URI once. It then exposes either the
 * parsed URI with the normal display name, or a null URI with InvalidDisplayName.
 */
using System.ComponentModel;
using Peldedex.Core.Configuration;

namespace Peldedex.Service;

/// <summary>Exact operator-configured official v2 repository endpoint.</summary>
internal sealed class ConfiguredGameAdapterRepositoryV2Endpoint : IGameAdapterRepositoryV2Endpoint
{
    internal const string InvalidDisplayName =
        "Invalid declarative game adapter repository endpoint";

    public Uri? CatalogUri { get; }

    internal string DisplayName { get; }

    internal ConfiguredGameAdapterRepositoryV2Endpoint(OfficialEndpointOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        try
        {
            CatalogUri = OfficialEndpointOptionsValidator.ParseGameAdapterCatalogV2Uri(
                options.GameAdapterCatalogV2Uri);
            DisplayName = "Signed game adapter repository";
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidDataException or UriFormatException)
        {
            // Argument, data and URI format failures do not escape the constructor. Callers detect
            // the bad configuration through the null CatalogUri.
            CatalogUri = null;
            DisplayName = InvalidDisplayName;
        }
    }
}
