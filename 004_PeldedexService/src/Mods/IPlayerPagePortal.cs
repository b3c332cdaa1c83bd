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
