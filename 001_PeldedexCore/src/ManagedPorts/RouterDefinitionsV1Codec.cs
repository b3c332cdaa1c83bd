/*
 * Reads and writes the signed router definitions document that sits beside a catalog. It derives
 * the document's address from the catalog address, checks a parsed document against the verified
 * catalog and its own limits, and rebuilds the canonical envelope bytes that the signature covers.
 * VerifyAndParse reads the envelope, validates it against the catalog, and then verifies the
 * signature over SignatureDomain followed by the unsigned envelope re-serialized from the parsed
 * document. The signed bytes are therefore always this class's own output. The write methods share
 * one fixed property order and JsonOptions, and IsRollback compares two documents so that a newer
 * one can only add definitions or raise revisions.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldedex.Core.Packages;

namespace Peldedex.Core.ManagedPorts;

/// <summary>Strictly reads and writes the separately signed router definitions.</summary>
public static class RouterDefinitionsV1Codec
{
    public const int SchemaVersion = 1;
    public const string DocumentType = "PeldedexRouterDefinitions";
    public const string SigningAlgorithm = "ECDSA-P256-SHA256-DER";
    /// <summary>
    /// These ASCII bytes prefix every signature input, so changing any character, including the
    /// trailing newline, makes every existing signature fail to verify.
    /// </summary>
    public const string SignatureDomain = "peldedex-router-definitions-v1\n";
    public const string FileName = "routers-v1.json";
    public const int MaximumDocumentBytes = 262_144;
    public const int MaximumDefinitions = 32;

    /// <summary>
    /// A null naming policy keeps C# property names as written, and Disallow makes unknown JSON
    /// members an error when reading. The same options serialize the payload, so reading and
    /// writing agree on names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 10
    };

    /// <summary>
    /// The six top-level names of a full envelope, in the order WriteEnvelopePrefix and
    /// WriteCanonicalEnvelope emit them.
    /// </summary>
    private static readonly string[] RootProperties =
    [
        "SchemaVersion", "DocumentType", "SigningAlgorithm",
        "SigningKeyId", "Payload", "Signature"
    ];

    /// <summary>Derives the definition document from the catalog document address.</summary>
    public static Uri DocumentUriFor(Uri catalogUri)
    {
        ArgumentNullException.ThrowIfNull(catalogUri);
        var address = catalogUri.AbsoluteUri;
        const string Name = "catalog-v2.json";
        // The check runs on AbsoluteUri with ordinal comparison, so an address with a query or
        // fragment, or a differently cased file name, is rejected. For example,
        // .../feeds/catalog-v2.json becomes .../feeds/routers-v1.json: the last 15 characters are
        // cut, FileName is appended, and the directory is kept.
        if (!address.EndsWith("/" + Name, StringComparison.Ordinal))
            throw new InvalidDataException("The catalog address does not end in " + Name + ".");
        return new Uri(address[..^Name.Length] + FileName, UriKind.Absolute);
    }

    /// <summary>Whether the offered document would withdraw or lower the revision of any
    /// definition the current one defines. Offers may add, repair or raise; the directory
    /// is a ratchet.</summary>
    public static bool IsRollback(RouterDefinitionsV1 current, RouterDefinitionsV1 candidate)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(candidate);
        // ToDictionary throws ArgumentException if the candidate repeats a RouterId, so both
        // documents are expected to have passed ValidateAgainstCatalogAndThrow first.
        var offered = candidate.Definitions.ToDictionary(
            definition => definition.RouterId, StringComparer.Ordinal);
        // A rollback is any kept definition that is missing from the candidate or offered with a
        // lower Revision; equal revisions pass. For example, if current holds A rev 3 and B rev 1,
        // a candidate with only A rev 4 returns true because B is gone. An empty current document
        // never reports a rollback.
        return current.Definitions.Any(kept =>
            !offered.TryGetValue(kept.RouterId, out var newer) || newer.Revision < kept.Revision);
    }

    /// <summary>
    /// Binds the document to one catalog by its sequence and unsigned-envelope hash, then requires
    /// 1 to 32 valid definitions with distinct RouterIds, compared case-sensitively.
    /// </summary>
    /// <summary>Reads the signed router definitions published beside a verified catalog.</summary>
    public static VerifiedRouterDefinitionsV1 VerifyAndParse(ReadOnlySpan<byte> envelopeBytes, IGameAdapterCatalogV2Trust trust, VerifiedGameAdapterCatalogV2 catalog)
    {
        var (signingKeyId, signature, document) = SignedEnvelopeReader.Read<RouterDefinitionsV1>(envelopeBytes, 256 * 1024, RootProperties, DocumentType, SchemaVersion, SigningAlgorithm, trust, JsonOptions, "router definitions");
        // Catalog binding and the definition checks run on the parsed document before the
        // signature is checked.
        ValidateAgainstCatalogAndThrow(document, catalog);
        // The signature input is SignatureDomain plus the unsigned envelope rebuilt from the
        // parsed document, so it verifies only if the signer produced the same canonical bytes
        // this class writes.
        SignedEnvelopeReader.VerifyAndThrow(trust, signingKeyId, CreateSignatureInput(WriteCanonicalUnsignedEnvelope(document, signingKeyId)), signature, "router definitions");
        return new VerifiedRouterDefinitionsV1 { Document = document, SigningKeyId = signingKeyId };
    }

    public static void ValidateAgainstCatalogAndThrow(
        RouterDefinitionsV1 document,
        VerifiedGameAdapterCatalogV2 catalog)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(catalog);
        // Both the catalog sequence and its unsigned-envelope hash must match exactly; the hash
        // comparison is ordinal, so hex that differs only in case fails.
        if (document.CatalogSequence != catalog.Catalog.Sequence ||
            !string.Equals(
                document.CatalogUnsignedEnvelopeSha256,
                catalog.UnsignedEnvelopeSha256,
                StringComparison.Ordinal))
        {
            // The same signing key may not capture another catalog's directory.
            throw new InvalidDataException(
                "The signed router definitions do not belong to this signed catalog.");
        }

        // A count of 0, or of 33 or more, is rejected; 1 through 32 pass.
        if (document.Definitions is null ||
            document.Definitions.Count is > MaximumDefinitions or 0)
        {
            throw new InvalidDataException(
                "The signed router definitions hold between 1 and 32 definitions.");
        }

        var identities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var definition in document.Definitions)
        {
            if (definition is null)
                throw new InvalidDataException("A signed router definition is empty.");
            // Each definition is validated before its RouterId is recorded, so a duplicate is
            // reported only after the repeated copy has passed its own checks.
            RouterDefinitionCodec.Validate(definition);
            // The set is ordinal, so "Router" and "router" count as distinct routers.
            if (!identities.Add(definition.RouterId))
            {
                throw new InvalidDataException(
                    "The signed router definitions name the same router twice.");
            }
        }
    }

    public static byte[] WriteCanonicalUnsignedEnvelope(
        RouterDefinitionsV1 document,
        string signingKeyId)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The key ID must be exactly 64 lowercase hex characters; uppercase characters or null are
        // rejected.
        if (!IsLowerHex(signingKeyId))
            throw new InvalidDataException("The router definitions signing key ID is invalid.");

        using var stream = new MemoryStream();
        // The inner using block disposes the writer, which flushes its buffered bytes into the
        // stream before ToArray reads it; without it the result could be empty or truncated.
        using (var writer = new Utf8JsonWriter(
                   stream,
                   new JsonWriterOptions { Indented = false }))
        {
            // The payload is serialized separately with JsonOptions and inserted raw, so its bytes
            // are exactly that serializer's output.
            WriteEnvelopePrefix(
                writer,
                signingKeyId,
                JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions));
            // The object is closed without a Signature property; this form is what
            // CreateSignatureInput wraps for signing and verifying.
            writer.WriteEndObject();
        }

        return stream.ToArray();
    }

    public static byte[] WriteCanonicalEnvelope(
        RouterDefinitionsV1 document,
        string signingKeyId,
        string signature)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (!IsLowerHex(signingKeyId))
            throw new InvalidDataException("The router definitions signing key ID is invalid.");
        // ParseSignature is called only to validate the text; the decoded bytes are discarded and
        // the original text is written.
        _ = ParseSignature(signature);

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(
                   stream,
                   new JsonWriterOptions { Indented = false }))
        {
            WriteEnvelopePrefix(
                writer,
                signingKeyId,
                JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions));
            // Signature follows the same prefix the unsigned form uses, so dropping it leaves the
            // unsigned envelope's property order.
            writer.WriteString("Signature", signature);
            writer.WriteEndObject();
        }

        return stream.ToArray();
    }

    public static byte[] CreateSignatureInput(ReadOnlySpan<byte> canonicalUnsignedEnvelope)
    {
        var domain = Encoding.ASCII.GetBytes(SignatureDomain);
        // The result is the domain bytes followed by the envelope; the 31-byte domain with a
        // 100-byte envelope gives 131 bytes.
        var result = new byte[domain.Length + canonicalUnsignedEnvelope.Length];
        domain.CopyTo(result, 0);
        canonicalUnsignedEnvelope.CopyTo(result.AsSpan(domain.Length));
        return result;
    }

    private static void WriteEnvelopePrefix(
        Utf8JsonWriter writer,
        string signingKeyId,
        ReadOnlySpan<byte> payload)
    {
        writer.WriteStartObject();
        writer.WriteNumber("SchemaVersion", SchemaVersion);
        writer.WriteString("DocumentType", DocumentType);
        writer.WriteString("SigningAlgorithm", SigningAlgorithm);
        writer.WriteString("SigningKeyId", signingKeyId);
        // WriteRawValue inserts the already serialized payload without re-encoding it, and the
        // object is left open so the caller can append Signature or close it.
        writer.WritePropertyName("Payload");
        writer.WriteRawValue(payload);
    }

    private static byte[] ParseSignature(string value)
    {
        // The text must be 80 to 120 ASCII characters before decoding is tried.
        if (string.IsNullOrEmpty(value) ||
            value.Length is < 80 or > 120 ||
            value.Any(character => character > 0x7f))
        {
            throw new InvalidDataException("The signed router definitions signature text is invalid.");
        }

        byte[] signature;
        try { signature = Convert.FromBase64String(value); }
        catch (FormatException exception)
        {
            throw new InvalidDataException(
                "The signed router definitions signature is not Base64.", exception);
        }

        // The decoded length must be 64 to 80 bytes, and re-encoding must give back the exact
        // text, which rejects whitespace and other non-canonical spellings that decoding would
        // accept. A 64-byte signature is 88 characters and an 80-byte one is 108.
        if (signature is not { Length: >= 64 and <= 80 } ||
            Convert.ToBase64String(signature) != value)
        {
            throw new InvalidDataException(
                "The signed router definitions signature is not canonical DER/Base64.");
        }

        return signature;
    }

    private static void EnsureNoDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!seen.Add(property.Name))
                {
                    throw new InvalidDataException(
                        "The signed router definitions contain a duplicate JSON property.");
                }

                EnsureNoDuplicateProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray())
                EnsureNoDuplicateProperties(child);
        }
    }

    private static bool IsLowerHex(string? value) =>
        value is { Length: 64 } && value.All(character =>
            character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}
