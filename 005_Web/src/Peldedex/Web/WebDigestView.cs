using System.Text.Json;
using Peldedex.Core.Notifications;

namespace Peldedex.Web;

/// <summary>
/// Pure reading and presentation rules for the weekly summary
/// endpoints.
/// </summary>
internal static class WebDigestView
{
    /// <summary>
    /// Reads the settings the dashboard sends: an enabled switch,
    /// which day the summary goes out, and the delivery channels.
    /// Any invalid input is rejected with a user-facing message.
    /// </summary>
    public static bool TryReadSettings(
        JsonElement body,
        out WeeklyDigestSettings settings,
        out string error)
    {
        // Out parameters are set up front, so every early return leaves default settings and an
        // empty error.
        settings = new WeeklyDigestSettings();
        error = string.Empty;

        if (body.ValueKind != JsonValueKind.Object)
        {
            error = "The weekly digest settings are invalid.";
            return false;
        }

        // Enum.TryParse also accepts numeric text such as "9" and comma lists, so any digit is
        // rejected. IsDefined then drops combined values outside Sunday..Saturday; for example,
        // "Friday, Saturday" parses to 7.
        if (!body.TryGetProperty("day", out JsonElement dayElement) ||
            dayElement.ValueKind != JsonValueKind.String ||
            dayElement.GetString() is not { } dayText ||
            dayText.Trim().Length == 0 ||
            dayText.Any(char.IsAsciiDigit) ||
            !Enum.TryParse(dayText.Trim(), true, out DayOfWeek day) ||
            !Enum.IsDefined(day))
        {
            error = "Choose a day of the week for the digest.";
            return false;
        }

        // A missing or non-string time becomes empty here, and the validator decides whether that
        // is allowed.
        string localTime =
            body.TryGetProperty("localTime", out JsonElement timeElement) &&
            timeElement.ValueKind == JsonValueKind.String
                ? timeElement.GetString() ?? string.Empty
                : string.Empty;

        try
        {
            // Absent flags default to disabled, Discord on and email off. Only ArgumentException
            // messages reach the user; other exceptions propagate.
            settings = WeeklyDigestSettingsValidator.NormalizeAndValidate(
                new WeeklyDigestSettings
                {
                    Enabled = ReadBool(body, "enabled", false),
                    Day = day,
                    LocalTime = localTime,
                    SendToDiscord = ReadBool(body, "sendToDiscord", true),
                    SendByEmail = ReadBool(body, "sendByEmail", false)
                });
            return true;
        }
        catch (ArgumentException exception)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Reads a boolean flag, falling back when the field is absent.
    /// </summary>
    private static bool ReadBool(JsonElement body, string name, bool fallback)
    {
        // Only the JSON literals true and false count; a string "true" or the number 1 falls back.
        bool present = body.TryGetProperty(name, out JsonElement element) &&
                       element.ValueKind is JsonValueKind.True
                           or JsonValueKind.False;
        return present ? element.GetBoolean() : fallback;
    }

    /// <summary>
    /// Builds the anonymous object the dashboard card renders. The
    /// email summary is a plain-language account: set up (the
    /// recipient count) or not, or the failure detail when the last
    /// delivery failed.
    /// </summary>
    public static object From(WeeklyDigestStatusResult status)
    {
        EmailStatusResult email = status.Email;
        // A failure counts only when it is newer than the last success, so equal timestamps read
        // as healthy.
        bool emailFailing = email.LastFailureAtUtc.HasValue &&
                            (!email.LastSuccessAtUtc.HasValue ||
                             email.LastFailureAtUtc.Value > email.LastSuccessAtUtc);
        string emailDetail;
        if (!email.Configured)
        {
            emailDetail =
                "Email is not set up. Enter the mail server, From address and recipients in Peldedex Desktop.";
        }
        else if (emailFailing)
        {
            emailDetail = email.Detail;
        }
        else
        {
            emailDetail =
                $"Email is set up for {email.Settings.Recipients.Count} recipient(s). Change it in Peldedex Desktop.";
        }

        return new
        {
            settings = new
            {
                enabled = status.Settings.Enabled,
                day = status.Settings.Day.ToString(),
                localTime = status.Settings.LocalTime,
                sendToDiscord = status.Settings.SendToDiscord,
                sendByEmail = status.Settings.SendByEmail
            },
            nextDueAt = status.NextDueAt,
            lastSentAtUtc = status.LastSentAtUtc,
            lastResult = status.LastResult,
            lastSentManually = status.LastSentManually,
            lastDigestText = status.LastDigestText,
            discordOutboundEnabled = status.DiscordOutboundEnabled,
            email = new
            {
                configured = email.Configured,
                recipientCount = email.Settings.Recipients.Count,
                lastSuccessAtUtc = email.LastSuccessAtUtc,
                detail = emailDetail
            }
        };
    }
}
