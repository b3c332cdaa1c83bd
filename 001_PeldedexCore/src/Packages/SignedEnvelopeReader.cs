/*
 * Parses a signed JSON envelope into its key id, signature bytes and typed payload. Before any of
 * those values are returned, it enforces strict shape and trust rules. Read performs every
 * structural and trust check but does not verify the signature. The caller rebuilds the signed
 * bytes and passes them to VerifyAndThrow, so both calls are needed before the payload can be
 * relied on.
 */
using System.Text.Json;

namespace Peldedex.Core.Packages;

/// <summary>
/// Reads the signed envelopes the catalog, game list and router documents share: exact root fields
/// in order, no repeated property, the expected type, schema and algorithm, a signing key the trust
/// accepts, and a canonical Base64 DER signature. The caller rebuilds the unsigned envelope from the
/// typed payload and verifies the signature over it.
/// </summary>
internal static class SignedEnvelopeReader
{
    /// <summary>
    /// rootProperties is read by position: 0 schema version, 1 type, 2 algorithm, 3 signing key id,
    /// 4 payload, 5 signature. It must list exactly the envelope's fields in that order.
    /// </summary>
    internal static (string SigningKeyId, byte[] Signature, T Payload) Read<T>(
        ReadOnlySpan<byte> envelopeBytes, int maximumBytes, IReadOnlyList<string> rootProperties, string typeValue,
        int schemaVersion, string signingAlgorithm, IGameAdapterCatalogV2Trust trust, JsonSerializerOptions payloadOptions, string description)
    {
        ArgumentNullException.ThrowIfNull(trust);
        // Fewer than two bytes cannot hold even an empty JSON object.
        if (envelopeBytes.Length is < 2 || envelopeBytes.Length > maximumBytes)
            throw new InvalidDataException($"The {description} byte length is invalid.");
        try
        {
            using var document = JsonDocument.Parse(envelopeBytes.ToArray(), new JsonDocumentOptions { MaxDepth = 64 });
            var root = document.RootElement;
            // The duplicate scan walks the whole tree, payload included, before any property is
            // looked up by name.
            EnsureNoDuplicateProperties(root, description);
            if (root.ValueKind != JsonValueKind.Object || !root.EnumerateObject().Select(property => property.Name).SequenceEqual(rootProperties, StringComparer.Ordinal))
                throw new InvalidDataException($"The {description} envelope fields, order, or duplicates are invalid.");
            // A wrong JSON kind here makes GetInt32 or GetString throw InvalidOperationException
            // or FormatException, which the catch below turns into InvalidDataException.
            if (root.GetProperty(rootProperties[0]).GetInt32() != schemaVersion
                || root.GetProperty(rootProperties[1]).GetString() != typeValue
                || root.GetProperty(rootProperties[2]).GetString() != signingAlgorithm)
                throw new InvalidDataException($"The {description} envelope type or algorithm is invalid.");
            var signingKeyId = root.GetProperty(rootProperties[3]).GetString();
            // The key id must be exactly 64 lowercase hex characters; uppercase hex is refused
            // before the trust is even asked.
            if (signingKeyId is null || signingKeyId.Length != 64 || signingKeyId.Any(character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))
                || !GameAdapterTrustKeys.Accepts(trust, signingKeyId))
                throw new InvalidDataException($"The {description} is signed by a key this trust root does not accept.");
            var signature = ParseSignature(root.GetProperty(rootProperties[5]).GetString(), description);
            var payload = root.GetProperty(rootProperties[4]).Deserialize<T>(payloadOptions)
                ?? throw new InvalidDataException($"The {description} payload is absent.");
            return (signingKeyId, signature, payload);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException)
        {
            throw new InvalidDataException($"The {description} JSON is invalid.", error);
        }
    }

    internal static void VerifyAndThrow(IGameAdapterCatalogV2Trust trust, string signingKeyId, byte[] signatureInput, byte[] signature, string description)
    {
        // A trust list checks against the named key, while a single trust verifies without the id
        // and relies on the Accepts check already made in Read.
        var verifies = trust is IGameAdapterCatalogV2TrustList list
            ? list.Verify(signingKeyId, signatureInput, signature)
            : trust.Verify(signatureInput, signature);
        if (!verifies) throw new InvalidDataException($"The {description} signature does not verify.");
    }

    private static byte[] ParseSignature(string? value, string description)
    {
        // Only ASCII text of 80 to 120 characters is decoded.
        if (string.IsNullOrEmpty(value) || value.Length is < 80 or > 120 || value.Any(character => character > 127))
            throw new InvalidDataException($"The {description} signature text is invalid.");
        byte[] signature;
        try { signature = Convert.FromBase64String(value); }
        catch (FormatException error) { throw new InvalidDataException($"The {description} signature is not Base64.", error); }
        // Re-encoding must reproduce the exact text, which refuses whitespace, odd padding and
        // other forms FromBase64String would quietly accept.
        if (signature.Length is < 64 or > 80 || Convert.ToBase64String(signature) != value)
            throw new InvalidDataException($"The {description} signature is not canonical DER/Base64.");
        return signature;
    }

    /// <summary>
    /// Recursion depth is bounded by the MaxDepth of 64 that Parse already enforced.
    /// </summary>
    private static void EnsureNoDuplicateProperties(JsonElement element, string description)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new InvalidDataException($"The {description} contains a duplicate JSON property.");
                EnsureNoDuplicateProperties(property.Value, description);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array) foreach (var item in element.EnumerateArray()) EnsureNoDuplicateProperties(item, description);
    }
}
