/*
 * Turns echo-probe results from the Portal into fixed, user-facing wording and never passes the
 * Portal's own message text through. ProjectTemporaryEchoResult normalizes each result's status
 * and rebuilds its message. Unavailable results go through ClassifyUnavailableMessage, which
 * matches known helper texts exactly or by prefix, and the matching cause selects one of the
 * public message constants. BuildUnavailableAggregateMessage then looks for those same constants
 * among the projected messages to choose a single summary. The two stages are linked only by these
 * shared strings, so the aggregate recognizes a cause only when the message came out of projection
 * unchanged.
 */
using Peldedex.Core;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Service;

// Keeps the service's ordinary external availability path complete without
// interpreting arbitrary portal helper text.
internal static class RemotePortalExternalDiagnosticClassifier
{
    /// <summary>
    /// ProjectUnavailableMessage returns these public texts verbatim, and
    /// BuildUnavailableAggregateMessage compares against them by ordinal equality. Rewording one
    /// here changes both places together.
    /// </summary>
    internal const string TargetPolicyMessage =
        "The Portal did not run this probe because its private " +
        "data/peldedex-external-targets.php policy is missing or does not " +
        "match Peldedex's current public IPv4. Update that policy, then retry. " +
        "No router or game failure is inferred.";

    internal const string StreamSocketsMessage =
        "The Portal host cannot use PHP stream sockets, so it did not run " +
        "this probe. Enable PHP stream_socket_client and outbound sockets on " +
        "the Portal host, then retry. No router or game failure is inferred.";

    internal const string NonceRuntimeMessage =
        "The Portal could not create or persist its one-use echo nonce claim. " +
        "Check write access to the Portal runtime data directory, then retry. " +
        "No router or game failure is inferred.";

    internal const string EchoCapabilityMessage =
        "The connected Portal does not advertise Peldedex's one-use TCP and " +
        "UDP echo capability. Update the Portal, then retry. No router or " +
        "game failure is inferred.";

    internal const string LocalEndpointManagerMessage =
        "Peldedex's local temporary endpoint manager is unavailable, so this " +
        "exact router path was not tested. No router or game failure is " +
        "inferred.";

    /// <summary>
    /// The private texts must equal, character for character, what the Portal helper sends. Any
    /// difference in wording on either side makes the classifier fall through to Unknown and the
    /// generic suppressed-detail message.
    /// </summary>
    private const string PolicyUnavailable =
        "Peldedex could not use a portal-approved public IPv4 target for " +
        "the external test.";

    /// <summary>
    /// The IPv6 helper text has the address between this prefix and the suffix, so it is matched by
    /// StartsWith plus EndsWith rather than by equality.
    /// </summary>
    private const string Ipv6PolicyPrefix =
        "The Peldedex bridge connected over IPv6 (";

    private const string Ipv6PolicySuffix =
        "), but IPv6 is intentionally ignored because the router forwards " +
        "to an IPv4 LAN address. Peldedex could not use a " +
        "portal-approved public IPv4 target. Ensure " +
        "data/peldedex-external-targets.php maps this site ID to " +
        "Peldedex's currently discovered public IPv4.";

    private const string StreamSocketsUnavailable =
        "PHP stream sockets are unavailable on the portal host.";

    private const string InvalidChallenge =
        "The Peldedex echo challenge was invalid or absent.";

    private const string SerializeClaimFailure =
        "The portal could not serialize the Peldedex echo claim.";

    private const string ReusedChallenge =
        "The one-use Peldedex challenge was already claimed.";

    private const string PersistClaimFailure =
        "The portal could not persist the one-use Peldedex challenge claim.";

