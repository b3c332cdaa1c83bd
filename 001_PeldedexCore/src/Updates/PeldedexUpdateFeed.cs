/*
 * Schema versions and feed location for updates; ManifestUri is built from BaseUri at compile
 * time.
 */
namespace Peldedex.Core.Updates;

public static class PeldedexUpdateFeed
{
    public const int ManifestSchemaVersion = 1;
    public const int ApplyRequestSchemaVersion = 3;
    public const string BaseUri = "https://peldedex.ca/peldedex/updates/";
    public const string ManifestUri = BaseUri + "manifest-v1.json";
}
