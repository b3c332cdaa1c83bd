namespace Peldedex.Service.HostPower;

/// <summary>
/// Local Windows-only idle source. It reports service-session idle time and never
/// fabricates a value when unavailable.
/// </summary>
internal interface IUserInputIdleReader
{
    /// <summary>
    /// Null means unavailable. It does not mean zero idle time.
    /// </summary>
    TimeSpan? SinceLastInput();
}
