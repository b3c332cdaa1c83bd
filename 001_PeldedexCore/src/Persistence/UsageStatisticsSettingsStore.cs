/*
 * Reads and writes usage statistics settings as JSON at the path that PeldedexPaths supplies,
 * through a private AtomicJsonStore. A null read result is replaced by default settings.
 */
using Peldedex.Core.Paths;

namespace Peldedex.Core.Persistence;

public sealed class UsageStatisticsSettingsStore
{
    private readonly PeldedexPaths _paths;
    private readonly AtomicJsonStore _json;

    public UsageStatisticsSettingsStore(PeldedexPaths paths)
    {
        _paths = paths;
        _json = new AtomicJsonStore();
    }

    public async Task<UsageStatisticsSettings> GetAsync(CancellationToken cancellationToken = default)
    {
        // When the read yields null, a new default settings object is returned in its place.
        return await _json.ReadAsync<UsageStatisticsSettings>(_paths.UsageStatisticsSettingsPath, cancellationToken)
                   .ConfigureAwait(false)
               ?? new UsageStatisticsSettings();
    }

    public Task SaveAsync(
        UsageStatisticsSettings settings,
        CancellationToken cancellationToken = default)
    {
        // A null argument throws before any write starts.
        ArgumentNullException.ThrowIfNull(settings);

        return _json.WriteAsync(_paths.UsageStatisticsSettingsPath, settings, cancellationToken);
    }
}
