/*
 * A settings group captures its state and applies plain and optional secret JSON, using a lookup
 * from backed-up profile id to a local id or null.
 */
using System.Text.Json;

namespace Peldedex.Service.PeldedexSettings;

internal delegate Guid? LocalServerLookup(Guid backedUpProfileId);

internal interface IPeldedexSettingsGroup
{
    string Id { get; }
    Task<CapturedSettingsGroup> CaptureAsync(CancellationToken cancellationToken);
    Task<string> ApplyAsync(
        JsonElement plain,
        JsonElement? secrets,
        LocalServerLookup servers,
        CancellationToken cancellationToken);
}
