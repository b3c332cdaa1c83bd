using System;
using System.Globalization;
using System.Windows;
using Peldedex.Core.Notifications;

namespace Peldedex.Desktop;

/// <summary>
/// One step of editing the Settings > Automation email draft: the settings to save, and
/// why they are not savable yet. Incomplete marks a form that is only half filled in.
/// </summary>
internal sealed record EmailDraftResult(
    SaveEmailSettingsPayload? Payload,
    string? Message,
    bool Incomplete);

// The weekly digest panel's presentation logic: which controls show, the email settings form
// validation, and the wording for each scheduling state.
internal static class WeeklyDigestPresentation
{
    private const string ManualResultPrefix = "Sent manually. ";

    // The SMTP destination controls show exactly while email delivery is enabled.
    internal static Visibility EmailSettingsVisibility(bool? sendByEmail) =>
        sendByEmail == true ? Visibility.Visible : Visibility.Collapsed;

    // Validates the settings form and builds the saved payload. A half-filled form is reported
    // as Incomplete because a form being typed into is not an error; a port that is not a
    // number is.
    internal static EmailDraftResult EmailDraft(string host, string port, bool implicitTls,
                                                 string username, string from, string recipients,
                                                 string password, bool clearPassword)
    {
        var recipientList = EmailSettingsValidator.SplitRecipients(recipients);
        // Emptiness is checked before the port, so a half-filled form reads as Incomplete even if
        // its port is also bad. Whitespace-only fields count as empty.
        if (host.Trim().Length == 0 || from.Trim().Length == 0 || recipientList.Count == 0)
        {
            return new EmailDraftResult(
                null,
                "Peldedex saves the mail server settings once the mail server, From address and at "
                    + "least one recipient are filled in.",
                Incomplete: true);
        }

        // NumberStyles.None rejects a sign, surrounding spaces and group separators, so "+587" and
        // "5,87" fail here, as does a number too large for int.
        if (!int.TryParse(port.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var portNumber))
        {
            return new EmailDraftResult(
                null,
                "The mail server port must be a number, usually 587 or 465.",
                Incomplete: false);
        }

        // Clearing the saved password and entering a new one together is contradictory, so the
        // form asks rather than silently dropping one of them.
        if (clearPassword && password.Length > 0)
        {
            return new EmailDraftResult(
                null,
                "Either enter a new password or clear the saved one, not both.",
                Incomplete: false);
        }

        var settings = new EmailSettings
        {
            Host = host.Trim(),
            Port = portNumber,
            Security = implicitTls ? SmtpSecurityMode.ImplicitTls : SmtpSecurityMode.StartTls,
            Username = username.Trim(),
            FromAddress = from.Trim(),
            Recipients = recipientList,
        };
        // Only ArgumentException becomes a form message. Any other exception from validation
        // propagates to the caller.
        try
        {
            EmailSettingsValidator.NormalizeAndValidate(settings);
            // An empty password box means no new password and is passed as null. The payload below
            // uses the same mapping.
            EmailSettingsValidator.ValidatePassword(password.Length == 0 ? null : password);
        }
        catch (ArgumentException ex)
        {
            return new EmailDraftResult(null, ex.Message, Incomplete: false);
        }

        return new EmailDraftResult(
            new SaveEmailSettingsPayload(
                settings,
                Password: password.Length == 0 ? null : password,
                ClearPassword: clearPassword),
            null,
            Incomplete: false);
    }

    // "Fri, Jun 5, 09:00", the local time a result row and a schedule line show.
    internal static string When(DateTimeOffset at)
    {
        var local = at.ToLocalTime();
        // Both parts follow the current culture, so day and month names and 12- or 24-hour time
        // vary by user.
        return local.ToString("ddd, MMM d", CultureInfo.CurrentCulture)
            + ", " + local.ToString("t", CultureInfo.CurrentCulture);
    }

    // The schedule's "Next" line: the next scheduled send while it is still ahead, "due now" once
    // due, nothing when no send is scheduled.
    internal static string NextLine(WeeklyDigestStatusResult status, DateTimeOffset now)
    {
        if (status.NextDueAt is not { } next)
        {
            return string.Empty;
        }

        // A send due exactly at now already counts as due.
        return next <= now
            ? "Next: due now, it goes out within a minute."
            : "Next send " + When(next);
    }

    // The schedule's "Last sent" line, "Never sent" until the first delivery is acknowledged.
    internal static string LastSentLine(WeeklyDigestStatusResult status)
    {
        if (status.LastSentAtUtc is not { } last)
        {
            return "Never sent";
        }

        return status.LastSentManually
            ? $"Last sent {When(last)} (sent manually)"
            : $"Last sent {When(last)}";
    }

    // The result row under the schedule. A manual send writes its outcome into LastResult with
    // the "Sent manually. " prefix, which is dropped here.
    internal static string LastResult(WeeklyDigestStatusResult status)
    {
        var result = (status.LastResult ?? string.Empty).Trim();
        // Trimming comes first, so leading spaces do not hide the prefix. The match is
        // case-sensitive: "Sent manually. Delivered" becomes "Delivered", but "sent manually.
        // Delivered" is left unchanged.
        return result.StartsWith(ManualResultPrefix, StringComparison.Ordinal)
            ? result[ManualResultPrefix.Length..]
            : result;
    }

    // The header over the last digest, with its send time once one has been sent.
    internal static string LastDigestHeader(WeeklyDigestStatusResult status)
    {
        if (status.LastSentAtUtc is not { } last)
        {
            return "Last digest";
        }

        return $"Last digest ({When(last)})";
    }
}
