/*
 * Reads, validates and writes a signed JSON catalog that describes game packages and the Peldedex
 * versions allowed to show it. Read checks encoding, parse depth, the exact root property order,
 * the format constants and the key ID. It then rebuilds compact unsigned bytes from the parsed
 * payload through WriteUnsignedRoot, prefixes the domain string via CreateSignatureInput, and asks
 * the trust to verify the result before checking any payload field. WriteUnsigned(catalog)
 * produces the same layout from a record for signing, and WriteCanonical adds the Signature
 * property. IsCompatible then tests the running version against the parsed window.
 */
using Peldedex.Core;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Peldedex.Service;

/// <summary>
/// A descriptive-only game package catalog together with its supported-version window.
/// </summary>
internal sealed record SignedGamePackageCatalog(
    long Sequence,
    DateTimeOffset PublishedAtUtc,
    string MinimumPeldedexVersion,
    string? MaximumPeldedexVersion,
    IReadOnlyList<OnlineGamePackageDescription> Packages);

/// <summary>
/// Versioned, bounded signed-catalog model. The payload is descriptive only;
/// it never carries a precise URL, SHA-256, or filesystem path.
/// </summary>
internal static class SignedGamePackageCatalogCodec
{
    /// <summary>
    /// These three constants are written into every output and must match exactly on read, so
    /// changing one makes catalogs written with the old value unreadable.
    /// </summary>
    internal const int SchemaVersion = 1;
    internal const string CatalogType = "PeldedexGameGalleryDescriptive";
    internal const string SigningAlgorithm = "ECDSA-P256-SHA256-DER";
    /// <summary>
    /// CreateSignatureInput prepends this ASCII text, including its trailing newline, to the
    /// canonical unsigned bytes.
    /// </summary>
    internal const string SignatureDomain = "peldedex-game-gallery-descriptive-v1\n";
    /// <summary>
    /// Only Read enforces this limit; the writers emit whatever list the record holds.
    /// </summary>
    internal const int MaximumPackages = 32;
    /// <summary>
    /// Read rejects any catalog whose minimum version is below 0.8.8.
    /// </summary>
    private static readonly Version EarliestCatalogAwarePeldedexVersion = new(0, 8, 8);
    /// <summary>
    /// Passing true as the second argument makes invalid byte sequences throw
    /// DecoderFallbackException instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// RequireObjectProperties compares these lists in order, so each array fixes both the allowed
    /// names and their required order, which must match what the writers emit.
    /// </summary>
    private static readonly string[] RootProperties = ["SchemaVersion", "CatalogType", "SigningAlgorithm", "SigningKeyId", "Payload", "Signature"];
    private static readonly string[] PayloadProperties = ["Sequence", "PublishedAtUtc", "MinimumPeldedexVersion", "MaximumPeldedexVersion", "Packages"];
    private static readonly string[] PackageProperties = ["PackageId", "Visible", "Order", "DisplayName", "Description"];

