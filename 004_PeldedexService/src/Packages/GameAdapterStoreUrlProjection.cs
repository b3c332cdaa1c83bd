/*
 * Resolves a store page link for a verified game-adapter package. A URL signed into the manifest
 * is returned as is; otherwise, for one publisher id only, the package id is looked up in a table
 * built once, on first use, from an embedded JSON resource. ReadProvenance validates that JSON
 * strictly, checking size, depth, row count, exact property set, text bounds, source prefix and
 * hash format. It derives each package's store URL from the numeric app id inside the row's
 * artwork source URL and throws InvalidDataException on any malformed or duplicate row.
 */
namespace Peldedex.Service.Packages;

using System.Globalization;
using System.Text.Json;
using Peldedex.Core.Packages;

/// <summary>
/// Adapts already verified game-adapter package authority into existing
/// read-only client contracts. The projection never authors identity,
/// policy, lifecycle, health, or permissions.
/// </summary>
internal static class GameAdapterStoreUrlProjection
{
    /// <summary>
    /// Caps the number of array rows in the provenance JSON; it is also reused as the maximum
    /// StoreName length.
    /// </summary>
    internal const int MaximumInventoryRows = 128;

    /// <summary>
    /// A 65,536-byte cap, checked against both the embedded resource length and any ReadProvenance
    /// input.
    /// </summary>
    internal const int MaximumInventoryBytes = 64 * 1024;

    /// <summary>
    /// Lazy caches an exception from its factory, so a bad resource makes every later lookup throw
    /// instead of returning null.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> Bundled =
        new(ReadBundled);

    internal static string? FromVerifiedPackage(CompiledGameAdapterPackageV2 package)
    {
        ArgumentNullException.ThrowIfNull(package);

        // Signed metadata wins over the bundled data; the bundled data is only
        // consulted for the official publisher.
        if (package.Manifest.Presentation.StoreUrl is { } signedUrl)
        {
            return signedUrl;
        }

        // Ordinal match; any other publisher without a signed URL gets null and never reaches the
        // bundled table.
        return package.Manifest.PublisherId == "peldedex-official"
            ? FromTrustedApplicationResource(package.Manifest.PackageId)
            : null;
    }

    internal static string? FromTrustedApplicationResource(string packageId)
    {
        // An id failing IsPackageId returns null before Bundled.Value is touched, so it never
        // forces the resource to load.
        if (!IsPackageId(packageId) ||
            !Bundled.Value.TryGetValue(packageId, out var value))
        {
            return null;
        }

        return value;
    }

    private static IReadOnlyDictionary<string, string> ReadBundled()
    {
        using var stream = typeof(GameAdapterStoreUrlProjection).Assembly
            .GetManifestResourceStream("Peldedex.Artwork.Provenance.json")
            ?? throw new InvalidDataException("The trusted artwork provenance resource is absent.");
        // Fewer than 2 bytes cannot hold even "[]"; the upper cap also keeps the cast to int in
        // range.
        var bytes = stream.Length is < 2 or > MaximumInventoryBytes
            ? throw new InvalidDataException("The trusted artwork provenance exceeds its bound.")
            : new byte[(int)stream.Length];
        // ReadExactly throws if the stream ends before the buffer is full.
        stream.ReadExactly(bytes);
        return ReadProvenance(bytes);
    }

