using System.Buffers.Text;
using System.Formats.Asn1;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Peldedex.Core.Licensing;

/// <summary>
/// The wire contract of the Peldedex CA proof envelope (format v2).
///
/// This is a plain formatter: it takes already-evaluated facts (a key,
/// a machine hash, a body) and produces bytes. It never reads the clock
/// and never draws a nonce on its own inside <see cref="Create"/>.
/// </summary>
public static class PeldedexCaProof
{
    /// <summary>The header name the server expects on a CA-proof request.</summary>
    public const string HeaderName = "X-Peldedex-Proof";

    /// <summary>
    /// The default service base URI.
    /// </summary>
    public const string LicenceServiceBase = "https://licensing.example/peldedex/licence/v2/";

    /// <summary>The v2 route that serves licensed packages, relative to <see cref="LicenceServiceBase"/>.</summary>
    public const string PackageRoute = LicenceServiceBase + "package/";

    /// <summary>The v2 route that serves the seat-router public key.</summary>
    public const string RouterRoute = LicenceServiceBase + "router/";

    /// <summary>
    /// The public package root. <see cref="LicensedRouteFor"/> accepts
    /// a path under this root and refuses anything else.
    /// </summary>
    public const string PublicPackageRoot = "https://licensing.example/peldedex/packages/games/";

    // "Peldedex Proof, version two". This prefix is part of the signed
    // envelope.
    private const string ProofPrefix = "peldedex-proof-v2.";
    /// <summary>
    /// The newline ends the prefix and also separates every signed registration field. The two
    /// prefixes differ, so bytes signed for a registration never equal bytes signed for a proof.
    /// </summary>
    private const string RegisterPrefix = "peldedex-register-v2\n";

    /// <summary>
    /// The thumbprint of a public key: the SHA-256 of the raw key bytes,
    /// rendered as lower-case hex.
    /// </summary>
    public static string Thumbprint(ReadOnlySpan<byte> publicKey) =>
        Convert.ToHexStringLower(SHA256.HashData(publicKey));

    /// <summary>
    /// SHA-256 over the installation salt concatenated with the UTF-8 bytes
    /// of a machine identifier. Lower-case hex. No separator and no
    /// terminator byte.
    /// </summary>
    public static string MachineHash(ReadOnlySpan<byte> salt, string machineIdentifier)
    {
        // Example: a 16-byte salt and the identifier "AB" hash one 18-byte buffer. An empty salt
        // hashes the identifier alone.
        byte[] identifier = Encoding.UTF8.GetBytes(machineIdentifier);
        byte[] material = new byte[salt.Length + identifier.Length];
        salt.CopyTo(material);
        identifier.CopyTo(material.AsSpan(salt.Length));
        return Convert.ToHexStringLower(SHA256.HashData(material));
    }

