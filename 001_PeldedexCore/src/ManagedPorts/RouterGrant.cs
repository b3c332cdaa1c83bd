using System.Text.Json;
using Peldedex.Core.Licensing;

namespace Peldedex.Core.ManagedPorts;

public sealed partial record RouterGrant(
    string Installation,
    string Family,
    bool Licensed,
    DateTimeOffset IssuedAtUtc)
{
    /// <summary>The header carrying the grant; base64url-encoded JSON.</summary>
    public const string HeaderName = "X-Peldedex-Router-Grant";

    /// <summary>
    /// Reads a received header, trusting it only when its document verifies.
    /// Anything that does not verify is no grant; no failure detail is reported.
    /// </summary>
    public static RouterGrant? ReadHeader(
        string? value,
        string family,
        IReadOnlyDictionary<string, string>? keys = null)
    {
        // Oversized headers are dropped before any decoding work.
        if (string.IsNullOrEmpty(value) || value.Length > 8192) return null;
        try
        {
            var unpadded = value.Replace('-', '+').Replace('_', '/');
            // Restores Base64 padding. For example, 10 characters get 2 '=' to reach 12, and a
            // length already divisible by 4 gets none.
            unpadded = unpadded.PadRight(unpadded.Length + (4 - unpadded.Length % 4) % 4, '=');
            var document = JsonSerializer.Deserialize<SignedDocument>(
                Convert.FromBase64String(unpadded));
            return Read(document, family, keys);
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        { return null; }
    }
}
