using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Peldedex.Core.Licensing;

public sealed partial class LicenceTrust
{
    /// <summary>The envelope schema this reader accepts.</summary>
    private const int SignedDocumentSchema = 1;

    /// <summary>Bounds what a received document can make the parser do.</summary>
    private const int MaximumDocumentCharacters = 8192;

    /// <summary>
    /// The document of a signed envelope, parsed, when its ECDSA P-256 SHA-256 signature verifies
    /// under the pinned public key its key id names; null otherwise. The signed bytes are
    /// "peldedex-{kind}-v1." followed by the base64 document exactly as received, so a document
    /// signed as one kind never reads as another.
    /// </summary>
    private JsonDocument? Verify(SignedDocument? signed, string kind)
    {
        if (signed is null || signed.Schema != SignedDocumentSchema
            || signed.Document is not { Length: > 0 and <= MaximumDocumentCharacters } document
            || string.IsNullOrEmpty(signed.Signature) || signed.KeyId is null
            || !publicKeyPemByKeyId.TryGetValue(signed.KeyId, out var publicKeyPem))
        {
            return null;
        }

        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            var signedBytes = Encoding.ASCII.GetBytes("peldedex-" + kind + "-v1." + document);
            if (!key.VerifyData(signedBytes, Convert.FromBase64String(signed.Signature),
                    HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            {
                return null;
            }

            var parsed = JsonDocument.Parse(Convert.FromBase64String(document), new JsonDocumentOptions { MaxDepth = 4 });
            if (parsed.RootElement.ValueKind == JsonValueKind.Object)
            {
                return parsed;
            }

            parsed.Dispose();
            return null;
        }
        catch (Exception exception) when (exception is FormatException or JsonException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }
}
