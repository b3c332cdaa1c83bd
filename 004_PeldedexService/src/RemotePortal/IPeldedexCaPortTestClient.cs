namespace Peldedex.Service.RemotePortal;

using Peldedex.Core.Configuration;
using System.Diagnostics.CodeAnalysis;

/// <summary>Includes coarse, versioned Peldedex CA failure meanings. Redacted provider details are never carried in these values.</summary>
[SuppressMessage("Maintainability", "CA1027:Mark enums with FlagsAttribute", Justification = "One coarse provider meaning is used per response; this is not a combinable flag set.")]
internal enum PeldedexCaProbeFailure { Unreachable, RateLimited, Busy, Disabled, AddressNotUsable, PortRefused, Refused, InvalidResponse }

/// <summary>
/// Probes several port checks in one request and returns one response for the whole batch.
/// </summary>
internal interface IPeldedexCaPortTestClient
{
    Task<PeldedexCaProbeResponse> ProbeAsync(IReadOnlyList<PeldedexCaPortCheck> checks, CancellationToken cancellationToken);
}
