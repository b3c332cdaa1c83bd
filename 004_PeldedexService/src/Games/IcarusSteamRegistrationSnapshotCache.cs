/*
 * Holds the latest watchdog state for each profile in a concurrent dictionary keyed by profile ID,
 * so threads can read and replace entries without locking. Set replaces any earlier state for the
 * same profile, and RemoveExcept drops every profile missing from a given set.
 */
using System.Collections.Concurrent;

namespace Peldedex.Service.Games;

/// <summary>
/// Thread-safe snapshot of the latest Steam-registration watchdog state per profile.
/// </summary>
internal sealed class IcarusSteamRegistrationSnapshotCache
{
    private readonly ConcurrentDictionary<Guid, IcarusSteamRegistrationWatchdogState> _states =
        new();

    public IcarusSteamRegistrationWatchdogState? Get(Guid profileId)
        => _states.GetValueOrDefault(profileId);

    public void Set(IcarusSteamRegistrationWatchdogState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        _states[state.ProfileId] = state;
    }

    public void Remove(Guid profileId)
    {
        _states.TryRemove(profileId, out _);
    }

    public void RemoveExcept(IReadOnlySet<Guid> retainedProfileIds)
    {
        ArgumentNullException.ThrowIfNull(retainedProfileIds);

        // ConcurrentDictionary.Keys returns a snapshot copy, so removing entries inside this loop
        // does not disturb the enumeration.
        foreach (Guid profileId in _states.Keys)
        {
            if (!retainedProfileIds.Contains(profileId))
            {
                Remove(profileId);
            }
        }
    }
}
