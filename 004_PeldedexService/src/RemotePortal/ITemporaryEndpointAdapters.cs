namespace Peldedex.Service.RemotePortal;

using Peldedex.Core.Configuration;
using System.Diagnostics.CodeAnalysis;

/// <summary>Loopback port availability seam. No helper owns sockets in this service slice.</summary>
internal interface ITemporaryEndpointAvailabilityProbe
{
    /// <summary>
    /// Answers only whether a bind would succeed now; no socket is kept.
    /// </summary>
    bool CanBind(NetworkProtocol protocol, int port);
}

/// <summary>No production elevated-helper protocol exists in this foundation.</summary>
internal interface ITemporaryEndpointHelperRunner
{
    /// <summary>
    /// Opens from a manifest and returns a lease that must be disposed asynchronously.
    /// </summary>
    Task<ITemporaryEndpointHelperLease> OpenAsync(TemporaryEndpointLeaseManifest manifest, CancellationToken cancellationToken);
}

/// <summary>
/// Await disposal of the lease; its challenges belong to this lease alone.
/// </summary>
internal interface ITemporaryEndpointHelperLease : IAsyncDisposable
{
    IReadOnlyList<TemporaryEndpointChallenge> Challenges { get; }
}
