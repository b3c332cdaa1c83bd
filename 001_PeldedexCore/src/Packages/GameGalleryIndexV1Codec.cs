/*
 * Verifies and re-serializes the signed game list that sits beside a verified catalog.
 * VerifyAndParse has SignedEnvelopeReader read the envelope and then checks the parsed index entry
 * by entry against the catalog. It then verifies the signature over SignatureDomain followed by an
 * envelope rewritten from the parsed index, so the signed bytes come from parsed content rather
 * than from the file as received. WriteCanonicalUnsignedEnvelope and WriteCanonicalEnvelope share
 * WriteEnvelopePrefix, so the signed form and the published form have the same property order and
 * payload bytes.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

/// <summary>
/// Signed, bounded game library presentation shipped beside the catalog.
/// </summary>
public static class GameGalleryIndexV1Codec
{
    public const int SchemaVersion = 1;
    public const string IndexType = "PeldedexGameGalleryIndex";
    public const string SigningAlgorithm = "ECDSA-P256-SHA256-DER";
    public const string SignatureDomain = "peldedex-game-gallery-index-v1\n";
    public const string FileName = "gallery-v1.json";
    public const int MaximumArtworkBytes = 32 * 1024;
    public const int MaximumIndexBytes = 12 * 1024 * 1024;
    public const int MaximumDisplayNameLength = 128;
    public const int MaximumDescriptionLength = 2048;
    public const string SteamCmdProvider = "SteamCmd";
    public const string HttpsZipProvider = "HttpsZip";

    /// <summary>
    /// A null naming policy keeps property names as declared. Never writes null members too, so the
    /// canonical payload lists them. Disallow makes deserialization reject properties the model
    /// does not declare.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 10
    };

    /// <summary>
    /// These are passed to SignedEnvelopeReader.Read, and they are the same root names, in the same
    /// order, that WriteEnvelopePrefix and WriteCanonicalEnvelope write.
    /// </summary>
    static readonly string[] RootProperties =
        ["SchemaVersion", "IndexType", "SigningAlgorithm", "SigningKeyId", "Payload", "Signature"];

    /// <summary>
    /// The standard 8-byte PNG file signature, matched against the start of decoded artwork.
    /// </summary>
    static readonly byte[] PngSignature =
        [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];

    public static Uri IndexUriFor(Uri catalogUri)
    {
        ArgumentNullException.ThrowIfNull(catalogUri);
        var value = catalogUri.AbsoluteUri;
        const string suffix = "/catalog-v2.json";
        if (!value.EndsWith(suffix, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The catalog address does not end in catalog-v2.json.");
        }

        // Cutting suffix.Length - 1 (15) characters keeps the slash, so …/catalog-v2.json becomes
        // …/gallery-v1.json in the same directory. A query or fragment after the name fails the
        // suffix check above.
        return new Uri(
            value[..^(suffix.Length - 1)] + FileName,
            UriKind.Absolute);
    }

    /// <summary>Reads the signed game list published beside a verified catalog.</summary>
    public static VerifiedGameGalleryIndexV1 VerifyAndParse(ReadOnlySpan<byte> envelopeBytes, IGameAdapterCatalogV2Trust trust, VerifiedGameAdapterCatalogV2 catalog)
    {
        var (signingKeyId, signature, index) = SignedEnvelopeReader.Read<GameGalleryIndexV1>(envelopeBytes, MaximumIndexBytes, RootProperties, IndexType, SchemaVersion, SigningAlgorithm, trust, JsonOptions, "game list");
        // Binding to the catalog runs before the signature check, and both must pass before
        // anything is returned.
        ValidateAgainstCatalogAndThrow(index, catalog);
        // The signature is checked over canonical bytes rebuilt from the parsed index without
        // Signature, so formatting differences in the received file do not affect it.
        SignedEnvelopeReader.VerifyAndThrow(trust, signingKeyId, CreateSignatureInput(WriteCanonicalUnsignedEnvelope(index, signingKeyId)), signature, "game list");
        // ToDictionary throws ArgumentException on a repeated PackageId, so a list with duplicate
        // IDs is never returned.
        return new VerifiedGameGalleryIndexV1 { Index = index, SigningKeyId = signingKeyId, EntriesByPackageId = index.Entries.ToDictionary(entry => entry.PackageId, StringComparer.Ordinal) };
    }

    public static void ValidateAgainstCatalogAndThrow(
        GameGalleryIndexV1 index,
        VerifiedGameAdapterCatalogV2 catalog)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(catalog);
        // The list binds to one catalog through the same sequence, the same unsigned-envelope
        // SHA-256 text compared ordinally, and the same entry count. A null Entries list also
        // fails here, before the loop reads it.
        if (index.CatalogSequence != catalog.Catalog.Sequence ||
            !string.Equals(
                index.CatalogUnsignedEnvelopeSha256,
                catalog.UnsignedEnvelopeSha256,
                StringComparison.Ordinal) ||
            index.Entries is null ||
            index.Entries.Count != catalog.Catalog.Entries.Count)
        {
            throw new InvalidDataException(
                "The signed game list does not belong to this signed catalog.");
        }

        // Entries are paired by position, so the list must keep the catalog's order, and the same
        // IDs in another order fail.
        for (var iEntry = 0; iEntry < index.Entries.Count; iEntry++)
        {
            var galleryEntry = index.Entries[iEntry];
            var catalogEntry = catalog.Catalog.Entries[iEntry];
            if (galleryEntry is null ||
                !string.Equals(
                    galleryEntry.PackageId,
                    catalogEntry.PackageId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    galleryEntry.PackageVersion,
                    catalogEntry.PackageVersion,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "A signed game list entry does not match its catalog entry.");
            }

            ValidateEntryAndThrow(galleryEntry);
        }
    }

    public static void ValidateEntryAndThrow(GameGalleryIndexV1Entry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Text must be non-null, free of control characters and without leading or trailing
        // whitespace. Description may be empty but DisplayName and TileColor may not. SteamAppId 0
        // and a negative disk estimate are rejected, and a StoreUrl that is present must parse
        // through GameAdapterStoreUri.
        if (!IsBoundedText(
                entry.DisplayName,
                minimum: 1,
                maximum: MaximumDisplayNameLength) ||
            !IsBoundedText(
                entry.Description,
                minimum: 0,
                maximum: MaximumDescriptionLength) ||
            !IsBoundedText(
                entry.TileColor,
                minimum: 1,
                maximum: 32) ||
            entry.Provider is not (SteamCmdProvider or HttpsZipProvider) ||
            entry.SteamAppId == 0 ||
            entry.EstimatedRequiredDiskBytes is < 0 ||
            (entry.StoreUrl is not null &&
             GameAdapterStoreUri.TryParse(entry.StoreUrl) is null))
        {
            throw new InvalidDataException(
                $"The signed game list entry '{entry.PackageId}' has an invalid value.");
        }

        var artwork = entry.ArtworkPngBase64;
        // Artwork is optional, and a null picture ends validation.
        if (artwork is null)
        {
            return;
        }

        byte[] bytes;
        try
        {
            // 43_692 is the Base64 length of 32 KiB: ceil(32768 / 3) × 4 = 10923 × 4. 12
            // characters is the shortest text that can hold the 8-byte PNG signature. This throw
            // is not caught by the FormatException handler below.
            if (artwork.Length is < 12 or > 43_692)
            {
                throw new InvalidDataException(
                    $"The signed game list picture for '{entry.PackageId}' is outside its size bound.");
            }

            bytes = Convert.FromBase64String(artwork);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException(
                $"The signed game list picture for '{entry.PackageId}' is not Base64.",
                exception);
        }

        // Re-encoding must reproduce the text exactly, which rejects whitespace and other
        // non-canonical forms that FromBase64String accepts, so the rewritten payload used for
        // signing repeats the same string.
        if (bytes.Length > MaximumArtworkBytes ||
            !bytes.AsSpan().StartsWith(PngSignature) ||
            !string.Equals(
                Convert.ToBase64String(bytes),
                artwork,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"The signed game list picture for '{entry.PackageId}' is not a bounded canonical PNG.");
        }
    }

    public static byte[] WriteCanonicalUnsignedEnvelope(
        GameGalleryIndexV1 index,
        string signingKeyId)
    {
        ArgumentNullException.ThrowIfNull(index);
        // A key ID must be exactly 64 lowercase hex characters before it goes into the signed
        // bytes.
        if (!IsLowerHex(signingKeyId))
        {
            throw new InvalidDataException("The game list signing key ID is invalid.");
        }

        // The writer is disposed in its own block so it flushes into the stream before ToArray
        // reads it.
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(
            stream,
            new JsonWriterOptions { Indented = false }))
        {
            WriteEnvelopePrefix(
                writer,
                signingKeyId,
                JsonSerializer.SerializeToUtf8Bytes(index, JsonOptions));
            // Closing the object right after Payload gives the unsigned form that
            // CreateSignatureInput prefixes and the signature covers.
            writer.WriteEndObject();
        }

        return stream.ToArray();
    }

    public static byte[] WriteCanonicalEnvelope(
        GameGalleryIndexV1 index,
        string signingKeyId,
        string signature)
    {
        ArgumentNullException.ThrowIfNull(index);
        if (!IsLowerHex(signingKeyId))
        {
            throw new InvalidDataException("The game list signing key ID is invalid.");
        }

        // Only validation is wanted here. The decoded bytes are discarded and the original text is
        // written.
        _ = ParseSignature(signature);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(
            stream,
            new JsonWriterOptions { Indented = false }))
        {
            WriteEnvelopePrefix(
                writer,
                signingKeyId,
                JsonSerializer.SerializeToUtf8Bytes(index, JsonOptions));
            writer.WriteString("Signature", signature);
            writer.WriteEndObject();
        }

        return stream.ToArray();
    }

    public static byte[] CreateSignatureInput(
        ReadOnlySpan<byte> canonicalUnsignedEnvelope)
    {
        // The domain is 31 ASCII bytes including its trailing newline, so the output length is 31
        // plus the envelope length.
        var domain = Encoding.ASCII.GetBytes(SignatureDomain);
        var output = new byte[domain.Length + canonicalUnsignedEnvelope.Length];
        domain.CopyTo(output, 0);
        canonicalUnsignedEnvelope.CopyTo(output.AsSpan(domain.Length));
        return output;
    }

    static void WriteEnvelopePrefix(
        Utf8JsonWriter writer,
        string signingKeyId,
        ReadOnlySpan<byte> payload)
    {
        writer.WriteStartObject();
        writer.WriteNumber("SchemaVersion", SchemaVersion);
        writer.WriteString("IndexType", IndexType);
        writer.WriteString("SigningAlgorithm", SigningAlgorithm);
        writer.WriteString("SigningKeyId", signingKeyId);
        writer.WritePropertyName("Payload");
        // With skipInputValidation false, the writer checks that the pre-serialized payload is
        // valid JSON before embedding it unchanged.
        writer.WriteRawValue(payload, skipInputValidation: false);
    }

    static byte[] ParseSignature(string value)
    {
        // The text must be 80 to 120 ASCII characters. For comparison, a 64-byte value encodes to
        // 88 characters and an 80-byte value to 108.
        if (string.IsNullOrEmpty(value) ||
            value.Length is < 80 or > 120 ||
            value.Any(character => character > 127))
        {
            throw new InvalidDataException(
                "The signed game list signature text is invalid.");
        }

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(value);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException(
                "The signed game list signature is not Base64.",
                exception);
        }

        // The round-trip comparison rejects Base64 that decodes but is not in its single canonical
        // form.
        if (bytes.Length is < 64 or > 80 ||
            Convert.ToBase64String(bytes) != value)
        {
            throw new InvalidDataException(
                "The signed game list signature is not canonical DER/Base64.");
        }

        return bytes;
    }

    static void EnsureNoDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw new InvalidDataException(
                        "The signed game list contains a duplicate JSON property.");
                }

                EnsureNoDuplicateProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray())
            {
                EnsureNoDuplicateProperties(child);
            }
        }
    }

    /// <summary>
    /// Length counts UTF-16 code units, and comparing with Trim() rejects leading or trailing
    /// whitespace.
    /// </summary>
    static bool IsBoundedText(string? value, int minimum, int maximum) =>
        value is not null &&
        value.Length >= minimum &&
        value.Length <= maximum &&
        !value.Any(char.IsControl) &&
        string.Equals(value, value.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// Exactly 64 characters, digits and lowercase a–f only, so uppercase hex fails.
    /// </summary>
    static bool IsLowerHex(string? value) =>
        value is { Length: 64 } &&
        value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
