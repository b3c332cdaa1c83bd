/*
 * Turns the external echo results reported by the Portal into fixed wording written here, so raw
 * Portal text never reaches the output. ProjectTemporaryEchoResult narrows each status to Open,
 * Failed or Unavailable. For Unavailable, the Portal's message goes to ClassifyUnavailableMessage,
 * which matches exact known strings or known prefixes to a cause, and ProjectUnavailableMessage
 * then swaps in one of the message constants. BuildUnavailableAggregateMessage compares ordinally
 * against those same constants, so it only recognizes results that were projected first.
 */
using Peldedex.Core.RemotePortal;

namespace Peldedex.Service.RemotePortal;

/// <summary>
/// Separates stable matchmaker policy absence from router, firewall, game-server, or Portal-host
/// connectivity failures without treating raw Portal text as a closed enum.
/// </summary>
internal static class RemotePortalExternalDiagnosticClassifier
{
    /// <summary>
    /// Each public message is both the text a projected result carries and the lookup key
    /// BuildUnavailableAggregateMessage searches for, so the five must stay distinct from one
    /// another.
    /// </summary>
    internal const string TargetPolicyMessage =
        "The Portal did not run this probe because its private data/peldedex-external-targets.php policy is missing or does not match Peldedex's current public IPv4. Update that policy, then retry. No router or game failure is inferred.";
    internal const string StreamSocketsMessage =
        "The Portal host cannot use PHP stream sockets, so it did not run this probe. Enable PHP stream_socket_client and outbound sockets on the Portal host, then retry. No router or game failure is inferred.";
    internal const string NonceRuntimeMessage =
        "The Portal could not create or persist its one-use echo nonce claim. Check write access to the Portal runtime data directory, then retry. No router or game failure is inferred.";
    internal const string EchoCapabilityMessage =
        "The connected Portal does not advertise Peldedex's one-use TCP and UDP echo capability. Update the Portal, then retry. No router or game failure is inferred.";
    internal const string LocalEndpointManagerMessage =
        "Peldedex's local temporary endpoint manager is unavailable, so this exact router path was not tested. No router or game failure is inferred.";

    /// <summary>
    /// These are the exact strings the Portal is expected to send, compared ordinally: any change
    /// in case, spacing or punctuation makes a message classify as Unknown.
    /// </summary>
    private const string PolicyUnavailable = "Peldedex could not use a portal-approved public IPv4 target for the external test.";
    /// <summary>
    /// The IPv6 policy message carries a variable address between this prefix and the suffix, so it
    /// is recognized by both ends rather than by equality.
    /// </summary>
    private const string Ipv6PolicyPrefix = "The Peldedex bridge connected over IPv6 (";
    private const string Ipv6PolicySuffix =
        "), but IPv6 is intentionally ignored because the router forwards to an IPv4 LAN address. Peldedex could not use a portal-approved public IPv4 target. Ensure data/peldedex-external-targets.php maps this site ID to Peldedex's currently discovered public IPv4.";
    private const string StreamSocketsUnavailable = "PHP stream sockets are unavailable on the portal host.";
    private const string InvalidChallenge = "The Peldedex echo challenge was invalid or absent.";
    private const string SerializeClaimFailure = "The portal could not serialize the Peldedex echo claim.";
    private const string ReusedChallenge = "The one-use Peldedex challenge was already claimed.";
    private const string PersistClaimFailure = "The portal could not persist the one-use Peldedex challenge claim.";

    /// <summary>
    /// Example: a "peldedex-udp-echo" result with status Unavailable and the Portal text "PHP
    /// stream sockets are unavailable on the portal host." comes back Unavailable and unflagged,
    /// with Message set to StreamSocketsMessage. All other fields are copied unchanged by the with
    /// expression.
    /// </summary>
    internal static ExternalCheckResult ProjectTemporaryEchoResult(ExternalCheckResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Any protocol other than this exact string, including null, is labelled TCP. The label
        // only changes the echo-socket and fallback wording.
        string transport = result.Protocol == "peldedex-udp-echo" ? "UDP" : "TCP";
        // Any status outside these three becomes Unavailable, so its Portal message also goes
        // through classification instead of passing through.
        ExternalCheckStatus status = result.Status is ExternalCheckStatus.Open
            or ExternalCheckStatus.Failed
            or ExternalCheckStatus.Unavailable
            ? result.Status
            : ExternalCheckStatus.Unavailable;
        // Open and Failed get fixed wording even when the Portal also sent a message.
        string message = status switch
        {
            ExternalCheckStatus.Open => "Reachable from the internet.",
            ExternalCheckStatus.Failed => "No reply from the internet.",
            _ => ProjectUnavailableMessage(result.Message, transport),
        };
        // Flagged survives only for Failed; Open and Unavailable results are always
        // unflagged.
        return result with
        {
            Status = status,
            Flagged = status == ExternalCheckStatus.Failed && result.Flagged,
            Message = message,
        };
    }

