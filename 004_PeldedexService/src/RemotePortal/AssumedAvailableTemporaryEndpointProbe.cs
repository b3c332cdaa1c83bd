namespace Peldedex.Service.RemotePortal;

using Peldedex.Core.Configuration;

/// <summary>
/// Treats every port as free, for a manager built without a real bind check; the helper's own
/// exclusive bind is then the only test.
/// </summary>
internal sealed class AssumedAvailableTemporaryEndpointProbe : ITemporaryEndpointAvailabilityProbe
{
    public bool CanBind(NetworkProtocol protocol, int port) => true;
}
