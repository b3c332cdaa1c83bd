using System.Collections.Concurrent;
using Peldedex.Core.Activity;

namespace Peldedex.Service.Activity;

/// <summary>
/// The running operations that can be stopped: each registers its stop action for as long as it runs,
/// and a stop request runs that action once, remembering who asked.
/// </summary>
internal sealed class ActivityStopRegistry
{
    private readonly ConcurrentDictionary<Guid, Entry> _entries = new();

    /// <summary>
    /// Offers Stop for the activity until the returned registration is disposed. The blocked reason,
    /// when given, is asked each time: a non-null answer withholds Stop and says why.
    /// </summary>
    public IDisposable Register(Guid activityId, Func<CancellationToken, Task> stop, Func<string?>? blockedReason = null)
    {
        ArgumentNullException.ThrowIfNull(stop);
        var entry = new Entry(stop, blockedReason);
        _entries[activityId] = entry;
        return new Registration(this, activityId, entry);
    }

    public bool WasStopRequested(Guid activityId) =>
        _entries.TryGetValue(activityId, out var entry) && entry.RequestedBy is not null;

    public PeldedexActivityOrigin? StopRequestedBy(Guid activityId) =>
        _entries.TryGetValue(activityId, out var entry) ? entry.RequestedBy : null;

    /// <summary>The words after "at your request" naming where the stop came from; empty when unknown.</summary>
    public static string DescribeRequester(PeldedexActivityOrigin? origin) =>
        origin is { } known ? "from " + ActivityDetailText.RequestedBy(known) : string.Empty;

    /// <summary>Whether the running activity may be stopped now, and what to say beside the button.</summary>
    public PeldedexActivityStop Describe(PeldedexActivityItem activity)
    {
        ArgumentNullException.ThrowIfNull(activity);
        if (!_entries.TryGetValue(activity.ActivityId, out var entry))
        {
            return new PeldedexActivityStop(false, false, PeldedexActivityStopRules.DefaultUnavailableReason(activity.Operation));
        }

        if (entry.RequestedBy is not null)
        {
            return new PeldedexActivityStop(false, true, "Stopping at a safe point.");
        }

        var blocked = entry.BlockedReason?.Invoke();
        return blocked is null
            ? new PeldedexActivityStop(true, false, "Stops at a safe point; what is already done is kept.")
            : new PeldedexActivityStop(false, false, blocked);
    }

    /// <summary>The report with each running row's stop state filled in.</summary>
    public PeldedexActivityReportResult Project(PeldedexActivityReportResult report)
    {
        ArgumentNullException.ThrowIfNull(report);
        return report with
        {
            Activities = report.Activities
                .Select(activity => activity.Status == PeldedexActivityStatus.Running && activity.Stop is null
                    ? activity with { Stop = Describe(activity) }
                    : activity)
                .ToArray(),
        };
    }

    /// <summary>
    /// Runs the activity's stop action once. <paramref name="running"/> is the activity's Running row,
    /// or null when no running row matches the id.
    /// </summary>
    public async Task<StopActivityResult> RequestStopAsync(
        Guid activityId,
        PeldedexActivityOrigin requestedBy,
        PeldedexActivityItem? running,
        CancellationToken cancellationToken)
    {
        if (running is null)
        {
            return new StopActivityResult(activityId, StopActivityOutcome.NotRunning, "That operation is no longer running.");
        }

        if (!_entries.TryGetValue(activityId, out var entry))
        {
            return new StopActivityResult(activityId, StopActivityOutcome.NotStoppable, PeldedexActivityStopRules.DefaultUnavailableReason(running.Operation));
        }

        if (entry.BlockedReason?.Invoke() is { } blocked)
        {
            return new StopActivityResult(activityId, StopActivityOutcome.NotStoppable, blocked);
        }

        lock (entry)
        {
            if (entry.RequestedBy is not null)
            {
                return new StopActivityResult(activityId, StopActivityOutcome.AlreadyStopping, "A stop was already requested; it finishes at a safe point.");
            }

            entry.RequestedBy = requestedBy;
        }

        await entry.Stop(cancellationToken).ConfigureAwait(false);
        return new StopActivityResult(activityId, StopActivityOutcome.Stopping, "Peldedex is stopping " + running.Title + " at a safe point.");
    }

    private sealed class Entry(Func<CancellationToken, Task> stop, Func<string?>? blockedReason)
    {
        public Func<CancellationToken, Task> Stop { get; } = stop;
        public Func<string?>? BlockedReason { get; } = blockedReason;
        public PeldedexActivityOrigin? RequestedBy { get; set; }
    }

    private sealed class Registration(ActivityStopRegistry owner, Guid activityId, Entry entry) : IDisposable
    {
        public void Dispose() => owner._entries.TryRemove(new KeyValuePair<Guid, Entry>(activityId, entry));
    }
}
