/*
 * Builds and parses a pairing string made of a fixed prefix followed by unpadded URL-safe Base64
 * of a JSON object holding a URL, key, hardware address, name and optional Discord token and
 * channels. Encode serializes the record and appends the Base64Url text; TryDecode reverses the
 * character swap, restores padding and returns null instead of throwing on a wrong prefix, bad
 * Base64 or bad JSON. The remaining records shape JSON notices sent to a portal and the portal's
 * replies.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Power;

public static class WakePairingString
{
    /// <summary>
    /// TryDecode rejects any value that does not start with this exact text, compared ordinally and
    /// case-sensitively.
    /// </summary>
    public const string Prefix = "peldedex-wake1:";

    /// <summary>
    /// One-letter JSON names shorten the encoded string; Discord is left out of the JSON when null,
    /// and decoding a string without it yields null.
    /// </summary>
    public sealed record Content(
        [property: JsonPropertyName("u")] string Url,
        [property: JsonPropertyName("k")] string Key,
        [property: JsonPropertyName("m")] string HardwareAddress,
        [property: JsonPropertyName("n")] string Name,
        [property: JsonPropertyName("d"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        Discord? Discord = null);

    public sealed record Discord([property: JsonPropertyName("t")] string Token, [property: JsonPropertyName("c")] IReadOnlyList<string> Channels);

    public static string Encode(Content content)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(content);
        return Prefix + Base64Url(json);
    }

    public static Content? TryDecode(string? value)
    {
        if (value == null || !value.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            var padded = value[Prefix.Length..].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: a 22-character body gets two '=', a 23-character body
            // gets one, and a 24-character body gets none because of the outer % 4.
            padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
            return JsonSerializer.Deserialize<Content>(Convert.FromBase64String(padded));
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            // Only format and JSON errors become null; any other exception still propagates to the
            // caller.
            return null;
        }
    }

    public static string Base64Url(ReadOnlySpan<byte> bytes)
    {
        // Drops '=' padding and maps '+' to '-' and '/' to '_', the inverse of the swap TryDecode
        // applies.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static string WakeUrl(string portalUrl, string wakeId)
    {
        // Trailing slashes are trimmed, so "base/" and "base" both give a single slash before
        // "api"; wakeId is appended as given, without escaping.
        return portalUrl.TrimEnd('/') + "/api/presence.php?peldedex-wake=" + wakeId;
    }
}

public sealed record CreateWakePairingPayload(bool IncludeDiscord);

public sealed record WakePairingResult(string PairingString, WakeRelayStatus Status);

/// <summary>
/// Optional fields that are null are omitted when serialized, so each notice carries its type plus
/// only the fields that were set.
/// </summary>
public sealed record RemotePortalHostNotice
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = string.Empty;

    [JsonPropertyName("state"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? State { get; init; }

    [JsonPropertyName("reason"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Reason { get; init; }

    [JsonPropertyName("wakeAt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? WakeAt { get; init; }

    [JsonPropertyName("enabled"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Enabled { get; init; }

    [JsonPropertyName("wakeId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WakeId { get; init; }

    [JsonPropertyName("keyHash"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? KeyHash { get; init; }
}

public sealed record RemotePortalHostNoticeResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("message")]
    public string Message { get; init; }

    [JsonPropertyName("portalVersion")]
    public string PortalVersion { get; init; }

    [JsonPropertyName("paired")]
    public bool Paired { get; init; }

    [JsonPropertyName("wakeId")]
    public string? WakeId { get; init; }

    [JsonPropertyName("wakerName")]
    public string? WakerName { get; init; }

    [JsonPropertyName("wakerAgeSeconds")]
    public int? WakerAgeSeconds { get; init; }

    [JsonPropertyName("wakeRequests"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<RemotePortalWakeRequest>? WakeRequests { get; init; }
}
