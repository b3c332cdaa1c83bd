/*
 * Holds one pinned ECDSA public key in SubjectPublicKeyInfo form and checks SHA-256 signatures in
 * DER sequence format against it. The key is decoded and validated once per instance, when the
 * field initializer runs. To pass, it must parse with no trailing bytes, be on P-256, and hash to
 * the pinned id as lowercase hex. If any check fails, the field stays null, IsConfigured is false,
 * and every Verify call returns false.
 */
using System.Security.Cryptography;

namespace Peldedex.Service;

internal sealed class EmbeddedRemotePortalUpdateTrust : IRemotePortalUpdateTrust
{
    private const string PinnedSigningKeyId = "6da5543d8bd2ce4ef4c677fdfebf2d029bd4025300d4ec8216996b56025d7782";
    private const string PinnedSubjectPublicKeyInfoBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEzYBEcRMlELNhep4q5UYVikgZQYplGp6KWy9rJW+l45QhZSjfP7KgokV8+U2rkj1wRD5WIndWrM4Egho4MmJvQA==";
    private readonly byte[]? _subjectPublicKeyInfo = LoadAndValidateKey();

    public bool IsConfigured => _subjectPublicKeyInfo is not null;

    public string SigningKeyId => PinnedSigningKeyId;

    public bool Verify(ReadOnlySpan<byte> content, ReadOnlySpan<byte> signature)
    {
        var subjectPublicKeyInfo = _subjectPublicKeyInfo;
        if (subjectPublicKeyInfo is null)
        {
            return false;
        }

        try
        {
            // A fresh ECDsa is built on each call from the stored bytes, so no key object is
            // shared between concurrent calls.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out var bytesRead);
            // Rejects trailing bytes after the key structure, repeating the load-time check.
            if (bytesRead != subjectPublicKeyInfo.Length)
            {
                return false;
            }

            // Only the DER sequence format is accepted, so a raw r||s signature does not verify
            // and yields false, either directly or through the catch.
            return ecdsa.VerifyData(content, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return false;
        }
    }

    private static byte[]? LoadAndValidateKey()
    {
        // The id must be exactly 64 lowercase hex characters, the length of a SHA-256 hex digest,
        // matching the ToLowerInvariant form computed below.
        if (!IsLowerHex(PinnedSigningKeyId, 64) || string.IsNullOrEmpty(PinnedSubjectPublicKeyInfoBase64))
        {
            return null;
        }

        try
        {
            var subjectPublicKeyInfo = Convert.FromBase64String(PinnedSubjectPublicKeyInfoBase64);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out var bytesRead);
            var parameters = ecdsa.ExportParameters(false);
            var subjectPublicKeyInfoSha256 = Convert.ToHexString(SHA256.HashData(subjectPublicKeyInfo)).ToLowerInvariant();
            // FixedTimeEquals compares the ASCII bytes of the id and the computed hash, returning
            // false when they differ.
            return bytesRead == subjectPublicKeyInfo.Length
                && parameters.Curve.Oid.Value == ECCurve.NamedCurves.nistP256.Oid.Value
                && CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(PinnedSigningKeyId),
                    System.Text.Encoding.ASCII.GetBytes(subjectPublicKeyInfoSha256))
                ? subjectPublicKeyInfo
                : null;
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// The length test short-circuits before any character is scanned.
    /// </summary>
    private static bool IsLowerHex(string value, int exactLength) =>
        value.Length == exactLength && value.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
