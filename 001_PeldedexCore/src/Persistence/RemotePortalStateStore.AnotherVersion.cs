/*
 * Loads and saves the remote portal's persisted state, and passes every read and every write
 * through SanitizeAndProject. That step recomputes the overall external-connectivity status and
 * message from the individual check rows instead of trusting the stored values. Each row is
 * sanitized first: a reserved Steam UDP readiness identity is either dropped or given fixed
 * display text, the row is aged against the caller-supplied nowUtc, and its text and numeric
 * fields are truncated or clamped. SaveAsync rejects any schema version other than 1, while
 * GetAsync turns a null read into a default state.
 */
using Peldedex.Core.Paths;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Core.Persistence;

public sealed class RemotePortalStateStore
{
    /// <summary>
    /// Rows dropped by SanitizeCheck do not use up this limit, because Take runs after nulls are
    /// filtered out.
    /// </summary>
    private const int MaximumChecks = 16;
    /// <summary>
    /// Also reused as the upper clamp for ConsecutiveFailures.
    /// </summary>
    private const int MaximumMessageLength = 1000;
    /// <summary>
    /// Open, Closed or Stale results older than this become stale, unless they are managed
    /// verifications; the fixed stale message quotes 15 minutes, so it must change with this value.
    /// </summary>
    public static readonly TimeSpan ExternalResultFreshness = TimeSpan.FromMinutes(15);
    /// <summary>
    /// A CheckedAtUtc more than 30 seconds after nowUtc is treated as stale, not as fresh.
    /// </summary>
    public static readonly TimeSpan ExternalResultFutureClockSkew = TimeSpan.FromSeconds(30);

    private readonly AtomicJsonStore _json = new();
    private readonly PeldedexPaths _paths;

    public RemotePortalStateStore(PeldedexPaths paths)
    {
        _paths = paths;
    }

    public async Task<RemotePortalPersistentState> GetAsync(DateTimeOffset nowUtc, CancellationToken cancellationToken = default)
    {
        // A null read result becomes a default state before projection, so callers never receive
        // null.
        return SanitizeAndProject(
            await _json.ReadAsync<RemotePortalPersistentState>(_paths.RemotePortalStatePath, cancellationToken).ConfigureAwait(false)
            ?? new RemotePortalPersistentState(),
            nowUtc);
    }

    public async Task SaveAsync(RemotePortalPersistentState state, DateTimeOffset nowUtc, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The version check runs only on save; GetAsync projects whatever version it reads.
        if (state.SchemaVersion != 1)
        {
            throw new InvalidDataException($"Unsupported remote portal state schema version {state.SchemaVersion}.");
        }
        // Only the sanitized projection is written, so the file holds the same bounded shape that
        // GetAsync returns.
        await _json.WriteAsync(_paths.RemotePortalStatePath, SanitizeAndProject(state, nowUtc), cancellationToken).ConfigureAwait(false);
    }

    // Failed wins over stale or unavailable evidence.
    public static RemotePortalPersistentState SanitizeAndProject(
        RemotePortalPersistentState state,
        DateTimeOffset nowUtc)
    {
        // A null connectivity section is projected as if it were NotConfigured(null).
        var source = state.ExternalConnectivity ?? ExternalConnectivityState.NotConfigured(null);
        var checks = source.Checks
            .Select(row => SanitizeCheck(row, nowUtc))
            .OfType<ExternalCheckResult>()
            .Take(MaximumChecks)
            .ToArray();
        // Failed has the highest precedence. For example, checks [fresh flagged, stale] give
        // Failed, [fresh Open, Unavailable] give Unavailable, and all fresh, unflagged,
        // non-Unavailable rows give Current. An empty list gives NotConfigured.
        var recomputed = checks.Length == 0
            ? ExternalConnectivityStatus.NotConfigured
            : checks.Any(row => row.Flagged && !row.IsStale)
                ? ExternalConnectivityStatus.Failed
                : checks.Any(row => row.IsStale || row.Status == ExternalCheckStatus.Unavailable)
                    ? ExternalConnectivityStatus.Unavailable
                    : ExternalConnectivityStatus.Current;
        // The stored message is always replaced. For example, two fresh flagged rows yield "2
        // external access check(s) are flagged."
        var message = recomputed switch
        {
            ExternalConnectivityStatus.NotConfigured => "No external port checks have run yet. They run from the Remote Portal once it is set up and connected.",
            ExternalConnectivityStatus.Failed => $"{checks.Count(row => row.Flagged && !row.IsStale)} external access check(s) are flagged.",
            ExternalConnectivityStatus.Unavailable => "External access evidence is unavailable or stale.",
            _ => "External access results were derived from current per-check evidence."
        };
        // AddressFamily and IPv6Status are forced to fixed values whatever the input holds, and
        // ActiveViewers is clamped to 0–10,000.
        return state with
        {
            ConnectionDetail = Bound(state.ConnectionDetail, MaximumMessageLength), PortalVersion = BoundNullable(state.PortalVersion, 64), ActiveViewers = Math.Clamp(state.ActiveViewers, 0, 10_000),
            ExternalConnectivity = source with
            {
                Status = recomputed, Message = message, PublicAddress = Bound(source.PublicAddress, 64), AddressFamily = "IPv4",
                ObservedBridgeAddress = Bound(source.ObservedBridgeAddress, 128), IPv6Status = "Ignored",
                PortalVersion = Bound(source.PortalVersion, 64), Checks = checks
            }
        };
    }

