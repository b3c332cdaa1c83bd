using Peldedex.Core.Activity;
using Peldedex.Core.Power;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.RemotePortal;

internal sealed partial class WakeRelayCoordinator
{
    /// <summary>
    /// Shows each finished wake request the Portal holds for this PC once, as an Activity row: who
    /// asked, and whether this PC woke. Looked at every <see cref="WakeRequestCheckInterval"/>, over
    /// the last <see cref="WakeRequestMaximumAge"/>; the ids already shown stay in
    /// <see cref="WakeRequestsRecordedPath"/>.
    /// </summary>
    internal async Task RecordWakeRequestsAsync(CancellationToken cancellationToken)
    {
        var now = _time.GetUtcNow();
        if (_activityRecorder is null ||
            (_wakeRequestsCheckedAtUtc is { } checkedAt && now - checkedAt < WakeRequestCheckInterval))
        {
            return;
        }

        var portal = await ReadPortalAsync(cancellationToken).ConfigureAwait(false);
        if (portal is null || !portal.SupportsWake ||
            await ReadDocumentAsync(cancellationToken).ConfigureAwait(false) is null)
        {
            return;
        }

        RemotePortalHostNoticeResponse notice;
        try
        {
            notice = await _client.PostHostNoticeAsync(
                portal.Configuration, portal.ApiKey, new RemotePortalHostNotice { Type = "wake-status" },
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug("Wake requests could not be read from the Remote Portal ({ExceptionType})", exception.GetType().Name);
            return;
        }

        _wakeRequestsCheckedAtUtc = now;
        var oldest = now - WakeRequestMaximumAge;
        var recorded = new HashSet<string>(
            (await _json.ReadAsync<RecordedWakeRequests>(WakeRequestsRecordedPath, cancellationToken).ConfigureAwait(false))?.Ids ?? [],
            StringComparer.Ordinal);
        var changed = false;
        var requests = notice.WakeRequests ?? [];
        foreach (var request in requests)
        {
            // A request is shown once it has ended; one still under way is looked at again later.
            if (string.IsNullOrWhiteSpace(request.Id) || request.Outcome is null ||
                request.CreatedAt is not { } createdAt || createdAt < oldest || recorded.Contains(request.Id))
            {
                continue;
            }

            var bounded = Bound(request);
            var account = WakeRequestText.Describe(bounded, TimeZoneInfo.Local);
            var activity = await _activityRecorder.BeginSystemAsync(
                PeldedexActivityOperation.RemotePortal, WakeRequestText.Title, account, cancellationToken).ConfigureAwait(false);
            await _activityRecorder.CompleteOperationAsync(
                activity,
                account,
                WakeRequestText.Succeeded(bounded) ? PeldedexActivityStatus.Completed : PeldedexActivityStatus.Failed,
                WakeRequestText.Details(bounded, TimeZoneInfo.Local)).ConfigureAwait(false);
            recorded.Add(request.Id);
            changed = true;
        }

        if (changed)
        {
            // Only ids the Portal still holds are kept, so the file stays within its window.
            var kept = requests.Select(request => request.Id).Where(id => id is not null && recorded.Contains(id)).Distinct().ToArray();
            await _json.WriteAsync(WakeRequestsRecordedPath, new RecordedWakeRequests(1, kept!), CancellationToken.None).ConfigureAwait(false);
        }
    }
}
