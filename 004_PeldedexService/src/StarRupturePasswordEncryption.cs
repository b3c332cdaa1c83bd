/*
 * Validates StarRupture passwords and encrypts them with an RSA-4096 public key using PKCS#1 v1.5
 * padding, returning the Base64 form of the 512-byte ciphertext. The single-argument overload uses
 * the embedded key and first requires its SHA-256 fingerprint to match the stored constant. The
 * overload that takes a key checks the fingerprint only when asked.
 */
using System.Security.Cryptography;
using System.Text;

namespace Peldedex.Service;

internal static class StarRupturePasswordEncryption
{
    internal const int MaximumPasswordLength = 64;
    internal const string PublicSpkiSha256 =
        "A71D405D8E4F2A09A0A5EBE69D22C8995F99FBE52454D0F214A95ED737BCFFE8";
    internal const string PublicSpkiBase64 =
        "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAs9JtMuzAAm9EKZ1wv2tuCfaTpSpME1NOsxVLKJUjI+Twe7UtqNPsXZa0NXWQAlwMF+8PPrGP5WIRaY0iJ690dwDCtFrigkRnk961T5PbjO0wAyZMwtvW6V6BzP82N66/kDn4Od8DtfVWShzPQNefISEwKbOz1KlSgUokIlu/H4vALEU1GoH6/vZ+y8/WfpA8QzWPeHf6hB1P1vqUfYHebAESXy6V/GkRXssck6ZeosHQqs/OhrtyPcymLaQ8G+ajyZRy+alK8wU7pkOygqKOps2ZOfB+Npyr9YDuXeh4aqVLSiZCmoBZJQvr96g3VBO4pNpTI8fe+HvLA/PNkE8f1+bSrFJq2hso+FVTNClK+ae940vI8SqsxCdcsJ/nZsROZAepJIZuAd4XqydZ6t2DU6zBQp6JUeKEmpFpId+VdJicQKkRWAKRo2JplS6L/RBN3Qxj1OAxLuVEbKG+IkITEGn8YAWF9fJ9p3f3Oxuf8Wt30UNK60xOkNqqx8WSJ7pJzrF/1/jN9dftzv/heZXpzMg3pnuyDWk3fj9q22E4uz46ouAtfvlewlyf43ClC2mr8tQNdtBv85sXNTYE3xCkJNIhH0aPCcP2FzeFQ+RnaQLjs79oL4TmV8eZrblcNNYIXutY3PpsyNPLekVPGRCyjnG2pziL8n5Q1EXLUaRUovcCAwEAAQ==";

    internal static void Validate(string password)
    {
        // Allowed characters are '!' (0x21) through '~' (0x7E), which excludes space and control
        // characters. For example, "ab c", an empty string and a 65-character string all throw.
        if (password is null || password.Length is < 1 or > MaximumPasswordLength ||
            password.Any(value => value is < '!' or > '~'))
            throw new InvalidDataException(
                "StarRupture passwords must contain 1–64 printable ASCII characters without " +
                "spaces. Existing credentials were not changed.");
    }

    internal static string Encrypt(string password)
    {
        return Encrypt(password, Convert.FromBase64String(PublicSpkiBase64),
            requireNativeFingerprint: true);
    }

    internal static string Encrypt(
        string password,
        ReadOnlySpan<byte> publicSpki,
        bool requireNativeFingerprint = false)
    {
        Validate(password);
        // The fingerprint is the uppercase hex SHA-256 of the whole SPKI byte span, compared
        // ordinally with PublicSpkiSha256.
        if (requireNativeFingerprint &&
            Convert.ToHexString(SHA256.HashData(publicSpki)) != PublicSpkiSha256)
            throw new CryptographicException(
                "The reviewed StarRupture public key does not match its build-bound fingerprint.");
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(publicSpki, out var read);
        // Trailing bytes after the key structure are rejected, as is any key whose size is not
        // exactly 4096 bits.
        if (read != publicSpki.Length || rsa.KeySize != 4096)
            throw new CryptographicException(
                "StarRupture requires a complete RSA-4096 public key.");
        var bytes = Encoding.ASCII.GetBytes(password);
        try
        {
            var encrypted = rsa.Encrypt(bytes, RSAEncryptionPadding.Pkcs1);
            // A 4096-bit modulus yields 512 bytes of ciphertext, which Base64 encodes to 684
            // characters.
            if (encrypted.Length != 512)
                throw new CryptographicException(
                    "Unexpected StarRupture encrypted credential size.");
            return Convert.ToBase64String(encrypted);
        }
        finally
        {
            // Only this byte copy is zeroed; the password string itself is unaffected.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}
