namespace Peldedex.Service.Notifications;

using Peldedex.Core.Notifications;
using System.Diagnostics.CodeAnalysis;

/// <summary>Reads last-7-days per-game states, update evidence starts, and crash evidence; never loads message text.</summary>
internal interface IWeeklyDigestSources
{
    /// <summary>
    /// The window is a UTC start/end pair; the zone is passed separately for calendar days.
    /// </summary>
    Task<WeeklyDigestInput> ReadAsync(DateTimeOffset startUtc, DateTimeOffset endUtc, TimeZoneInfo zone, CancellationToken cancellationToken);
}