    /// <summary>
    /// Returns a copy of the result with status, flag and message replaced and all other fields
    /// carried over by the with expression.
    /// </summary>
    internal static ExternalCheckResult ProjectTemporaryEchoResult(
        ExternalCheckResult result)
    {
        ArgumentNullException.ThrowIfNull(result, nameof(result));
        // Any protocol other than the exact "peldedex-udp-echo" string, including null, is
        // reported as TCP.
        var transport = result.Protocol == "peldedex-udp-echo"
            ? "UDP"
            : "TCP";
        // Any status other than the three known ones is coerced to Unavailable. The message switch
        // below therefore only has to handle Reachable, Unreachable and everything else.
        var status = result.Status is ExternalCheckStatus.Reachable or
            ExternalCheckStatus.Unreachable or
            ExternalCheckStatus.Unavailable
            ? result.Status
            : ExternalCheckStatus.Unavailable;

        // Reachable and Unreachable text is rebuilt from only the transport and port. For example,
        // UDP on port 27015 gives "...one-use UDP endpoint on exact port 27015...". The original
        // message is used only to classify Unavailable results.
        var message = status switch
        {
            ExternalCheckStatus.Reachable =>
                $"The public IPv4 router path reached Peldedex's one-use " +
                $"{transport} endpoint on exact port {result.Port}. This does " +
                $"not prove the game protocol or a gameplay join.",
            ExternalCheckStatus.Unreachable =>
                $"Peldedex did not receive and return the exact one-use " +
                $"{transport} challenge on public port {result.Port}. The " +
                $"router path was not proven; this does not prove the game " +
                $"protocol failed.",
            _ => ProjectUnavailableMessage(result.Message, transport)
        };

        // Flagged survives only for Unreachable. A flagged result whose status is Reachable,
        // Unavailable or coerced to Unavailable comes out unflagged.
        return result with
        {
            Status = status,
            Flagged = status == ExternalCheckStatus.Unreachable && result.Flagged,
            Message = message
        };
    }

    /// <summary>
    /// Reduces a list of check results to one summary sentence. The first known cause found, in a
    /// fixed priority order, decides the wording.
    /// </summary>
    internal static string BuildUnavailableAggregateMessage(
        IReadOnlyList<ExternalCheckResult> checks)
    {
        ArgumentNullException.ThrowIfNull(checks, nameof(checks));
        // Stale results and results that are not Unavailable are ignored. Null messages are kept,
        // and the ordinal Contains calls below simply do not match them.
        var messages = checks
            .Where(check => !check.IsStale &&
                check.Status == ExternalCheckStatus.Unavailable)
            .Select(check => check.Message)
            .ToArray();
        // Causes are checked in priority order: target policy, stream sockets, nonce runtime, echo
        // capability, then outbound socket. A list holding both a policy message and a socket
        // message reports only the policy one.
        if (messages.Contains(TargetPolicyMessage, StringComparer.Ordinal))
        {
            return "External testing did not start because the Portal's " +
                "private data/peldedex-external-targets.php policy is missing " +
                "or does not match Peldedex's current public IPv4. Update that " +
                "policy, then retry.";
        }

        if (messages.Contains(StreamSocketsMessage, StringComparer.Ordinal))
        {
            return "External testing did not start because PHP stream " +
                "sockets are unavailable on the Portal host. Enable PHP " +
                "stream_socket_client and outbound sockets, then retry.";
        }

        if (messages.Contains(NonceRuntimeMessage, StringComparer.Ordinal))
        {
            return "External testing did not start because the Portal could " +
                "not create or persist its one-use nonce claim. Check Portal " +
                "runtime write access, then retry.";
        }

        if (messages.Contains(EchoCapabilityMessage, StringComparer.Ordinal))
        {
            return "External testing did not start because the connected " +
                "Portal does not advertise Peldedex's one-use TCP and UDP echo " +
                "capability. Update the Portal, then retry.";
        }

        // Echo-socket messages embed the transport name, so this prefix matches both the TCP and
        // UDP texts built in ProjectUnavailableMessage. The null-coalescing operator treats a null
        // message as no match.
        if (messages.Any(message => message?.StartsWith(
                "The Portal host could not open its outbound ",
                StringComparison.Ordinal) ?? false))
        {
            return "External testing did not start because the Portal host " +
                "was not permitted to open an outbound echo socket. Check the " +
                "hosting provider's outbound-socket policy, then retry.";
        }

        // This fallback is also returned for an empty list, or when no check is both current and
        // Unavailable.
        return "One or more exact external-access results are unavailable or " +
            "stale. Review the endpoint details; no router, port, or " +
            "game-server failure is inferred from an unavailable result.";
    }

