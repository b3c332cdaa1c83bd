namespace Peldedex.Service.Mods;

using Peldedex.Core.Mods;
using System.Diagnostics.CodeAnalysis;

/// <summary>Loopback-only HTTP player page. It serves only the read-only selected mod list and redacts every gamertag.</summary>
internal interface IPlayerPagePortal
{
    /// <summary>
    /// Takes no profile argument; the page serves only the selected mod list.
    /// </summary>
    Task<PlayerPagePortalInfo> GetAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Whether this service has somewhere to publish a players' page, and the Portal
/// address it uses. Unavailable when the Remote Portal is off or too old to host
/// a players' page; the reason explains which.
/// </summary>
internal sealed record PlayerPagePortalInfo(string? BaseUrl, string? UnavailableReason);

/// <summary>The players' page switch and its opaque token.</summary>
internal sealed record ModPlayerPageDocument(bool Enabled, string Token);
