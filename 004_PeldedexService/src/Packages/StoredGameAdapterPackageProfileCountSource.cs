/*
 * Counts the stored server profiles per game-adapter package id. It lists every profile from the
 * store and groups them on `Package.PackageId`, comparing ids ordinally, so the comparison is
 * case-sensitive.
 */
using System.Collections.Immutable;
using System.Linq;
using Peldedex.Core.Configuration;
using Peldedex.Core.Persistence;

namespace Peldedex.Service.Packages;

internal sealed class StoredGameAdapterPackageProfileCountSource
    : IGameAdapterPackageProfileCountSource
{
    private readonly ServerProfileStore _profileStore;

    public StoredGameAdapterPackageProfileCountSource(ServerProfileStore profileStore)
    {
        _profileStore = profileStore ?? throw new ArgumentNullException(nameof(profileStore));
    }

    public async Task<IReadOnlyDictionary<string, int>> GetCountsByPackageIdAsync(CancellationToken cancellationToken)
    {
        var profiles = await _profileStore.ListAsync(cancellationToken).ConfigureAwait(false);
        // For example, profiles on packages "a", "a" and "A" give {"a": 2, "A": 1}. A package that
        // no profile uses gets no entry at all rather than a zero, and an empty store gives an
        // empty dictionary.
        return profiles
            .GroupBy(profile => profile.Package.PackageId, StringComparer.Ordinal)
            .ToImmutableDictionary(
                group => group.Key,
                group => group.Count(),
                StringComparer.Ordinal);
    }
}
