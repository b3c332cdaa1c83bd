/*
 * Defines the feedback-link status record and two pipe payloads, plus static validators that check
 * wire values against strict formats. The format checks cover versions, 32-byte URL-safe secrets,
 * user codes, UUIDs and Unix times, and each returns false rather than throwing. SigningBytes runs
 * several of these checks and throws if any fails, then builds the exact newline-separated byte
 * string to be signed. Secrets and UUIDs are re-rendered and compared with the input, so only
 * their canonical spelling passes.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Peldedex.Core.Ipc;

namespace Peldedex.Core.Feedback;

/// <summary>
/// Detail defaults to the not-linked text, so a record built without setting it still reads as
/// unlinked.
/// </summary>
public sealed record FeedbackStatusResult
{
    public FeedbackLinkState State { get; init; }
    public string Detail { get; init; } = "Not linked. Usage sharing is off.";
    public string? DisplayName { get; init; }
    public string? UserCode { get; init; }
    public string? KeyFingerprint { get; init; }
    public DateTimeOffset? PairingExpiresAt { get; init; }
    public bool UsageOptIn { get; init; }
    public bool HasConfirmedLink { get; init; }
    public bool PendingOptOut { get; init; }
    public DateTimeOffset? LastHeartbeatAt { get; init; }
    public long ObservedUsageSeconds { get; init; }
}

public sealed record SetFeedbackUsagePayload(bool Enabled);
public sealed record ForgetFeedbackPayload(bool ConfirmRemoteRevocationRequired);

public static partial class FeedbackProtocol
{
    public const string Origin = "https://feedback-portal.example";
    public const string VerificationUri = Origin + "/feedback/link";
    public const string ApiPrefix = "/api/feedback/v1";
    public const int MaximumResponseBytes = 32 * 1024;
    public const int MaximumRequestBytes = 8 * 1024;
    /// <summary>
    /// The length is capped at 48 before the regex runs, and the \A and \z anchors leave no room
    /// for a trailing newline: "1.2.3-beta" passes but "1.2.3\n" does not.
    /// </summary>
    public static bool IsVersion(string? value)
        => value is not null && value.Length <= 48 && VersionPattern().IsMatch(value);

    public static bool IsSecret(string? value)
    {
        if (value is null || !SecretPattern().IsMatch(value))
            return false;
        try
        {
            // 43 base64url characters carry 258 bits, so one '=' pads the value to a standard
            // 44-character string that decodes to 32 bytes. Re-encoding and comparing rejects
            // inputs whose unused low bits are not zero, and anything else the regex lets through.
            var bytes = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + "=");
            return bytes.Length == 32 && Convert.ToBase64String(bytes)
                .TrimEnd('=').Replace('+', '-').Replace('/', '_') == value;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Expects five characters, a dash at index 5, then five more, each from A–Z or 2–7, e.g.
    /// "ABCDE-23XYZ".
    /// </summary>
    public static bool IsUserCode(string? value)
        => value is { Length: 11 } && value[5] == '-'
            && value.Where((_, index) => index != 5)
                .All(c => char.IsAsciiLetterUpper(c) || (c is >= '2' and <= '7'));

    public static bool IsUnixTime(long value) => value is > 0 and <= 253402300799;
    /// <summary>
    /// Rejects the all-zero GUID, and because ToString("D") renders lowercase, the round-trip
    /// comparison also rejects uppercase or braced input.
    /// </summary>
    public static bool IsUuid(string? value)
        => Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty && guid.ToString("D") == value;

    /// <summary>
    /// Relies on the enum declaring every desktop feedback operation between GetFeedbackStatus and
    /// ForgetFeedbackLink; a value declared outside that range does not count as one.
    /// </summary>
    public static bool IsDesktopOperation(PipeOperation operation)
        => operation is >= PipeOperation.GetFeedbackStatus
            and <= PipeOperation.ForgetFeedbackLink;

    public static byte[] SigningBytes(
        string purpose,
        long accountId,
        string installationId,
        string challengeId,
        string nonce,
        long expiresAt,
        string clientVersion,
        bool usageOptIn)
    {
        // Only heartbeat signatures may carry usageOptIn = true; every other purpose must sign
        // "0".
        if (purpose is not ("claim" or "status" or "heartbeat" or "revoke") || accountId <= 0
            || !IsUuid(installationId) || !IsUuid(challengeId) || !IsSecret(nonce)
            || expiresAt <= 0 || !IsVersion(clientVersion)
            || (purpose != "heartbeat" && usageOptIn))
        {
            throw new InvalidDataException("The Feedback signature contract is invalid.");
        }

        // Numbers use the invariant culture, and the trailing empty element makes the payload end
        // with '\n'. For example, purpose "status" gives the marker line, "status", the account id
        // and the other fields, "0", then a final newline.
        return Encoding.UTF8.GetBytes(string.Join(
            '\n',
            "PELDEDEX-FEEDBACK/1",
            purpose,
            accountId.ToString(CultureInfo.InvariantCulture),
            installationId,
            challengeId,
            nonce,
            expiresAt.ToString(CultureInfo.InvariantCulture),
            clientVersion,
            usageOptIn ? "1" : "0",
            ""));
    }

    [GeneratedRegex("\\A[0-9]{1,4}\\.[0-9]{1,4}\\.[0-9]{1,4}(?:[-+][A-Za-z0-9.-]{1,32})?\\z", RegexOptions.CultureInvariant)]
    private static partial Regex VersionPattern();
    [GeneratedRegex("^[A-Za-z0-9_-]{43}$", RegexOptions.CultureInvariant)]
    private static partial Regex SecretPattern();
}
