/*
 * Finds the single inline base64 GIF in a router page, splits its decoded bytes into a 32-byte AES
 * key, a 16-byte IV and an alphanumeric token, and uses the key and IV to encrypt field values.
 * FromPage is the only way to build an instance. Encode reuses the same key and IV on every call,
 * and Dispose wipes both, so Dispose comes after the last Encode.
 */
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Peldedex.Service;

/// <summary>
/// Implements the supported Arcadyan session-wire format: a 32-byte AES key,
/// a 16-byte CBC IV and the session token carried in an inline GIF image.
/// </summary>
internal sealed partial class ArcadyanNh20aWireCodec : IDisposable
{
    /// <summary>
    /// Both arrays are new copies made by range slicing, so FromPage can zero the decoded material
    /// while these stay intact until Dispose.
    /// </summary>
    private readonly byte[] key;
    private readonly byte[] iv;
    internal string Token { get; }

    private ArcadyanNh20aWireCodec(byte[] key, byte[] iv, string token)
    {
        this.key = key;
        this.iv = iv;
        Token = token;
    }

    [GeneratedRegex(@"<img\b[^>]*\bsrc\s*=\s*[""'](?<src>data:[^""']+)[""'][^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex InlineImage();

    internal static ArcadyanNh20aWireCodec FromPage(string page)
    {
        if (page.Length > 512 * 1024)
        {
            throw new InvalidDataException("Router page exceeds the supported bound.");
        }

        MatchCollection matches = InlineImage().Matches(page);
        if (matches.Count != 1)
        {
            throw new InvalidDataException("The supported router session image was not found.");
        }

        // The source is HTML-decoded first, so the 80–2048 length bound and the exact prefix apply
        // to the real characters.
        string src = WebUtility.HtmlDecode(matches[0].Groups["src"].Value);
        if (src.Length is < 80 or > 2048 || !src.StartsWith("data:image/gif;base64,", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The router session image has an unsupported format.");
        }

        try
        {
            // Decoding starts at character 78. A FormatException from bad base64 becomes
            // InvalidDataException in the outer catch, while the InvalidDataExceptions thrown
            // inside pass through unchanged.
            byte[] material = Convert.FromBase64String(src[78..]);
            try
            {
                // 49 bytes is the minimum: 32 key bytes, 16 IV bytes and a one-character token.
                // Every byte must be printable ASCII other than space, and that includes the key
                // and IV bytes.
                if (material.Length is < 49 or > 560
                    || material.Any(b => b is < 33 or > 126))
                {
                    throw new InvalidDataException("The router session material has an unsupported format.");
                }

                string encodedToken = Encoding.ASCII.GetString(material, 48, material.Length - 48);
                if (!encodedToken.All(char.IsAsciiLetterOrDigit))
                {
                    throw new InvalidDataException("The router session token has an unsupported format.");
                }

                return new ArcadyanNh20aWireCodec(
                    material[..32],
                    material[32..48],
                    encodedToken);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(material);
            }
        }
        catch (FormatException)
        {
            throw new InvalidDataException("The router session image could not be decoded.");
        }
    }

    /// <summary>
    /// Takes the MD5 of the 1–16 character value as lowercase hex, then the SHA-512 of that
    /// 32-character text, and returns it as 128 lowercase hex characters.
    /// </summary>
    internal static string LoginHash(string value)
    {
        RequireAscii(value, 16, allowEmpty: false);
        string intermediate = Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(value))).ToLowerInvariant();
        return Convert.ToHexString(SHA512.HashData(Encoding.ASCII.GetBytes(intermediate))).ToLowerInvariant();
    }

    /// <summary>
    /// Wire values are encrypted with AES-CBC and zero padding, then
    /// percent-encoded.
    /// </summary>
    internal string Encode(string value)
    {
        RequireAscii(value, 128, allowEmpty: true);
        if (value.Length == 0)
        {
            return "";
        }

        // Pads with zeros to whole blocks, so 20 characters become 32 bytes while 16 characters
        // stay a single block. The ciphertext keeps that length, and each byte becomes %xx, so 32
        // bytes give 96 characters.
        byte[] plaintext = new byte[((value.Length + 15) / 16) * 16];
        Encoding.ASCII.GetBytes(value, plaintext);
        try
        {
            using var aes = Aes.Create();
            aes.Key = key;
            byte[] encrypted = aes.EncryptCbc(plaintext, iv, PaddingMode.None);
            return string.Concat(encrypted.Select(b => "%" + b.ToString("x2")));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    private static void RequireAscii(string value, int maximum, bool allowEmpty)
    {
        // Only characters from space to tilde pass. Null always fails, and empty fails unless
        // allowEmpty is set.
        if (value is null || value.Length > maximum || (!allowEmpty && value.Length == 0) || value.Any(static c => c is < ' ' or > '~'))
        {
            throw new InvalidDataException("The router field uses an unsupported length or character set.");
        }
    }

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(key);
        CryptographicOperations.ZeroMemory(iv);
    }
}