    internal static IReadOnlyDictionary<string, string> ReadProvenance(byte[] bytes)
    {
        if (bytes.Length is < 2 or > MaximumInventoryBytes)
        {
            throw new InvalidDataException("The artwork provenance exceeds its bound.");
        }

        // Depth 4 allows the root array, row objects and scalar values; deeper nesting fails
        // inside Parse with JsonException, not InvalidDataException.
        using var document = JsonDocument.Parse(
            bytes,
            new JsonDocumentOptions { MaxDepth = 4 });
        if (document.RootElement.ValueKind != JsonValueKind.Array ||
            document.RootElement.GetArrayLength() > MaximumInventoryRows)
        {
            throw new InvalidDataException("The artwork provenance inventory is unsupported.");
        }

        var clients = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var item in document.RootElement.EnumerateArray())
        {
            // JsonDocument keeps duplicate property names, hence three checks: a row with
            // "Package" twice and no "Rights" has six properties but five distinct names, so it
            // fails.
            string[] names = ["Package", "StoreName", "Source", "IconSha256", "Bytes", "Rights"];
            if (item.ValueKind != JsonValueKind.Object ||
                item.EnumerateObject().Count() != names.Length ||
                item.EnumerateObject()
                    .Select(property => property.Name)
                    .Distinct(StringComparer.Ordinal)
                    .Count() != names.Length ||
                item.EnumerateObject().Any(property =>
                    !names.Contains(property.Name, StringComparer.Ordinal)))
            {
                throw new InvalidDataException("The artwork provenance row shape is unsupported.");
            }

            var package = item.GetProperty("Package").GetString();
            var source = item.GetProperty("Source").GetString();
            // StoreName, Rights and Bytes are only validated; only Package and the app id reach
            // the result.
            if (package is null ||
                !IsPackageId(package) ||
                !BoundedText(item.GetProperty("StoreName").GetString(), MaximumInventoryRows) ||
                !BoundedText(item.GetProperty("Rights").GetString(), 256) ||
                source is null ||
                !BoundedText(source, 512) ||
                !source.StartsWith(
                    "https://shared.akamai.steamstatic.com/store_item_assets/steam/apps/",
                    StringComparison.Ordinal) ||
                !Uri.TryCreate(source, UriKind.Absolute, out var uri) ||
                uri.UserInfo.Length != 0 ||
                uri.Fragment.Length != 0 ||
                !item.GetProperty("Bytes").TryGetInt32(out var bytesValue) ||
                bytesValue is < 1 or > 32 * 1024)
            {
                throw new InvalidDataException("The trusted artwork provenance row is invalid.");
            }

            // Exactly 64 lowercase hex characters; uppercase digits are rejected.
            var iconHash = item.GetProperty("IconSha256").GetString();
            if (iconHash is null ||
                iconHash.Length != 64 ||
                iconHash.Any(character =>
                    character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            {
                throw new InvalidDataException("The trusted artwork provenance row is invalid.");
            }

            var suffix = source[
                "https://shared.akamai.steamstatic.com/store_item_assets/steam/apps/".Length..];
            var slash = suffix.IndexOf('/');
            var appId = slash > 0 ? suffix[..slash] : string.Empty;
            // Rejects an empty id, a leading zero, non-digits, and values that overflow uint or
            // equal zero. The AbsolutePath test confirms the parsed Uri still carries that same id
            // segment.
            if (appId.Length == 0 ||
                appId[0] == '0' ||
                appId.Any(character => character is < '0' or > '9') ||
                !uint.TryParse(
                    appId,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var id) ||
                id == 0 ||
                !uri.AbsolutePath.StartsWith(
                    $"/store_item_assets/steam/apps/{appId}/",
                    StringComparison.Ordinal) ||
                !clients.TryAdd(package, $"https://store.steampowered.com/app/{appId}/"))
            {
                throw new InvalidDataException("The artwork provenance client identity is invalid or duplicated.");
            }
        }

        return clients;
    }

    /// <summary>
    /// A lowercase letter first, then lowercase letters, digits or hyphens, up to 64 characters:
    /// "a-1" passes, while "1a" and "A" fail.
    /// </summary>
    private static bool IsPackageId(string value) =>
        !string.IsNullOrEmpty(value) &&
        value.Length <= 64 &&
        value[0] is >= 'a' and <= 'z' &&
        value.All(character =>
            character is (>= 'a' and <= 'z') or
            (>= '0' and <= '9') or '-');

    /// <summary>
    /// Null, empty, all-whitespace, over-long text, or any control character such as a tab or
    /// newline fails.
    /// </summary>
    private static bool BoundedText(string? value, int maximum) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.Length <= maximum &&
        !value.Any(char.IsControl);
}
