/*
 * Decides what a server tile shows from reported adapter and build data, without UI code: the join
 * identifier, world, player list with time on, crash note and Steam update notice. Reported
 * strings are trimmed and checked for length and control characters before display, falling back
 * to the NotAvailable or Unavailable text. The two PlayerNames overloads share one filter, dedupe
 * and cap pipeline; the second also adds TimeOn output for each name.
 */
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using Peldedex.Core.Localization;

namespace Peldedex.Core.Presentation;

/// <summary>Display policy for a server tile, kept free of UI code so it stays testable.</summary>
public static class ServerTilePresentation
{
    public const string NotAvailable = "Not available";
    public const string Unavailable = "Unavailable";
    public const string WorldExplanation =
        "Currently loaded location reported by the signed game adapter.";
    public const string CrashRestartPrefix = "Crashed at ";
    /// <summary>
    /// Caps on reported text: longer world values and player names are dropped rather than cut, and
    /// at most 64 names are listed.
    /// </summary>
    public const int MaximumWorldDisplayLength = 128;
    public const int MaximumPlayerNames = 64;
    public const int MaximumPlayerNameLength = 128;

    public static JoinIdentifierPresentation JoinIdentifier(
        GameAdapterConnectionIdentifierKind? declaredKind,
        string? observedValue,
        bool observedForDeclaredKind)
    {
        // With no declared kind the identifier row is hidden with an empty title. Otherwise the
        // title comes from the kind's label, and the trimmed value shows only if it was observed
        // for that kind and passes its check.
        if (declaredKind is not { } kind)
        {
            return new JoinIdentifierPresentation(
                false,
                string.Empty,
                NotAvailable,
                false);
        }

        var trimmed = observedValue?.Trim();
        var title = GameAdapterConnectionIdentifiers.Label(kind);
        var valid = observedForDeclaredKind &&
            GameAdapterConnectionIdentifiers.IsValid(kind, trimmed);
        return new JoinIdentifierPresentation(
            true,
            title,
            valid ? trimmed! : NotAvailable,
            valid);
    }

    public static WorldPresentation World(string? declaredLabel, string? observedValue)
    {
        // A blank declared label hides the world row, keeping the generic title "World"; the
        // explanation text is the same in both cases.
        var label = declaredLabel?.Trim();
        if (string.IsNullOrEmpty(label))
        {
            return new WorldPresentation(
                false,
                "World",
                Unavailable,
                WorldExplanation);
        }

        return new WorldPresentation(
            true,
            label,
            WorldValue(observedValue),
            WorldExplanation);
    }

    public static string WorldValue(string? observedValue)
    {
        var value = observedValue?.Trim();
        // Accepts 1 to 128 characters after trimming with no control characters; empty, overlong
        // or control-bearing values show as Unavailable rather than being cut.
        return value is { Length: > 0 and
            <= MaximumWorldDisplayLength } &&
            !value.Any(char.IsControl)
                ? value
                : Unavailable;
    }

    /// <summary>
    /// At most <see cref="MaximumPlayerNames"/> accepted player names, compared without
    /// regard to case with the first seen kept, each formatted for display.
    /// </summary>
    public static IReadOnlyList<string> PlayerNames(IEnumerable<string>? names)
    {
        // Filtering runs before Distinct and Take, so rejected names never use up one of the 64
        // places; Distinct keeps the first spelling of names that differ only by case.
        return names is null
            ? Array.Empty<string>()
            : names
                .Where(name => !string.IsNullOrWhiteSpace(name) &&
                    name.Length <= MaximumPlayerNameLength &&
                    !name.Any(char.IsControl))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaximumPlayerNames)
                .Select(PlayerDisplayNames.Format)
                .ToArray();
    }

    /// <summary>
    /// As above, each name followed by how long they have been on, when that time
    /// is known. Names whose time is unknown keep exactly the plain form.
    /// </summary>
    public static IReadOnlyList<string> PlayerNames(
        IEnumerable<string>? names,
        IReadOnlyDictionary<string, DateTimeOffset>? onlineSinceUtc,
        DateTimeOffset now)
    {
        // Durations are looked up by the raw name using the dictionary's own comparer. A start
        // time after now is treated as unknown, which gives the plain form.
        return names is null
            ? Array.Empty<string>()
            : names
                .Where(name => !string.IsNullOrWhiteSpace(name) &&
                    name.Length <= MaximumPlayerNameLength &&
                    !name.Any(char.IsControl))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaximumPlayerNames)
                .Select(
                    name => onlineSinceUtc is not null &&
                        onlineSinceUtc.TryGetValue(name, out var since) &&
                        since <= now
                            ? $"{PlayerDisplayNames.Format(name)} · {TimeOn(now - since)}"
                            : PlayerDisplayNames.Format(name))
                .ToArray();
    }

    /// <summary>How long a player has been on, in the largest unit that reads well.</summary>
    public static string TimeOn(TimeSpan time)
    {
        // A negative span is treated as zero, so it shows "0m".
        if (time < TimeSpan.Zero)
        {
            time = TimeSpan.Zero;
        }

        // Whole units are truncated, not rounded: 1 day 2 h 50 min gives "1d 2h", 90 minutes gives
        // "1h 30m", and 59.9 minutes gives "59m".
        if (time.TotalDays >= 1)
        {
            return string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{(int)time.TotalDays}d {time.Hours}h");
        }

        if (time.TotalHours >= 1)
        {
            return string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{(int)time.TotalHours}h {time.Minutes:00}m");
        }

        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{(int)time.TotalMinutes}m");
    }

    /// <summary>
    /// The note shown for a crashed server that is being restarted automatically.
    /// </summary>
    public static string CrashRestartNote(DateTimeOffset crashedAtLocal) =>
        CrashRestartPrefix + DisplayDateText.Format(crashedAtLocal, "h:mm tt") +
        ". Peldedex is restarting it automatically; players can rejoin once it shows Ready.";

    /// <summary>
    /// Steam has a newer build than the one this server runs. Build IDs are compared
    /// without surrounding whitespace.
    /// </summary>
    public static bool SteamUpdateAvailable(string? installedBuildId, string? latestBuildId) =>
        !string.IsNullOrWhiteSpace(installedBuildId) &&
        !string.IsNullOrWhiteSpace(latestBuildId) &&
        !string.Equals(
            installedBuildId.Trim(),
            latestBuildId.Trim(),
            StringComparison.Ordinal);

    /// <summary>
    /// Returns null when SteamUpdateAvailable finds no difference; that check also ensures both IDs
    /// are non-blank before the trims below. Any ordinal mismatch counts, since the IDs are not
    /// compared as numbers.
    /// </summary>
    public static string? SteamUpdateNotice(
        string name,
        string? installedBuildId,
        string? latestBuildId,
        DateTimeOffset? checkedAtUtc,
        TimeZoneInfo? timeZone = null)
    {
        if (!SteamUpdateAvailable(installedBuildId, latestBuildId))
        {
            return null;
        }

        var message = $"{name}: Steam build {installedBuildId!.Trim()} → {latestBuildId!.Trim()}";
        if (checkedAtUtc is not { } checkedAt)
        {
            return message;
        }

        // The check time is shown in the given zone, or in the machine's local zone when none is
        // passed, formatted with the invariant culture.
        var local = TimeZoneInfo.ConvertTime(checkedAt, timeZone ?? TimeZoneInfo.Local);
        return message + " (checked " + local.ToString(
            "MMM d, h:mm tt",
            System.Globalization.CultureInfo.InvariantCulture) + ")";
    }
}
