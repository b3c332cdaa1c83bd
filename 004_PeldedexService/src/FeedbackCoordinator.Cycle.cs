using System.Net;
using Peldedex.Core.Feedback;

namespace Peldedex.Service.Diagnostics;

/// <summary>
/// The scheduled half of the Feedback link: a pending pairing is polled every 5 seconds until the
/// website approves it (then claimed with the poll's challenge); a confirmed link sends a signed
/// heartbeat (usage on), a pending opt-out, or a status refresh every 900 seconds.
/// </summary>
sealed partial class FeedbackCoordinator
{
    internal const int PairingPollSeconds = 5, HeartbeatSeconds = 900;

    /// <summary>Runs one cycle when it is due; does nothing before then.</summary>
    internal async Task RunCycleAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await LoadAsync(token).ConfigureAwait(false);
            var enrollment = _enrollment;
            if (enrollment?.DeviceSecret is null || _authorizationDenied || _clock.GetUtcNow() < _nextCycle) return;
            using var linked = BeginRequest(token);
            try
            {
                if (enrollment.Linked) await HeartbeatAsync(linked.Token).ConfigureAwait(false);
                else await PollPairingAsync(enrollment, linked.Token).ConfigureAwait(false);
                _failures = 0;
            }
            catch (FeedbackApiException exception) when (exception.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden && _enrollment is { Linked: true })
            {
                _authorizationDenied = true;
                _desiredUsage = false;
                InvalidateDiagnosticIdentity();
                _enrollment = _enrollment with { AuthorizationDenied = true };
                await _store.SaveAsync(_enrollment, token).ConfigureAwait(false);
                Present();
            }
            catch (Exception exception) when (IsSafeFailure(exception) && !token.IsCancellationRequested)
            {
                // Failed cycles back off from the poll interval up to the heartbeat interval.
                _failures++;
                _nextCycle = _clock.GetUtcNow().AddSeconds(Math.Min(HeartbeatSeconds, PairingPollSeconds << Math.Min(_failures, 10)));
            }
        }
        finally
        {
            EndRequest();
            _gate.Release();
        }
    }

    private async Task PollPairingAsync(FeedbackEnrollment enrollment, CancellationToken token)
    {
        var poll = await _api.PostAsync<FeedbackPollResponse>(
            $"/api/feedback/v1/pairings/{enrollment.PairingId}/poll",
            new { installationId = enrollment.InstallationId }, enrollment.DeviceSecret, token).ConfigureAwait(false);
        if (poll.State == "pending")
        {
            _nextCycle = _clock.GetUtcNow().AddSeconds(PairingPollSeconds);
            return;
        }
        if (poll.State is "expired" or "denied")
        {
            // The unconfirmed key is dropped so a new pairing can start.
            await _store.ClearAsync(token).ConfigureAwait(false);
            _enrollment = null;
            Present("The link code was not approved in time. Start linking again.");
            return;
        }
        // An approval must name this installation and key, and carry the claim challenge.
        if (poll.State != "approved" || poll.AccountId is not > 0 ||
            poll.InstallationId != enrollment.InstallationId ||
            poll.KeyFingerprint != enrollment.KeyFingerprint[..12] ||
            poll.Challenge is null)
        {
            throw new InvalidDataException("Feedback pairing approval did not match the installation.");
        }
        ValidateChallenge(poll.Challenge);
        var claimed = enrollment with { AccountId = poll.AccountId.Value };
        var signature = FeedbackApiClient.Sign(claimed, "claim", poll.Challenge, _version, false);
        var response = await _api.PostAsync<FeedbackLinkedResponse>(
            $"/api/feedback/v1/installations/{claimed.InstallationId}/claim",
            new
            {
                challengeId = poll.Challenge.Id,
                signature,
                clientVersion = _version,
                usageOptIn = false
            }, claimed.DeviceSecret, token).ConfigureAwait(false);
        _enrollment = claimed;
        ApplyLinked(response, false);
        await _store.SaveAsync(_enrollment, token).ConfigureAwait(false);
        _nextCycle = _clock.GetUtcNow().AddSeconds(HeartbeatSeconds);
        Present();
    }

    private async Task HeartbeatAsync(CancellationToken token)
    {
        // Only heartbeat carries consent; a pending opt-out is sent as a heartbeat with usage off.
        var pendingOptOut = _enrollment!.PendingOptOut;
        var usage = _desiredUsage && !pendingOptOut;
        var response = await SignedAsync<FeedbackLinkedResponse>(
            usage || pendingOptOut ? "heartbeat" : "status", usage, token).ConfigureAwait(false);
        ApplyLinked(response, usage);
        if (pendingOptOut) _enrollment = _enrollment with { PendingOptOut = false };
        await _store.SaveAsync(_enrollment, token).ConfigureAwait(false);
        _consentPersistenceFailed = false;
        _nextCycle = _clock.GetUtcNow().AddSeconds(HeartbeatSeconds);
        Present();
    }
}
