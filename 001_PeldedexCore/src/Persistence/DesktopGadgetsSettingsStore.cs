using Peldedex.Core.Paths;

namespace Peldedex.Core.Persistence;

/// <summary>Loads and atomically saves explicit DeskGadgets management settings.</summary>
public sealed class DesktopGadgetsSettingsStore
{
    /// <summary>
    /// Static, so SaveAsync and UpdateAsync are serialized across every instance in the process,
    /// whatever paths they use. GetAsync does not take it, because UpdateAsync calls GetAsync while
    /// holding it and SemaphoreSlim is not reentrant.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private PeldedexPaths _paths;
    private readonly AtomicJsonStore _json;

    /// <summary>Creates a settings store for a path layout.</summary>
    public DesktopGadgetsSettingsStore(PeldedexPaths paths)
    {
        _paths = paths;
        _json = new();
    }

    /// <summary>Loads settings; an absent file yields default settings with management disabled.</summary>
    public async Task<DesktopGadgetsSettings> GetAsync(CancellationToken cancellationToken = default) =>
        await _json.ReadAsync<DesktopGadgetsSettings>(_paths.DesktopGadgetsSettingsPath, cancellationToken)
                   .ConfigureAwait(false) ?? new();

    /// <summary>Replaces desktop-gadget settings atomically.</summary>
    public async Task SaveAsync(DesktopGadgetsSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _json.WriteAsync(_paths.DesktopGadgetsSettingsPath, settings, cancellationToken)
                       .ConfigureAwait(false);
        }
        finally
        {
            _ = Gate.Release();
        }
    }

    /// <summary>
    /// Applies one change while holding the settings gate and writes only when the settings changed.
    /// </summary>
    public async Task<DesktopGadgetsSettings> UpdateAsync(
        Func<DesktopGadgetsSettings, DesktopGadgetsSettings> change,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(change);

        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The read happens under the gate, so no other save can land between this read and the
            // write below.
            var current = await GetAsync(cancellationToken).ConfigureAwait(false);
            var updated = change(current);
            // Records compare by value. If the change returns equal settings, no write happens,
            // and an absent file stays absent.
            if (updated != current)
            {
                await _json.WriteAsync(_paths.DesktopGadgetsSettingsPath, updated, cancellationToken)
                           .ConfigureAwait(false);
            }

            return updated;
        }
        finally
        {
            _ = Gate.Release();
        }
    }
}
