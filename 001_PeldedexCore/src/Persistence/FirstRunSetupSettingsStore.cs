/*
 * Reads and writes the first-run setup record as a JSON file. A missing file reads as a default
 * record with everything false and no completion time. BeginAsync and CompleteAsync each overwrite
 * the whole file. Calling BeginAsync after CompleteAsync therefore resets Completed to false and
 * clears CompletedUtc. CompleteAsync stamps the completion time from the system clock.
 */
using Peldedex.Core.Paths;

namespace Peldedex.Core.Persistence;

public sealed class FirstRunSetupSettingsStore
{
    private readonly PeldedexPaths _paths;
    private readonly AtomicJsonStore _json;

    public FirstRunSetupSettingsStore(PeldedexPaths paths)
    {
        _paths = paths;
        _json = new AtomicJsonStore();
    }

    public async Task<FirstRunSetupSettings> GetAsync(
        CancellationToken cancellationToken = default) =>
        await _json.ReadAsync<FirstRunSetupSettings>(
            _paths.FirstRunSetupSettingsPath, cancellationToken).ConfigureAwait(false)
            ?? new FirstRunSetupSettings();

    public Task CompleteAsync(CancellationToken cancellationToken = default) =>
        _json.WriteAsync(_paths.FirstRunSetupSettingsPath, new FirstRunSetupSettings
        {
            Started = true,
            Completed = true,
            CompletedUtc = DateTimeOffset.UtcNow
        }, cancellationToken);

    public Task BeginAsync(CancellationToken cancellationToken = default) =>
        _json.WriteAsync(_paths.FirstRunSetupSettingsPath,
            new FirstRunSetupSettings { Started = true }, cancellationToken);
}