    /// <summary>Crypto-random, 32 lower-case hex characters (16 bytes).</summary>
    public static string NewNonce() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// The JSON body of a first registration, signed by the installation
    /// key. <paramref name="now"/> is supplied by the caller: this method
    /// never reads the clock.
    /// <para>
    /// The key's <c>provider</c> is written only when it is 1 to 16
    /// lower-case ASCII letters; otherwise the field is left out.
    /// </para>
    /// </summary>
    public static byte[] CreateRegistration(
        IInstallationKey key, string machineHash, bool demoBuild, DateTimeOffset now, string nonce)
    {
        ArgumentNullException.ThrowIfNull(key);
        string publicKey = Convert.ToBase64String(key.PublicKey);
        // Whole seconds. The same value is signed and written as "ts", so both must come from this
        // one variable.
        long timestamp = now.ToUnixTimeSeconds();
        // Encoding.ASCII turns any non-ASCII character into '?', so the machine hash and nonce
        // must stay ASCII for the server to rebuild the same bytes.
        byte[] signature = key.Sign(
            Encoding.ASCII.GetBytes(RegisterPrefix + publicKey + "\n" + machineHash + "\n"
                + timestamp.ToString(CultureInfo.InvariantCulture) + "\n" + nonce));

        // The writer flushes into the stream only when disposed, which is why ToArray is called
        // after the inner block closes.
        using var stream = new MemoryStream();
        using (var json = new Utf8JsonWriter(stream))
        {
            json.WriteStartObject();
            json.WriteString("publicKey", publicKey);
            json.WriteString("machine", machineHash);
            json.WriteString("build", demoBuild ? "demo" : "full");
            if (key.Provider is { Length: > 0 and <= 16 } provider
                && provider.All(character => character is >= 'a' and <= 'z'))
            {
                // Lower-case ASCII word only. The field is not part of the
                // signed registration bytes.
                json.WriteString("provider", provider);
            }

            // Must equal the timestamp inside the signed bytes, or the signature will not verify.
            json.WriteNumber("ts", timestamp);
            json.WriteString("nonce", nonce);
            json.WriteString("signature", Convert.ToBase64String(signature));
            json.WriteEndObject();
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Build a complete proof header value for one request.
    ///
    /// The bytes signed are exactly
    /// <c>"peldedex-proof-v2." + base64url(payload)</c> taken as ASCII,
    /// where the payload is compact UTF-8 JSON in this key order:
    /// <c>v</c>, <c>aud</c>, <c>method</c>, <c>path</c>, <c>ts</c>,
    /// <c>nonce</c>, <c>body</c>, <c>build</c>, <c>installation</c>,
    /// then <c>licence</c>.
    ///
    /// <paramref name="now"/> and <paramref name="nonce"/> are supplied by
    /// the caller: this method never reads the clock and never draws a
    /// nonce, so its output is a pure function of its inputs.
    ///
    /// <para>
    /// <paramref name="demoBuild"/> rides in the signed envelope.
    /// <c>installation</c> and <c>licence</c> are embedded as raw JSON.
    /// </para>
    /// </summary>
    public static string Create(
        IInstallationKey key, string installationRecordJson, string? licenceJson,
        string method, Uri uri, ReadOnlySpan<byte> body, bool demoBuild,
        DateTimeOffset now, string nonce)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(uri);

        using var stream = new MemoryStream();
        using (var json = new Utf8JsonWriter(stream))
        {
            json.WriteStartObject();
            // Matches the "v2." prefix of the returned header value.
            json.WriteNumber("v", 2);

            // Host only, lowered. Query and fragment never enter
            // the payload.
            json.WriteString("aud", uri.IdnHost.ToLowerInvariant());

            // Always upper-cased.
            json.WriteString("method", method.ToUpperInvariant());

            // The escaped path without the query, so "/a b" is signed as "/a%20b".
            json.WriteString("path", uri.AbsolutePath);
            json.WriteNumber("ts", now.ToUnixTimeSeconds());
            json.WriteString("nonce", nonce);

            // The SHA-256 of the body bytes, or empty when there is no body.
            json.WriteString(
                "body", body.IsEmpty ? "" : Convert.ToHexStringLower(SHA256.HashData(body)));

            json.WriteString("build", demoBuild ? "demo" : "full");

            json.WritePropertyName("installation");
            // Invalid JSON throws JsonException here. Re-writing the element drops the input's
            // whitespace but keeps its property order.
            using (JsonDocument installation = JsonDocument.Parse(installationRecordJson))
            {
                installation.RootElement.WriteTo(json);
            }

            // With no licence the property is left out entirely rather than written as null.
            if (licenceJson is not null)
            {
                using JsonDocument licence = JsonDocument.Parse(licenceJson);
                json.WritePropertyName("licence");
                licence.RootElement.WriteTo(json);
            }

            json.WriteEndObject();
        }

        // Base64url without padding. The signature covers this exact string after the prefix.
        string encoded = Base64Url.EncodeToString(stream.ToArray());
        byte[] signature = key.Sign(Encoding.ASCII.GetBytes(ProofPrefix + encoded));
        // The signing prefix is not sent, so the server must prepend it again before verifying.
        return "v2." + encoded + "." + Base64Url.EncodeToString(signature);
    }

    /// <summary>
    /// Map a public package URI onto the licensed (v2) route, or null
    /// when the URI is not a child of <see cref="PublicPackageRoot"/>.
    ///
    /// <para>
    /// The relative path must be non-empty, at most 400 characters, and
    /// free of <c>..</c>, <c>?</c> and <c>#</c>. Only the shape is
    /// enforced here.
    /// </para>
    /// </summary>
    public static Uri? LicensedRouteFor(Uri publicPackageUri)
    {
        // Compared ordinally against the escaped absolute form, so the path case must match the
        // root exactly.
        string value = publicPackageUri.AbsoluteUri;
        if (!value.StartsWith(PublicPackageRoot, StringComparison.Ordinal))
        {
            return null;
        }

        string relative = value[PublicPackageRoot.Length..];
        // Example: ".../games/alpha/1.zip" maps to PackageRoute + "alpha/1.zip". A query in the
        // URI shows up here as '?', so such URIs are refused. Any "..", even inside a name like
        // "a..b", is refused.
        if (relative.Length is 0 or > 400
            || relative.Contains("..", StringComparison.Ordinal)
            || relative.Contains('?') || relative.Contains('#'))
        {
            return null;
        }

        // The relative path is carried over unchanged onto the package route.
        return new Uri(PackageRoute + relative);
    }

    /// <summary>
    /// Reads the <c>code</c> and <c>serverTimeUtc</c> fields off a refusal body.
    /// </summary>
    /// <remarks>
    /// A body that is empty, longer than 16 KiB or does not read as a JSON
    /// object yields no code and no clock.
    /// </remarks>
    public static (string? Code, DateTimeOffset? ServerTime) ReadRefusal(string? body)
    {
        // 16 KiB is counted in UTF-16 characters, not bytes.
        if (body is null || body.Length is 0 or > 16 * 1024)
        {
            return (null, null);
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 6 });
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return (null, null);
            }

            string? code = root.TryGetProperty("code", out JsonElement value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
            // AssumeUniversal reads a timestamp without an offset as UTC rather than local time.
            DateTimeOffset? serverTime = root.TryGetProperty("serverTimeUtc", out JsonElement clock)
                && clock.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(clock.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset parsed)
                ? parsed
                : null;

            // A code longer than 64 characters is ignored.
            return (code is { Length: <= 64 } known ? known : null, serverTime);
        }
        catch (JsonException)
        {
            // Only parse errors are absorbed; any other exception reaches the caller.
            return (null, null);
        }
    }

    /// <summary>
    /// The licence-signing public keys this suite ships, keyed by key id.
    /// </summary>
    public static IReadOnlyDictionary<string, string> OfficialSigningKeys { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["licence-2026-11"] =
            "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEacRBSFdVDGCXUke1aX3Tnt2VeNC8\ndh+PR+co8bGQinUYcC6HvlsdWwxE6kv4K6ka13Rf/wMyVV5H2VtAHpkM1g==\n-----END PUBLIC KEY-----",
    };
}
