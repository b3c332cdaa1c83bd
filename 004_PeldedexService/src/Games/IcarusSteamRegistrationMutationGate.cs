/*
 * Gives each profile its own single-slot semaphore so that Icarus registration changes for that
 * profile run one at a time. Different profiles proceed independently.
 */
using System.Collections.Concurrent;
using Peldedex.Service.Supervisor;

namespace Peldedex.Service.Games;

/// <summary>
/// Serialises Icarus Steam registration mutations for one server profile.
/// </summary>
internal sealed class IcarusSteamRegistrationMutationGate
{
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _gates = new();

    public async Task<IAsyncDisposable> AcquireAsync(Guid profileId, CancellationToken cancellationToken)
    {
        if (profileId == Guid.Empty)
        {
            throw new ArgumentException(
                "An Icarus registration mutation requires a profile identity.",
                nameof(profileId));
        }

        // GetOrAdd may run the factory twice under a race, but only one semaphore is stored and
        // used for the profile.
        var gate = _gates.GetOrAdd(profileId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new ProfileMutationLease(gate);
    }
}
