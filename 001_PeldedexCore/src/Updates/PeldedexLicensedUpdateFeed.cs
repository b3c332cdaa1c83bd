/*
 * Update feed location for licensed builds; ManifestUri joins the base with the manifest file
 * name.
 */
namespace Peldedex.Core.Updates;

public static class PeldedexLicensedUpdateFeed
{
    public const string BaseUri = "https://peldedex.ca/peldedex/licence/v2/update/";
    public const string ManifestUri = BaseUri + "manifest-v1.json";
}
