/*
 * Reports whether the broker is authorized and warms it up asynchronously.
 */
namespace Peldedex.Service.Firewall;

internal interface IElevatedBrokerWarmup
{
    bool IsAuthorized { get; }
    Task WarmUpAsync(CancellationToken cancellationToken);
}
