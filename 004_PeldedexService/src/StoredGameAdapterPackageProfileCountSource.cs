/*
 * Counts how many stored server profiles reference each adapter package by reading the whole
 * profile list from the store once per call and tallying it by package id.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Peldedex.Core.Configuration;
using Peldedex.Core.Content;
using Peldedex.Core.Persistence;

namespace Peldedex.Service;

internal sealed class StoredGameAdapterPackageProfileCountSource : IGameAdapterPackageProfileCountSource
{
    private readonly ServerProfileStore _profileStore;

    public StoredGameAdapterPackageProfileCountSource(ServerProfileStore profileStore)
    {
        _profileStore = profileStore
            ?? throw new ArgumentNullException(nameof(profileStore));
    }

    public async Task<IReadOnlyDictionary<string, int>> GetCountsByPackageIdAsync(
        CancellationToken cancellationToken)
    {
        IReadOnlyList<ServerProfile> profiles = await _profileStore
            .ListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Grouping and lookup are both ordinal, so ids that differ only in case count apart;
        // packages with no profiles get no key, and an empty store gives an empty dictionary.
        return profiles
            .GroupBy(
                profile => profile.Package.PackageId,
                StringComparer.Ordinal)
            .ToImmutableDictionary(
                group => group.Key,
                group => group.Count(),
                StringComparer.Ordinal);
    }
}
