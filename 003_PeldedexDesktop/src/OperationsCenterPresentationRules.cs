/*
 * Classifies operation status strings for the operations center and decides whether to show a
 * Remote Portal update notice. IsActive calls IsWaiting, so an "In progress" status whose message
 * mentions waiting counts as waiting, not active. PortalUpdateNotice returns null unless the
 * portal is enabled and connected and reports a strictly newer version that parses.
 */
using Peldedex.Core.RemotePortal;

namespace Peldedex.Desktop;

internal sealed record PortalOperationsUpdateNotice(
    string AlertKey,
    string Label,
    bool CanUpdate);

internal static class OperationsCenterPresentationRules {
    private static readonly string[] WaitingTerms = [
        "waiting", "wait for", "players to leave", "server to empty",
        "when empty", "pending player"
    ];

    /// <summary>
    /// "Waiting" matches whatever the message says, while "In progress" matches only if the message
    /// contains a term, e.g. "Wait for players to leave" matches "wait for".
    /// </summary>
    public static bool IsWaiting(string status, string message) =>
        string.Equals(status, "Waiting", StringComparison.OrdinalIgnoreCase) ||
        (string.Equals(
                status,
                "In progress",
                StringComparison.OrdinalIgnoreCase) &&
            WaitingTerms.Any(term => message.Contains(
                term,
                StringComparison.OrdinalIgnoreCase)));

    public static bool IsActive(string status, string message) =>
        string.Equals(
            status,
            "In progress",
            StringComparison.OrdinalIgnoreCase) &&
        !IsWaiting(status, message);

    /// <summary>
    /// Unlike the other checks, this comparison is case-sensitive.
    /// </summary>
    public static bool NeedsAttention(string status) =>
        status is "Failed" or "Unavailable";

    internal static PortalOperationsUpdateNotice? PortalUpdateNotice(
        RemotePortalStatusResult? status,
        bool busy) {
        if (status is null or { Configuration.Enabled: false } or
            { ConnectionState: not RemotePortalConnectionState.Connected })
            return null;
        var update = status.PortalUpdate;
        // Versions compare numerically: "1.10.0" beats "1.2.0"; an equal, older or unparseable
        // version gives no notice.
        if (update is null or
            { Phase: not (RemotePortalUpdatePhase.UpdateAvailable or
                RemotePortalUpdatePhase.Failed) } ||
            !Version.TryParse(update.CurrentVersion, out var current) ||
            !Version.TryParse(update.AvailableVersion, out var available) ||
            available <= current)
            return null;
        // The key combines portal URL, site id and both versions, so a dismissal covers only this
        // exact upgrade.
        return new PortalOperationsUpdateNotice(
            OperationsAlertDismissalStore.PortalPackageKey(
                status.Configuration.PortalUrl,
                status.Configuration.SiteId,
                update.CurrentVersion,
                update.AvailableVersion),
            $"Remote Portal {update.CurrentVersion} → {update.AvailableVersion}",
            !busy && !update.OperationInProgress &&
                (update.CanUpdate ||
                    update.Phase == RemotePortalUpdatePhase.Failed &&
                        update.CanCheck));
    }
}
