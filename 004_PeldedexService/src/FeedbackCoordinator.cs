/*
 * Links this installation to a portal.example account through a device-code style pairing, keeps
 * the user's usage-sharing consent, and ends the link by local forgetting or by a signed remote
 * revocation. Each operation that reads or changes the stored enrollment first takes the
 * single-slot semaphore and loads the stored enrollment lazily. Flags that must take effect at
 * once (usage off, diagnostics suspended) are written and any in-flight HTTP request cancelled
 * before waiting on that semaphore. Diagnostic callers take an epoch-stamped credential snapshot
 * and can check later whether it still matches the current link.
 */
using System.Security.Cryptography;
using Peldedex.Core.Feedback;

namespace Peldedex.Service.Diagnostics;

sealed partial class FeedbackCoordinator
{
    private readonly FeedbackSecretStore _store;
    private readonly FeedbackApiClient _api;
    private readonly TimeProvider _clock;
    private readonly string _version;
    /// <summary>
    /// Serializes every path that reads or replaces _enrollment or writes the store; held across
    /// awaits, hence a semaphore rather than a lock.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards only _activeRequest, so cancellation can run without waiting for _gate.
    /// </summary>
    private readonly object _requestGate = new();
    private CancellationTokenSource? _activeRequest;
    private FeedbackEnrollment? _enrollment;
    private bool _loaded;
    private volatile bool _desiredUsage;
    /// <summary>
    /// Cached result handed back to callers; rebuilt by Present after each state change.
    /// </summary>
    private FeedbackStatusResult _status = new();
    private DateTimeOffset _nextCycle;
    private int _failures;
    private bool _authorizationDenied;
    private bool _consentPersistenceFailed;
    /// <summary>
    /// Bumped on every identity invalidation; snapshots carrying an older value are treated as
    /// stale.
    /// </summary>
    private long _diagnosticEpoch;
    /// <summary>
    /// Volatile because revocation, forgetting and pairing set it before acquiring _gate, while
    /// other threads read it without the gate.
    /// </summary>
    private volatile bool _diagnosticAccessSuspended;
    internal event Action? DiagnosticIdentityInvalidated;

    /// <summary>
    /// Returns a snapshot only when the link is confirmed, not denied, not suspended and holds a
    /// well-formed device secret; otherwise throws so diagnostics never run on a partial or denied
    /// link.
    /// </summary>
    internal async Task<FeedbackDiagnosticCredentialSnapshot> GetDiagnosticCredentialsAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await LoadAsync(token).ConfigureAwait(false);
            var enrollment = _enrollment;
            if (_diagnosticAccessSuspended || enrollment is null || !enrollment.Linked || enrollment.AuthorizationDenied || _authorizationDenied || !FeedbackProtocol.IsSecret(enrollment.DeviceSecret))
                throw new InvalidOperationException("A currently authorized portal.example installation link is required.");
            // The epoch is read atomically because InvalidateDiagnosticIdentity increments it
            // outside _gate.
            return new(Interlocked.Read(ref _diagnosticEpoch), enrollment, _version);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Lock-free check that a snapshot is still valid: the epoch must be unchanged and every
    /// identity and key field must equal the current enrollment, so a re-pairing or key change
    /// fails the check even without an epoch bump.
    /// </summary>
    internal bool IsDiagnosticCredentialCurrent(FeedbackDiagnosticCredentialSnapshot snapshot)
    {
        var current = _enrollment;
        return Interlocked.Read(ref _diagnosticEpoch) == snapshot.Epoch
            && !_diagnosticAccessSuspended
            && !_authorizationDenied
            && current is not null
            && current.Linked && !current.AuthorizationDenied
            && current.AccountId == snapshot.Enrollment.AccountId
            && current.InstallationId == snapshot.Enrollment.InstallationId
            && current.KeyFingerprint == snapshot.Enrollment.KeyFingerprint
            && current.DeviceSecret == snapshot.Enrollment.DeviceSecret
            && current.PublicKey == snapshot.Enrollment.PublicKey
            && current.PrivateKey == snapshot.Enrollment.PrivateKey;
    }

