/*
 * Checks weekly digest settings and works out when the digest falls due. NormalizeAndValidate
 * rejects other schema versions, undefined days and unparseable times, and rewrites the time as
 * HH:mm. WeeklyDigestSchedule turns that weekday and wall-clock time in a time zone into UTC
 * instants: LatestDue finds the latest one at or before now, and NextDue adds a week to it.
 */
using System.Globalization;

namespace Peldedex.Core.Notifications;

/// <summary>Weekly digest settings.</summary>
public sealed record WeeklyDigestSettings
{
    public const int CurrentSchemaVersion = 1;
    public const string DefaultLocalTime = "09:00";

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public bool Enabled { get; init; }
    public DayOfWeek Day { get; init; } = DayOfWeek.Monday;
    public string LocalTime { get; init; } = DefaultLocalTime;
    public bool SendToDiscord { get; init; } = true;
    public bool SendByEmail { get; init; }
}

public sealed record WeeklyDigestStatusResult(WeeklyDigestSettings Settings, DateTimeOffset? NextDueAt, DateTimeOffset? LastSentAtUtc, string? LastResult, bool DiscordOutboundEnabled, EmailStatusResult Email, bool LastSentManually = false, string? LastDigestText = null);

public sealed record WeeklyDigestPreviewResult(string Text);

public sealed record WeeklyDigestSendResult(bool DiscordSent, bool EmailSent, string Detail, string? Text);

/// <summary>Validation/normalization for weekly digest settings. Defaults to disabled.</summary>
public static class WeeklyDigestSettingsValidator
{
    public static WeeklyDigestSettings NormalizeAndValidate(WeeklyDigestSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.SchemaVersion != WeeklyDigestSettings.CurrentSchemaVersion)
            throw new ArgumentException("The weekly digest settings are invalid.");
        if (!Enum.IsDefined(settings.Day))
            throw new ArgumentException("Choose a day of the week for the digest.");
        if (!TryParseTime(settings.LocalTime, out var time))
            throw new ArgumentException("Enter the digest time as HH:mm, for example 09:00.");
        // A time given as "9:05" is stored back as "09:05".
        return settings with { LocalTime = time.ToString("HH:mm", CultureInfo.InvariantCulture) };
    }

    /// <summary>
    /// Trims spaces and accepts one- or two-digit hours; null becomes an empty string and fails.
    /// </summary>
    public static bool TryParseTime(string? value, out TimeOnly time) =>
        TimeOnly.TryParseExact((value ?? string.Empty).Trim(), ["HH:mm", "H:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out time);
}

/// <summary>Pure weekly schedule resolution in a given time zone.</summary>
public static class WeeklyDigestSchedule
{
    public static DateTimeOffset LatestDue(WeeklyDigestSettings settings, DateTimeOffset nowUtc, TimeZoneInfo zone)
    {
        WeeklyDigestSettingsValidator.TryParseTime(settings.LocalTime, out var time);
        var local = TimeZoneInfo.ConvertTime(nowUtc, zone);
        // Days back from today to the chosen weekday, 0 to 6; for Monday on a local Wednesday, (3
        // - 1 + 7) % 7 = 2.
        var delta = ((int)local.DayOfWeek - (int)settings.Day + 7) % 7;
        var date = DateOnly.FromDateTime(local.DateTime).AddDays(-delta);
        var due = ToInstant(date, time, zone);
        // If today's slot is still ahead, such as Monday 09:00 at Monday 08:00 local, the week
        // before is used.
        return due <= nowUtc ? due : ToInstant(date.AddDays(-7), time, zone);
    }

    public static DateTimeOffset NextDue(WeeklyDigestSettings settings, DateTimeOffset nowUtc, TimeZoneInfo zone)
    {
        var latest = LatestDue(settings, nowUtc, zone);
        WeeklyDigestSettingsValidator.TryParseTime(settings.LocalTime, out var time);
        // Adding seven days to the local date, not to the instant, keeps the wall-clock time
        // across a daylight saving change.
        var date = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(latest, zone).DateTime);
        return ToInstant(date.AddDays(7), time, zone);
    }

    private static DateTimeOffset ToInstant(DateOnly date, TimeOnly time, TimeZoneInfo zone)
    {
        var wall = date.ToDateTime(time, DateTimeKind.Unspecified);
        while (zone.IsInvalidTime(wall)) wall = wall.AddHours(1);
        // For a repeated wall time, the larger offset gives the earlier instant.
        var offset = zone.IsAmbiguousTime(wall)
            ? zone.GetAmbiguousTimeOffsets(wall).Max()
            : zone.GetUtcOffset(wall);
        return new DateTimeOffset(wall, offset).ToUniversalTime();
    }
}
