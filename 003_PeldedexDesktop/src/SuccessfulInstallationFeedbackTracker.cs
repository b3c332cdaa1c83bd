/*
 * Decides, per profile, whether a finished installation's success notice shows and how opaque it
 * is, over a ten-second lifetime. Observe accepts only installed statuses with a non-empty profile
 * and valid start and completion times, then hands them to ObserveCompletion. ObserveCompletion
 * keys attempts by profile and records a new attempt whenever the package or time pair changes.
 * The wall clock sets only the starting remainder; after that, the countdown runs on the monotonic
 * timestamp taken at first observation, and ClearVisibleCompletions can end every running
 * countdown early.
 */
using Peldedex.Core.Packages;

namespace Peldedex.Desktop;

internal sealed class SuccessfulInstallationFeedbackTracker
{
    private const int MaximumProfiles = 256;
    private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(10);

    private readonly TimeProvider _time;
    private readonly Dictionary<Guid, Attempt> _attempts;

    public SuccessfulInstallationFeedbackTracker(TimeProvider? timeProvider = null)
    {
        _time = timeProvider ?? TimeProvider.System;
        _attempts = [];
    }

    internal SuccessfulInstallationFeedback Observe(GamePackageInstallationStatus? status)
        => status is { State: GamePackageInstallationState.Installed,
                       StartedAtUtc: { } started, CompletedAtUtc: { } completed } &&
           status.ProfileId != Guid.Empty && completed >= started
            ? ObserveCompletion(status.ProfileId, status.PackageId, started, completed)
            : new(false,true,1);

    internal SuccessfulInstallationFeedback ObserveCompletion(
        Guid profileId, string? sourceId,
        DateTimeOffset? startedAtUtc, DateTimeOffset? completedAtUtc)
    {
        if (profileId == Guid.Empty ||
            startedAtUtc is not { } started ||
            completedAtUtc is not { } completed ||
            completed < started)
            return new(false,true,1);

        var identity = new Identity(sourceId, started, completed);
        // Re-observing the same package and times reuses the stored attempt, so repeated polling
        // does not restart the countdown.
        if (!_attempts.TryGetValue(profileId, out var attempt) ||
            attempt.Identity != identity)
        {
            // At the cap, a completion for an untracked profile still reports success but is
            // hidden and not stored.
            if (_attempts.Count >= MaximumProfiles &&
                !_attempts.ContainsKey(profileId))
                return new(true,false,0);

            // Example: a completion 3 s ago leaves 7 s. A completion time ahead of the clock gives
            // a negative age, clamped to the full 10 s. A completion 15 s ago clamps to 0.
            var age = _time.GetUtcNow() - completed;
            var remaining = Lifetime-age;
            if (remaining > Lifetime) remaining = Lifetime;
            if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
            attempt = new Attempt(identity,
                _time.GetTimestamp(), remaining);
            _attempts[profileId] = attempt;
        }

        var visible = Remaining(attempt).TotalSeconds;
        // Opacity tracks the remaining seconds during the last second: 0.4 s left gives visible at
        // 0.4, and 2 s left gives 1.
        return new(true,visible > 0,
            Math.Clamp(visible,0,1));
    }

    internal bool ClearVisibleCompletions()
    {
        var changed = false;
        foreach (var attempt in _attempts.Values)
            if (Remaining(attempt) > TimeSpan.Zero)
            {
                // Attempt is a class, so this change persists in the dictionary entry, and
                // Remaining then reports zero.
                attempt.Cleared = true;
                changed = true;
            }
        return changed;
    }

    private TimeSpan Remaining(Attempt attempt) =>
        attempt.Cleared ? TimeSpan.Zero :
        attempt.Lifetime - _time.GetElapsedTime(attempt.ObservedTimestamp);

    private readonly record struct Identity(
        string? PackageId,
        DateTimeOffset Started,
        DateTimeOffset Completed);

    private sealed class Attempt(Identity identity,
        long observedTimestamp,
        TimeSpan lifetime)
    {
        internal Identity Identity { get; } = identity;
        internal long ObservedTimestamp { get; } = observedTimestamp;
        internal TimeSpan Lifetime { get; } = lifetime;
        internal bool Cleared { get; set; }
    }
}
