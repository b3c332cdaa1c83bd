/*
 * Tests SanitizeAndProject, which turns persisted portal state and a current time into the state
 * to show. An external check row that is 16 minutes old reads as Stale, and the same row projected
 * at a fresher time gets its stored status back. Rows that use the reserved conventional Steam UDP
 * identity but do not match it are dropped. The overall connectivity status is derived from
 * whatever rows remain. With and Check build minimal states from one template row.
 */
using Peldedex.Core.Persistence;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Tests.Core;

public class RemotePortalStateStoreTests
{
    static readonly DateTimeOffset Now = new(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);

    static RemotePortalPersistentState With(params ExternalCheckResult[] checks)
        => new() { ExternalConnectivity = ExternalConnectivityState.NotConfigured(null) with { Checks = checks } };

    /// <summary>
    /// Every row shares the same check id, server id and port; only the status, flag, online state
    /// and check time vary.
    /// </summary>
    static ExternalCheckResult Check(ExternalCheckStatus status, bool flagged, DateTimeOffset checkedAt, bool online = false) => new()
    {
        CheckId = "echo-0f8fad5bd9cb469fa16570867728950e-udp-27015", ServerId = "0f8fad5b-d9cb-469f-a165-70867728950e",
        Protocol = "peldedex-udp-echo", Port = 27015, Online = online, Status = status, Flagged = flagged,
        Message = "closed", CheckedAt = checkedAt.ToString("O"),
    };

    [Fact]
    public void OldFailureReadsStaleAndComesBackWhenFreshAgain()
    {
        // The failure was checked 16 minutes before Now, so the row is projected as Stale and
        // unflagged, and the overall status becomes Unavailable.
        var stale = RemotePortalStateStore.SanitizeAndProject(With(Check(ExternalCheckStatus.Failed, true, Now.AddMinutes(-16))), Now);
        var row = Assert.Single(stale.ExternalConnectivity!.Checks);
        Assert.Equal((ExternalCheckStatus.Stale, false, ExternalConnectivityStatus.Unavailable),
            (row.Status, row.Flagged, stale.ExternalConnectivity.Status));

        // Projecting the stale result at a time only six minutes after the check restores Failed,
        // the flag and the message. So staleness is applied on output and does not overwrite the
        // stored values.
        var restored = RemotePortalStateStore.SanitizeAndProject(stale, Now.AddMinutes(-10));
        Assert.Equal((ExternalCheckStatus.Failed, true, "closed", ExternalConnectivityStatus.Failed),
            (restored.ExternalConnectivity!.Checks[0].Status, restored.ExternalConnectivity.Checks[0].Flagged,
             restored.ExternalConnectivity.Checks[0].Message, restored.ExternalConnectivity.Status));
    }

    [Fact]
    public void OpenManagedEchoNeverGoesStaleAndForeignReservedRowsAreDropped()
    {
        // This row uses the reserved server id and check id but port 9999, which does not match
        // the id built for 27015, so it is dropped.
        var reserved = Check(ExternalCheckStatus.Open, false, Now) with
        {
            ServerId = ConventionalSteamUdpReadiness.ServerId.ToString("D"), CheckId = ConventionalSteamUdpReadiness.GetCheckId(27015), Port = 9999,
        };
        // An online Open row checked three hours ago stays Open, and its message is given a prefix
        // saying it was verified before the server started.
        var state = RemotePortalStateStore.SanitizeAndProject(With(Check(ExternalCheckStatus.Open, false, Now.AddHours(-3), online: true), reserved), Now);

        var row = Assert.Single(state.ExternalConnectivity!.Checks);
        Assert.Equal((ExternalCheckStatus.Open, ExternalConnectivityStatus.Available), (row.Status, state.ExternalConnectivity.Status));
        Assert.StartsWith("Verified before this server started.", row.Message);
    }
}
