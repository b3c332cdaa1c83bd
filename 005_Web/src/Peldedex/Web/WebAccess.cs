/*
 * Gates the web interface behind an optional password. It counts failed logins per address with
 * growing lockouts, and it issues and checks signed, expiring cookie tokens. Each check reads a
 * cached verifier snapshot that is reused for two seconds. A login instead forces a reload, so a
 * changed or removed password setting applies to that attempt. The snapshot, the failure map and
 * the per-address semaphores are shared by all concurrent requests, so each is updated with atomic
 * dictionary calls or under a semaphore.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using Peldedex.Core.Networking;
using Microsoft.AspNetCore.Http;

namespace Peldedex.Web;

internal sealed partial class WebAccessGate
{
    internal const string CookieName = "Peldedex-Access";
    internal static readonly TimeSpan RememberedLifetime = TimeSpan.FromDays(30);
    internal static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);
    /// <summary>
    /// Once the fifth failure inside the rolling window is reached, each further failure doubles
    /// the lockout from FirstLockout, and the lockout is capped at MaximumLockout.
    /// </summary>
    internal const int FailuresBeforeLockout = 5;
    internal static readonly TimeSpan FirstLockout = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan MaximumLockout = TimeSpan.FromMinutes(15);
    /// <summary>
    /// A token payload is an 8-byte expiry plus NonceBytes of randomness, and its MAC is an
    /// HMAC-SHA256 of MacBytes. MaximumTrackedAddresses is the failure-map size at which stale
    /// entries start to be pruned.
    /// </summary>
    private const int NonceBytes = 16, MacBytes = 32, MaximumTrackedAddresses = 1024;

    private static readonly TimeSpan VerifierRefreshInterval = TimeSpan.FromSeconds(2);
    private readonly Func<CancellationToken, Task<WebAccessPasswordVerifier?>> _loadVerifier;
    private readonly TimeProvider _time;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Allows at most two password verifications to run at once across all addresses.
    /// </summary>
    private readonly SemaphoreSlim _verifyGate = new(2, 2);
    private readonly ConcurrentDictionary<string, FailureState> _failures = new(StringComparer.Ordinal);
    /// <summary>
    /// One single-slot semaphore per address, so attempts from the same address run one at a time.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _addressGates = new();
    /// <summary>
    /// Replaced as a whole by RefreshAsync and read without a lock, so a reader sees either the old
    /// snapshot or the new one.
    /// </summary>
    private VerifierSnapshot? _snapshot;

    internal WebAccessGate(Func<CancellationToken, Task<WebAccessPasswordVerifier?>> loadVerifier, TimeProvider time)
    {
        _loadVerifier = loadVerifier;
        _time = time;
    }

    internal static bool IsLocal(IPAddress? remote) => remote is not null
        && IPAddress.IsLoopback(remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote);

    internal static bool IsAnonymousPath(HttpRequest request)
    {
        var path = request.Path.Value ?? string.Empty;
        if (HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method))
        {
            // Exact, case-sensitive matches on the path only; the query string is not part of
            // Path.
            return path == "/login.html" || path == "/styles.css" || path == "/login.js"
                || path == "/i18n.js" || path == "/localization/es.json" || path == "/api/ui-language"
                || path == "/api/security/csrf" || path == "/api/access/status";
        }

        return HttpMethods.IsPost(request.Method) && (path == "/api/access/login" || path == "/api/access/logout");
    }

    internal async Task<AccessRequirement> GetRequirementAsync(CancellationToken cancellationToken)
    {
        var verifier = await GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        // An unreadable setting outranks everything else. A readable setting with no session key
        // means no password is set.
        return verifier.Unreadable ? AccessRequirement.Unavailable :
            verifier.SessionKey is null ? AccessRequirement.None : AccessRequirement.Password;
    }

    internal async Task<bool> HasValidCookieAsync(HttpRequest request, CancellationToken cancellationToken)
    {
        var verifier = await GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        return verifier.SessionKey is not null && request.Cookies.TryGetValue(CookieName, out var token)
            && IsValidToken(verifier.SessionKey, token);
    }

    internal async Task<LoginResult> TryLoginAsync(IPAddress? remote, string password, CancellationToken cancellationToken)
    {
        // Requests with no remote address all share the single "unknown" bucket.
        var key = remote?.ToString() ?? "unknown";
        var now = _time.GetUtcNow();
        // Rejects a locked address before any verifier reload or password hashing takes place.
        if (_failures.TryGetValue(key, out var failure) && failure.LockedUntil > now)
            return LoginResult.LockedOut(failure.LockedUntil - now);
        var verifier = await RefreshAsync(true, cancellationToken).ConfigureAwait(false);
        if (verifier.Unreadable) return LoginResult.Unavailable;
        if (verifier.Verifier is null) return LoginResult.NotRequired;
        var addressGate = _addressGates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await addressGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            now = _time.GetUtcNow();
            // Checked again after taking the address gate, because an attempt that was ahead in
            // the queue may have just caused a lockout.
            if (_failures.TryGetValue(key, out failure) && failure.LockedUntil > now)
                return LoginResult.LockedOut(failure.LockedUntil - now);
            await _verifyGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            bool accepted;
            try { accepted = WebAccessPassword.Verify(verifier.Verifier, password); }
            finally { _verifyGate.Release(); }
            if (accepted)
            {
                _failures.TryRemove(key, out _);
                return LoginResult.Succeeded;
            }
            // RecordFailure returns a delay only when this failure starts or extends a lockout;
            // otherwise the caller gets WrongPassword.
            return RecordFailure(key, _time.GetUtcNow()) is { } retryAfter
                ? LoginResult.LockedOut(retryAfter) : LoginResult.WrongPassword;
        }
        finally
        {
            addressGate.Release();
            // Drops the gate once it is free and the address has no tracked failures. The
            // key-and-value overload removes it only if the entry is still this same semaphore
            // instance.
            if (addressGate.CurrentCount == 1 && !_failures.ContainsKey(key))
                _addressGates.TryRemove(new KeyValuePair<string, SemaphoreSlim>(key, addressGate));
        }
    }

    internal async Task<(string Token, DateTimeOffset Expires)?> IssueCookieAsync(bool remember, CancellationToken cancellationToken)
    {
        var verifier = await GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        if (verifier.SessionKey is null) return null;
        var expires = _time.GetUtcNow() + (remember ? RememberedLifetime : SessionLifetime);
        return (IssueToken(verifier.SessionKey, expires), expires);
    }

    internal string IssueToken(byte[] sessionKey, DateTimeOffset expires)
    {
        var payload = new byte[8 + NonceBytes];
        // The expiry goes in as big-endian Unix seconds in the first 8 bytes, and the random nonce
        // fills the remaining 16 bytes.
        BinaryPrimitives.WriteInt64BigEndian(payload, expires.ToUnixTimeSeconds());
        RandomNumberGenerator.Fill(payload.AsSpan(8));
        var mac = HMACSHA256.HashData(sessionKey, payload);
        return Base64UrlEncode(payload) + "." + Base64UrlEncode(mac);
    }

    internal bool IsValidToken(byte[] sessionKey, string value)
    {
        // A genuine token is 32 payload characters, a dot and 43 MAC characters, 76 in all, so
        // anything over 256 is rejected before decoding.
        if (string.IsNullOrEmpty(value) || value.Length > 256) return false;
        var separator = value.IndexOf('.');
        // Requires exactly one dot, and it must not be the first character.
        if (separator <= 0 || separator != value.LastIndexOf('.')) return false;
        try
        {
            var payload = Base64UrlDecode(value[..separator]);
            var mac = Base64UrlDecode(value[(separator + 1)..]);
            // The MAC comparison takes fixed time, so a forged MAC gets no timing hint about how
            // many of its bytes matched.
            if (payload.Length != 8 + NonceBytes || mac.Length != MacBytes ||
                !CryptographicOperations.FixedTimeEquals(mac, HMACSHA256.HashData(sessionKey, payload)))
                return false;
            // The token is valid only while its expiry is strictly later than the current second.
            return BinaryPrimitives.ReadInt64BigEndian(payload) > _time.GetUtcNow().ToUnixTimeSeconds();
        }
        catch (FormatException) { return false; }
    }

    private TimeSpan? RecordFailure(string key, DateTimeOffset now)
    {
        // Pruning runs only once the map holds 1024 or more entries. It removes addresses that are
        // not locked and whose last failure is over 15 minutes old, together with their idle
        // gates. The new failure is recorded even if nothing is pruned.
        if (_failures.Count >= MaximumTrackedAddresses)
            foreach (var entry in _failures)
                if (entry.Value.LockedUntil <= now && now - entry.Value.LastFailure > MaximumLockout)
                {
                    _failures.TryRemove(entry.Key, out _);
                    if (_addressGates.TryGetValue(entry.Key, out var gate) && gate.CurrentCount == 1)
                        _addressGates.TryRemove(new KeyValuePair<string, SemaphoreSlim>(entry.Key, gate));
                }
        var state = _failures.AddOrUpdate(key,
            _ => new FailureState(1, now, DateTimeOffset.MinValue),
            (_, previous) =>
            {
                // A gap of more than 15 minutes since the previous failure restarts the count at
                // 1.
                var count = now - previous.LastFailure > MaximumLockout ? 1 : previous.Count + 1;
                var lockedUntil = DateTimeOffset.MinValue;
                if (count >= FailuresBeforeLockout)
                {
                    var exponent = Math.Min(count - FailuresBeforeLockout, 10);
                    // Example: count 5 gives 30 s, count 6 gives 60 s, and so on to count 9 at 480
                    // s. Count 10 would give 960 s, which is capped to 900 s. The exponent cap of
                    // 10 keeps the shift bounded.
                    lockedUntil = now + TimeSpan.FromTicks(Math.Min(FirstLockout.Ticks << exponent, MaximumLockout.Ticks));
                }
                return new FailureState(count, now, lockedUntil);
            });
        return state.LockedUntil > now ? state.LockedUntil - now : null;
    }

    private Task<VerifierSnapshot> GetSnapshotAsync(CancellationToken cancellationToken)
        => RefreshAsync(false, cancellationToken);

    private async Task<VerifierSnapshot> RefreshAsync(bool force, CancellationToken cancellationToken)
    {
        var snapshot = _snapshot;
        var now = _time.GetUtcNow();
        // Fast path without the semaphore. Callers that enter the gate check the same condition
        // again, so a queue of waiters triggers only one load.
        if (!force && snapshot is not null && now - snapshot.LoadedAt < VerifierRefreshInterval)
            return snapshot;
        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            snapshot = _snapshot;
            if (!force && snapshot is not null && now - snapshot.LoadedAt < VerifierRefreshInterval)
                return snapshot;
            VerifierSnapshot loaded;
            try
            {
                var verifier = await _loadVerifier(cancellationToken).ConfigureAwait(false);
                // The session key is derived only when a verifier exists. A null verifier means no
                // password is required.
                loaded = new(verifier, verifier is null
                    ? null : WebAccessPassword.DeriveSessionKey(verifier), false, now);
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // These read failures are stored as an Unreadable snapshot and cached for the same
                // two seconds as a good load. Other exceptions propagate and leave the previous
                // snapshot in place.
                loaded = new(null, null, true, now);
            }
            _snapshot = loaded;
            return loaded;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private sealed record VerifierSnapshot(
        WebAccessPasswordVerifier? Verifier, byte[]? SessionKey, bool Unreadable, DateTimeOffset LoadedAt);

    private sealed record FailureState(int Count, DateTimeOffset LastFailure, DateTimeOffset LockedUntil);

    private static string Base64UrlEncode(ReadOnlySpan<byte> value)
        => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64UrlDecode(string value)
    {
        // Restores the padding that Base64UrlEncode trimmed. A remainder of 1 can never come from
        // encoding, so it throws the FormatException that IsValidToken catches.
        var padding = (value.Length % 4) switch
        {
            0 => string.Empty,
            2 => "==",
            3 => "=",
            _ => throw new FormatException("Invalid base64url token length."),
        };
        return Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + padding);
    }
}

/// <summary>
/// RetryAfter is non-zero only for LockedOut; the other outcomes are shared static instances.
/// </summary>
internal sealed record LoginResult(LoginOutcome Outcome, TimeSpan RetryAfter)
{
    public static readonly LoginResult Succeeded = new(LoginOutcome.Succeeded, TimeSpan.Zero);
    public static readonly LoginResult WrongPassword = new(LoginOutcome.WrongPassword, TimeSpan.Zero);
    public static readonly LoginResult NotRequired = new(LoginOutcome.NotRequired, TimeSpan.Zero);
    public static readonly LoginResult Unavailable = new(LoginOutcome.Unavailable, TimeSpan.Zero);
    public static LoginResult LockedOut(TimeSpan retryAfter) => new(LoginOutcome.LockedOut, retryAfter);
}
