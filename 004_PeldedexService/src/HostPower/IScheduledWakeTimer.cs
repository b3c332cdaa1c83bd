namespace Peldedex.Service.HostPower;

/// <summary>
/// Windows-only implementation belongs at the service boundary.
/// </summary>
internal interface IScheduledWakeTimer
{
    /// <summary>
    /// The parameter is nullable, so this one method takes either an instant or none.
    /// </summary>
    void Configure(DateTimeOffset? wakeAtUtc);
}
