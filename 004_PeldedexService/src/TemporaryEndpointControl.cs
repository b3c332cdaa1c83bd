/*
 * Declares a helper runner that opens an asynchronously disposable lease from a manifest, and a
 * probe that checks whether a given protocol and port can be bound.
 */
using System.Net.Sockets;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service;

internal interface ITemporaryEndpointHelperRunner
{
    Task<ITemporaryEndpointHelperLease> OpenAsync(TemporaryEndpointLeaseManifest manifest, CancellationToken cancellationToken);
}

/// <summary>
/// Implements IAsyncDisposable, so the lease can be released with await using.
/// </summary>
internal interface ITemporaryEndpointHelperLease : IAsyncDisposable
{
    IReadOnlyList<TemporaryEndpointChallenge> Challenges { get; }
}

internal interface ITemporaryEndpointAvailabilityProbe
{
    bool CanBind(NetworkProtocol protocol, int port);
}
