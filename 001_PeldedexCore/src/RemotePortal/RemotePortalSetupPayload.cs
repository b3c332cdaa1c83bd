using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Peldedex.Core.RemotePortal;

/// <summary>
/// Normalized values read from a valid Portal setup payload by
/// <see cref="RemotePortalSetupPayload.Parse" />. The API key is left out of the
/// text representation.
/// </summary>
public sealed record RemotePortalSetupDetails(string PortalUrl, string SiteId, string ApiKey)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print ApiKey along with the other
    /// members.
    /// </summary>
    public override string ToString() =>
        $"RemotePortalSetupDetails {{ PortalUrl = {PortalUrl}, SiteId = {SiteId} }}";
}

/// <summary>
/// Decodes and normalizes Portal first-run setup payloads without retaining or displaying
/// the original text. All validation is intentionally local: no network, DNS, health,
/// certificate, or Portal API call is made while decoding.
/// </summary>
public static partial class RemotePortalSetupPayload
{
    public const string Prefix = "peldedex-portal:";
    public const string VersionOnePrefix = "peldedex-portal:1:";
    public const int MaximumLength = 2_048;
    public const int MaximumPortalUrlLength = 512;
    public const int MinimumApiKeyLength = 16;
    public const int MaximumApiKeyLength = 256;

    public static RemotePortalSetupPayloadKind Parse(
        string? text,
        out RemotePortalSetupDetails? details)
    {
        details = null;
        if (text is null) return RemotePortalSetupPayloadKind.NotAPayload;

        // Surrounding spaces, tabs and line breaks are ignored, so a pasted code with a trailing
        // newline still parses.
        var span = text.AsSpan().Trim(" \t\r\n".AsSpan());
        if (!span.StartsWith(Prefix.AsSpan(), StringComparison.Ordinal))
            return RemotePortalSetupPayloadKind.NotAPayload;
        // Checked only after the prefix matches, so long unrelated text is reported as NotAPayload
        // rather than Malformed.
        if (span.Length > MaximumLength) return RemotePortalSetupPayloadKind.Malformed;
        if (!span.StartsWith(VersionOnePrefix.AsSpan(), StringComparison.Ordinal))
        {
            var version = span[Prefix.Length..];
            var separator = version.IndexOf(':');
            // One to nine digits before a colon marks a well-formed code of another version, e.g.
            // "peldedex-portal:2:..."; anything else is Malformed.
            if (separator <= 0 ||
                separator > 9 ||
                version[..separator].IndexOfAnyExceptInRange('0', '9') >= 0)
            {
                return RemotePortalSetupPayloadKind.Malformed;
            }
            return RemotePortalSetupPayloadKind.UnsupportedVersion;
        }

        if (!TryDecodeBase64Url(span[VersionOnePrefix.Length..], out var json) ||
            !TryReadMembers(
                json,
                out var url,
                out var site,
                out var key) ||
            !TryNormalize(url!, site!, key!, out var normalized))
        {
            details = null;
            return RemotePortalSetupPayloadKind.Malformed;
        }

        details = normalized;
        return RemotePortalSetupPayloadKind.Valid;
    }

    /// <summary>
    /// Validates the setup values and serializes them into the v1 wire format. Field order is
    /// <c>url</c>, <c>site</c>, <c>key</c>; base64url padding is omitted.
    /// </summary>
    public static string Format(string portalUrl, string siteId, string apiKey)
    {
        if (!TryNormalize(portalUrl, siteId, apiKey, out var details))
            throw new ArgumentException("The Remote Portal setup values are not valid.");

        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("url", portalUrl);
            writer.WriteString("site", siteId);
            writer.WriteString("key", apiKey);
            writer.WriteEndObject();
        }

        // Converts to unpadded base64url: a 34-byte JSON encodes to 48 characters, and dropping
        // the two '=' leaves 46.
        var encoded = Convert.ToBase64String(buffer.ToArray())
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
        var payload = VersionOnePrefix + encoded;
        // Checked on the finished text so every code Format returns also passes the length check
        // in Parse.
        if (payload.Length > MaximumLength)
            throw new ArgumentException("The Remote Portal setup values are too long.");
        return payload;
    }

    private static bool TryDecodeBase64Url(ReadOnlySpan<char> encoded, out byte[] bytes)
    {
        bytes = [];
        // Base64url cannot represent a length congruent to 1 modulo 4, and empty payloads
        // are rejected. Padding is rejected entirely: only unpadded base64url is accepted.
        if (encoded.Length == 0 || encoded.Length % 4 == 1) return false;
        // This rejects '=', '+', '/' and whitespace, so only the URL-safe alphabet reaches the
        // decoder.
        foreach (var character in encoded)
        {
            if (!char.IsAsciiLetterOrDigit(character) && character != '-' && character != '_')
                return false;
        }

        var standard = new StringBuilder(encoded.Length + 3)
            .Append(encoded)
            .Replace('-', '+')
            .Replace('_', '/');
        // Restores padding: 46 characters get two '=', 47 get one, and a multiple of four gets
        // none.
        standard.Append('=', (4 - encoded.Length % 4) % 4);
        // Upper bound of three bytes per four characters; padding means fewer are written, hence
        // the slice below. 48 padded characters fill 34 of 36 bytes.
        var destination = new byte[(standard.Length / 4) * 3];
        if (!Convert.TryFromBase64String(
                standard.ToString(),
                destination,
                out var written))
        {
            return false;
        }

        bytes = destination[..written];
        return true;
    }

    private static bool TryReadMembers(
        byte[] json,
        out string? url,
        out string? site,
        out string? key)
    {
        url = site = key = null;
        try
        {
            // Invalid UTF-8 throws here as a DecoderFallbackException, an ArgumentException caught
            // below; the decoded string is not used.
            var strictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
            strictUtf8.GetString(json);
            using var document = JsonDocument.Parse(
                json,
                new JsonDocumentOptions { MaxDepth = 2 });
            if (document.RootElement.ValueKind != JsonValueKind.Object) return false;

            // Each field must appear exactly once under its exact name. Duplicate or
            // unrecognized properties, and non-string values, reject the whole payload.
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (property.Value.ValueKind != JsonValueKind.String) return false;
                var value = property.Value.GetString()!;
                switch (property.Name)
                {
                    case "url" when url is null: url = value; break;
                    case "site" when site is null: site = value; break;
                    case "key" when key is null: key = value; break;
                    default: return false;
                }
            }
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return false;
        }

        return url is not null && site is not null && key is not null;
    }
}
