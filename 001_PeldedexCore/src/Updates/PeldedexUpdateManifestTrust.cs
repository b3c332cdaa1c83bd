/*
 * Decides which publisher key ids a trust accepts and routes signature checks to the matching key.
 * If a trust implements the list interface, acceptance is ordinal membership in its ids and
 * verification goes to the keyed Verify. Otherwise acceptance compares the single PublisherKeyId,
 * and verification uses the key-less Verify. The native trust embeds two ECDSA public keys. Its
 * static constructor requires each to be 256-bit and its id to equal the lowercase hex SHA-256 of
 * its SubjectPublicKeyInfo. Keyed verification imports a fresh key for each call and checks
 * SHA-256 with a DER signature.
 */
using System.Linq;

using System.Security.Cryptography;

namespace Peldedex.Core.Updates;

public static class PeldedexUpdateManifestTrustKeys
{
    public static bool Accepts(
        IPeldedexUpdateManifestTrust trust,
        string? publisherKeyId)
    {
        ArgumentNullException.ThrowIfNull(trust);
        if (publisherKeyId is null)
            return false;
        // Ordinal comparison, so an id that differs only in letter case is rejected on both paths.
        var list = trust as IPeldedexUpdateManifestTrustList;
        if (list is null)
            return StringComparer.Ordinal.Equals(
                trust.PublisherKeyId,
                publisherKeyId);
        return list.PublisherKeyIds.Contains(
            publisherKeyId,
            StringComparer.Ordinal);
    }

    public static bool Verify(
        IPeldedexUpdateManifestTrust trust,
        string? publisherKeyId,
        ReadOnlySpan<byte> content,
        ReadOnlySpan<byte> signature)
    {
        // Checking acceptance first means list.Verify only sees accepted ids, and the
        // null-forgiving operator below holds because Accepts returns false for null.
        if (!Accepts(trust, publisherKeyId))
            return false;
        if (trust is not IPeldedexUpdateManifestTrustList list)
            return trust.Verify(content, signature);
        return list.Verify(publisherKeyId!, content, signature);
    }
}

public sealed class PeldedexNativeUpdateManifestTrust : IPeldedexUpdateManifestTrustList
{
    public const string HostPublisherKeyId =
        "60647edc558ad33b1302be7b9feb284d58c602660933c0559265a6a4cd3c1802";
    public const string VmPublisherKeyId =
        "2db859064f7ef41a75e6b83b3582ecf9b38da0091cda5ffb87bd221828ba20cf";
    public const string ProductionPublisherKeyId = HostPublisherKeyId;
    private const string HostPublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEOjtHii7xn92iQ55oeSvyNvOVTdOC
O6MczQvWK3J+TiumalwjcCoNCYG2BNABSynS3gzEHB0tSf1kzIP5DQz4WA==
-----END PUBLIC KEY-----
""";
    private const string VmPublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE38+qaOEwnLlyp/OtgDjuFjryH5kW
t8rVHTKIwba4CBg1PO0BFDC83kdZ5VLAzv4umdXgF1mVoi44hdsNFjx6RQ==
-----END PUBLIC KEY-----
""";
    /// <summary>
    /// Each id must be the SPKI hash of its paired PEM; the static constructor enforces this.
    /// </summary>
    private static readonly (string KeyId, string Pem)[] Keys =
    [
        (HostPublisherKeyId, HostPublicKeyPem),
        (VmPublisherKeyId, VmPublicKeyPem)
    ];

    private PeldedexNativeUpdateManifestTrust()
    {
    }

    public static PeldedexNativeUpdateManifestTrust Instance { get; } = new();

    /// <summary>
    /// Host id first, then VM, following the order of Keys.
    /// </summary>
    public IReadOnlyList<string> PublisherKeyIds { get; } =
        Keys.Select(key => key.KeyId).ToArray();

    /// <summary>
    /// For this class, the Accepts and Verify above take the list path because it implements the
    /// list interface.
    /// </summary>
    public string? PublisherKeyId => HostPublisherKeyId;

    /// <summary>
    /// Runs before Instance exists. A bad key makes type initialization throw, so later uses of
    /// this type fail.
    /// </summary>
    static PeldedexNativeUpdateManifestTrust()
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (keyId, pem) in Keys)
        {
            using var key = CreatePublicKey(pem);
            // Yields 64 lowercase hex characters, the same form IsLowerHex requires of manifest
            // key ids.
            var exported = Convert.ToHexStringLower(
                SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
            if (key.KeySize != 256 ||
                !string.Equals(exported, keyId, StringComparison.Ordinal) ||
                !seen.Add(keyId))
            {
                throw new CryptographicException(
                    "The embedded Peldedex update publisher identity is invalid.");
            }
        }
    }

    /// <summary>
    /// Returns true if any embedded key verifies the signature, whatever id the manifest names.
    /// </summary>
    public bool Verify(
        ReadOnlySpan<byte> content,
        ReadOnlySpan<byte> signature)
    {
        foreach (var (keyId, _) in Keys)
        {
            if (Verify(keyId, content, signature))
                return true;
        }
        return false;
    }

    public bool Verify(
        string publisherKeyId,
        ReadOnlySpan<byte> content,
        ReadOnlySpan<byte> signature)
    {
        foreach (var (keyId, pem) in Keys)
        {
            // An id that matches no embedded key falls through to false.
            if (!string.Equals(keyId, publisherKeyId, StringComparison.Ordinal))
                continue;
            try
            {
                // The key is disposed after each call. A CryptographicException from a malformed
                // signature becomes false instead of being thrown.
                using var key = CreatePublicKey(pem);
                return key.VerifyData(
                    content,
                    signature,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.Rfc3279DerSequence);
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// The caller owns the returned key and must dispose it.
    /// </summary>
    private static ECDsa CreatePublicKey(string pem)
    {
        var key = ECDsa.Create();
        key.ImportFromPem(pem.AsSpan());
        return key;
    }
}
