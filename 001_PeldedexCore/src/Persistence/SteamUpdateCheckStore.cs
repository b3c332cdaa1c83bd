/*
 * Keeps the latest SteamUpdateCheck for each profile as one JSON file under
 * Data\State\SteamUpdateChecks, named by the profile GUID and written and read through
 * AtomicJsonStore. Unlike the runtime state store, it takes no locks. A read whose stored
 * ProfileId differs from the requested one throws InvalidDataException.
 */
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;

namespace Peldedex.Core.Persistence;

public sealed class SteamUpdateCheckStore
{
    private readonly AtomicJsonStore _jsonStore;
    private readonly PeldedexPaths _paths;
    public SteamUpdateCheckStore(PeldedexPaths paths, AtomicJsonStore? jsonStore = null) { _paths = paths ?? throw new ArgumentNullException(nameof(paths)); _jsonStore = jsonStore ?? new AtomicJsonStore(); }
    /// <summary>
    /// Stores the most recent Steam update check result for a profile.
    /// </summary>
    public Task SaveAsync(SteamUpdateCheck check, CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(check);
        return _jsonStore.WriteAsync(GetPath(check.ProfileId), check, cancellationToken);
    }
    public async Task<SteamUpdateCheck?> GetAsync(Guid profileId, CancellationToken cancellationToken = default)
    {
        SteamUpdateCheck? check = await _jsonStore.ReadAsync<SteamUpdateCheck>(GetPath(profileId), cancellationToken).ConfigureAwait(false);
        if (check is not null && check.ProfileId != profileId) throw new InvalidDataException("The Steam update check profile ID does not match its file name.");
        return check;
    }
    /// <summary>
    /// Guid.Empty is rejected on both save and read, so an unset ID never maps to a file.
    /// </summary>
    private string GetPath(Guid profileId) { if (profileId == Guid.Empty) throw new ArgumentException("A profile ID is required.", nameof(profileId)); return Path.Combine(_paths.DataDirectory, "State", "SteamUpdateChecks", $"{profileId:D}.json"); }
}
