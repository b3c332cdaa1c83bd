/*
 * Declares a router web transport in which LoginAsync yields a session that every other call uses,
 * including LogoutAsync. Firewall state comes back as a JsonElement, and redirects and sections
 * are changed through dictionaries of string keys and values.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Runtime;

namespace Peldedex.Service;

internal interface IOpenWrtLuciTransport
{
    Task<OpenWrtLuciSession> LoginAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken);
    Task<JsonElement> GetFirewallAsync(OpenWrtLuciSession session, CancellationToken cancellationToken);
    /// <summary>
    /// Returns a string, which is the type SetSectionAsync and DeleteSectionAsync take as a
    /// section.
    /// </summary>
    Task<string> AddRedirectAsync(OpenWrtLuciSession session, IReadOnlyDictionary<string, string> values, CancellationToken cancellationToken);
    Task SetSectionAsync(OpenWrtLuciSession session, string section, IReadOnlyDictionary<string, string> values, CancellationToken cancellationToken);
    Task DeleteSectionAsync(OpenWrtLuciSession session, string section, CancellationToken cancellationToken);
    Task CommitFirewallAsync(OpenWrtLuciSession session, CancellationToken cancellationToken);
    Task LogoutAsync(OpenWrtLuciSession session, CancellationToken cancellationToken);
}
