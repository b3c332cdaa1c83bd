/*
 * Turns a router's entitlement into the sentence shown when the router is recognised, naming the
 * held router and the local retry time only when both are known.
 */
using System;
using Peldedex.Core.Localization;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// The sentences the naming of a router carries, one for each state of its entitlement.
/// </summary>
internal static class RouterEntitlementText
{
    internal static string Describe(RouterEntitlement entitlement, string routerName, string? heldName)
    {
        ArgumentNullException.ThrowIfNull(entitlement);

        // Shown in local time, so 14:00 UTC at UTC+2 reads 4:00 PM; with no retry time, when stays
        // null and the time-free sentences are picked.
        string? when = entitlement.RetryAfterUtc is { } retry
            ? DisplayDateText.Format(retry.ToLocalTime(), "MMM d, yyyy h:mm tt")
            : null;

        // Arms are tried in order, so each guarded arm must stay above its unguarded twin; a null
        // or empty heldName falls to the short licence sentence, and unlisted states get the bare
        // one.
        return entitlement.State switch
        {
            RouterEntitlementState.NeedsLicence
                when !string.IsNullOrEmpty(heldName) && when is not null =>
                $"Peldedex recognised {routerName}. Without a licence, Peldedex manages one kind of router on "
                + $"this PC, and here that is {heldName}; it can change on {when}.",

            RouterEntitlementState.NeedsLicence =>
                $"Peldedex recognised {routerName}. Without a licence, Peldedex manages one kind of router on "
                + "this PC.",

            RouterEntitlementState.LicenceLimit when when is not null =>
                $"Peldedex recognised {routerName}. Your licence has added two new kinds of router this month; "
                + $"{routerName} can be added on {when}.",

            RouterEntitlementState.LicenceLimit =>
                $"Peldedex recognised {routerName}. Your licence has added two new kinds of router this month.",

            RouterEntitlementState.Unavailable =>
                $"Peldedex recognised {routerName}, but could not reach peldedex.example to get what it needs to "
                + "manage it. It tries again by itself.",

            _ => $"Peldedex recognised {routerName}.",
        };
    }
}
