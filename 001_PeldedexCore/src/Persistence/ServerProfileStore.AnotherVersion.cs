/*
 * Stores each server profile as its own JSON file whose path comes from the profile Id, and
 * validates it with ServerProfileValidator on save and on load. GetAsync also requires the Id
 * inside the file to equal the requested Id. ListAsync scans the profiles directory in
 * case-insensitive name order and loads each Guid-named file through GetAsync. One invalid or
 * mismatched profile therefore throws and aborts the whole listing rather than being skipped.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;

namespace Peldedex.Core.Persistence;

public sealed class ServerProfileStore
{
    private readonly AtomicJsonStore _jsonStore;
    private readonly PeldedexPaths _paths;

    public ServerProfileStore(PeldedexPaths paths, AtomicJsonStore? jsonStore = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _jsonStore = jsonStore ?? new AtomicJsonStore();
    }

    public async Task SaveAsync(ServerProfile profile, CancellationToken cancellationToken = default)
    {
        ServerProfileValidator.ValidateAndThrow(profile);
        await _jsonStore.WriteAsync(_paths.GetProfilePath(profile.Id), profile, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerProfile?> GetAsync(Guid profileId, CancellationToken cancellationToken = default)
    {
        var profile = await _jsonStore.ReadAsync<ServerProfile>(_paths.GetProfilePath(profileId), cancellationToken).ConfigureAwait(false);
        if (profile is null)
        {
            return null;
        }
        ServerProfileValidator.ValidateAndThrow(profile);
        // A file copied or renamed under another profile's name would carry a different Id, and it
        // is rejected instead of being returned under the wrong key.
        if (profile.Id != profileId)
        {
            throw new InvalidDataException("The profile ID does not match its file name.");
        }
        return profile;
    }

    public async Task<IReadOnlyList<ServerProfile>> ListAsync(CancellationToken cancellationToken = default)
    {
        // When the directory is absent the result is an empty list, not an error.
        if (!Directory.Exists(_paths.ProfilesDirectory))
        {
            return Array.Empty<ServerProfile>();
        }

        var profiles = new List<ServerProfile>();
        foreach (var path in Directory.EnumerateFiles(_paths.ProfilesDirectory, "*.json").OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The "D" format accepts only the 36-character hyphenated form, so names in other Guid
            // formats are skipped as well.
            if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "D", out var profileId))
            {
                // Ignore files whose names are not profile IDs.
                continue;
            }
            var profile = await GetAsync(profileId, cancellationToken).ConfigureAwait(false);
            if (profile is not null)
            {
                profiles.Add(profile);
            }
        }
        return profiles;
    }
}
