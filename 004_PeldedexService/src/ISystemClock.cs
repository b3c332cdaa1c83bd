/*
 * Declares a clock that supplies the UTC time, the local time and the local time zone.
 */
namespace Peldedex.Service;

internal interface ISystemClock
{
    DateTimeOffset UtcNow { get; }
    DateTimeOffset LocalNow { get; }
    TimeZoneInfo LocalTimeZone { get; }
}
