/*
 * Checks and cleans mail server settings and their parts. NormalizeAndValidate trims the fields
 * and drops blank or duplicate recipients. It then applies each rule in turn and throws an
 * ArgumentException with a user-facing message at the first one that fails. If all pass, it
 * returns a new EmailSettings built from the cleaned values. The address and host checks are
 * public and are reused by MimeEmailBuilder. The password is checked by its own method.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace Peldedex.Core.Notifications;

public static partial class EmailSettingsValidator
{
    public const int MaximumPasswordLength = 512;

    public static EmailSettings NormalizeAndValidate(EmailSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Dropping a trailing dot turns "smtp.example.com." into "smtp.example.com", which
        // IsValidHost would otherwise reject for its empty last label.
        var host = (settings.Host ?? string.Empty).Trim().TrimEnd('.');
        var username = (settings.Username ?? string.Empty).Trim();
        var fromAddress = (settings.FromAddress ?? string.Empty).Trim();
        var recipients = (settings.Recipients ?? [])
            .Select(recipient => (recipient ?? string.Empty).Trim())
            .Where(recipient => recipient.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (!IsValidHost(host))
        {
            throw new ArgumentException("Enter the mail server name, for example smtp.example.com.");
        }

        if (settings.Port is < 1 or > 65_535)
        {
            throw new ArgumentException("The mail server port must be between 1 and 65535.");
        }

        // Rejects integers cast into SmtpSecurityMode that match no named member.
        if (!Enum.IsDefined(settings.Security))
        {
            throw new ArgumentException("Choose STARTTLS or implicit TLS.");
        }

        // An empty sign-in name passes this check.
        if (username.Length > 256 || username.Any(char.IsControl))
        {
            throw new ArgumentException("The sign-in name is invalid.");
        }

        if (!IsValidAddress(fromAddress))
        {
            throw new ArgumentException("Enter a valid From address.");
        }

        // The count is taken after blanks and duplicates are removed, so eleven entries with one
        // duplicate still pass.
        if (recipients.Length is > 10 or 0)
        {
            throw new ArgumentException("Enter between 1 and 10 recipient addresses.");
        }

        if (recipients.Any(recipient => !IsValidAddress(recipient)))
        {
            throw new ArgumentException("One or more recipient addresses are invalid.");
        }

        // Only these six values are copied into the returned instance.
        return new EmailSettings
        {
            Host = host,
            Port = settings.Port,
            Security = settings.Security,
            Username = username,
            FromAddress = fromAddress,
            Recipients = recipients
        };
    }

    public static void ValidatePassword(string? password)
    {
        // Null passes without error, while an empty string is rejected below.
        if (password is null)
        {
            return;
        }

        if (password.Length > MaximumPasswordLength ||
            password.Length == 0 || password.Any(c => c is '\0' or '\r' or '\n'))
        {
            throw new ArgumentException("The mail server password is invalid.");
        }
    }

    public static IReadOnlyList<string> SplitRecipients(string? value) =>
        (value ?? string.Empty)
        .Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// The local part is 1 to 64 unquoted characters. The domain needs at least two dot-separated
    /// labels, each 1 to 63 letters, digits or hyphens that neither start nor end with a hyphen.
    /// </summary>
    [GeneratedRegex(
        "^[A-Za-z0-9.!#$%&'*+/=?^_`{|}~-]{1,64}@[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?" +
        "(?:\\.[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?)+$",
        RegexOptions.CultureInvariant)]
    private static partial Regex AddressPattern();

    /// <summary>
    /// The length check runs before the regex and bounds the whole address to 3 to 254 characters.
    /// </summary>
    public static bool IsValidAddress(string? address) =>
        address is { Length: > 2 and <= 254 } && AddressPattern().IsMatch(address);

    public static bool IsValidHost(string? host)
    {
        if (host is not { Length: > 0 and <= 253 })
        {
            return false;
        }

        // Anything IPAddress.TryParse accepts skips the label rules below.
        if (IPAddress.TryParse(host, out _))
        {
            return true;
        }

        // Empty labels from ".." fail the length rule. Non-ASCII letters fail the character rule.
        return host.Split('.')
            .All(label => label.Length is > 0 and <= 63 && label[0] != '-' && label[^1] != '-' &&
                          label.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'));
    }

    /// <summary>
    /// Every mode other than ImplicitTls is described as STARTTLS.
    /// </summary>
    public static string DescribeSecurity(SmtpSecurityMode mode) =>
        mode == SmtpSecurityMode.ImplicitTls ? "implicit TLS" : "STARTTLS";

    /// <summary>
    /// The invariant culture keeps the port free of group separators, as in "smtp.example.com:587
    /// (STARTTLS)".
    /// </summary>
    public static string DescribeServer(EmailSettings settings) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{settings.Host}:{settings.Port} ({DescribeSecurity(settings.Security)})");
}
