/*
 * Supplies current UTC time, local time and the local time zone as one clock.
 */
namespace Peldedex.Service.HostPower;

internal interface ISystemClock
{
    DateTimeOffset UtcNow { get; }
    DateTimeOffset LocalNow { get; }
    TimeZoneInfo LocalTimeZone { get; }
}
