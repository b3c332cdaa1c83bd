/*
 * Holds one profile's demo run start time and its stop time, both in UTC.
 */
namespace Peldedex.Core.Edition;

public sealed record DemoRunTimer(Guid ProfileId, DateTimeOffset StartedAtUtc, DateTimeOffset StopsAtUtc);
