/*
 * Persists the full-debug-logs switch as a JSON file and can delete retained log files. A missing
 * settings file reads as Enabled = false.
 */
using Peldedex.Core.Paths;

namespace Peldedex.Core.Persistence;

public sealed class FullDebugLogsSettingsStore
{
    private readonly PeldedexPaths _paths;
    private readonly AtomicJsonStore _json;

    public FullDebugLogsSettingsStore(PeldedexPaths paths)
    {
        _paths = paths;
        _json = new AtomicJsonStore();
    }

    public Task<FullDebugLogsSettings> GetAsync(
        CancellationToken cancellationToken = default) =>
        GetCoreAsync(cancellationToken);

    public Task SaveAsync(FullDebugLogsSettings settings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return _json.WriteAsync(_paths.FullDebugLogsSettingsPath, settings, cancellationToken);
    }

    /// <summary>
    /// Runs on the thread pool and deletes every file under the logs directory and its
    /// subdirectories, leaving the directories themselves. Files that cannot be deleted because of
    /// IO or access errors are skipped silently. A missing directory means nothing to do, and
    /// cancellation is checked before each file.
    /// </summary>
    public Task ClearRetainedLogsAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            if (!Directory.Exists(_paths.LogsDirectory)) return;
            foreach (var file in Directory.EnumerateFiles(_paths.LogsDirectory,
                "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                try { File.Delete(file); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }, cancellationToken);

    private async Task<FullDebugLogsSettings> GetCoreAsync(
        CancellationToken cancellationToken)
    {
        return await _json.ReadAsync<FullDebugLogsSettings>(
            _paths.FullDebugLogsSettingsPath, cancellationToken).ConfigureAwait(false)
            ?? new FullDebugLogsSettings();
    }
}
