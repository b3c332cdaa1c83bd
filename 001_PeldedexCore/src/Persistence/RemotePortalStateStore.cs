/*
 * Loads and saves the Remote Portal's persisted state as JSON, passing it through Sanitize in both
 * directions. Reads use SanitizeAndProject, which marks completed checks stale by age and rebuilds
 * the overall connectivity status and message from the surviving checks. Saves skip that staleness
 * projection, so the file keeps each check's real result rather than a view that depends on the
 * clock. SanitizeCheck puts a stale row's real outcome into SavedEvidence and restores it on the
 * next pass when CheckedAt still matches, so a load-then-save round trip writes the original
 * evidence back. Every string and number is capped or clamped before use.
 */
namespace Peldedex.Core.Persistence;

using Peldedex.Core.Paths;
using Peldedex.Core.RemotePortal;

public sealed class RemotePortalStateStore
{
    /// <summary>
    /// Freshness window for checks that use any evidence route other than "peldedex.ca".
    /// </summary>
    public static readonly TimeSpan ExternalResultFreshness = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Longer freshness window, used instead of ExternalResultFreshness when a check's
    /// EvidenceRoute is exactly "peldedex.ca" by ordinal comparison.
    /// </summary>
    public static readonly TimeSpan PeldedexCaExternalResultFreshness = TimeSpan.FromHours(12);
    /// <summary>
    /// Tolerance for a CheckedAtUtc that lies in the future; a result timestamped more than 30
    /// seconds after now counts as stale.
    /// </summary>
    public static readonly TimeSpan ExternalResultFutureClockSkew = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Cap on kept checks, applied after invalid reserved rows are dropped; rows past the first 16
    /// in input order are discarded.
    /// </summary>
    const int MaximumChecks = 16;
    const int MaximumMessageLength = 1000;
    readonly AtomicJsonStore _json;

    public RemotePortalStateStore(PeldedexPaths paths)
    {
        Paths = paths;
        _json = new AtomicJsonStore();
    }

    public PeldedexPaths Paths { get; }

    public async Task<RemotePortalPersistentState> GetAsync(
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // A null read result is replaced by a default state, so callers always get a sanitized
        // object.
        var state = await _json.ReadAsync<RemotePortalPersistentState>(
            Paths.RemotePortalStatePath,
            cancellationToken).ConfigureAwait(false)
            ?? new RemotePortalPersistentState();
        return SanitizeAndProject(state, nowUtc);
    }

