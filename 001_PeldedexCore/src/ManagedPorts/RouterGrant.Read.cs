using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Licensing;

namespace Peldedex.Core.ManagedPorts;

public sealed partial record RouterGrant
{
    /// <summary>
    /// Trusts a signed grant only when its signature verifies under one of the pinned keys
    /// (peldedex.ca's signing keys unless others are given) and it names the asked family.
    /// Anything else is no grant.
    /// </summary>
    public static RouterGrant? Read(
        SignedDocument? signed,
        string family,
        IReadOnlyDictionary<string, string>? keys = null)
    {
        keys ??= PeldedexCaProof.OfficialSigningKeys;
        if (signed?.Document is null || signed.Signature is null || signed.KeyId is null ||
            !keys.TryGetValue(signed.KeyId, out var pem))
            return null;
        try
        {
            var content = Encoding.UTF8.GetBytes(signed.Document);
            using var key = ECDsa.Create();
            key.ImportFromPem(pem);
            if (!key.VerifyData(content, Convert.FromBase64String(signed.Signature),
                    HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return null;
            using var document = JsonDocument.Parse(content);
            var root = document.RootElement;
            if (root.GetProperty("kind").GetString() != "router-grant") return null;
            var grant = new RouterGrant(
                root.GetProperty("installation").GetString() ?? "",
                root.GetProperty("family").GetString() ?? "",
                root.GetProperty("licensed").GetBoolean(),
                DateTimeOffset.Parse(root.GetProperty("issuedAtUtc").GetString() ?? "",
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal));
            return string.Equals(grant.Family, family, StringComparison.Ordinal) ? grant : null;
        }
        catch (Exception exception) when (exception is FormatException or JsonException or
            CryptographicException or ArgumentException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }
}
