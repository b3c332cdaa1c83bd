/*
 * Turns a feedback status result into link, recovery and usage-heartbeat answers, and into the
 * heartbeat line shown beside the usage-sharing setting.
 */
using System;
using Peldedex.Core.Feedback;

namespace Peldedex.Desktop;

/// <summary>Copy for the website Bug Reports and usage-sharing settings.</summary>
internal static class FeedbackPresentationRules {
    internal static bool IsLinked(FeedbackStatusResult status) =>
        status.HasConfirmedLink && status.State == FeedbackLinkState.Linked;

    /// <summary>
    /// Offers local recovery while confirmation is pending or the link was revoked remotely, while
    /// an opt-out is pending, or when unlinked but a key fingerprint remains.
    /// </summary>
    internal static bool ShowLocalRecovery(FeedbackStatusResult status) =>
        status.State is FeedbackLinkState.PendingConfirmation or FeedbackLinkState.RemoteRevoked
        || status.PendingOptOut
        || (status.State == FeedbackLinkState.Unlinked && status.KeyFingerprint is not null);

    /// <summary>
    /// Recent means not in the future and at most 30 minutes old. A 10:00 heartbeat is recent at
    /// 10:30 but not at 10:31.
    /// </summary>
    internal static bool IsRecentUsageHeartbeat(DateTimeOffset? heartbeat, DateTimeOffset now) =>
        heartbeat is { } value && value <= now && now - value <= TimeSpan.FromMinutes(30);

    internal static string UsageHeartbeatText(FeedbackStatusResult status) =>
        "Last successful usage heartbeat: " +
        (status.LastHeartbeatAt?.ToLocalTime().ToString("g") ?? "none") + ". " +
        (status.UsageOptIn ? "Optional usage sharing is ON." : "Usage sharing is OFF; no usage heartbeat is expected.");
}
