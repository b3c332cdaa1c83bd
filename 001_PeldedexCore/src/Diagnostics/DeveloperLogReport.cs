/*
 * Validates a developer-log description and turns the service's answer into the lines the desktop
 * shows. TryNormalizeDescription runs before a send. Afterwards, SentMessage or a NotSentMessage
 * overload builds the result line, with FailureReason and TryAgain turning a failure kind and a
 * retry delay into plain words.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Peldedex.Core.Ipc;

namespace Peldedex.Core.Diagnostics;

public static partial class DeveloperLogReport
{
    /// <summary>
    /// Counted in Unicode scalars, not UTF-16 chars. InvalidDescriptionReason states the same limit
    /// in words, so change both together.
    /// </summary>
    public const int MaximumDescriptionCharacters = 2000;
    public const string SendingMessage = "Sending the log…";
    public const string InvalidDescriptionReason = "the description must be 1 to 2000 characters of plain text.";

    private const string NotSentPrefix = "The log was not sent: ";

    // What the desktop shows once the service reports success but no reference. The reference itself comes from the service's own answer and is never produced locally.
    public const string SentWithoutReferenceMessage = "Log sent. peldedex.ca gave no reference.";

    /// <summary>
    /// Example: "  hi\r\nthere\r " becomes "hi\nthere", which is 8 scalars, and passes. Fails,
    /// leaving normalized empty, on null, on blank text, on control characters other than tab and
    /// LF, on invalid UTF-16, or on more than 2000 scalars.
    /// </summary>
    public static bool TryNormalizeDescription(string text, out string normalized)
    {
        normalized = string.Empty;
        if (text is null)
        {
            return false;
        }

        // CRLF is replaced first so that the lone-CR replacement below does not turn one Windows
        // line break into two.
        var crlf = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        var canonical = crlf.Replace('\r', '\n').Trim();
        if (canonical.Length == 0)
        {
            return false;
        }

        var count = 0;
        // On invalid UTF-16 the helper returns null. The empty fallback then leaves count at 0,
        // which the check below rejects.
        foreach (var rune in EnumerateRunesOrNull(canonical) ?? [])
        {
            count++;
            var allowed = rune.Value is 9 or 10;
            if (!allowed && Rune.IsControl(rune))
            {
                return false;
            }
        }

        if (count > MaximumDescriptionCharacters || count == 0)
        {
            return false;
        }

        normalized = canonical;
        return true;
    }

    // Anchored whole-value check of the reference peldedex.ca names in its success answer.
    public static bool IsReference(string reference) => reference is not null && ReferencePattern().IsMatch(reference);

    public static string SentMessage(string? reference) => reference is null
        ? SentWithoutReferenceMessage
        : "Log sent. Reference: " + reference;

    public static string NotSentMessage(string reason) => NotSentPrefix + reason;

    // The one place a result from the service is turned into appended lines: plain words, sender-controlled detail omitted, a retry hint only when the service could commit to one.
    public static string NotSentMessage(SendLogToDevelopersResult result) =>
        NotSentMessage(FailureReason(result.Failure, result.RetryAfterSeconds));

    /// <summary>
    /// Unlisted values fall to the generic wording. Only TooManyLogs adds a retry hint.
    /// </summary>
    public static string FailureReason(DeveloperLogSendFailure failure, int? retryAfterSeconds = null) => failure switch
    {
        DeveloperLogSendFailure.InvalidDescription => InvalidDescriptionReason,
        DeveloperLogSendFailure.AlreadySending => "a log is already being sent.",
        DeveloperLogSendFailure.LogUnavailable => "the log could not be prepared.",
        DeveloperLogSendFailure.NoConnection => "peldedex.ca could not be reached.",
        DeveloperLogSendFailure.TimedOut => "peldedex.ca took too long to answer.",
        DeveloperLogSendFailure.NotTakingLogs => "peldedex.ca is not taking logs right now.",
        DeveloperLogSendFailure.TooManyLogs => "too many logs were sent from here. " + TryAgain(retryAfterSeconds),
        DeveloperLogSendFailure.TooLarge => "the log is too large.",
        _ => "peldedex.ca did not accept the log.",
    };

    /// <summary>
    /// Rounds up to whole minutes, then to whole hours from 60 minutes on. So 30 s gives "in a
    /// minute", 61 s gives 2 minutes, 3600 s gives "an hour" and 3601 s gives 2 hours. Null or
    /// non-positive input gives "later".
    /// </summary>
    private static string TryAgain(int? retryAfterSeconds)
    {
        if (retryAfterSeconds is null or <= 0)
        {
            return "Try again later.";
        }

        var minutes = (int)Math.Ceiling(retryAfterSeconds.Value / 60d);
        if (minutes <= 1)
        {
            return "Try again in a minute.";
        }

        if (minutes < 60)
        {
            return string.Create(CultureInfo.InvariantCulture, $"Try again in {minutes} minutes.");
        }

        var hours = (int)Math.Ceiling(minutes / 60d);
        return hours > 1
            ? string.Create(CultureInfo.InvariantCulture, $"Try again in {hours} hours.")
            : "Try again in an hour.";
    }

    /// <summary>
    /// Advances one or two UTF-16 units per scalar. Returns null at the first position that starts
    /// no valid scalar, such as a lone surrogate.
    /// </summary>
    private static List<Rune>? EnumerateRunesOrNull(string text)
    {
        var runes = new List<Rune>(text.Length);
        var index = 0;
        while (index < text.Length)
        {
            if (!Rune.TryGetRuneAt(text, index, out var rune))
            {
                return null;
            }

            runes.Add(rune);
            index += rune.Utf16SequenceLength;
        }

        return runes;
    }

    [GeneratedRegex(@"\AKD-[0-9A-Z]{4}-[0-9A-Z]{4}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ReferencePattern();
}
