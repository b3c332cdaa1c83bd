/*
 * Verifies a signed update manifest and returns it with the version and package URI from
 * validation. The input must be 1 to 64 KiB. It is deserialized and validated against the
 * endpoint. The hash and key id must be 64 lowercase hex characters, and the trust must accept the
 * key id. The Base64 signature must be a strict DER sequence of two integers. The signature is
 * checked against the domain prefix plus the canonical identity JSON. Finally, the input bytes
 * must equal the re-serialized canonical manifest, so each accepted manifest has a single byte
 * form.
 */
using System.Formats.Asn1;

using System.IO;

using System.Linq;

using System.Text;

using System.Text.Json;

namespace Peldedex.Core.Updates;

public sealed record PeldedexVerifiedUpdateManifest(
    PeldedexUpdateManifest Manifest,
    Version Version,
    Uri PackageUri);

public static class PeldedexUpdateManifestCodec
{
    public const int MaximumManifestBytes = 64 * 1024;
    /// <summary>
    /// Prepended as 35 ASCII bytes to the identity JSON, so a signature made over that JSON alone
    /// does not verify.
    /// </summary>
    public const string SignatureDomain = "peldedex-native-update-manifest-v1\n";

    public static PeldedexVerifiedUpdateManifest VerifyAndParse(
        ReadOnlyMemory<byte> manifestBytes,
        IPeldedexUpdateManifestTrust trust,
        PeldedexUpdateEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(trust);
        ArgumentNullException.ThrowIfNull(endpoint);
        // Rejects empty input and anything over 65536 bytes (65537 throws) before any JSON
        // parsing.
        if (manifestBytes.Length is <= 0 or > MaximumManifestBytes)
            throw new InvalidDataException("The signed update manifest size is invalid.");

        var manifest = PeldedexUpdateJson.DeserializeManifest(manifestBytes);
        var validation = PeldedexUpdateManifestValidator.ValidateAndThrow(
            manifest,
            endpoint);
        // Uppercase hex fails here, which keeps these values in the exact form the canonical byte
        // comparison below expects.
        if (!IsLowerHex(manifest.PackageSha256, 64) ||
            !IsLowerHex(manifest.PublisherKeyId, 64) ||
            !PeldedexUpdateManifestTrustKeys.Accepts(
                trust,
                manifest.PublisherKeyId))
            throw new InvalidDataException(
                "The update publisher identity or hash is invalid.");

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(manifest.Signature);
            // Only the Base64 FormatException is wrapped here; ValidateDerSignature raises its own
            // InvalidDataException.
            ValidateDerSignature(signature);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException(
                "The update signature is not valid Base64.",
                exception);
        }

        // The signed bytes leave out the signature field and end with publisherKeyId, so the key
        // id is covered by the signature.
        var unsigned = WriteCanonicalUnsignedIdentity(manifest);
        if (!PeldedexUpdateManifestTrustKeys.Verify(
            trust,
            manifest.PublisherKeyId,
            CreateSignatureInput(unsigned),
            signature))
        {
            throw new InvalidDataException(
                "The Peldedex update signature is invalid.");
        }
        var canonical = WriteCanonicalManifest(manifest);
        // Any extra whitespace, reordered or unknown properties, or alternative escaping makes the
        // bytes differ from the writer's output, and the manifest is rejected.
        if (!canonical.AsSpan().SequenceEqual(manifestBytes.Span))
        {
            throw new InvalidDataException(
                "The signed update manifest is not canonical JSON.");
        }

        return new PeldedexVerifiedUpdateManifest(
            manifest,
            validation.Version,
            validation.PackageUri);
    }

    /// <summary>
    /// Produces the identity JSON that VerifyAndParse checks the signature against once
    /// CreateSignatureInput has added the prefix.
    /// </summary>
    public static byte[] WriteCanonicalUnsignedIdentity(
        PeldedexUpdateManifest manifest)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            WriteIdentity(writer, manifest);
            writer.WriteString("publisherKeyId", manifest.PublisherKeyId);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Uses the same field order as the identity JSON, with signature inserted before
    /// publisherKeyId, and compact writer output.
    /// </summary>
    public static byte[] WriteCanonicalManifest(PeldedexUpdateManifest manifest)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            WriteIdentity(writer, manifest);
            writer.WriteString("signature", manifest.Signature);
            writer.WriteString("publisherKeyId", manifest.PublisherKeyId);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// For example, the 35-byte domain plus a 200-byte identity gives a 235-byte array with the
    /// prefix first.
    /// </summary>
    public static byte[] CreateSignatureInput(
        ReadOnlySpan<byte> unsignedIdentity)
    {
        var domain = Encoding.ASCII.GetBytes(SignatureDomain);
        var input = new byte[domain.Length + unsignedIdentity.Length];
        domain.CopyTo(input, 0);
        unsignedIdentity.CopyTo(input.AsSpan(domain.Length));
        return input;
    }

    /// <summary>
    /// Both writers share this, so the signed identity and the canonical manifest start with the
    /// same fields in the same order.
    /// </summary>
    private static void WriteIdentity(
        Utf8JsonWriter writer,
        PeldedexUpdateManifest manifest)
    {
        writer.WriteNumber("schemaVersion", manifest.SchemaVersion);
        writer.WriteString("version", manifest.Version);
        writer.WriteString("packageUri", manifest.PackageUri);
        writer.WriteString("packageSha256", manifest.PackageSha256);
    }

    private static void ValidateDerSignature(byte[] signature)
    {
        if (signature.Length is < 8 or > 80)
            throw new InvalidDataException("The update signature length is invalid.");
        try
        {
            // DER rules reject non-minimal lengths and integers. The sequence must hold exactly
            // two INTEGERs with no trailing bytes, the layout Verify expects as
            // Rfc3279DerSequence.
            var outer = new AsnReader(signature, AsnEncodingRules.DER);
            var sequence = outer.ReadSequence();
            sequence.ReadIntegerBytes();
            sequence.ReadIntegerBytes();
            sequence.ThrowIfNotEmpty();
            outer.ThrowIfNotEmpty();
        }
        catch (AsnContentException exception)
        {
            throw new InvalidDataException(
                "The update signature is not canonical DER.",
                exception);
        }
    }

    private static bool IsLowerHex(string? value, int length)
    {
        // Returns false for null; "A1…" fails while "a1…" passes.
        return value?.Length == length &&
            value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }
}