    /// <summary>
    /// Reads a signed catalog: the document must be strict UTF-8 JSON in the canonical property
    /// order, name this catalog format and the trusted key, and carry a signature over the
    /// canonical unsigned form that the trust accepts. The payload is then checked field by field.
    /// </summary>
    internal static SignedGamePackageCatalog Read(byte[] content, IGamePackageCatalogTrust trust)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(trust);
        // The decoded string is discarded; the call only tests that the bytes are valid UTF-8.
        try { StrictUtf8.GetString(content); }
        catch (DecoderFallbackException exception) { throw new InvalidDataException("The signed catalog is not valid UTF-8.", exception); }
        System.Text.Json.JsonDocument document;
        // The deepest legitimate nesting is root, Payload, Packages, then a package object, so a
        // depth of 8 leaves room; deeper input throws JsonException and is reported as invalid
        // JSON.
        try { document = System.Text.Json.JsonDocument.Parse(content, new System.Text.Json.JsonDocumentOptions { MaxDepth = 8 }); }
        catch (System.Text.Json.JsonException exception) { throw new InvalidDataException("The signed catalog is not valid JSON.", exception); }
        using (document)
        {
            var root = document.RootElement;
            // JsonDocument keeps repeated property names, so a duplicate changes the name sequence
            // and is rejected here along with missing, extra or reordered fields.
            RequireObjectProperties(root, RootProperties, "catalog");
            // ValueKind is checked first because TryGetInt32 throws rather than returning false on
            // a non-number element.
            if (root.GetProperty("SchemaVersion").ValueKind != System.Text.Json.JsonValueKind.Number
                || !root.GetProperty("SchemaVersion").TryGetInt32(out var schema) || schema != SchemaVersion
                || root.GetProperty("CatalogType").GetString() != CatalogType
                || root.GetProperty("SigningAlgorithm").GetString() != SigningAlgorithm)
                throw new InvalidDataException("The signed catalog format is not supported.");
            var keyId = root.GetProperty("SigningKeyId").GetString();
            // The comparison is ordinal, so a key ID that differs only in case is refused.
            if (!string.Equals(keyId, trust.SigningKeyId, StringComparison.Ordinal))
                throw new InvalidDataException("The signed catalog names an untrusted signing key.");
            // A null signature becomes an empty byte array, which then fails the length check in
            // ParseSignature.
            var signature = ParseSignature(Encoding.ASCII.GetBytes(root.GetProperty("Signature").GetString() ?? string.Empty));
            var payload = root.GetProperty("Payload");
            // The verified bytes are not the received bytes. They are the header plus the parsed
            // payload re-written compactly, so insignificant whitespace in the received document
            // does not affect verification.
            if (!trust.Verify(CreateSignatureInput(WriteUnsigned(payload, keyId)), signature))
                throw new InvalidDataException("The signed catalog signature is not valid.");

            // Payload structure and values are checked only after the signature has been accepted.
            RequireObjectProperties(payload, PayloadProperties, "catalog payload");
            if (!payload.GetProperty("Sequence").TryGetInt64(out var sequence) || sequence < 1)
                throw new InvalidDataException("The signed catalog sequence is invalid.");
            // The format requires whole seconds and a literal Z, with no offset or fractional
            // seconds. It is the same format both writers emit, so a written catalog reads back
            // unchanged.
            if (!DateTimeOffset.TryParseExact(payload.GetProperty("PublishedAtUtc").GetString(), "yyyy-MM-dd'T'HH:mm:ss'Z'",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var published))
                throw new InvalidDataException("The signed catalog publication time is not canonical.");
            // For example, "0.8.7" fails the next check and "0.8.8" passes.
            var minimum = RequireVersion(payload.GetProperty("MinimumPeldedexVersion").GetString() ?? string.Empty, "minimum Peldedex version");
            if (Version.Parse(minimum) < EarliestCatalogAwarePeldedexVersion)
                throw new InvalidDataException("The catalog minimum Peldedex version predates signed catalogs.");
            var maximumElement = payload.GetProperty("MaximumPeldedexVersion");
            // JSON null means there is no upper bound; any other value must be a canonical version
            // string.
            var maximum = maximumElement.ValueKind == System.Text.Json.JsonValueKind.Null ? null
                : RequireVersion(maximumElement.GetString() ?? string.Empty, "maximum Peldedex version");
            // Equal bounds are accepted: a minimum and maximum of 1.2.0 allow exactly that one
            // version.
            if (maximum is not null && Version.Parse(maximum) < Version.Parse(minimum))
                throw new InvalidDataException("The catalog supported-version window is empty.");

            var packagesElement = payload.GetProperty("Packages");
            // An empty array is accepted; more than 32 entries is rejected.
            if (packagesElement.ValueKind != System.Text.Json.JsonValueKind.Array || packagesElement.GetArrayLength() > MaximumPackages)
                throw new InvalidDataException("The signed catalog package list is invalid.");
            var packages = new List<OnlineGamePackageDescription>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var element in packagesElement.EnumerateArray())
            {
                RequireObjectProperties(element, PackageProperties, "catalog package");
                var id = RequirePackageId(element.GetProperty("PackageId").GetString() ?? string.Empty);
                if (!ids.Add(id))
                    throw new InvalidDataException("The signed catalog lists a package twice.");
                // Visible must be a JSON true or false literal, and Order must be a non-negative
                // Int32. Order values are not checked for uniqueness.
                var visible = element.GetProperty("Visible");
                if (visible.ValueKind is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
                    || !element.GetProperty("Order").TryGetInt32(out var order) || order < 0)
                    throw new InvalidDataException("A signed catalog package is invalid.");
                // Packages keep their array order. Display names are limited to 64 characters and
                // descriptions to 512.
                packages.Add(new OnlineGamePackageDescription(
                    id,
                    visible.GetBoolean(),
                    order,
                    RequireText(element.GetProperty("DisplayName").GetString() ?? string.Empty, 64, "display name"),
                    RequireText(element.GetProperty("Description").GetString() ?? string.Empty, 512, "description")));
            }

