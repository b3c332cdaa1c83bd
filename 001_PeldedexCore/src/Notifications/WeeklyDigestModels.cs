using System.Net;
using System.Text;

namespace Peldedex.Core.Notifications;

/// <summary>The host posture that fed the automatic sleep policy.</summary>
/// <param name="ScheduleOn"><see langword="false"/> when automatic sleep is disabled entirely, so there was
/// no policy and nothing to report about them.</param>
/// <param name="NightsSlept">Local nights on which sleep mode actually switched on.</param>
/// <param name="NightsScheduled">The number of nights that ran from the schedule.</param>
/// <param name="Skipped">Scheduled nights that were skipped, and why.</param>
/// <param name="SleepLocalTime">The scheduled sleep hour, when a schedule is published.</param>
/// <param name="WakeLocalTime">The scheduled wake hour, when a schedule is published.</param>
public sealed record DigestHost
{
    /// <summary>Creates an empty host report.</summary>
    public DigestHost()
    {
        // These defaults keep the lists non-null when an object initializer leaves them out.
        NightsSlept = [];
        Skipped = [];
    }
    public bool ScheduleOn { get; init; }
    public IReadOnlyList<DateOnly> NightsSlept { get; init; }
    public int NightsScheduled { get; init; }
    public IReadOnlyList<DigestSkippedNight> Skipped { get; init; }
    public TimeOnly? SleepLocalTime { get; init; }
    public TimeOnly? WakeLocalTime { get; init; }
}

/// <summary>One off-site copy, in a form that can be printed.</summary>
public sealed record DigestOffsiteTarget(
    DigestOffsiteKind Kind,
    int? GamesCovered,
    DateTimeOffset? LastCopyUtc,
    string? Problem);

/// <summary>Everything one digest needs - the servers, the off-site posture, and the window covered.</summary>
public sealed record WeeklyDigestInput
{
    /// <summary>Creates an input with no games and no off-site targets.</summary>
    public WeeklyDigestInput()
    {
        // Same reason: an initializer that sets only the required members still gets empty lists
        // and an empty host report.
        Games = [];
        Host = new DigestHost();
        Offsite = [];
    }

    /// <summary>The start of the period the digest covers.</summary>
    public required DateTimeOffset StartUtc { get; init; }

    /// <summary>The instant the snapshot was taken.</summary>
    public required DateTimeOffset EndUtc { get; init; }

    /// <summary>Timezone used when scheduled host operations are formatted.</summary>
    public required TimeZoneInfo Zone { get; init; }

    /// <summary>One block per configured game.</summary>
    public IReadOnlyList<DigestGame> Games { get; init; }

    /// <summary>The machine's standing posture.</summary>
    public DigestHost Host { get; init; }

    /// <summary>The off-site targets; an empty list means nothing was pushed.</summary>
    public IReadOnlyList<DigestOffsiteTarget> Offsite { get; init; }

    /// <summary>When backup history began. Null means nobody could say.</summary>
    public DateTimeOffset? TrackingSinceUtc { get; init; }
}

/// <summary>One heading and its lines.</summary>
public sealed record WeeklyDigestSection(string Title, IReadOnlyList<string> Lines);

/// <summary>
/// The weekly plain-English digest, rendered as plain text, Discord messages, and e-mail.
/// </summary>
/// <param name="Subject">The plain-English headline for the digest.</param>
/// <param name="Heading">The plain-English period and posture shown below the subject.</param>
/// <param name="Sections">The ordered sections of the digest.</param>
public sealed record WeeklyDigest(string Subject, string Heading, IReadOnlyList<WeeklyDigestSection> Sections)
{
    /// <summary>The pinned-message rendering, and what goes to anyone who did not ask for HTML.</summary>
    public string ToPlainText()
    {
        return Render(Sections);
    }

