using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

/// <summary>
/// The UI-free part of World Rollback's presentation: times and wording.
/// </summary>
internal static class WorldRollbackPresentation
{
    /// <summary>
    /// A time as the operator's own clock reads it. World time is stored in UTC, the rest of
    /// Peldedex's timestamps are too, but nobody picks a restore point by reading "08:40 UTC" off a
    /// box when the machine sits five hours away.
    /// </summary>
    internal static string Time(DateTimeOffset utc)
        => utc.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// How far back the slider opens on: aimed at half an hour before now, not at the newest point,
    /// which is the closest to doing nothing at all.
    /// </summary>
    internal static readonly TimeSpan DefaultAge = TimeSpan.FromMinutes(30);

    /// <summary>
    /// The point to open on: the one whose age is closest to <see cref="DefaultAge"/>. Ties fall to
    /// the earlier of the two in the list.
    /// </summary>
    internal static int DefaultIndex(IReadOnlyList<WorldRollbackPointItem> points, DateTimeOffset now)
    {
        // Returns 0 for an empty list, so callers must check the count before indexing.
        if (points.Count == 0)
        {
            return 0;
        }

        var target = now - DefaultAge;
        var best = 0;
        for (var index = 1; index < points.Count; index++)
        {
            // Strict less-than keeps the earlier index on a tie. With now 12:00 the target is
            // 11:30, and points at 11:20 and 11:40 are both 10 min off, so 11:20 wins.
            if ((points[index].CapturedAtUtc - target).Duration() < (points[best].CapturedAtUtc - target).Duration())
            {
                best = index;
            }
        }

        return best;
    }

    /// <summary>How long ago a time was, spelled out, for the line under the slider.</summary>
    internal static string Ago(DateTimeOffset utc, DateTimeOffset now)
    {
        var elapsed = now - utc;
        // A capture time later than now clamps to 0 and reads "just now". Rounding means anything
        // under about half a minute also reads "just now".
        var minutes = Math.Max(0, (int)Math.Round(elapsed.TotalMinutes));
        if (minutes == 0)
        {
            return "just now";
        }

        if (minutes < 60)
        {
            return System.FormattableString.Invariant($"{minutes} min ago");
        }

        var hours = minutes / 60;
        // 60 gives "1 hour ago", 120 gives "2 hours ago", 135 gives "2 h 15 min ago".
        return minutes % 60 == 0
            ? hours == 1 ? "1 hour ago" : System.FormattableString.Invariant($"{hours} hours ago")
            : System.FormattableString.Invariant($"{hours} h {minutes % 60} min ago");
    }

    /// <summary>The line under the slider, which says what will happen.</summary>
    internal static string ChosenLine(WorldRollbackPointItem point, DateTimeOffset now)
        => $"Go back to the world as it was at {Time(point.CapturedAtUtc)} ({Ago(point.CapturedAtUtc, now)}).";

    /// <summary>
    /// The panel's describing line: how many points are kept and how recent the newest is.
    /// <paramref name="status"/>'s own <see cref="WorldRollbackStatusResult.Detail"/> rides along, and
    /// the last problem, if any, on the end.
    /// </summary>
    internal static string PointsLine(WorldRollbackStatusResult status, DateTimeOffset now)
    {
        // While off or empty there is no count or newest point to state, only Detail and any last
        // problem.
        if (!status.Enabled || status.Points.Count == 0)
        {
            var problem = status.LastProblem;
            return string.IsNullOrEmpty(problem)
                ? status.Detail
                : status.Detail + " Last try: " + problem;
        }

        var count = status.Points.Count == 1 ? "1 rollback point" : $"{status.Points.Count} rollback points";
        // Max rather than the last item, because status.Points is taken in the order it arrives.
        // Only the panel's own copy is sorted.
        var newest = status.Points.Max(point => point.CapturedAtUtc);
        var line = $"{count} kept, the newest from {Ago(newest, now)}. {status.Detail}";
        var trouble = status.LastProblem;
        return string.IsNullOrEmpty(trouble) ? line : line + " Last try: " + trouble;
    }

    /// <summary>What actually happens, stated where somebody is about to decide on it.</summary>
    internal static string ConfirmMessage(string serverName, DateTimeOffset pointUtc)
    {
        // Blank or whitespace names fall back to "This server" so the sentence still reads.
        var name = string.IsNullOrWhiteSpace(serverName) ? "This server" : serverName;
        return $"{name} stops right away and everyone on it is disconnected. Peldedex then saves the world as it is now as a normal backup, " +
               $"puts back the world as it was at {Time(pointUtc)} and starts the server again.\n\n" +
               "Everything built or found since then is lost, unless you restore that backup.";
    }

    /// <summary>What the panel says once a change of where the switch is has been saved.</summary>
    internal static string SavedMessage(bool enabled)
        => enabled
            ? "World rollback is on."
            : "World rollback is off. Peldedex removed this server's rollback points.";
}
