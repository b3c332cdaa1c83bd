/*
 * Checks an in-memory Remote Portal ZIP package and returns its manifest only when every check
 * passes. Validate first screens each ZIP entry by name, attributes and compression ratio, then
 * reads portal-manifest.json and verifies its signature against the configured trust before
 * parsing it. The JSON shape and the manifest values are checked next, and the archive must hold
 * exactly the listed files plus the manifest and its signature. Each listed file is then read
 * under size bounds and compared to its signed SHA-256 digest. The JSON shape helpers are also
 * exposed for other signed metadata, such as a catalog with its own property list.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.Serialization;

namespace Peldedex.Service;

// Parses and verifies a package entirely in memory.
internal static class RemotePortalPackageValidator
{
    private const int MaximumManifestBytes = 128 * 1024;
    private const int MaximumSignatureTextBytes = 512;
    /// <summary>
    /// Caps each listed file, and also the running total of manifest, signature and all file
    /// contents in Validate.
    /// </summary>
    private const int MaximumDeploymentBytes = 16 * 1024 * 1024;
    /// <summary>
    /// The entry-count check in Validate allows this many files plus the manifest and signature
    /// entries.
    /// </summary>
    private const int MaximumFileCount = 256;

    internal static RemotePortalPackageManifest Validate(byte[] package, IRemotePortalUpdateTrust trust)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(trust);

        // This is refused before the archive is opened, so no package is inspected without a key
        // to check it against.
        if (!trust.IsConfigured)
        {
            throw new InvalidDataException("The Remote Portal package cannot be verified without publisher trust.");
        }

        using var stream = new MemoryStream(package, writable: false);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        // 258 is MaximumFileCount plus the manifest and signature entries, so oversized archives
        // are rejected before any entry is examined.
        if (archive.Entries.Count > 258)
        {
            throw new InvalidDataException("The Remote Portal package contains too many ZIP entries.");
        }

        // The ordinal map catches exact duplicate names, and the case-insensitive set also rejects
        // pairs like App.js and app.js, which could collide on a case-insensitive file system.
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        var seenCaseInsensitive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            // An empty Name means a directory-style entry. Any failing test aborts the whole
            // package; the entry is never just skipped.
            if (!entries.TryAdd(entry.FullName, entry)
                || !seenCaseInsensitive.Add(entry.FullName)
                || !IsSafeEntryPath(entry.FullName)
                || entry.Name.Length == 0
                || IsSpecialZipEntry(entry)
                || IsExcessivelyCompressed(entry))
            {
                throw new InvalidDataException("The Remote Portal package contains an unsafe, ambiguous, special, or excessively compressed entry.");
            }
        }

        // These lengths are the sizes declared in the ZIP headers, and ReadEntry later confirms
        // that the expanded size matches them.
        if (!entries.TryGetValue("portal-manifest.json", out var manifestEntry)
            || !entries.TryGetValue("portal-manifest.sig", out var signatureEntry)
            || manifestEntry.Length is <= 0 or > MaximumManifestBytes
            || signatureEntry.Length is <= 0 or > MaximumSignatureTextBytes)
        {
            throw new InvalidDataException("The Remote Portal package has no bounded signed manifest.");
        }

        var manifestBytes = ReadEntry(manifestEntry, MaximumManifestBytes);
        var signature = DecodeSignature(ReadEntry(signatureEntry, MaximumSignatureTextBytes));
        // The signature covers the raw manifest bytes, and no JSON is parsed until it verifies.
        if (!trust.Verify(manifestBytes, signature))
        {
            throw new InvalidDataException("The Remote Portal package manifest signature is invalid.");
        }

        RemotePortalPackageManifest? manifest;
        try
        {
            // The shape check runs on the signed bytes before deserialization, so missing, extra,
            // reordered or duplicate properties are refused outright.
            ValidateManifestJsonShape(manifestBytes);
            manifest = JsonSerializer.Deserialize<RemotePortalPackageManifest>(manifestBytes, PeldedexJson.Options);
        }
        catch (JsonException exception)
        {
            // Only JsonException is translated here; an InvalidDataException from the shape check
            // passes through unchanged.
            throw new InvalidDataException("The package manifest is invalid JSON.", exception);
        }

        ValidateManifest(manifest ?? throw new InvalidDataException("The package manifest is empty."), trust.SigningKeyId, entries);

        // The total starts with the manifest and signature sizes so that the 16 MiB cap covers
        // everything expanded from the archive. For example, a 2 KiB manifest leaves just under 16
        // MiB for files.
        long totalUncompressedBytes = manifestBytes.Length + signatureEntry.Length;
        foreach (var file in manifest!.Files)
        {
            // The lookup cannot miss, because ValidateManifest required the archive entries to
            // match the manifest paths exactly.
            var entry = entries[file.Path];
            if (entry.Length != file.Length || entry.Length > MaximumDeploymentBytes)
            {
                throw new InvalidDataException("A package file length does not match the signed manifest.");
            }

            var content = ReadEntry(entry, MaximumDeploymentBytes);
            // checked turns a long overflow into an exception instead of a wrapped total.
            totalUncompressedBytes = checked(totalUncompressedBytes + content.Length);
            if (totalUncompressedBytes > MaximumDeploymentBytes)
            {
                throw new InvalidDataException("The Remote Portal package expands beyond its total safety bound.");
            }

            // The hex digest is lowercased to match the lowercase-only form that IsSha256 accepts,
            // and both sides are 64 ASCII bytes for the fixed-time comparison.
            var digest = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(digest),
                    Encoding.ASCII.GetBytes(file.Sha256.ToLowerInvariant())))
            {
                throw new InvalidDataException("A package file hash does not match the signed manifest.");
            }
        }

        return manifest;
    }

    /// <summary>
    /// Throws on the first mismatch in the fixed identity values, the file list rules, the version
    /// range or the archive contents. The file list must hold 1 to 256 rows with at least one
    /// Install file. Its paths must be safe, unique and sorted by ordinal order, and none may be
    /// the manifest or the signature name.
    /// </summary>
    private static void ValidateManifest(
        RemotePortalPackageManifest manifest,
        string signingKeyId,
        IReadOnlyDictionary<string, ZipArchiveEntry> entries)
    {
        if (manifest.SchemaVersion != 2
            || !string.Equals(manifest.PackageType, "PeldedexRemotePortalDeployment", StringComparison.Ordinal)
            || !string.Equals(manifest.DisplayName, "Peldedex Remote Portal", StringComparison.Ordinal)
            || !string.Equals(manifest.UpdaterProtocol, "peldedex-portal-update-v1", StringComparison.Ordinal)
            || !string.Equals(manifest.SigningAlgorithm, "ECDSA-P256-SHA256", StringComparison.Ordinal)
            || !string.Equals(manifest.SigningKeyId, signingKeyId, StringComparison.Ordinal)
            || manifest.Files.Count is < 1 or > MaximumFileCount
            || !manifest.Files.Any(static file => file.Install)
            || manifest.Files.Any(static file => !IsSafeEntryPath(file.Path)
                || file.Path is "portal-manifest.json" or "portal-manifest.sig"
                || file.Length < 0
                || !IsSha256(file.Sha256))
            || manifest.Files.Select(static file => file.Path).Distinct(StringComparer.Ordinal).Count() != manifest.Files.Count
            || !manifest.Files.Select(static file => file.Path).SequenceEqual(
                manifest.Files.Select(static file => file.Path).Order(StringComparer.Ordinal), StringComparer.Ordinal))
        {
            throw new InvalidDataException("The signed Remote Portal package manifest is incompatible.");
        }

        // Example: minimum 1.2, maximum 1.4 and target 1.5 pass, while target 1.4 fails because it
        // is not newer than the maximum, and minimum 1.5 with maximum 1.4 fails too.
        var minimum = RemotePortalUpdateCoordinator.ParseVersion(manifest.MinimumCurrentVersion, "minimum supported Portal version");
        var maximum = RemotePortalUpdateCoordinator.ParseVersion(manifest.MaximumCurrentVersion, "maximum supported Portal version");
        var target = RemotePortalUpdateCoordinator.ParseVersion(manifest.Version, "target Portal version");
        if (minimum > maximum || target <= maximum)
        {
            throw new InvalidDataException("The signed package target must be newer than every supported source Portal version.");
        }

        // This is the set of every name the archive may contain: each manifest path plus the
        // manifest and signature.
        var exactEntries = manifest.Files
            .Select(static file => file.Path)
            .Concat(["portal-manifest.json", "portal-manifest.sig"])
            .ToHashSet(StringComparer.Ordinal);
        // Equal counts and no unknown names mean the archive holds exactly these entries, since
        // duplicates were already rejected. The summed declared lengths are capped here, before
        // any file content is read.
        if (entries.Count != exactEntries.Count
            || entries.Keys.Any(name => !exactEntries.Contains(name))
            || manifest.Files.Sum(static file => file.Length) > MaximumDeploymentBytes)
        {
            throw new InvalidDataException("The package entries do not exactly match the signed file manifest.");
        }
    }

    /// <summary>
    /// Turns signature-file text into raw signature bytes. Surrounding whitespace is trimmed, and
    /// the Base64 must decode to 64–80 bytes and re-encode to exactly the trimmed text. Example: a
    /// 64-byte signature is 88 Base64 characters, and the same text wrapped over two lines still
    /// decodes but fails the round-trip comparison.
    /// </summary>
    internal static byte[] DecodeSignature(ReadOnlySpan<byte> encoded)
    {
        if (encoded.Length is <= 0 or > MaximumSignatureTextBytes || ContainsInvalidSignatureTextByte(encoded))
        {
            throw new InvalidDataException("The Remote Portal package manifest signature encoding is invalid.");
        }

        var text = Encoding.ASCII.GetString(encoded).Trim();
        try
        {
            var bytes = Convert.FromBase64String(text);
            // A complete raw IEEE P1363 ECDSA P-256 value is exactly 64 bytes.
            // Accept a bounded envelope but require canonical, single-line Base64.
            if (bytes.Length is < 64 or > 80
                || !string.Equals(Convert.ToBase64String(bytes), text, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The Remote Portal package manifest signature encoding is invalid.");
            }

            return bytes;
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("The Remote Portal package manifest signature encoding is invalid.", exception);
        }
    }

    private static bool ContainsInvalidSignatureTextByte(ReadOnlySpan<byte> encoded)
    {
        foreach (var value in encoded)
        {
            // Rejects bytes below 9 and above 126, which covers NUL, DEL and every non-ASCII byte.
            if (value is < 9 or > 126)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reads an entry fully into memory. The declared length is checked first. The copy is then
    /// bounded while reading, so a header that understates the size cannot expand past
    /// maximumBytes. At the end, the size must equal the declared length exactly.
    /// </summary>
    private static byte[] ReadEntry(ZipArchiveEntry entry, int maximumBytes)
    {
        if (entry.Length is < 0 || entry.Length > maximumBytes)
        {
            throw new InvalidDataException("A Remote Portal package entry exceeds its safety bound.");
        }

        using var input = entry.Open();
        // The cast stays within int range because the length was just checked against an int
        // limit.
        using var output = new MemoryStream((int)entry.Length);
        var buffer = new byte[8192];
        while (true)
        {
            var count = input.Read(buffer, 0, buffer.Length);
            if (count == 0)
            {
                break;
            }

            if (output.Length + count > maximumBytes)
            {
                throw new InvalidDataException("A Remote Portal package entry expands beyond its safety bound.");
            }

            output.Write(buffer, 0, count);
        }

        if (output.Length != entry.Length)
        {
            throw new InvalidDataException("A Remote Portal package entry expanded to an unexpected length.");
        }

        return output.ToArray();
    }

    /// <summary>
    /// An entry counts as special when its MS-DOS attributes in the low 16 bits mark a directory or
    /// reparse point. It also counts when the Unix file type in the high 16 bits is set to anything
    /// other than a regular file. A zero type, with no Unix attributes recorded, is accepted.
    /// </summary>
    private static bool IsSpecialZipEntry(ZipArchiveEntry entry)
    {
        const int msDosDirectory = 0x10;
        const int msDosReparsePoint = 0x400;

        if ((entry.ExternalAttributes & 0xFFFF & (msDosDirectory | msDosReparsePoint)) != 0)
        {
            return true;
        }

        // Example: Unix mode 0xA1FF, a symbolic link, gives type 0xA000 and is rejected, while
        // 0x81A4 gives 0x8000 and passes.
        var unixType = entry.ExternalAttributes >> 16 & 0xF000;
        return unixType != 0 && unixType != 0x8000;
    }

    /// <summary>
    /// Flags entries over 64 KiB whose expansion ratio exceeds 500:1. Example: 1,048,576 bytes from
    /// 2,000 compressed bytes exceeds 2,000 × 500 = 1,000,000, so the entry is flagged.
    /// </summary>
    private static bool IsExcessivelyCompressed(ZipArchiveEntry entry)
        => entry.Length > 64 * 1024 && entry.Length > Math.Max(1, entry.CompressedLength) * 500L;

    /// <summary>
    /// Accepts only relative forward-slash paths of up to 180 characters. Each component must be
    /// 1–80 ASCII letters, digits, hyphens, underscores or dots, and may not be . or .. alone.
    /// Example: wwwroot/app.js passes, while wwwroot/../app.js and C:/app.js fail.
    /// </summary>
    private static bool IsSafeEntryPath(string path)
    {
        if (path.Length is < 1 or > 180
            || path.StartsWith('/')
            || path.EndsWith('/')
            || path.Contains('\\')
            || path.Contains("//", StringComparison.Ordinal))
        {
            return false;
        }

        return path.Split('/').All(component =>
            component.Length is >= 1 and <= 80
            && component is not "." and not ".."
            && component.All(static character =>
                character is >= 'A' and <= 'Z'
                or >= 'a' and <= 'z'
                or >= '0' and <= '9'
                or '-' or '_' or '.'));
    }

    /// <summary>
    /// Only exactly 64 lowercase hex digits pass, so a manifest with uppercase digests is refused.
    /// </summary>
    private static bool IsSha256(string? value)
        => value is { Length: 64 } && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// A catalog has no nested file list, so only the top-level names and their order are checked.
    /// </summary>
    internal static void ValidateCatalogJsonShape(ReadOnlySpan<byte> json)
        => ValidateExactJsonShape(
            json,
            [
                "SchemaVersion", "PackageType", "Version", "MinimumPeldedexVersion", "MaximumPeldedexVersion",
                "PackageUri", "PackageSize", "PackageSha256", "UpdaterProtocol", "SigningKeyId"
            ],
            filesProperty: null,
            filePropertyNames: null);

    /// <summary>
    /// Names must appear in exactly this order, both at the top level and in every Files row.
    /// </summary>
    internal static void ValidateManifestJsonShape(ReadOnlySpan<byte> json)
        => ValidateExactJsonShape(
            json,
            [
                "PackageType", "SchemaVersion", "DisplayName", "Version", "MinimumCurrentVersion", "MaximumCurrentVersion",
                "UpdaterProtocol", "SigningAlgorithm", "SigningKeyId", "Files"
            ],
            "Files",
            ["Path", "Length", "Sha256", "Install"]);

    /// <summary>
    /// With no name lists, this only requires a root JSON object with no duplicate property names
    /// at any depth.
    /// </summary>
    internal static void ValidateNoDuplicateJsonProperties(ReadOnlySpan<byte> json)
        => ValidateExactJsonShape(json, null, null, null);

    private static void ValidateExactJsonShape(
        ReadOnlySpan<byte> json,
        IReadOnlyList<string>? topLevelPropertyNames,
        string? filesProperty,
        IReadOnlyList<string>? filePropertyNames)
    {
        try
        {
            // The span is copied because JsonDocument.Parse needs memory it can keep for the
            // document's lifetime.
            using var document = JsonDocument.Parse(json.ToArray());
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("Signed update metadata must contain one JSON object.");
            }

            RejectDuplicateProperties(document.RootElement);
            if (topLevelPropertyNames is not null)
            {
                RequireExactPropertyNames(document.RootElement, topLevelPropertyNames);
            }

            if (filesProperty is not null && filePropertyNames is not null)
            {
                if (!document.RootElement.TryGetProperty(filesProperty, out var files)
                    || files.ValueKind != JsonValueKind.Array)
                {
                    throw new InvalidDataException("Signed update metadata contains an invalid file list.");
                }

                foreach (var file in files.EnumerateArray())
                {
                    if (file.ValueKind != JsonValueKind.Object)
                    {
                        throw new InvalidDataException("Signed update metadata contains an invalid file row.");
                    }

                    RequireExactPropertyNames(file, filePropertyNames);
                }
            }
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Signed update metadata is invalid JSON.", exception);
        }
    }

    /// <summary>
    /// Walks objects and arrays recursively. Names that differ only by case count as duplicates, so
    /// an object with both "Path" and "path" is refused.
    /// </summary>
    internal static void RejectDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in element.EnumerateObject())
            {
                if (!seen.Add(property.Name))
                {
                    throw new InvalidDataException("Signed update metadata contains a duplicate JSON property.");
                }

                RejectDuplicateProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray())
            {
                RejectDuplicateProperties(child);
            }
        }
    }

    /// <summary>
    /// Compares names in document order with case-sensitive ordinal matching, so a missing, extra,
    /// renamed or reordered property fails.
    /// </summary>
    internal static void RequireExactPropertyNames(JsonElement element, IReadOnlyList<string> expected)
    {
        var actual = element.EnumerateObject().Select(static property => property.Name).ToArray();
        if (!actual.SequenceEqual(expected, StringComparer.Ordinal))
        {
            throw new InvalidDataException("Signed update metadata contains missing, extra, or out-of-order properties.");
        }
    }
}