            return new SignedGamePackageCatalog(sequence, published, minimum, maximum, packages);
        }
    }

    /// <summary>
    /// Decides whether the running Peldedex can safely display this catalog.
    /// </summary>
    internal static bool IsCompatible(SignedGamePackageCatalog catalog, Version currentVersion)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(currentVersion);
        var minimum = Version.Parse(catalog.MinimumPeldedexVersion);
        var maximum = catalog.MaximumPeldedexVersion is null ? null : Version.Parse(catalog.MaximumPeldedexVersion);
        return currentVersion >= minimum && (maximum is null || currentVersion <= maximum);
    }

    /// <summary>
    /// Writes the full document, with Signature last as RootProperties requires. The record is not
    /// validated and the signature string is written as given.
    /// </summary>
    internal static byte[] WriteCanonical(SignedGamePackageCatalog catalog, string signingKeyId, string signature)
    {
        using var stream = new MemoryStream();
        using var writer = new System.Text.Json.Utf8JsonWriter(stream, new System.Text.Json.JsonWriterOptions { Indented = false });
        writer.WriteStartObject();
        writer.WriteNumber("SchemaVersion", SchemaVersion);
        writer.WriteString("CatalogType", CatalogType);
        writer.WriteString("SigningAlgorithm", SigningAlgorithm);
        writer.WriteString("SigningKeyId", signingKeyId);
        writer.WriteStartObject("Payload");
        writer.WriteNumber("Sequence", catalog.Sequence);
        writer.WriteString("PublishedAtUtc", catalog.PublishedAtUtc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
        writer.WriteString("MinimumPeldedexVersion", catalog.MinimumPeldedexVersion);
        if (catalog.MaximumPeldedexVersion is null)
            writer.WriteNull("MaximumPeldedexVersion");
        else
            writer.WriteString("MaximumPeldedexVersion", catalog.MaximumPeldedexVersion);
        writer.WriteStartArray("Packages");
        foreach (var package in catalog.Packages)
        {
            writer.WriteStartObject();
            writer.WriteString("PackageId", package.PackageId);
            writer.WriteBoolean("Visible", package.Visible);
            writer.WriteNumber("Order", package.Order);
            writer.WriteString("DisplayName", package.DisplayName);
            writer.WriteString("Description", package.Description);
            writer.WriteEndObject();
        }

        writer.WriteEndArray();
        writer.WriteEndObject();
        writer.WriteString("Signature", signature);
        writer.WriteEndObject();
        // The explicit Flush is needed because the using-declared writer is disposed only after
        // the return expression has run ToArray.
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Produces the bytes a signer passes through CreateSignatureInput before signing. The writer's
    /// inner using block flushes it on disposal, before ToArray runs.
    /// </summary>
    internal static byte[] WriteUnsigned(SignedGamePackageCatalog catalog, string signingKeyId)
    {
        using var stream = new MemoryStream();
        using (var writer = new System.Text.Json.Utf8JsonWriter(stream, new System.Text.Json.JsonWriterOptions { Indented = false }))
        {
            // This payload layout must mirror WriteCanonical's payload exactly, or signatures made
            // over these bytes will not verify when Read rebuilds them from the parsed document.
            WriteUnsignedRoot(writer, signingKeyId, payloadWriter =>
            {
                payloadWriter.WriteStartObject();
                payloadWriter.WriteNumber("Sequence", catalog.Sequence);
                payloadWriter.WriteString("PublishedAtUtc", catalog.PublishedAtUtc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
                payloadWriter.WriteString("MinimumPeldedexVersion", catalog.MinimumPeldedexVersion);
                if (catalog.MaximumPeldedexVersion is null)
                    payloadWriter.WriteNull("MaximumPeldedexVersion");
                else
                    payloadWriter.WriteString("MaximumPeldedexVersion", catalog.MaximumPeldedexVersion);
                payloadWriter.WriteStartArray("Packages");
                foreach (var package in catalog.Packages)
                {
                    payloadWriter.WriteStartObject();
                    payloadWriter.WriteString("PackageId", package.PackageId);
                    payloadWriter.WriteBoolean("Visible", package.Visible);
                    payloadWriter.WriteNumber("Order", package.Order);
                    payloadWriter.WriteString("DisplayName", package.DisplayName);
                    payloadWriter.WriteString("Description", package.Description);
                    payloadWriter.WriteEndObject();
                }

                payloadWriter.WriteEndArray();
                payloadWriter.WriteEndObject();
            });
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Used by Read so that the verified bytes share the header writer with the signing path; only
    /// the payload comes from the received element.
    /// </summary>
    private static byte[] WriteUnsigned(System.Text.Json.JsonElement payload, string signingKeyId)
    {
        using var stream = new MemoryStream();
        using (var writer = new System.Text.Json.Utf8JsonWriter(stream, new System.Text.Json.JsonWriterOptions { Indented = false }))
        {
            WriteUnsignedRoot(writer, signingKeyId, payloadWriter => payload.WriteTo(payloadWriter));
        }

        return stream.ToArray();
    }

    private static void WriteUnsignedRoot(System.Text.Json.Utf8JsonWriter writer, string signingKeyId, Action<System.Text.Json.Utf8JsonWriter> writePayload)
    {
        writer.WriteStartObject();
        writer.WriteNumber("SchemaVersion", SchemaVersion);
        writer.WriteString("CatalogType", CatalogType);
        writer.WriteString("SigningAlgorithm", SigningAlgorithm);
        writer.WriteString("SigningKeyId", signingKeyId);
        // The delegate must write exactly one JSON value after this property name, or the writer
        // throws on the closing brace.
        writer.WritePropertyName("Payload");
        writePayload(writer);
        writer.WriteEndObject();
    }

    /// <summary>
    /// The domain string's trailing newline is the only separator between it and the catalog bytes.
    /// </summary>
    internal static byte[] CreateSignatureInput(byte[] canonicalUnsignedCatalog)
    {
        var domain = Encoding.ASCII.GetBytes(SignatureDomain);
        var input = new byte[domain.Length + canonicalUnsignedCatalog.Length];
        domain.CopyTo(input, 0);
        canonicalUnsignedCatalog.CopyTo(input, domain.Length);
        return input;
    }

    // The signature is DER encoded as standard Base64, restricted to the P-256 DER length range,
    // and must round-trip exactly.
    private static byte[] ParseSignature(byte[] bytes)
    {
        // The text must be 80 to 120 ASCII characters. After decoding, 64 to 80 bytes corresponds
        // to 88 to 108 Base64 characters.
        if (bytes.Length is < 80 or > 120 || bytes.Any(value => value > 127))
            throw new InvalidDataException("The embedded catalog signature is invalid.");
        var text = Encoding.ASCII.GetString(bytes);
        byte[] signature;
        try { signature = Convert.FromBase64String(text); }
        catch (FormatException exception) { throw new InvalidDataException("The embedded catalog signature is not canonical Base64.", exception); }
        // FromBase64String tolerates whitespace and non-zero padding bits; re-encoding and
        // comparing rejects any text that is not the single standard Base64 form.
        if (signature.Length is < 64 or > 80 || Convert.ToBase64String(signature) != text)
            throw new InvalidDataException("The embedded catalog signature is not canonical DER/Base64.");
        return signature;
    }

    private static void RequireObjectProperties(System.Text.Json.JsonElement element, IReadOnlyList<string> expected, string description)
    {
        // Properties are enumerated in document order, so the comparison checks order as well as
        // membership.
        if (element.ValueKind != System.Text.Json.JsonValueKind.Object || !element.EnumerateObject().Select(property => property.Name).SequenceEqual(expected, StringComparer.Ordinal))
            throw new InvalidDataException($"The signed {description} fields, duplicates, or property order are invalid.");
    }

    private static string RequirePackageId(string value)
    {
        // Only lowercase ASCII letters, digits and hyphens are allowed, up to 64 characters:
        // "my-game2" passes and "My_Game" fails.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 64 || value.Any(character => !(character is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')))
            throw new InvalidDataException("A signed catalog package ID is not canonical.");
        return value;
    }

    private static string RequireText(string value, int maximum, string field)
    {
        // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
        // uses two of the limit. The text must also be non-blank, already trimmed and in NFC form.
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximum || value != value.Trim() || !value.IsNormalized(NormalizationForm.FormC) || value.EnumerateRunes().Any(rune =>
        {
            var category = Rune.GetUnicodeCategory(rune);
            // This range covers line and paragraph separators, control, format, surrogate and
            // private-use characters, plus unassigned code points. Tabs and newlines are therefore
            // rejected.
            return category is >= System.Globalization.UnicodeCategory.LineSeparator and <= System.Globalization.UnicodeCategory.PrivateUse or System.Globalization.UnicodeCategory.OtherNotAssigned;
        }))
            throw new InvalidDataException($"A signed catalog {field} is invalid.");
        return value;
    }

    private static string RequireVersion(string value, string field)
    {
        // The pattern requires exactly three dot-separated parts without leading zeros, so
        // "1.02.0" and "1.2" fail. Version.TryParse additionally rejects parts too large for an
        // Int32.
        if (string.IsNullOrEmpty(value) || !Regex.IsMatch(value, @"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)$", RegexOptions.CultureInvariant) || !Version.TryParse(value, out _))
            throw new InvalidDataException($"The catalog {field} is not canonical.");
        return value;
    }
}