    /// <summary>
    /// Stale results and results that are not Unavailable are ignored. The checks below fix a
    /// priority order: target policy first, then stream sockets, nonce runtime, echo capability,
    /// outbound socket, and finally the generic text. Example: if one check carries
    /// NonceRuntimeMessage and another TargetPolicyMessage, the policy sentence is returned. An
    /// empty list yields the generic text.
    /// </summary>
    internal static string BuildUnavailableAggregateMessage(IReadOnlyList<ExternalCheckResult> checks)
    {
        ArgumentNullException.ThrowIfNull(checks);
        string[] unavailableMessages = checks
            .Where(static check => !check.IsStale && check.Status == ExternalCheckStatus.Unavailable)
            .Select(static check => check.Message)
            .ToArray();
        if (unavailableMessages.Contains(TargetPolicyMessage, StringComparer.Ordinal))
        {
            return "External testing did not start because the Portal's private data/peldedex-external-targets.php policy is missing or does not match Peldedex's current public IPv4. Update that policy, then retry.";
        }

        if (unavailableMessages.Contains(StreamSocketsMessage, StringComparer.Ordinal))
        {
            return "External testing did not start because PHP stream sockets are unavailable on the Portal host. Enable PHP stream_socket_client and outbound sockets, then retry.";
        }
        if (unavailableMessages.Contains(NonceRuntimeMessage, StringComparer.Ordinal))
        {
            return "External testing did not start because the Portal could not create or persist its one-use nonce claim. Check Portal runtime write access, then retry.";
        }
        if (unavailableMessages.Contains(EchoCapabilityMessage, StringComparer.Ordinal))
        {
            return "External testing did not start because the connected Portal does not advertise Peldedex's one-use TCP and UDP echo capability. Update the Portal, then retry.";
        }

        // This prefix matches the echo-socket wording that ProjectUnavailableMessage builds for
        // either transport. The null-conditional call skips checks whose message is null.
        if (unavailableMessages.Any(static message => message?.StartsWith("The Portal host could not open its outbound ", StringComparison.Ordinal) == true))
        {
            return "External testing did not start because the Portal host was not permitted to open an outbound echo socket. Check the hosting provider's outbound-socket policy, then retry.";
        }

        return "One or more exact external-access results are unavailable or stale. Review the endpoint details; no router, port, or game-server failure is inferred from an unavailable result.";
    }

    /// <summary>
    /// A null message falls through every comparison to Unknown. Policy matches are tested first,
    /// though the known strings do not overlap.
    /// </summary>
    internal static RemotePortalExternalUnavailableCause ClassifyUnavailableMessage(string? untrustedMessage)
    {
        if (string.Equals(untrustedMessage, PolicyUnavailable, StringComparison.Ordinal)
            || IsIpv6PolicyMessage(untrustedMessage))
        {
            return RemotePortalExternalUnavailableCause.TargetPolicyUnavailable;
        }

        if (string.Equals(untrustedMessage, StreamSocketsUnavailable, StringComparison.Ordinal))
        {
            return RemotePortalExternalUnavailableCause.StreamSocketsUnavailable;
        }

        if (string.Equals(untrustedMessage, InvalidChallenge, StringComparison.Ordinal)
            || string.Equals(untrustedMessage, SerializeClaimFailure, StringComparison.Ordinal)
            || string.Equals(untrustedMessage, ReusedChallenge, StringComparison.Ordinal)
            || string.Equals(untrustedMessage, PersistClaimFailure, StringComparison.Ordinal))
        {
            return RemotePortalExternalUnavailableCause.NonceRuntimeUnavailable;
        }

        // These are prefix matches because the Portal appends variable error detail after the
        // colon. The lowercase "tcp" and "udp" must match exactly.
        if (untrustedMessage?.StartsWith("The IPv4 Peldedex tcp echo endpoint could not be reached:", StringComparison.Ordinal) == true
            || untrustedMessage?.StartsWith("The IPv4 Peldedex udp echo endpoint could not be reached:", StringComparison.Ordinal) == true)
        {
            return RemotePortalExternalUnavailableCause.EchoSocketUnavailable;
        }

        return RemotePortalExternalUnavailableCause.Unknown;
    }

    /// <summary>
    /// Every branch returns text written here. Only the echo-socket and Unknown branches include
    /// the transport, and neither echoes the Portal's detail.
    /// </summary>
    private static string ProjectUnavailableMessage(string? untrustedMessage, string transport)
    {
        RemotePortalExternalUnavailableCause cause = ClassifyUnavailableMessage(untrustedMessage);
        return cause switch
        {
            RemotePortalExternalUnavailableCause.TargetPolicyUnavailable => TargetPolicyMessage,
            RemotePortalExternalUnavailableCause.StreamSocketsUnavailable => StreamSocketsMessage,
            RemotePortalExternalUnavailableCause.NonceRuntimeUnavailable => NonceRuntimeMessage,
            RemotePortalExternalUnavailableCause.EchoSocketUnavailable =>
                $"The Portal host could not open its outbound {transport} echo socket. Check the hosting provider's outbound-socket policy, then retry. No router or game failure is inferred.",
            _ => $"The Portal reported the one-use {transport} probe unavailable. Its untrusted detail was suppressed; retry after checking the Portal host. No router or game failure is inferred.",
        };
    }

    /// <summary>
    /// A null message returns false. A message that is exactly the prefix followed directly by the
    /// suffix, with no address between them, still matches.
    /// </summary>
    private static bool IsIpv6PolicyMessage(string? message)
    {
        return message is not null
            && message.StartsWith(Ipv6PolicyPrefix, StringComparison.Ordinal)
            && message.EndsWith(Ipv6PolicySuffix, StringComparison.Ordinal);
    }
}
