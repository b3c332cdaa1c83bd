namespace Peldedex.Service.HostPower;

internal interface IEmptySleepFactsSource
{
    /// <summary>
    /// Read-only. It has no method that requests sleep.
    /// </summary>
    Task<EmptySleepFacts> ReadAsync(CancellationToken cancellationToken);
}