    // Classifies only the sanitized unavailable messages emitted by the helper
    // and its two optional diagnostic sockets.
    internal static RemotePortalExternalUnavailableCause ClassifyUnavailableMessage(
        string? untrustedMessage)
    {
        // A null message fails every branch: Equals with null is false, IsIpv6PolicyMessage
        // rejects null, and the null-conditional StartsWith yields null, which is not true. So
        // null ends as Unknown.
        if (string.Equals(untrustedMessage, PolicyUnavailable,
                StringComparison.Ordinal) ||
            IsIpv6PolicyMessage(untrustedMessage))
        {
            return RemotePortalExternalUnavailableCause.TargetPolicyUnavailable;
        }

        if (string.Equals(untrustedMessage, StreamSocketsUnavailable,
                StringComparison.Ordinal))
        {
            return RemotePortalExternalUnavailableCause.StreamSocketsUnavailable;
        }

        // Four distinct helper failures about the one-use challenge claim collapse into a single
        // nonce cause. The user therefore sees the same runtime-write guidance for each of them.
        if (string.Equals(untrustedMessage, InvalidChallenge,
                StringComparison.Ordinal) ||
            string.Equals(untrustedMessage, SerializeClaimFailure,
                StringComparison.Ordinal) ||
            string.Equals(untrustedMessage, ReusedChallenge,
                StringComparison.Ordinal) ||
            string.Equals(untrustedMessage, PersistClaimFailure,
                StringComparison.Ordinal))
        {
            return RemotePortalExternalUnavailableCause.NonceRuntimeUnavailable;
        }

        // The helper appends failure detail after the colon, so only the fixed prefix is compared
        // and the detail is discarded.
        if (untrustedMessage?.StartsWith(
                "The IPv4 Peldedex tcp echo endpoint could not be reached:",
                StringComparison.Ordinal) == true ||
            untrustedMessage?.StartsWith(
                "The IPv4 Peldedex udp echo endpoint could not be reached:",
                StringComparison.Ordinal) == true)
        {
            return RemotePortalExternalUnavailableCause.EchoSocketUnavailable;
        }

        return RemotePortalExternalUnavailableCause.Unknown;
    }

    /// <summary>
    /// Every branch returns fixed text, and only the transport label is interpolated. For example,
    /// a UDP echo-socket failure becomes "The Portal host could not open its outbound UDP echo
    /// socket...", which the aggregate's prefix check recognizes.
    /// </summary>
    private static string ProjectUnavailableMessage(
        string? untrustedMessage,
        string transport)
    {
        return ClassifyUnavailableMessage(untrustedMessage) switch
        {
            RemotePortalExternalUnavailableCause.TargetPolicyUnavailable =>
                TargetPolicyMessage,
            RemotePortalExternalUnavailableCause.StreamSocketsUnavailable =>
                StreamSocketsMessage,
            RemotePortalExternalUnavailableCause.NonceRuntimeUnavailable =>
                NonceRuntimeMessage,
            RemotePortalExternalUnavailableCause.EchoSocketUnavailable =>
                "The Portal host could not open its outbound " +
                $"{transport} echo socket. Check the hosting provider's " +
                "outbound-socket policy, then retry. No router or game failure " +
                "is inferred.",
            _ =>
                $"The Portal reported the one-use {transport} probe " +
                "unavailable. Its untrusted detail was suppressed; retry " +
                "after checking the Portal host. No router or game failure " +
                "is inferred."
        };
    }

    /// <summary>
    /// Both the prefix and the suffix must match, so a message that only starts like the IPv6 text
    /// is still classified as Unknown.
    /// </summary>
    private static bool IsIpv6PolicyMessage(string? message) =>
        message is not null &&
        message.StartsWith(Ipv6PolicyPrefix, StringComparison.Ordinal) &&
        message.EndsWith(Ipv6PolicySuffix, StringComparison.Ordinal);
}
