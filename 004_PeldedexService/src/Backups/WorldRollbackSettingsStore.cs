using System.Text.Json;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Service.Backups;

/// <summary>
/// Reads and writes whether safety backups are taken for a server.  The setting lives in Peldedex's
/// own data folder rather than in the package configuration, because a profile's configuration is
/// a free-form bag owned by its adapter.  A file that doesn't exist means the feature is on, which
/// is the natural default and keeps existing servers protected without any migration.
/// </summary>
internal sealed class WorldRollbackSettingsStore
{
    PeldedexPaths _paths;
    readonly AtomicJsonStore _json = new();

    public WorldRollbackSettingsStore(PeldedexPaths paths)
    {
        _paths = paths;
    }

    string PathOf(Guid profileId)
    {
        // Rejecting the empty ID keeps every unset ID from sharing one settings file.
        if (profileId == Guid.Empty)
            throw new ArgumentException("A server ID is required.", nameof(profileId));
        // The D format gives one hyphenated file name per server, e.g.
        // 0f8fad5b-d9cb-469f-a165-70867728950e.json.
        return _paths.ResolveRootRelative($"Data/RollbackPoints/Settings/{profileId:D}.json");
    }

    /// <summary>Whether backups are enabled; on when they've never been configured.</summary>
    public async Task<bool> IsEnabledAsync(Guid profileId, CancellationToken cancellationToken)
    {
        var path = PathOf(profileId);
        if (!File.Exists(path))
            return true;

        try
        {
            var settings = await _json.ReadAsync<WorldRollbackSettings>(path, cancellationToken).ConfigureAwait(false);
            // A file that deserializes to null, such as one holding only the JSON literal null,
            // also counts as enabled.
            return settings?.Enabled ?? true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException)
        {
            // A broken settings file must not silently turn data protection off.
            return true;
        }
    }

    /// <summary>Records whether backups are enabled for a server.</summary>
    public Task SaveAsync(Guid profileId, bool enabled, CancellationToken cancellationToken)
    {
        var path = PathOf(profileId);
        // The settings folder may not exist before the first save for any server.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return _json.WriteAsync(path, new WorldRollbackSettings(enabled), cancellationToken);
    }

    internal sealed record WorldRollbackSettings(bool Enabled);
}
