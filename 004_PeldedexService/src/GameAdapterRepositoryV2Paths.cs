/*
 * Derives the on-disk locations for version-2 game adapter repositories from PeldedexPaths: state,
 * cache and staging folders under the data directory, fixed state file names, and per-digest
 * archive and listing paths. Outside values put into a path are first checked as 64-character
 * lowercase hex or as a bounded identifier, so none can add separators or dot segments; failures
 * throw InvalidDataException.
 */
using System.Linq;
using Peldedex.Core.Paths;
using Peldedex.Core.Packages;
using Peldedex.Service.Packages;

namespace Peldedex.Service;
internal sealed class GameAdapterRepositoryV2Paths
{
    internal GameAdapterRepositoryV2Paths(PeldedexPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        RootDirectory = paths.RootDirectory;
        StateDirectory = Path.Combine(paths.DataDirectory, "State", "GameAdapterRepositoryV2");
        CacheDirectory = Path.Combine(paths.DataDirectory, "Cache", "GameAdapterRepositoryV2");
        StagingDirectory = Path.Combine(paths.DataDirectory, "Staging", "GameAdapterRepositoryV2");
        HighWaterStatePath = Path.Combine(StateDirectory, "high-water-v1.json");
        ActiveStatePath = Path.Combine(StateDirectory, "active-v1.json");
    }

    /// <summary>
    /// Only this constructor sets Protection; the one-argument form leaves it at its default value.
    /// </summary>
    internal GameAdapterRepositoryV2Paths(PeldedexPaths paths, PackageStoreProtection protection)
        : this(paths) => Protection = protection;

    internal PackageStoreProtection Protection { get; }
    internal string RootDirectory { get; }
    internal string StateDirectory { get; }
    internal string CacheDirectory { get; }
    internal string StagingDirectory { get; }
    internal string HighWaterStatePath { get; }
    internal string ActiveStatePath { get; }

    internal string GetCacheArchivePath(string archiveSha256)
    {
        // The check runs before the [..2] slice, so the digest is known to have at least two
        // characters, all in 0-9 and a-f.
        RequireLowerHex(archiveSha256, 64, "archive SHA-256");
        // The first two hex characters pick a subfolder, so archive "ab12…" lands in
        // sha256/ab/ab12….peldedex-game, which keeps any one folder from growing too large.
        return Path.Combine(CacheDirectory, "sha256", archiveSha256[..2], archiveSha256 + ".peldedex-game");
    }

    internal string GetStagedArchivePath(VerifiedGameAdapterCatalogV2 catalog, GameAdapterCatalogV2Entry entry)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(entry);
        RequireIdentifier(entry.PackageId, "package ID");
        RequireLowerHex(catalog.UnsignedEnvelopeSha256, 64, "catalog digest");
        RequireLowerHex(entry.ArchiveSha256, 64, "archive SHA-256");
        // A sequence of zero or below has no staging folder and throws.
        if (catalog.Catalog.Sequence < 1)
        {
            throw new InvalidDataException("The catalog sequence is invalid for staging.");
        }

        // Sequence 7 with digest d gives folder catalog-7-d, so one archive staged for two
        // catalogs lands in separate folders; invariant culture keeps the digits plain ASCII.
        string catalogFolder = "catalog-" + catalog.Catalog.Sequence.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "-" + catalog.UnsignedEnvelopeSha256;
        return Path.Combine(
            StagingDirectory,
            catalogFolder,
            entry.PackageId,
            entry.ArchiveSha256 + ".peldedex-game");
    }

    // The signed listing files of an activated catalog sit beside the state, one folder per catalog digest.
    internal string GetListingCatalogPath(string catalogSha256) => GetListingPath(catalogSha256, "catalog-v2.json");
    internal string GetListingGalleryPath(string catalogSha256) => GetListingPath(catalogSha256, "gallery-v1.json");
    internal string GetListingRouterDefinitionsPath(string catalogSha256) => GetListingPath(catalogSha256, "router-definitions-v1.json");
    internal string GetListingRouterPackagesPath(string catalogSha256) => GetListingPath(catalogSha256, "router-packages-v1.json");

    private string GetListingPath(string catalogSha256, string fileName)
    {
        // The digest is checked on each call, and all four listing files share the folder
        // listing/<digest> under StateDirectory.
        RequireLowerHex(catalogSha256, 64, "catalog digest");
        return Path.Combine(StateDirectory, "listing", catalogSha256, fileName);
    }

    private static void RequireIdentifier(string value, string description)
    {
        // Accepts 1 to 64 characters of a-z, 0-9 and '-', starting and ending with a letter or
        // digit and with no "--"; "my-game" passes while "Game", "-game" and "a--b" throw. The
        // empty test comes first so value[0] never runs on an empty string.
        if (string.IsNullOrEmpty(value) || value.Length > 64
            || value[0] is (< 'a' or > 'z') and (< '0' or > '9')
            || value[^1] is (< 'a' or > 'z') and (< '0' or > '9')
            || value.Contains("--", StringComparison.Ordinal)
            || value.Any(character => character is (< 'a' or > 'z') and (< '0' or > '9') and not '-'))
        {
            throw new InvalidDataException($"The {description} is not a bounded canonical identifier.");
        }
    }

    private static void RequireLowerHex(string? value, int length, string description)
    {
        // Requires exactly the given length and only 0-9 and a-f, so null, uppercase "AB" or a
        // 63-character digest all throw.
        if (value is null || value.Length != length || value.Any(character => character is (< 'a' or > 'f') and (< '0' or > '9')))
        {
            throw new InvalidDataException($"The {description} is not canonical lower hexadecimal.");
        }
    }
}
