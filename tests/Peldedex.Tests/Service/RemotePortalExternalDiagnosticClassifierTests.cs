/*
 * Checks how the external diagnostic classifier rewrites a temporary echo result before it is
 * shown. Message text from the portal is replaced with fixed wording chosen by status. The flag
 * survives only on a failed result, and any status outside the expected set becomes Unavailable.
 * The aggregate unavailable message picks its reason from the projected results, favouring the
 * target-policy reason and skipping results marked stale.
 */
using Peldedex.Core.RemotePortal;
using Peldedex.Service.RemotePortal;

namespace Peldedex.Tests.Service;

public sealed class RemotePortalExternalDiagnosticClassifierTests
{
    [Fact]
    public void AnEchoResultGetsFixedTextAndKeepsItsFlagOnlyWhenFailed()
    {
        // The failed result carries markup and a protocol name in its message, so matching the
        // fixed text shows that the portal's own text is not passed through.
        var failed = RemotePortalExternalDiagnosticClassifier.ProjectTemporaryEchoResult(
            new ExternalCheckResult { Status = ExternalCheckStatus.Failed, Flagged = true, Message = "<b>portal text</b>", Protocol = "peldedex-udp-echo" });
        // Flagged is set on an open result too, so the expected false shows that the flag is
        // cleared for every status except Failed.
        var open = RemotePortalExternalDiagnosticClassifier.ProjectTemporaryEchoResult(
            new ExternalCheckResult { Status = ExternalCheckStatus.Open, Flagged = true, Message = "portal text" });

        Assert.Equal((ExternalCheckStatus.Failed, true, "No reply from the internet."), (failed.Status, failed.Flagged, failed.Message));
        Assert.Equal((ExternalCheckStatus.Open, false, "Reachable from the internet."), (open.Status, open.Flagged, open.Message));
    }

    [Fact]
    public void AnUnexpectedStatusBecomesUnavailableAndUnknownPortalTextIsDropped()
    {
        // Pending is neither Failed, Open nor Unavailable, so it exercises the fallback branch
        // that drops the portal's text.
        var projected = RemotePortalExternalDiagnosticClassifier.ProjectTemporaryEchoResult(
            new ExternalCheckResult { Status = ExternalCheckStatus.Pending, Flagged = true, Message = "secret detail", Protocol = "peldedex-udp-echo" });

        Assert.Equal(ExternalCheckStatus.Unavailable, projected.Status);
        Assert.False(projected.Flagged);
        Assert.Contains("one-use UDP probe unavailable", projected.Message, StringComparison.Ordinal);
        Assert.DoesNotContain("secret detail", projected.Message, StringComparison.Ordinal);
    }

    [Fact]
    public void TheUnavailableMessagePrefersTheTargetPolicyAndIgnoresStaleChecks()
    {
        // Both inputs are already Unavailable and differ only in the reason text, which the
        // classifier recognises and maps to its own wording.
        var policy = RemotePortalExternalDiagnosticClassifier.ProjectTemporaryEchoResult(new ExternalCheckResult
        {
            Status = ExternalCheckStatus.Unavailable,
            Message = "Peldedex could not use a portal-approved public IPv4 target for the external test.",
        });
        var sockets = RemotePortalExternalDiagnosticClassifier.ProjectTemporaryEchoResult(new ExternalCheckResult
        {
            Status = ExternalCheckStatus.Unavailable,
            Message = "PHP stream sockets are unavailable on the portal host.",
        });

        Assert.Equal(RemotePortalExternalDiagnosticClassifier.TargetPolicyMessage, policy.Message);
        // With both results fresh, the policy reason leads even though the sockets result comes
        // first in the list.
        Assert.StartsWith("External testing did not start because the Portal's private",
            RemotePortalExternalDiagnosticClassifier.BuildUnavailableAggregateMessage([sockets, policy]), StringComparison.Ordinal);
        // Marking the policy result stale with a with-expression removes it from consideration, so
        // the sockets reason leads instead.
        Assert.StartsWith("External testing did not start because PHP stream sockets",
            RemotePortalExternalDiagnosticClassifier.BuildUnavailableAggregateMessage([sockets, policy with { IsStale = true }]), StringComparison.Ordinal);
    }
}
