/*
 * Grants at most one automatic recovery claim per profile within each window, measured on the
 * monotonic Environment.TickCount64 clock in milliseconds. Reset drops a profile's last claim so
 * that its next claim succeeds immediately.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Peldedex.Service.Supervisor;

/// <summary>Allows only one automatic recovery per profile in a severe crash window.</summary>
internal sealed class UnexpectedExitRecoveryThrottle
{
    private readonly TimeSpan _window;
    private readonly ConcurrentDictionary<Guid, long> _attempts;

    public UnexpectedExitRecoveryThrottle(TimeSpan window)
    {
        _window = window;
        _attempts = new ConcurrentDictionary<Guid, long>();
    }

    public bool TryClaim(Guid profileId)
    {
        var now = Environment.TickCount64;
        while (true)
        {
            if (_attempts.TryAdd(profileId, now))
            {
                return true;
            }

            if (!_attempts.TryGetValue(profileId, out var previous))
            {
                // A concurrent Reset removed the old claim; retry the add.
                continue;
            }

            // With a 60-second window, a claim 45,000 ms after the previous one is refused, while
            // a claim at 60,000 ms or later replaces the stored tick.
            if (now - previous < (long)_window.TotalMilliseconds)
            {
                return false;
            }

            // If another thread changed the stored tick after it was read, the compare-and-swap
            // fails and the loop re-evaluates against the new value.
            if (_attempts.TryUpdate(profileId, now, previous))
            {
                return true;
            }
        }
    }

    public void Reset(Guid profileId) => _attempts.TryRemove(profileId, out _);
}
