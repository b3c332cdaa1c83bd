using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// The sign-in and per-request protection a TP-Link router wraps around its exchanges: a fresh AES key
/// and IV for each session, the MD5 of the account name and password, and a signature RSA-encrypted
/// under the router's public key in blocks of <see cref="SignatureChunk"/> characters.
/// </summary>
internal sealed class TpLinkLuciCipher
{
    /// <summary>
    /// Each chunk is its own RSA block, so a chunk's UTF-8 bytes must fit the key's PKCS#1 v1.5
    /// limit of modulus bytes minus 11.
    /// </summary>
    internal const int SignatureChunk = 53;

    private readonly string userAndPasswordHash;
    private readonly RSAParameters signingKey;
    private readonly long sequence;
    private bool keySent;

    internal TpLinkLuciCipher(string userName, string password, RSAParameters signingKey, long sequence,
        string key = null, string iv = null)
    {
        // Random unless pinned by a fixed-value regression test.
        Key = key ?? Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        // 8 random bytes give 16 hex characters. As ASCII these are the 16-byte AES-128 key and
        // the 16-byte CBC IV.
        Iv = iv ?? Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        // Name and password are joined with no separator before hashing.
        userAndPasswordHash = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(userName + password)));
        this.signingKey = signingKey;
        this.sequence = sequence;
    }

    internal string Key { get; }

    internal string Iv { get; }

    /// <summary>The RSA public key the router sends; a value not in a usable shape is refused rather than
    /// guessed at.</summary>
    internal static RSAParameters PublicKey(string modulusHex, string exponentHex)
    {
        static byte[] Bytes(string hex) =>
            Convert.FromHexString(hex.Length % 2 == 0 ? hex : "0" + hex).AsSpan().TrimStart((byte) 0).ToArray();
        // 64 to 1024 hex digits is 256 to 4096 bits of modulus. The exponent may be at most 4
        // bytes.
        if (modulusHex is not { Length: >= 64 and <= 1024 } || exponentHex is not { Length: >= 1 and <= 8 }
            || !modulusHex.All(Uri.IsHexDigit) || !exponentHex.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("The router's key is not in the form Peldedex expected.");
        }
        return new RSAParameters { Modulus = Bytes(modulusHex), Exponent = Bytes(exponentHex) };
    }

    /// <summary>PKCS#1 v1.5 RSA encryption of the data under the key, as lowercase hex.</summary>
    internal static string RsaHex(RSAParameters key, ReadOnlySpan<byte> data)
    {
        using var rsa = RSA.Create();
        try
        {
            rsa.ImportParameters(key);
            return Convert.ToHexStringLower(rsa.Encrypt(data.ToArray(), RSAEncryptionPadding.Pkcs1));
        }
        catch (CryptographicException exception)
        {
            throw new InvalidDataException(
                "The router's key cannot hold this value (a password this long is not supported by the router's sign-in).", exception);
        }
    }

    internal string Encrypt(string plain)
    {
        using var aes = Aes();
        return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), Encoding.ASCII.GetBytes(Iv), PaddingMode.PKCS7));
    }

    internal string Decrypt(string base64)
    {
        using var aes = Aes();
        byte[] data;
        try { data = Convert.FromBase64String(base64); }
        catch (FormatException exception) { throw new InvalidDataException("The router's encrypted answer is not Base64.", exception); }
        try { return Encoding.UTF8.GetString(aes.DecryptCbc(data, Encoding.ASCII.GetBytes(Iv), PaddingMode.PKCS7)); }
        catch (CryptographicException exception) { throw new InvalidDataException("The router's encrypted answer could not be read.", exception); }
    }

    /// <summary>The signature for a request of <paramref name="dataLength"/>: the first one carries the
    /// session's <c>k</c> and <c>i</c>, every one the account hash and the sequence plus the data length,
    /// RSA-encrypted in blocks of <see cref="SignatureChunk"/> characters.</summary>
    internal string Sign(int dataLength)
    {
        // For example, sequence 1000 and a 42-byte request give s=1042.
        var next = (sequence + dataLength).ToString(CultureInfo.InvariantCulture);
        var data = keySent
            ? $"h={userAndPasswordHash}&s={next}"
            : $"k={Key}&i={Iv}&h={userAndPasswordHash}&s={next}";
        // Set after the first signature, so k and i go out once per instance. Only a new instance
        // sends them again.
        keySent = true;
        var signature = new StringBuilder();
        // For example, 100 characters of data become blocks of 53 and 47, with the hex of each
        // appended in order.
        for (var offset = 0; offset < data.Length; offset += SignatureChunk)
        {
            signature.Append(RsaHex(signingKey, Encoding.UTF8.GetBytes(data.Substring(offset, Math.Min(SignatureChunk, data.Length - offset)))));
        }
        return signature.ToString();
    }

    /// <summary>
    /// The caller owns and disposes the returned instance.
    /// </summary>
    private Aes Aes()
    {
        var aes = System.Security.Cryptography.Aes.Create();
        aes.Key = Encoding.ASCII.GetBytes(Key);
        return aes;
    }
}
