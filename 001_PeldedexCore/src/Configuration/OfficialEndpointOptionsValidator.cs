using System.IO;
using Peldedex.Core.Updates;

namespace Peldedex.Core.Configuration;

public static class OfficialEndpointOptionsValidator
{
    /// <summary>
    /// Throws on the first bad endpoint; the update pair is checked together by
    /// PeldedexUpdateEndpoint.Create.
    /// </summary>
    public static void ValidateAndThrow(OfficialEndpointOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ParseGamePackageCatalogUri(options.GamePackageCatalogUri);
        ParseGameAdapterCatalogV2Uri(options.GameAdapterCatalogV2Uri);
        _ = PeldedexUpdateEndpoint.Create(
            options.PeldedexUpdateManifestUri,
            options.PeldedexUpdatePackageBaseUri);
    }

    public static Uri ParseGamePackageCatalogUri(string? value)
        => ParseCatalogUri(value, "catalog-v1.json", "game catalog");

    public static Uri ParseGameAdapterCatalogV2Uri(string? value)
        => ParseCatalogUri(
            value,
            "catalog-v2.json",
            "declarative game adapter catalog");

    private static Uri ParseCatalogUri(string? value, string exactFileName, string description)
    {
        // Rejects anything but an exact canonical form: requiring AbsoluteUri to equal the input
        // refuses text that Uri would rewrite, such as an uppercase scheme or an added trailing
        // slash. Banning '%' and '\\' beforehand blocks escapes and backslash paths that parsing
        // could normalise. The last segment must match exactly, so
        // "/peldedex/packages/catalog-v1.json" passes for the game catalog, while
        // ".../CATALOG-V1.json" or ".../catalog-v1.json/" fails.
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length > 2048 ||
            !value.StartsWith("https://", StringComparison.Ordinal) ||
            value.Contains('%') ||
            value.Contains('\\') ||
            value.Any(char.IsWhiteSpace) ||
            !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ||
            !string.Equals(uri.AbsoluteUri, value, StringComparison.Ordinal) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal) ||
            !uri.IsDefaultPort ||
            string.IsNullOrWhiteSpace(uri.IdnHost) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment) ||
            uri.AbsolutePath.Contains("//", StringComparison.Ordinal) ||
            uri.Segments.Length == 0 ||
            !string.Equals(
                uri.Segments[^1],
                exactFileName,
                StringComparison.Ordinal))
        {
            // Thrown for any failing rule; the message does not say which one failed.
            throw new InvalidDataException(
                $"The configured {description} endpoint must be a canonical HTTPS default-port URI without credentials, escapes, query, or fragment and with the exact filename {exactFileName}.");
        }

        return uri;
    }
}