    public async Task SaveAsync(
        RemotePortalPersistentState state,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Only schema version 1 is accepted; any other version throws before anything is written.
        if (state.SchemaVersion != 1)
            throw new InvalidDataException(
                $"Unsupported remote portal state schema version {state.SchemaVersion}.");
        // Passes projectStale false, so no check is marked stale on disk, and a stale row whose
        // SavedEvidence matches is written back with its original status, flag and message.
        await _json.WriteAsync(Paths.RemotePortalStatePath, Sanitize(state, nowUtc, false),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Bounds persisted strings, marks stale checks, and recomputes the
    /// overall connectivity rollup from per-check evidence.
    /// </summary>
    public static RemotePortalPersistentState SanitizeAndProject(
        RemotePortalPersistentState state,
        DateTimeOffset nowUtc)
        => Sanitize(state, nowUtc, true);

    static RemotePortalPersistentState Sanitize(
        RemotePortalPersistentState state,
        DateTimeOffset nowUtc,
        bool projectStale)
    {
        var saved = state.ExternalConnectivity
            ?? ExternalConnectivityState.NotConfigured(null);
        // SanitizeCheck returns null for malformed reserved Steam rows; OfType drops those before
        // Take, so they never use up one of the 16 slots.
        var checks = saved.Checks.Select(row => SanitizeCheck(row, nowUtc, projectStale))
            .OfType<ExternalCheckResult>().Take(MaximumChecks).ToArray();
        // Precedence: Failed if any fresh check is flagged, else Unavailable if any is stale or
        // Unavailable, else Available; no checks means NotConfigured. Example: one stale flagged
        // row plus one open row gives Unavailable, because SanitizeCheck clears the flag on stale
        // rows.
        var status = checks.Length == 0
            ? ExternalConnectivityStatus.NotConfigured
            : checks.Any(row => row.Flagged && !row.IsStale)
                ? ExternalConnectivityStatus.Failed
                : checks.Any(row => row.IsStale
                    || row.Status == ExternalCheckStatus.Unavailable)
                    ? ExternalConnectivityStatus.Unavailable
                    : ExternalConnectivityStatus.Available;
        // The Failed message counts the same fresh flagged rows that chose the status, so 2 such
        // rows yield "2 external access check(s) are flagged."
        var message = status switch
        {
            ExternalConnectivityStatus.NotConfigured =>
                "No external port checks have run yet. They run from the Remote Portal once it is set up and connected.",
            ExternalConnectivityStatus.Failed =>
                $"{checks.Count(row => row.Flagged && !row.IsStale)} external access check(s) are flagged.",
            ExternalConnectivityStatus.Unavailable =>
                "External access evidence is unavailable or stale.",
            _ => "External access results were derived from current per-check evidence.",
        };
        // Fields not listed are copied unchanged by the with-expression; AddressFamily and
        // IPv6Status are overwritten with fixed values whatever was saved.
        return state with
        {
            ConnectionDetail = Bound(state.ConnectionDetail, MaximumMessageLength),
            PortalVersion = BoundNullable(state.PortalVersion, 64),
            ActiveViewers = Math.Clamp(state.ActiveViewers, 0, 10_000),
            ExternalConnectivity = saved with
            {
                Status = status,
                Message = message,
                PublicAddress = Bound(saved.PublicAddress, 64),
                AddressFamily = "IPv4",
                ObservedBridgeAddress = Bound(saved.ObservedBridgeAddress, 128),
                IPv6Status = "Ignored",
                PortalVersion = Bound(saved.PortalVersion, 64),
                Checks = checks,
            },
        };
    }

    /// <summary>
    /// Returns null to drop the row; otherwise returns a bounded copy whose staleness is recomputed
    /// against nowUtc only when projectStale is true.
    /// </summary>
    static ExternalCheckResult? SanitizeCheck(
        ExternalCheckResult row,
        DateTimeOffset nowUtc,
        bool projectStale)
    {
        var savedEvidence = row.SavedEvidence;
        // A stale row whose SavedEvidence carries the same CheckedAt text reverts to that
        // evidence, so staleness is judged again from the real result; if the timestamps differ
        // the evidence is discarded and the row keeps its Stale status.
        if (savedEvidence is not null
            && row.Status == ExternalCheckStatus.Stale
            && string.Equals(
                row.CheckedAt,
                savedEvidence.CheckedAt,
                StringComparison.Ordinal))
        {
            row = row with
            {
                Status = savedEvidence.Status,
                Flagged = savedEvidence.Flagged,
                Message = savedEvidence.Message,
            };
        }
        // Clearing both fields means staleness and saved evidence come only from the logic below
        // and are never carried over from the input.
        row = row with { SavedEvidence = null, IsStale = false };
        // A row that claims a reserved Steam readiness identity must match it exactly on server,
        // check, protocol and port, or it is dropped. A matching row gets fixed names, flags and
        // description whatever was stored.
        if (ConventionalSteamUdpReadiness.IsReservedIdentity(row.ServerId, row.CheckId))
        {
            if (!ConventionalSteamUdpReadiness.IsExactIdentity(
                row.ServerId, row.CheckId, row.Protocol, row.Port))
                return null;
            row = row with
            {
                ServerName = "Steam UDP readiness",
                DisplayName = ConventionalSteamUdpReadiness.GetDisplayName(row.Port),
                Online = false,
                RequiredWhenOnline = true,
                Description =
                    "A profile-independent, one-use Peldedex UDP readiness check for a conventional Steam port. Success proves only that the public IPv4 router path reached Peldedex on this exact port; it does not prove Steam A2S, any game protocol, or a gameplay join.",
            };
        }
        // Only finished outcomes (Open, Failed or Stale) can age into staleness; rows with any
        // other status are never projected stale.
        var complete = row.Status is ExternalCheckStatus.Open
            or ExternalCheckStatus.Failed or ExternalCheckStatus.Stale;
        // A managed result must be open, online and match the exact echo identity of its server, protocol and port.
        var managedVerification = row.Status == ExternalCheckStatus.Open && row.Online
            && IsExactManagedEchoIdentity(row);
        var peldedexCaRoute = string.Equals(
            row.EvidenceRoute, "peldedex.ca", StringComparison.Ordinal);
        // The route comparison is ordinal and exact, so "Peldedex.ca" gets the 15-minute window.
        var freshness = peldedexCaRoute
            ? PeldedexCaExternalResultFreshness
            : ExternalResultFreshness;
        // A managed verification never goes stale, because the port cannot be retested while the
        // game holds it. A missing CheckedAtUtc counts as stale. Example: with now at 12:00 and a
        // non-"peldedex.ca" route, 11:44 is stale (16 minutes > 15) and 12:00:40 is stale (past
        // the 30-second skew).
        var isStale = projectStale && complete && !managedVerification && (row.CheckedAtUtc is not { } checkedAt
            || checkedAt > nowUtc + ExternalResultFutureClockSkew
            || nowUtc - checkedAt.ToUniversalTime() > freshness);

        var boundMessage = Bound(row.Message, MaximumMessageLength);
        var boundCheckedAt = Bound(row.CheckedAt, 64);
        // Out-of-range numbers are clamped, not rejected: a CheckIntervalSeconds of 60 becomes 300
        // and a Port of 70000 becomes 65535.
        return row with
        {
            CheckId = Bound(row.CheckId, 96),
            ServerId = Bound(row.ServerId, 64),
            ServerName = Bound(row.ServerName, 120),
            DisplayName = Bound(row.DisplayName, 120),
            Protocol = Bound(row.Protocol, 32),
            Port = Math.Clamp(row.Port, 0, 65_535),
            Description = Bound(row.Description, 600),
            CheckIntervalSeconds = Math.Clamp(row.CheckIntervalSeconds, 300, 3600),
            FailureConfirmationSeconds = Math.Clamp(row.FailureConfirmationSeconds, 10, 300),
            FailureThreshold = Math.Clamp(row.FailureThreshold, 1, 5),
            TimeoutMilliseconds = Math.Clamp(row.TimeoutMilliseconds, 250, 3000),
            Status = isStale ? ExternalCheckStatus.Stale : row.Status,
            Flagged = row.Flagged && !isStale,
            Message = isStale
                ? peldedexCaRoute
                    ? "The last external result is more than 12 hours old."
                    : "The last external result is more than 15 minutes old."
                : managedVerification
                    ? "Verified before this server started. The exact port test cannot run while the game owns this port, so Peldedex keeps that result; it tests again as soon as the server stops or crashes, and when Peldedex starts."
                    : boundMessage,
            EvidenceRoute = peldedexCaRoute ? "peldedex.ca" : null,
            PublicAddress = Bound(row.PublicAddress, 64),
            CheckedAt = boundCheckedAt,
            NextCheckAt = Bound(row.NextCheckAt, 64),
            LatencyMs = row.LatencyMs is { } latency
                ? Math.Clamp(latency, 0, 60_000)
                : null,
            ConsecutiveFailures = Math.Clamp(row.ConsecutiveFailures, 0, MaximumMessageLength),
            IsStale = isStale,
            SavedEvidence = isStale
                ? new ExternalCheckSavedEvidence(
                    row.Status, row.Flagged, boundMessage, boundCheckedAt)
                : null,
        };
    }

    // True only for a Guid server id, a valid port, a known echo protocol
    // and the exact deterministic check id (`echo-guid-tcp|udp-port`).
    static bool IsExactManagedEchoIdentity(ExternalCheckResult row)
    {
        // Any Guid text format parses here, but the expected check id uses the N format (32 hex
        // digits, no hyphens). Example: protocol "peldedex-tcp-echo" on port 7777 must pair with
        // "echo-{N-formatted id}-tcp-7777".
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
        // Unknown protocols map to null and fail; the comparison is ordinal, so a check id that
        // differs only in case also fails.
        return transport is not null && string.Equals(
            row.CheckId, $"echo-{id:N}-{transport}-{row.Port}", StringComparison.Ordinal);
    }

    /// <summary>
    /// Null becomes empty, and longer text is cut to its first maximum UTF-16 chars, so a 70-char
    /// address with maximum 64 keeps 64. No trimming is done.
    /// </summary>
    static string Bound(string? value, int maximum)
    {
        var text = value ?? string.Empty;
        return text.Length <= maximum ? text : text[..maximum];
    }

    /// <summary>
    /// Unlike Bound, keeps null as null, so an absent PortalVersion stays absent through a round
    /// trip.
    /// </summary>
    static string? BoundNullable(string? value, int maximum)
        => value is null ? null : Bound(value, maximum);
}
