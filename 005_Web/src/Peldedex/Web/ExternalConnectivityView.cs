/*
 * Turns an ExternalConnectivityState into an anonymous object that copies the state's fields and
 * each check's fields, and adds a computed isStale flag.
 */
using Peldedex.Core.RemotePortal;

namespace Peldedex.Web;

internal static class ExternalConnectivityView
{
    /// <summary>
    /// A state is stale when any check has IsStale set or has Stale status. An empty check list
    /// gives false, since Any over no elements is false.
    /// </summary>
    internal static bool IsStale(ExternalConnectivityState state) =>
        state.Checks.Any(check => check.IsStale || check.Status == ExternalCheckStatus.Stale);

    /// <summary>
    /// Checks is projected with a deferred Select, so the check list is enumerated only when the
    /// result is read, not when Create returns.
    /// </summary>
    internal static object Create(ExternalConnectivityState state) => new
    {
        state.Status,
        state.Message,
        state.PublicAddress,
        state.AddressFamily,
        state.ObservedBridgeAddress,
        state.IPv6Status,
        state.PortalVersion,
        state.UpdatedAt,
        isStale = IsStale(state),
        checks = state.Checks.Select(check => new
        {
            check.CheckId,
            check.ServerId,
            check.ServerName,
            check.DisplayName,
            check.Protocol,
            check.Port,
            check.Online,
            check.RequiredWhenOnline,
            check.Description,
            check.Status,
            check.Flagged,
            check.Message,
            check.PublicAddress,
            check.CheckedAt,
            check.NextCheckAt,
            check.LatencyMs,
            check.ConsecutiveFailures,
            check.IsStale
        })
    };
}