    /// <summary>
    /// Makes every outstanding snapshot stale, then notifies subscribers one by one.
    /// </summary>
    private void InvalidateDiagnosticIdentity()
    {
        Interlocked.Increment(ref _diagnosticEpoch);
        // With no subscribers the event is null and the empty collection makes the loop a no-op.
        foreach (Action handler in DiagnosticIdentityInvalidated?.GetInvocationList() ?? [])
        {
            // Handler exceptions are swallowed so one failing subscriber cannot skip the rest or
            // abort revocation, forgetting or pairing.
            try { handler(); } catch (Exception) { }
        }
    }

    internal FeedbackCoordinator(
        FeedbackSecretStore store,
        FeedbackApiClient api,
        TimeProvider clock,
        string version)
    {
        // Rejects a malformed version up front because it is sent in pairing and signed requests.
        if (!FeedbackProtocol.IsVersion(version))
            throw new InvalidDataException("Feedback client version is invalid.");
        _store = store;
        _api = api;
        _clock = clock;
        _version = version;
    }

    public async Task<FeedbackStatusResult> GetStatusAsync(CancellationToken token)
    {
        // Fast path: once loaded, the cached status is returned without taking the gate.
        if (_loaded) return _status;
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try { await LoadAsync(token).ConfigureAwait(false); return _status; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Reads the stored enrollment once per process; callers must hold _gate.
    /// </summary>
    private async Task LoadAsync(CancellationToken token)
    {
        if (_loaded) return;
        try
        {
            _enrollment = await _store.ReadAsync(token).ConfigureAwait(false);
            _authorizationDenied = _enrollment?.AuthorizationDenied ?? false;
            // Usage counts as desired only when the stored opt-in is set and no opt-out is still
            // waiting for acknowledgement.
            _desiredUsage = _enrollment?.UsageOptIn == true && !_enrollment.PendingOptOut;
            Present();
        }
        catch (Exception exception) when (IsSafeFailure(exception))
        {
            // An unreadable store leaves usage off and reports ProtectedUnavailable, which
            // BeginPairingAsync then refuses.
            _desiredUsage = false;
            _status = new FeedbackStatusResult
            {
                State = FeedbackLinkState.ProtectedUnavailable,
                Detail = "Protected Feedback credentials cannot be read by this Windows identity. No usage is sent. Revoke the old link on portal.example before forgetting and relinking."
            };
        }
        // Set after either branch, so a handled read failure is not retried; an unhandled
        // exception skips this line and the next caller reads again.
        _loaded = true;
    }

    public async Task<FeedbackStatusResult> BeginPairingAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await LoadAsync(token).ConfigureAwait(false);
            // Pairing is allowed only with no enrollment, or one that is neither linked nor
            // holding a device secret, such as keys left by a failed earlier attempt.
            if (_status.State == FeedbackLinkState.ProtectedUnavailable || _enrollment is not null && (_enrollment.Linked || _enrollment.DeviceSecret is not null))
                throw new InvalidOperationException("Disconnect or finish the existing Feedback link before starting another.");
            // Fail closed before the unauthenticated pairing request.
            _diagnosticAccessSuspended = true;
            InvalidateDiagnosticIdentity();
            // Generates a fresh P-256 key pair; the fingerprint is the lowercase hex SHA-256 of
            // the public key, 64 characters.
            using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var pkcs8 = ecdsa.ExportPkcs8PrivateKey();
            var spki = ecdsa.ExportSubjectPublicKeyInfo();
            try
            {
                // The private key is kept only as Base64 inside the enrollment; the raw PKCS#8
                // buffer is zeroed in the finally below.
                _enrollment = new()
                {
                    InstallationId = Guid.NewGuid().ToString("D"),
                    PrivateKey = Convert.ToBase64String(pkcs8),
                    PublicKey = Convert.ToBase64String(spki),
                    KeyFingerprint = Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant()
                };
            }
            finally { CryptographicOperations.ZeroMemory(pkcs8); }
            _desiredUsage = false;
            // Persists the key pair before the network call so the stored private key matches the
            // public key the server receives.
            await _store.SaveAsync(_enrollment, token).ConfigureAwait(false);

            // Linked source lets CancelActiveRequest abort this request from another thread while
            // the caller's token still applies.
            using var linked = BeginRequest(token);
            var pairing = await _api.PostAsync<FeedbackPairingResponse>(
                "/api/feedback/v1/pairings",
                new
                {
                    protocolVersion = 1,
                    installationId = _enrollment.InstallationId,
                    publicKey = _enrollment.PublicKey,
                    clientVersion = _version
                }, null, linked.Token).ConfigureAwait(false);
            // Every field must match exactly: for example a fingerprint of 64 hex characters must
            // come back as its first 12, and the poll interval must be 5 seconds.
            if (pairing.ProtocolVersion != 1 ||
                !FeedbackProtocol.IsUuid(pairing.PairingId) ||
                !FeedbackProtocol.IsSecret(pairing.DeviceSecret) ||
                pairing.VerificationUri != "https://portal.example/feedback/link" ||
                pairing.KeyFingerprint != _enrollment.KeyFingerprint[..12] ||
                pairing.PollIntervalSeconds != 5 ||
                !FeedbackProtocol.IsUnixTime(pairing.ExpiresAt) ||
                !FeedbackProtocol.IsUserCode(pairing.UserCode))
            {
                throw new InvalidDataException("Feedback pairing response did not match the installation.");
            }
            // The device secret and user code are stored only after validation; the non-null
            // UserCode makes Present report Pairing.
            _enrollment = _enrollment with
            {
                DeviceSecret = pairing.DeviceSecret,
                PairingId = pairing.PairingId,
                UserCode = pairing.UserCode,
                PairingExpiresAt = pairing.ExpiresAt
            };
            await _store.SaveAsync(_enrollment, token).ConfigureAwait(false);
            // Marks the next cycle due after the 5-second poll interval accepted above.
            _nextCycle = _clock.GetUtcNow().AddSeconds(5);
            _failures = 0;
            Present();
            return _status;
        }
        catch (Exception exception) when (IsSafeFailure(exception))
        {
            // If failure came before the device secret was saved, the enrollment has no UserCode
            // or secret, so status reads Unlinked and pairing can be retried.
            Present("Linking is unavailable. No game operation is affected. If no code was received, wait ten minutes before trying again.");
            return _status;
        }
        finally
        {
            // Clears the active request after the using-scope has disposed it; CancelActiveRequest
            // tolerates that disposed window.
            EndRequest();
            _gate.Release();
        }
    }

