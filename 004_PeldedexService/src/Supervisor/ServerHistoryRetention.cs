using Peldedex.Core.Notifications;

namespace Peldedex.Service.Supervisor;

/// <summary>
/// The window a server's history document keeps: hourly buckets, closed sessions and events older
/// than a year are dropped, the same 365 days the player activity history keeps.
/// </summary>
internal static class ServerHistoryRetention
{
    internal static readonly TimeSpan Window = TimeSpan.FromDays(365);

    /// <summary>The start of the UTC hour holding this moment.</summary>
    internal static DateTimeOffset HourStart(DateTimeOffset atUtc)
    {
        var utc = atUtc.ToUniversalTime();
        return new DateTimeOffset(utc.Year, utc.Month, utc.Day, utc.Hour, 0, 0, TimeSpan.Zero);
    }

    internal static ServerHistoryDocument Prune(ServerHistoryDocument document, DateTimeOffset nowUtc)
    {
        var cutoff = nowUtc - Window;
        var firstHour = HourStart(cutoff);
        return document with
        {
            Hours = document.Hours.Where(hour => hour.HourUtc >= firstHour).ToArray(),
            Sessions = document.Sessions.Where(session => session.LeftUtc >= cutoff).ToArray(),
            Events = document.Events.Where(item => item.AtUtc >= cutoff).ToArray()
        };
    }

    /// <summary>Since when this server has had a history: its marker, else its oldest record.</summary>
    internal static DateTimeOffset? TrackingSince(ServerHistoryDocument document)
    {
        if (document.TrackingStartedUtc is { } started)
        {
            return started;
        }

        var oldest = document.Hours.Select(hour => (DateTimeOffset?)hour.HourUtc)
            .Concat(document.Sessions.Select(session => (DateTimeOffset?)session.JoinedUtc))
            .Concat(document.Events.Select(item => (DateTimeOffset?)item.AtUtc))
            .Min();
        return oldest;
    }
}