    /// <summary>
    /// Discord messages, each no longer than <paramref name="maximumLength"/>. Sections are kept whole
    /// where they fit; only the first message carries the heading.
    /// </summary>
    public IReadOnlyList<string> ToDiscordMessages(int maximumLength = 1500)
    {
        List<string> messages = [];
        List<WeeklyDigestSection> current = [];
        foreach (WeeklyDigestSection section in Sections)
        {
            WeeklyDigestSection[] candidate = [.. current, section];
            // The candidate is always measured with the heading, even after the first message, so
            // later messages split a little earlier than they must. The Count check lets an
            // oversized section start a message rather than flush an empty one.
            if (current.Count > 0 && Render(candidate).Length > maximumLength)
            {
                // Only the first message carries the heading, because nothing has been added
                // before it.
                messages.Add(Render(current, withHeading: messages.Count == 0));
                current.Clear();
            }

            current.Add(section);
        }

        // With no sections at all, this still yields one message holding only the heading.
        if (current.Count > 0 || messages.Count == 0)
        {
            messages.Add(Render(current, withHeading: messages.Count == 0));
        }

        // Sections longer than the limit still leave the loop whole, so this cut is the final
        // guarantee. For a limit of 1500, a message keeps 1499 characters plus one ellipsis, which
        // makes 1500. maximumLength must be at least 1, or AsSpan gets a negative length.
        return [.. messages.Select(message => message.Length <= maximumLength
            ? message
            : string.Concat(message.AsSpan(0, maximumLength - 1), "…"))];
    }

    private string Render(IEnumerable<WeeklyDigestSection> sections, bool withHeading = true)
    {
        StringBuilder builder = new();
        if (withHeading)
        {
            builder.Append(Heading).Append('\n');
        }

        foreach (WeeklyDigestSection section in sections)
        {
            // The leading newline leaves a blank line between the heading or the previous section
            // and this title.
            builder.Append('\n').Append(section.Title).Append('\n');
            foreach (string line in section.Lines)
            {
                builder.Append(line).Append('\n');
            }
        }

        // Trim removes the leading newline a section adds when no heading precedes it, and the
        // newline after the last line.
        return builder.ToString().Trim();
    }

    /// <summary>A fixed, self-contained HTML page - no external CSS, images, or scripts.</summary>
    public string ToHtml(string version)
    {
        // Every caller-supplied string, including the version in the footer, goes through HTML
        // encoding, so markup characters in names or problems show as text.
        static string Encode(string value) => WebUtility.HtmlEncode(value);
        StringBuilder builder = new();
        builder.Append("<!DOCTYPE html><html><body style=\"font-family:Segoe UI,Arial,sans-serif;color:#1d2533\">");
        builder.Append("<h2 style=\"margin:0 0 4px\">").Append(Encode(Subject)).Append("</h2>");
        builder.Append("<p style=\"margin:0 0 12px;color:#5b6575\">").Append(Encode(Heading)).Append("</p>");
        foreach (WeeklyDigestSection section in Sections)
        {
            builder.Append("<h3 style=\"margin:14px 0 4px\">").Append(Encode(section.Title)).Append("</h3>");
            builder.Append("<ul style=\"padding-left:20px;margin:0\">");
            foreach (string line in section.Lines)
            {
                builder.Append("<li>").Append(Encode(line)).Append("</li>");
            }

            builder.Append("</ul>");
        }

        builder.Append("<p style=\"color:#8a93a3;font-size:12px\">")
               .Append(Encode("Sent by Peldedex Dedicated Server Manager " + version + "."))
               .Append("</p></body></html>");
        return builder.ToString();
    }

    /// <summary>The e-mail form of the digest, built from the same sections as Discord.</summary>
    public EmailMessage ToEmail(string version)
    {
        // The plain body reuses ToPlainText, so it repeats the heading, and its footer matches the
        // HTML one.
        return new EmailMessage(
            Subject,
            ToPlainText() + "\n\nSent by Peldedex Dedicated Server Manager " + version + ".",
            ToHtml(version));
    }
}
