/*
 * Derives feedback link, recovery and heartbeat answers from a status result; here recovery is
 * keyed to the unavailable states.
 */
using Peldedex.Core.Feedback;

namespace Peldedex.Desktop;

internal static class FeedbackPresentationRules
{
    internal static bool IsLinked(FeedbackStatusResult status) =>
        status.HasConfirmedLink && status.State == FeedbackLinkState.Linked;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the fingerprint check applies only to the Unlinked
    /// case.
    /// </summary>
    internal static bool ShowLocalRecovery(FeedbackStatusResult status) =>
        status.State is FeedbackLinkState.Unavailable or FeedbackLinkState.ProtectedUnavailable ||
        status.PendingOptOut || (status.State == FeedbackLinkState.Unlinked && status.KeyFingerprint is not null);

    /// <summary>
    /// A null or future heartbeat is never recent.
    /// </summary>
    internal static bool IsRecentUsageHeartbeat(DateTimeOffset? heartbeat, DateTimeOffset now) =>
        heartbeat is { } value && value <= now && now - value <= TimeSpan.FromMinutes(30);

    /// <summary>
    /// Shows the heartbeat in local time, using the short date-time pattern, or "none".
    /// </summary>
    internal static string UsageHeartbeatText(FeedbackStatusResult status) =>
        "Last successful usage heartbeat: " +
        (status.LastHeartbeatAt is { } heartbeat ? heartbeat.ToLocalTime().ToString("g") : "none") + ". " +
        (status.UsageOptIn ? "Optional usage sharing is ON." : "Usage sharing is OFF; no usage heartbeat is expected.");
}
