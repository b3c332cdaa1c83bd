/*
 * Captures the per-PC language, full debug logs switch and desktop gadget settings as a single
 * plain JSON element, and writes them back on restore. Capture reads each value from its own store
 * under the given paths; apply reads the same record back and saves each store in turn.
 */
using System.Text.Json;
using Peldedex.Core.Localization;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Service.PeldedexSettings;

/// <summary>
///     The per-PC choices: the window's language, whether full debug logs are on, and
///     the desktop gadget. None of them is a secret.
/// </summary>
internal sealed record PreferencesSettings(
    string Language,
    bool FullDebugLogs,
    DesktopGadgetsSettings DesktopGadgets);

internal sealed class PreferencesSettingsGroup(PeldedexPaths paths) : IPeldedexSettingsGroup
{
    public string Id => "preferences";

    public async Task<CapturedSettingsGroup?> CaptureAsync(CancellationToken cancellationToken)
    {
        var language = UiLanguageSetting.Read(paths);
        var debug = await new FullDebugLogsSettingsStore(paths).GetAsync(cancellationToken).ConfigureAwait(false);
        var gadgets = await new DesktopGadgetsSettingsStore(paths).GetAsync(cancellationToken).ConfigureAwait(false);
        // The secrets element is null because nothing in this group is secret.
        return new CapturedSettingsGroup(
            SettingsJson.ToElement(new PreferencesSettings(language, debug.Enabled, gadgets)), null);
    }

    public async Task<string?> ApplyAsync(
        JsonElement plain, JsonElement? secrets, LocalServerLookup servers, CancellationToken cancellationToken)
    {
        var restored = SettingsJson.Read<PreferencesSettings>(plain);
        // The language goes through Normalize before it is written, rather than being stored
        // exactly as the bundle held it.
        await UiLanguageSetting.WriteAsync(
            paths, UiLanguageSetting.Normalize(restored.Language), cancellationToken).ConfigureAwait(false);
        await new FullDebugLogsSettingsStore(paths)
            .SaveAsync(new FullDebugLogsSettings { Enabled = restored.FullDebugLogs }, cancellationToken)
            .ConfigureAwait(false);
        await new DesktopGadgetsSettingsStore(paths).SaveAsync(restored.DesktopGadgets, cancellationToken)
            .ConfigureAwait(false);
        // No note for the user; the secrets and servers arguments are not used here.
        return null;
    }
}