    /// <summary>
    /// Returning null removes the row from the projected check list.
    /// </summary>
    private static ExternalCheckResult? SanitizeCheck(ExternalCheckResult row, DateTimeOffset nowUtc)
    {
        // A row whose ids are reserved but do not exactly match the expected protocol and port is
        // discarded. An exact match keeps its status but gets fixed names, the description and
        // Online = false.
        if (ConventionalSteamUdpReadiness.IsReservedIdentity(row.ServerId, row.CheckId))
        {
            if (!ConventionalSteamUdpReadiness.IsExactIdentity(row.ServerId, row.CheckId, row.Protocol, row.Port))
            {
                return null;
            }
            row = row with
            {
                ServerName = "Steam UDP readiness",
                DisplayName = ConventionalSteamUdpReadiness.GetDisplayName(row.Port),
                Online = false,
                RequiredWhenOnline = true,
                Description = "A profile-independent, one-use Peldedex UDP readiness check for a conventional Steam port. Success proves only that the public IPv4 router path reached Peldedex on this exact port; it does not prove Steam A2S, any game protocol, or a gameplay join."
            };
        }
        // Only these three statuses can age. Unavailable and any other status are never marked
        // stale here.
        var canBecomeStale = row.Status is ExternalCheckStatus.Open or ExternalCheckStatus.Closed or ExternalCheckStatus.Stale;
        // A managed result must be open, online and match the exact echo identity of its server, protocol and port.
        var managedVerification = row.Status == ExternalCheckStatus.Open && row.Online
            && IsExactManagedEchoIdentity(row);
        // The row is stale when its timestamp is missing, ahead by more than the skew, or too old.
        // With nowUtc 12:00, a check at 11:44 (16 minutes old) and one at 12:00:45 are both stale.
        var stale = canBecomeStale && !managedVerification
            && (row.CheckedAtUtc is not { } checkedAt || checkedAt > nowUtc + ExternalResultFutureClockSkew
                || nowUtc - checkedAt.ToUniversalTime() > ExternalResultFreshness);
        // Out-of-range settings are pulled into range. For example, CheckIntervalSeconds 60
        // becomes 300 and TimeoutMilliseconds 5000 becomes 3000.
        var result = row with
        {
            CheckId = Bound(row.CheckId, 96), ServerId = Bound(row.ServerId, 64), ServerName = Bound(row.ServerName, 120),
            DisplayName = Bound(row.DisplayName, 120), Protocol = Bound(row.Protocol, 32), Port = Math.Clamp(row.Port, 0, 65535),
            Description = Bound(row.Description, 600), CheckIntervalSeconds = Math.Clamp(row.CheckIntervalSeconds, 300, 3600),
            FailureConfirmationSeconds = Math.Clamp(row.FailureConfirmationSeconds, 10, 300),
            FailureThreshold = Math.Clamp(row.FailureThreshold, 1, 5),
            TimeoutMilliseconds = Math.Clamp(row.TimeoutMilliseconds, 250, 3000)
        };
        // Clearing Flagged on stale rows means an outdated failure cannot make the overall status
        // Failed.
        result.Status = stale ? ExternalCheckStatus.Stale : row.Status; result.Flagged = row.Flagged && !stale;
        // The stale message wins over the managed-verification message, which wins over the row's
        // own bounded message.
        result.Message = stale
            ? "The last external result is more than 15 minutes old."
            : managedVerification
                ? "Verified before this server started. The exact port test cannot run while the game owns this port, so Peldedex keeps that result; it tests again as soon as the server stops or crashes, and when Peldedex starts."
                : Bound(row.Message, MaximumMessageLength);
        result.PublicAddress = Bound(row.PublicAddress, 64); result.CheckedAt = Bound(row.CheckedAt, 64); result.NextCheckAt = Bound(row.NextCheckAt, 64);
        result.LatencyMs = row.LatencyMs is { } latency ? Math.Clamp(latency, 0, 60_000) : null;
        result.ConsecutiveFailures = Math.Clamp(row.ConsecutiveFailures, 0, MaximumMessageLength);
        result.IsStale = stale;
        return result;
    }

    // True only for a Guid server id, a valid port, a known echo protocol
    // and the exact deterministic check id (`echo-guid-tcp|udp-port`).
    private static bool IsExactManagedEchoIdentity(ExternalCheckResult row)
    {
        if (!Guid.TryParse(row.ServerId, out var id) || row.Port is < 1 or > 65535)
        {
            return false;
        }
        var transport = row.Protocol switch
        {
            "peldedex-tcp-echo" => "tcp",
            "peldedex-udp-echo" => "udp",
            _ => null
        };
        // The id is formatted with "N" (32 hex digits, no hyphens). For a UDP echo on port 27015
        // the expected form is echo-<id>-udp-27015, and the comparison is case-sensitive.
        return transport is not null && string.Equals(
            row.CheckId, $"echo-{id:N}-{transport}-{row.Port}", StringComparison.Ordinal);
    }

    /// <summary>
    /// Null and empty both become string.Empty. Longer text keeps only its first maximum
    /// characters, so a 70-character address bounded to 64 keeps 64.
    /// </summary>
    private static string Bound(string? value, int maximum)
        => string.IsNullOrEmpty(value) ? string.Empty : value[..Math.Min(value.Length, maximum)];
    /// <summary>
    /// Unlike Bound, a null input stays null here.
    /// </summary>
    private static string? BoundNullable(string? value, int maximum) => value is null ? null : Bound(value, maximum);
}
