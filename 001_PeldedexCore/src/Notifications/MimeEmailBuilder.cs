/*
 * Builds a complete multipart/alternative email as one string with CRLF line endings. Build
 * rechecks both addresses with EmailSettingsValidator and writes the headers, passing the display
 * name and subject through EncodeWord. It then appends the plain-text part before the HTML part,
 * which MIME readers prefer as the later alternative. Each body is UTF-8 encoded as base64 in
 * 76-character lines.
 */
using System.Globalization;
using System.Text;

namespace Peldedex.Core.Notifications;

public static class MimeEmailBuilder
{
    public const string SenderDisplayName = "Peldedex Dedicated Server Manager";

    public static string Build(
        string fromAddress,
        IReadOnlyList<string> recipients,
        EmailMessage message,
        DateTimeOffset date)
    {
        // Build takes raw strings, so the addresses are checked again here rather than assuming
        // earlier validation.
        if (!EmailSettingsValidator.IsValidAddress(fromAddress))
        {
            throw new ArgumentException("The From address is invalid.", nameof(fromAddress));
        }

        if (recipients.Count == 0 ||
            recipients.Any(recipient => !EmailSettingsValidator.IsValidAddress(recipient)))
        {
            throw new ArgumentException("A recipient address is invalid.", nameof(recipients));
        }

        // The hyphen is outside the base64 alphabet, so no encoded body line can equal the
        // boundary.
        var boundary = "peldedex-" + Guid.NewGuid().ToString("N");
        // Validation above guarantees an '@' exists.
        var domain = fromAddress[(fromAddress.IndexOf('@') + 1)..];
        var output = new StringBuilder();
        output.Append("From: ").Append(EncodeWord(SenderDisplayName)).Append(" <").Append(fromAddress).Append(">\r\n");
        output.Append("To: ").Append(string.Join(", ", recipients)).Append("\r\n");
        output.Append("Subject: ").Append(EncodeWord(message.Subject)).Append("\r\n");
        output.Append("Date: ")
            .Append(date.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture))
            .Append(date.ToString("zzz", CultureInfo.InvariantCulture).Replace(":", string.Empty, StringComparison.Ordinal))
            .Append("\r\n");
        output.Append("Message-ID: <").Append(Guid.NewGuid().ToString("N")).Append('@').Append(domain).Append(">\r\n");
        output.Append("MIME-Version: 1.0\r\n");
        // Marks the message as machine-generated, so auto-responders should not reply.
        output.Append("Auto-Submitted: auto-generated\r\n");
        output.Append("Content-Type: multipart/alternative; boundary=\"").Append(boundary).Append("\"\r\n");
        // The blank line ends the headers.
        output.Append("\r\n");
        AppendPart(output, boundary, "text/plain", message.PlainText);
        AppendPart(output, boundary, "text/html", message.Html);
        output.Append("--").Append(boundary).Append("--\r\n");
        return output.ToString();
    }

    /// <summary>
    /// Control characters are removed first, so CR or LF in a subject cannot start a new header
    /// line.
    /// </summary>
    public static string EncodeWord(string value)
    {
        var cleaned = new string((value ?? string.Empty).Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (cleaned.Length > 200)
        {
            // A 250-character value becomes 199 characters plus an ellipsis. The ellipsis is
            // non-ASCII, so the result is always encoded.
            cleaned = cleaned[..199] + "…";
        }

        // '=' and '?' are excluded because raw text containing them could be read as encoded-word
        // syntax.
        if (cleaned.All(c => c is >= ' ' and <= '~' && c is not '=' and not '?'))
        {
            return cleaned;
        }

        return "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(cleaned)) + "?=";
    }

    private static void AppendPart(StringBuilder builder, string boundary, string contentType, string body)
    {
        builder.Append("--").Append(boundary).Append("\r\n");
        builder.Append("Content-Type: ").Append(contentType).Append("; charset=utf-8\r\n");
        builder.Append("Content-Transfer-Encoding: base64\r\n\r\n");
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(body ?? string.Empty));
        // An empty body produces no content lines, only the part headers.
        for (var offset = 0; offset < encoded.Length; offset += 76)
        {
            builder.Append(encoded, offset, Math.Min(76, encoded.Length - offset)).Append("\r\n");
        }
    }
}
