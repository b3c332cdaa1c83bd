/*
 * Firewall calls through OpenWrt LuCI. LoginAsync yields the session that every other method
 * takes. With it, a caller reads the firewall as JSON, adds a redirect from key-value pairs and
 * gets a string back, sets or deletes a section, commits the firewall, and logs out. Edits and
 * commit are separate calls.
 */
using Peldedex.Core.ManagedPorts;
using System.Net.Http.Json;
using System.Text.Json;

namespace Peldedex.Service.ManagedPorts;

internal interface IOpenWrtLuciTransport
{
    Task<OpenWrtLuciSession> LoginAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken);

    Task<JsonElement> GetFirewallAsync(
        OpenWrtLuciSession session, CancellationToken cancellationToken);

    Task<string> AddRedirectAsync(
        OpenWrtLuciSession session,
        IReadOnlyDictionary<string, string> values,
        CancellationToken cancellationToken);

    Task SetSectionAsync(
        OpenWrtLuciSession session,
        string section,
        IReadOnlyDictionary<string, string> values,
        CancellationToken cancellationToken);

    Task DeleteSectionAsync(
        OpenWrtLuciSession session, string section, CancellationToken cancellationToken);

    Task CommitFirewallAsync(
        OpenWrtLuciSession session, CancellationToken cancellationToken);

    Task LogoutAsync(OpenWrtLuciSession session, CancellationToken cancellationToken);
}
