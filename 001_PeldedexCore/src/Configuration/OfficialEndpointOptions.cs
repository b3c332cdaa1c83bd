/*
 * Endpoint addresses that the application reads from its configuration section. Every address
 * defaults to a compile-time constant, so a configuration that omits a key keeps that built-in
 * address. OfficialEndpointOptionsValidator.ValidateAndThrow checks the two catalog addresses and
 * then the update pair.
 */
namespace Peldedex.Core.Configuration;

public sealed record OfficialEndpointOptions
{
    public const string SectionName = "OfficialEndpoints";

    public const string OverrideFileName = "official-endpoints.json";

    public const string DefaultGamePackageCatalogUri = "https://distribution.example/peldedex/packages/catalog-v1.json";

    public const string DefaultGameAdapterCatalogV2Uri = "https://distribution.example/peldedex/packages/catalog-v2.json";

    public const string DefaultPeldedexUpdatePackageBaseUri = "https://distribution.example/peldedex/updates/";

    /// <summary>
    /// The manifest address is built by appending to the package base constant. Because the base
    /// ends in a slash, this gives a single-slash path, and changing the base also moves the
    /// manifest.
    /// </summary>
    public const string DefaultPeldedexUpdateManifestUri = DefaultPeldedexUpdatePackageBaseUri + "manifest-v1.json";

    public string GamePackageCatalogUri { get; init; } = DefaultGamePackageCatalogUri;

    public string GameAdapterCatalogV2Uri { get; init; } = DefaultGameAdapterCatalogV2Uri;

    public string PeldedexUpdateManifestUri { get; init; } = DefaultPeldedexUpdateManifestUri;

    public string PeldedexUpdatePackageBaseUri { get; init; } = DefaultPeldedexUpdatePackageBaseUri;

    /// <summary>The licence server's base address; it keeps its trailing slash.</summary>
    public string LicenceServiceBaseUri { get; init; } = Peldedex.Core.Licensing.LicenceService.DefaultBaseUri;

    /// <summary>The Feedback website's base address.</summary>
    public string FeedbackServiceBaseUri { get; init; } = "https://portal.example/";

    /// <summary>
    /// Only the two catalog addresses and the two update addresses are emptied, while the licence
    /// and feedback addresses keep their defaults. Validating the result throws, because the
    /// catalog check rejects blank text.
    /// </summary>
    public static OfficialEndpointOptions CreateUnavailable() => new()
    {
        GamePackageCatalogUri = string.Empty,
        GameAdapterCatalogV2Uri = string.Empty,
        PeldedexUpdateManifestUri = string.Empty,
        PeldedexUpdatePackageBaseUri = string.Empty
    };
}
