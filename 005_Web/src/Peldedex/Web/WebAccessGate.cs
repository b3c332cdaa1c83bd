/*
 * Restricts HTTP access from non-loopback clients to callers who know a configured password. The
 * middleware lets loopback clients, a fixed set of login and status paths, and satellite pairing
 * posts straight through. Everyone else passes only when no password is configured, or when they
 * present a valid signed cookie. The gate caches the loaded verifier and a session key derived
 * from it, reloading them at most every two seconds under a semaphore, and a failed read becomes
 * an Unavailable state rather than "no password". Failed logins are counted per remote address
 * with growing lockouts, and IssueCookieAsync signs an expiry plus a random nonce with HMAC-SHA256
 * under the session key.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using Peldedex.Core.Networking;

namespace Peldedex.Web;

/// <summary>
/// Holds the cached snapshot and the per-address failure counts as instance state, so lockouts only
/// work across requests when the same instance serves them.
/// </summary>
internal sealed class WebAccessGate
{
    internal const string CookieName = "Peldedex-Access";
    internal const int FailuresBeforeLockout = 5;

    internal static readonly TimeSpan RememberedLifetime = TimeSpan.FromDays(30);
    internal static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);
    internal static readonly TimeSpan FirstLockout = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan MaximumLockout = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Non-forced reads reuse a snapshot younger than two seconds, so cookie checks see a changed
    /// password setting within roughly that time.
    /// </summary>
    private static readonly TimeSpan VerifierRefreshInterval = TimeSpan.FromSeconds(2);

    private const int NonceBytes = 16;
    private const int MacBytes = 32;
    /// <summary>
    /// Reaching this count only triggers pruning of stale entries in RecordFailure; entries that
    /// are still active are kept, so the table can grow past it.
    /// </summary>
    private const int MaximumTrackedAddresses = 1024;

    private readonly Func<CancellationToken, Task<WebAccessPasswordVerifier?>> _loadVerifier;
    private readonly TimeProvider _time;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Caps concurrent WebAccessPassword.Verify calls at two across all addresses; further login
    /// attempts wait here.
    /// </summary>
    private readonly SemaphoreSlim _verifyGate = new(
        initialCount: 2,
        maxCount: 2);
    private readonly ConcurrentDictionary<string, FailureState> _failures = new(StringComparer.Ordinal);
    /// <summary>
    /// Replaced as a whole object and read without the lock on the fast path in RefreshAsync.
    /// </summary>
    private VerifierSnapshot? _snapshot;

    internal WebAccessGate(
        Func<CancellationToken, Task<WebAccessPasswordVerifier?>> loadVerifier,
        TimeProvider time)
    {
        _loadVerifier = loadVerifier;
        _time = time;
    }

    internal static bool IsLocal(IPAddress? remote)
    {
        if (remote is null)
            return false;

        var normalizedRemote = remote.IsIPv4MappedToIPv6
            ? remote.MapToIPv4()
            : remote;
        return IPAddress.IsLoopback(normalizedRemote);
    }

    /// <summary>
    /// Paths are matched exactly and case-sensitively. GET and HEAD may reach the login assets and
    /// status endpoints, POST may reach only login and logout, and any other method is never
    /// anonymous.
    /// </summary>
    internal static bool IsAnonymousPath(HttpRequest request)
    {
        var path = request.Path.Value ?? string.Empty;
        return HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method)
            ? path == "/login.html"
                || path == "/login.js"
                || path == "/styles.css"
                || path == "/api/security/csrf"
                || path == "/api/access/status"
                || path == "/api/web-control/state"
                || path == "/api/web-control/access"
            : HttpMethods.IsPost(request.Method)
                && (path == "/api/access/login" || path == "/api/access/logout" || path == "/api/web-control/login");
    }

    /// <summary>
    /// Unreadable takes precedence; a snapshot without a session key means no password is
    /// configured.
    /// </summary>
    internal async Task<AccessRequirement> GetRequirementAsync(CancellationToken cancellationToken)
    {
        var snapshot = await GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        return snapshot.Unreadable
            ? AccessRequirement.Unavailable
            : snapshot.SessionKey is null ? AccessRequirement.None : AccessRequirement.Password;
    }

    /// <summary>
    /// Returns false when no password is configured, because there is no key to check against; the
    /// middleware handles that case before calling here.
    /// </summary>
    internal async Task<bool> HasValidCookieAsync(HttpRequest request, CancellationToken cancellationToken)
    {
        var snapshot = await GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        return snapshot.SessionKey is not null
            && request.Cookies.TryGetValue(CookieName, out var value)
            && IsValidToken(snapshot.SessionKey, value);
    }

    internal async Task<LoginResult> TryLoginAsync(IPAddress? remote, string password, CancellationToken cancellationToken)
    {
        // Clients with no known address all share the single "unknown" failure record.
        var key = remote?.ToString() ?? "unknown";
        var now = _time.GetUtcNow();
        // A locked address is rejected before the verifier is reloaded or the verification gate is
        // entered.
        if (_failures.TryGetValue(key, out var current) && current.LockedUntil > now)
            return LoginResult.LockedOut(current.LockedUntil - now);

        // Forces a reload so a login is always checked against the current password setting.
        var snapshot = await RefreshAsync(force: true, cancellationToken).ConfigureAwait(false);
        if (snapshot.Unreadable)
            return LoginResult.Unavailable;
        if (snapshot.Verifier is null)
            return LoginResult.NotRequired;

        await _verifyGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        bool accepted;
        TimeSpan? retryAfter = null;
        try
        {
            // Checked again once the gate is held, as attempts that queued here may have locked
            // the address in the meantime.
            var checkedAt = _time.GetUtcNow();
            if (_failures.TryGetValue(key, out var latest) && latest.LockedUntil > checkedAt)
                return LoginResult.LockedOut(latest.LockedUntil - checkedAt);

            accepted = WebAccessPassword.Verify(snapshot.Verifier, password);
            if (!accepted)
                retryAfter = RecordFailure(key, _time.GetUtcNow());
        }
        finally
        {
            _verifyGate.Release();
        }

        if (accepted)
        {
            // A success clears the address's failure history, so the count starts again from zero.
            _failures.TryRemove(key, out _);
            return LoginResult.Succeeded;
        }

        // A failure that just triggered a lockout is reported as LockedOut with its delay rather
        // than as WrongPassword.
        return retryAfter is { } delay
            ? LoginResult.LockedOut(delay)
            : LoginResult.WrongPassword;
    }

    internal async Task<(string Token, DateTimeOffset Expires)?> IssueCookieAsync(
        bool remember,
        CancellationToken cancellationToken)
    {
        var snapshot = await GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
        if (snapshot.SessionKey is null)
            return null;

        // For example, issued at 10:00 with remember false, the cookie expires 12 hours later at
        // 22:00; with remember true it expires 30 days later.
        var expires = _time.GetUtcNow() + (remember ? RememberedLifetime : SessionLifetime);
        return (IssueToken(snapshot.SessionKey, expires), expires);
    }

    internal string IssueToken(byte[] sessionKey, DateTimeOffset expires)
    {
        // Layout: 8 bytes of big-endian Unix seconds, then 16 random bytes. The 24 bytes encode to
        // 32 characters and the 32-byte MAC to 43, giving a 76-character token.
        Span<byte> payload = stackalloc byte[NonceBytes + 8];
        BinaryPrimitives.WriteInt64BigEndian(payload, expires.ToUnixTimeSeconds());
        RandomNumberGenerator.Fill(payload[8..]);
        var mac = HMACSHA256.HashData(sessionKey, payload.ToArray());
        return Base64UrlEncode(payload) + "." + Base64UrlEncode(mac);
    }

    internal bool IsValidToken(byte[] sessionKey, string value)
    {
        // Oversized values are rejected before any decoding work.
        if (string.IsNullOrEmpty(value) || value.Length > 256)
            return false;

        var separator = value.IndexOf('.');
        // Requires exactly one dot, and not in first position, so the payload part is non-empty.
        if (separator <= 0 || separator != value.LastIndexOf('.'))
            return false;

        try
        {
            var payload = Base64UrlDecode(value[..separator]);
            var provided = Base64UrlDecode(value[(separator + 1)..]);
            if (payload.Length != NonceBytes + 8 || provided.Length != MacBytes)
                return false;

            var expected = HMACSHA256.HashData(sessionKey, payload);
            // The MAC is compared in fixed time, and the embedded expiry must still lie strictly
            // in the future.
            return CryptographicOperations.FixedTimeEquals(provided, expected)
                && BinaryPrimitives.ReadInt64BigEndian(payload) > _time.GetUtcNow().ToUnixTimeSeconds();
        }
        catch (FormatException)
        {
            // Thrown by Base64UrlDecode for an impossible length or by Convert.FromBase64String
            // for bad characters.
            return false;
        }
    }

    private TimeSpan? RecordFailure(string key, DateTimeOffset now)
    {
        // Pruning runs only when the table is full and drops entries that are unlocked and whose
        // last failure is more than 15 minutes old; ConcurrentDictionary allows removal while
        // enumerating.
        if (_failures.Count >= MaximumTrackedAddresses)
        {
            foreach (var entry in _failures)
            {
                if (entry.Value.LockedUntil <= now && now - entry.Value.LastFailure > MaximumLockout)
                    _failures.TryRemove(entry.Key, out _);
            }
        }

        var state = _failures.AddOrUpdate(
            key,
            _ => new FailureState(1, now, DateTimeOffset.MinValue),
            (_, previous) =>
            {
                // A gap of more than 15 minutes since the previous failure restarts the count at
                // 1.
                var count = now - previous.LastFailure > MaximumLockout ? 1 : previous.Count + 1;
                // Below the threshold the address stays unlocked, marked by MinValue.
                var lockedUntil = DateTimeOffset.MinValue;
                if (count >= FailuresBeforeLockout)
                {
                    // The lockout doubles with each failure past the threshold. Counts 5, 6, 7, 8
                    // and 9 give 30, 60, 120, 240 and 480 seconds; count 10 would give 960 seconds
                    // but is capped at 900 (15 minutes). The exponent cap keeps the shift small.
                    var exponent = Math.Min(count - FailuresBeforeLockout, 10);
                    lockedUntil = now + TimeSpan.FromTicks(
                        Math.Min(FirstLockout.Ticks << exponent, MaximumLockout.Ticks));
                }

                return new FailureState(count, now, lockedUntil);
            });

        // Returns null when this failure did not lock the address.
        return state.LockedUntil > now ? state.LockedUntil - now : null;
    }

    private async Task<VerifierSnapshot> GetSnapshotAsync(CancellationToken cancellationToken)
    {
        return await RefreshAsync(force: false, cancellationToken).ConfigureAwait(false);
    }

    private async Task<VerifierSnapshot> RefreshAsync(bool force, CancellationToken cancellationToken)
    {
        // Lock-free fast path for the common case of a fresh snapshot.
        var snapshot = _snapshot;
        var now = _time.GetUtcNow();
        if (!force && snapshot is not null && now - snapshot.LoadedAt < VerifierRefreshInterval)
            return snapshot;

        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            snapshot = _snapshot;
            // Checked again after waiting, because another caller may have refreshed while this
            // one was queued; `now` was captured before the wait.
            if (!force && snapshot is not null && now - snapshot.LoadedAt < VerifierRefreshInterval)
                return snapshot;

            VerifierSnapshot loaded;
            try
            {
                // A null verifier means no password is configured, so no session key is derived.
                var verifier = await _loadVerifier(cancellationToken).ConfigureAwait(false);
                loaded = new VerifierSnapshot(
                    verifier,
                    verifier is null ? null : WebAccessPassword.DeriveSessionKey(verifier),
                    Unreadable: false,
                    now);
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Only these I/O and data errors become Unreadable; any other exception propagates
                // and leaves the previous snapshot in place.
                loaded = new VerifierSnapshot(null, null, Unreadable: true, now);
            }

            _snapshot = loaded;
            return loaded;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Standard base64 made URL-safe with its padding removed, so the result fits in a cookie
    /// value.
    /// </summary>
    private static string Base64UrlEncode(ReadOnlySpan<byte> value) =>
        Convert.ToBase64String(value, Base64FormattingOptions.None)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    private static byte[] Base64UrlDecode(string value)
    {
        // A length of 1 modulo 4 can never be valid base64, so it throws; IsValidToken catches
        // that.
        var padding = (value.Length % 4) switch
        {
            0 => string.Empty,
            2 => "==",
            3 => "=",
            _ => throw new FormatException("Invalid base64url token length."),
        };

        var normal = value.Replace('-', '+').Replace('_', '/') + padding;
        return Convert.FromBase64String(normal);
    }

    private sealed record VerifierSnapshot(
        WebAccessPasswordVerifier? Verifier,
        byte[]? SessionKey,
        bool Unreadable,
        DateTimeOffset LoadedAt);

    private sealed record FailureState(
        int Count,
        DateTimeOffset LastFailure,
        DateTimeOffset LockedUntil);
}

/// <summary>
/// RetryAfter is non-zero only for LockedOut results.
/// </summary>
internal sealed record LoginResult(LoginOutcome Outcome, TimeSpan RetryAfter)
{
    public static readonly LoginResult Succeeded = new(LoginOutcome.Succeeded, TimeSpan.Zero);
    public static readonly LoginResult WrongPassword = new(LoginOutcome.WrongPassword, TimeSpan.Zero);
    public static readonly LoginResult NotRequired = new(LoginOutcome.NotRequired, TimeSpan.Zero);
    public static readonly LoginResult Unavailable = new(LoginOutcome.Unavailable, TimeSpan.Zero);

    public static LoginResult LockedOut(TimeSpan retryAfter) =>
        new(LoginOutcome.LockedOut, retryAfter);
}

internal sealed record WebAccessLoginPayload(string Password, bool Remember);

internal sealed class WebAccessGateMiddleware(RequestDelegate next)
{
    private static readonly System.Text.Json.JsonSerializerOptions ResponseJsonOptions = new(
        System.Text.Json.JsonSerializerDefaults.Web);

    public async Task InvokeAsync(HttpContext context, WebAccessGate gate)
    {
        // These checks run before the verifier is read, so local clients and anonymous paths never
        // depend on it.
        if (WebAccessGate.IsLocal(context.Connection.RemoteIpAddress)
            || WebAccessGate.IsAnonymousPath(context.Request)
            || IsSatellitePairing(context.Request))
        {
            await next(context);
            return;
        }

        var requirement = await gate.GetRequirementAsync(context.RequestAborted);
        // None admits everyone. Unavailable never admits, so remote non-anonymous requests are
        // refused until the setting can be read.
        if (requirement == AccessRequirement.None
            || (requirement == AccessRequirement.Password
                && await gate.HasValidCookieAsync(context.Request, context.RequestAborted)))
        {
            await next(context);
            return;
        }

        var path = context.Request.Path.Value ?? string.Empty;
        // Only GET page requests are redirected to the login page; API calls and other methods,
        // including HEAD, get a 401 JSON body.
        if (HttpMethods.IsGet(context.Request.Method) && !path.StartsWith("/api/", StringComparison.Ordinal))
        {
            context.Response.Redirect("/login.html");
            return;
        }

        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.Response.WriteAsJsonAsync(
            new
            {
                status = StatusCodes.Status401Unauthorized,
                requestSucceeded = false,
                error = "access_password_required",
                message = requirement == AccessRequirement.Unavailable
                    ? "Peldedex could not read its Web Control password setting. Set it again in Peldedex Desktop."
                    : "This Peldedex Web Control is protected by a password. Sign in to continue.",
            },
            ResponseJsonOptions,
            context.RequestAborted);
    }

    /// <summary>
    /// Only the header's presence is checked here, not its value.
    /// </summary>
    private static bool IsSatellitePairing(HttpRequest request) =>
        HttpMethods.IsPost(request.Method)
        && string.Equals(request.Path, "/api/satellites/pair", StringComparison.Ordinal)
        && request.Headers.ContainsKey("X-Peldedex-Satellite-Pairing-Code");
}