    /// <summary>
    /// Turning usage off takes effect before waiting on _gate; turning it on waits for the gate and
    /// for every check to pass.
    /// </summary>
    public async Task<FeedbackStatusResult> SetUsageAsync(bool enabled, CancellationToken token)
    {
        if (!enabled)
        {
            _desiredUsage = false;
            CancelActiveRequest();
        }
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await LoadAsync(token).ConfigureAwait(false);
            if (_enrollment is null || !_enrollment.Linked) throw new InvalidOperationException("Link a verified portal.example account first.");
            // Enabling is refused while the website denies authorization or an opt-out is still
            // pending, so consent cannot flip back on early.
            if (enabled && _authorizationDenied) throw new InvalidOperationException("The website must authorize this link again before usage can be enabled.");
            if (enabled && _enrollment.PendingOptOut) throw new InvalidOperationException("Wait for the pending opt-out acknowledgement before enabling observations again.");
            // Any change records PendingOptOut as the inverse of the new setting, so disabling
            // always leaves an opt-out awaiting acknowledgement.
            var updated = _enrollment with { UsageOptIn = enabled, PendingOptOut = !enabled };
            // When disabling, memory is updated before saving so usage stays off even if the save
            // fails.
            if (!enabled)
            {
                _enrollment = updated;
                _desiredUsage = false;
            }
            // Only a disable whose save fails with a handled exception, without cancellation, is
            // absorbed; failures while enabling propagate and leave the previous enrollment in
            // place.
            try { await _store.SaveAsync(updated, token).ConfigureAwait(false); _consentPersistenceFailed = false; }
            catch (Exception exception) when (!enabled && IsSafeFailure(exception) && !token.IsCancellationRequested)
            {
                // Present appends a restart warning while this flag is set; a later successful
                // save clears it.
                _consentPersistenceFailed = true;
                _nextCycle = _clock.GetUtcNow(); Present("Usage is OFF in this process, but its local opt-out could not be saved. Fix protected storage before restarting."); return _status;
            }
            // Reached only after a successful save, so memory and storage agree.
            _enrollment = updated;
            _desiredUsage = enabled;
            // Makes the next cycle due immediately so the new consent is acted on without waiting.
            _nextCycle = _clock.GetUtcNow();
            _failures = 0;
            Present();
            return _status;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Requires explicit confirmation because this only erases local credentials; the server-side
    /// link is not revoked.
    /// </summary>
    public async Task<FeedbackStatusResult> ForgetAsync(bool confirmed, CancellationToken token)
    {
        if (!confirmed)
            throw new InvalidDataException("Confirm that remote revocation must still be completed on portal.example.");
        // Prevent any already queued measurement or diagnostic work from entering
        // the service before credentials are erased and cancel work already running.
        _diagnosticAccessSuspended = true;
        InvalidateDiagnosticIdentity();
        _desiredUsage = false;
        CancelActiveRequest();
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Clears storage before dropping the in-memory enrollment; if clearing throws, memory
            // is left as it was.
            await _store.ClearAsync(token).ConfigureAwait(false);
            _enrollment = null;
            // Marked loaded so LoadAsync does not reread the store; _diagnosticAccessSuspended
            // stays true until ApplyLinked clears it.
            _loaded = true;
            _authorizationDenied = false;
            _consentPersistenceFailed = false;
            Present("Local Feedback credentials forgotten. Remote revocation was NOT confirmed; remove the old installation from your portal.example profile.");
            return _status;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Challenge-response call: requests a challenge for the purpose, validates it, signs it with
    /// the enrollment, then posts the signature to the purpose's endpoint.
    /// </summary>
    private async Task<T> SignedAsync<T>(
        string purpose,
        bool consent,
        CancellationToken token)
    {
        var enrollment = _enrollment ?? throw new InvalidOperationException("No Feedback enrollment exists.");
        // Both calls pass the device secret, whereas the pairing request passes null there.
        var path = $"/api/feedback/v1/installations/{enrollment.InstallationId}";
        var challengeResponse = await _api.PostAsync<FeedbackChallengeResponse>(
            path + "/challenge",
            new { purpose }, enrollment.DeviceSecret, token).ConfigureAwait(false);
        // The challenge must name this account, installation and purpose and expire within 120
        // seconds after server time: with ServerTime 1000, ExpiresAt must be 1001 to 1120.
        if (challengeResponse.ProtocolVersion != 1 ||
            challengeResponse.AccountId != enrollment.AccountId ||
            challengeResponse.InstallationId != enrollment.InstallationId ||
            challengeResponse.Purpose != purpose ||
            !FeedbackProtocol.IsUnixTime(challengeResponse.ServerTime) ||
            challengeResponse.Challenge is null ||
            challengeResponse.Challenge.ExpiresAt <= challengeResponse.ServerTime ||
            challengeResponse.Challenge.ExpiresAt > challengeResponse.ServerTime + 120)
        {
            throw new InvalidDataException("Feedback challenge identity was invalid.");
        }
        ValidateChallenge(challengeResponse.Challenge);
        var signed = FeedbackApiClient.Sign(enrollment, purpose, challengeResponse.Challenge, _version, consent);
        return await _api.PostAsync<T>(
            path + "/" + purpose,
            new
            {
                challengeId = challengeResponse.Challenge.Id,
                signature = signed,
                clientVersion = _version,
                usageOptIn = consent
            }, enrollment.DeviceSecret, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks the challenge's own fields; the identity and time-window checks are done by the
    /// caller.
    /// </summary>
    private static void ValidateChallenge(FeedbackChallenge value)
    {
        if (!FeedbackProtocol.IsUuid(value.Id) || !FeedbackProtocol.IsSecret(value.Nonce) ||
            !FeedbackProtocol.IsUnixTime(value.ExpiresAt)) throw new InvalidDataException("Feedback challenge was invalid.");
    }

    /// <summary>
    /// Accepts a linked-status response only if it names this installation and account, has a 1 to
    /// 120 character display name without control characters, usage up to 7776000 seconds (90
    /// days), a 900-second heartbeat interval, and no heartbeat later than server time.
    /// </summary>
    private void ApplyLinked(FeedbackLinkedResponse response, bool? expectedUsageOptIn = null)
    {
        var current = _enrollment ?? throw new InvalidOperationException("No Feedback installation exists.");
        if (response.State != "linked" ||
            response.InstallationId != current.InstallationId ||
            response.AccountId != current.AccountId ||
            expectedUsageOptIn is not null && response.UsageOptIn != expectedUsageOptIn.Value ||
            response.DisplayName is null or { Length: 0 or > 120 } ||
            response.DisplayName.Any(char.IsControl) ||
            response.ObservedUsageSeconds is < 0 or > 7776000 ||
            response.HeartbeatIntervalSeconds != 900 ||
            !FeedbackProtocol.IsUnixTime(response.ServerTime) ||
            response.LastHeartbeatAt is <= 0 ||
            response.LastHeartbeatAt > response.ServerTime)
        {
            throw new InvalidDataException("Feedback linked status was invalid.");
        }
        // A transition from unlinked, denied or suspended into linked invalidates earlier
        // snapshots so old diagnostics cannot carry over.
        if (!current.Linked || current.AuthorizationDenied || _authorizationDenied || _diagnosticAccessSuspended)
            InvalidateDiagnosticIdentity();
        // Confirmation clears pairing data and records the server's view of heartbeat and usage.
        _enrollment = current with
        {
            Linked = true,
            AuthorizationDenied = false,
            UserCode = null,
            PairingId = null,
            PairingExpiresAt = 0,
            DisplayName = response.DisplayName,
            LastHeartbeatAt = response.LastHeartbeatAt,
            ObservedUsageSeconds = response.ObservedUsageSeconds,
            LastSuccessfulSyncAt = response.ServerTime
        };
        _authorizationDenied = false;
        _diagnosticAccessSuspended = false;
    }

    /// <summary>
    /// Rebuilds _status from the enrollment; state is Unavailable when linked but denied, Linked
    /// when linked, Pairing when a user code exists, otherwise Unlinked.
    /// </summary>
    private void Present(string? detail = null)
    {
        var current = _enrollment is null ? null : new FeedbackStatusResult
        {
            State = _enrollment.Linked
                ? (_authorizationDenied ? FeedbackLinkState.Unavailable : FeedbackLinkState.Linked)
                : (_enrollment.UserCode is null ? FeedbackLinkState.Unlinked : FeedbackLinkState.Pairing),
            DisplayName = _enrollment.DisplayName,
            UserCode = _enrollment.UserCode,
            KeyFingerprint = _enrollment.KeyFingerprint[..12],
            PairingExpiresAt = _enrollment.PairingExpiresAt <= 0 ? null : DateTimeOffset.FromUnixTimeSeconds(_enrollment.PairingExpiresAt),
            UsageOptIn = _desiredUsage,
            HasConfirmedLink = _enrollment.Linked,
            PendingOptOut = _enrollment.PendingOptOut,
            LastHeartbeatAt = _enrollment.LastHeartbeatAt is { } heartbeat ? DateTimeOffset.FromUnixTimeSeconds(heartbeat) : null,
            ObservedUsageSeconds = _enrollment.ObservedUsageSeconds,
            Detail = detail ?? (_enrollment.Linked
                ? (_authorizationDenied
                    ? "Website authorization is unavailable for this cached link. Usage is OFF; credentials are retained for recovery or explicit revocation."
                    : "Confirmed installation link. Offline or sleep does not remove its checkmark. Usage sharing is optional.")
                : (_enrollment.UserCode is null
                    ? "Not linked. Usage sharing is off."
                    : "Enter the code in your browser and compare the key fingerprint before approving. Usage remains off."))
        };
        // With no enrollment the status falls back to a default result with an unlinked message.
        _status = current ?? new() { Detail = detail ?? "Not linked. Usage sharing is off." };
        // The consent warning is appended after either branch, so it survives any custom detail
        // text.
        if (_consentPersistenceFailed)
            _status = _status with { Detail = _status.Detail + " IMPORTANT: local opt-out could not be saved; restarting may restore previous consent. Fix storage or use confirmed local forget." };
    }

    private CancellationTokenSource BeginRequest(CancellationToken token)
    {
        lock (_requestGate)
        {
            // Only one request is tracked; a later call replaces the reference.
            _activeRequest = CancellationTokenSource.CreateLinkedTokenSource(token);
            return _activeRequest;
        }
    }

    private void CancelActiveRequest()
    {
        lock (_requestGate)
        {
            // The source may already be disposed by its using-scope before EndRequest clears the
            // field, so that exception is ignored.
            try { _activeRequest?.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Stops usage and diagnostics before waiting on _gate, then asks the server to revoke the link
    /// and removes local credentials only after it confirms.
    /// </summary>
    public async Task<FeedbackStatusResult> RevokeAsync(CancellationToken token)
    {
        _diagnosticAccessSuspended = true;
        InvalidateDiagnosticIdentity();
        _desiredUsage = false;
        CancelActiveRequest();
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await LoadAsync(token).ConfigureAwait(false);
            if (_enrollment is not { Linked: true }) throw new InvalidOperationException("No confirmed Feedback link is available for remote revocation.");
            _desiredUsage = false;
            // Records the pending opt-out in storage before contacting the server, so a restart
            // does not resume usage if revocation fails.
            _enrollment = _enrollment with { UsageOptIn = false, PendingOptOut = true };
            await _store.SaveAsync(_enrollment, token).ConfigureAwait(false);
            using var linked = BeginRequest(token);
            // Signs with consent false, matching the opt-out just saved.
            var response = await SignedAsync<FeedbackRevokedResponse>(
                "revoke", false, linked.Token).ConfigureAwait(false);
            if (response.State != "revoked") throw new InvalidDataException("Remote revocation was not confirmed.");
            // Storage is cleared only after the server answered "revoked"; any earlier handled
            // failure keeps the credentials for a retry.
            await _store.ClearAsync(token).ConfigureAwait(false);
            _enrollment = null;
            Present("Feedback link revoked. Local credentials removed; usage sharing is off.");
            return _status;
        }
        catch (Exception exception) when (IsSafeFailure(exception))
        {
            // Reached on handled failures; usage stays off in memory and, if the save succeeded,
            // in storage.
            Present("Usage is off locally, but remote revocation was NOT confirmed. Retry Disconnect, or revoke on portal.example before using Forget locally.");
            return _status;
        }
        finally
        {
            EndRequest();
            _gate.Release();
        }
    }

    private void EndRequest()
    {
        lock (_requestGate) _activeRequest = null;
    }

    /// <summary>
    /// Expected network, storage, protocol, cancellation and cryptographic failures are turned into
    /// status messages by the catching callers; any other exception type propagates.
    /// </summary>
    private static bool IsSafeFailure(Exception exception) => exception is FeedbackApiException or
        OperationCanceledException or
        System.Net.Http.HttpRequestException or
        IOException or
        UnauthorizedAccessException or
        InvalidDataException or
        FormatException or
        CryptographicException;
}
