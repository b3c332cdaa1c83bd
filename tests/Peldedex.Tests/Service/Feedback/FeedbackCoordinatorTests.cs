/*
 * Drives FeedbackCoordinator through pairing, linking, usage heartbeats and opting out against a
 * local feedback server object. A SteppedClock only moves when the test sets Now, so every poll
 * and heartbeat interval is crossed by hand. Each test builds the coordinator from a
 * FeedbackSecretStore under a temporary root, a FeedbackApiClient pointed at _server.BaseUri, the
 * shared clock and a client version. The store keeps the link and consent state, so a second
 * coordinator over the same root carries on from the first. _server.Heartbeats records, in order,
 * the consent value each heartbeat carried.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Feedback;
using Peldedex.Core.Paths;
using Peldedex.Service;
using Peldedex.Service.Diagnostics;
using Peldedex.Stubs.FeedbackServer;

namespace Peldedex.Tests.Service.Feedback;

public sealed class FeedbackCoordinatorTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("feedback-").FullName;
    private readonly FeedbackServerStandIn _server = new();

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// One clock is shared by every coordinator in a test, so a coordinator built later sees the
    /// time already reached.
    /// </summary>
    private readonly SteppedClock _clock = new(DateTimeOffset.UtcNow);

    private (FeedbackCoordinator Coordinator, FeedbackSecretStore Store) Create()
    {
        var store = new FeedbackSecretStore(PeldedexPaths.Discover(_root, _root), new WindowsCurrentUserFeedbackSecretProtector());
        var api = new FeedbackApiClient(new OfficialEndpointOptions { FeedbackServiceBaseUri = _server.BaseUri });
        return (new FeedbackCoordinator(store, api, _clock, "1.2.3"), store);
    }

    /// <summary>
    /// Links a coordinator as the first test shows: pairing starts, the clock passes the 5 second
    /// poll interval, and one cycle claims the link.
    /// </summary>
    private async Task LinkAsync(FeedbackCoordinator coordinator)
    {
        await coordinator.BeginPairingAsync(CancellationToken.None);
        _clock.Now = _clock.Now.AddSeconds(5);
        await coordinator.RunCycleAsync(CancellationToken.None);
    }

    [Fact]
    public async Task Pairing_is_polled_when_due_and_claimed_into_a_confirmed_link()
    {
        var (coordinator, store) = Create();

        var pairing = await coordinator.BeginPairingAsync(CancellationToken.None);
        Assert.Equal(FeedbackLinkState.Pairing, pairing.State);
        Assert.Equal("ABCDE-23456", pairing.UserCode);

        // The first poll waits one 5 second interval.
        await coordinator.RunCycleAsync(CancellationToken.None);
        Assert.Equal(FeedbackLinkState.Pairing, (await coordinator.GetStatusAsync(CancellationToken.None)).State);

        _clock.Now = _clock.Now.AddSeconds(5);
        await coordinator.RunCycleAsync(CancellationToken.None);
        var linked = await coordinator.GetStatusAsync(CancellationToken.None);
        Assert.Equal(FeedbackLinkState.Linked, linked.State);
        Assert.True(linked.HasConfirmedLink);
        Assert.Equal("Tester", linked.DisplayName);
        // A new link starts with usage opted out.
        Assert.False(linked.UsageOptIn);
        Assert.True((await store.ReadAsync(CancellationToken.None))!.Linked);
        Assert.True(coordinator.IsDiagnosticCredentialCurrent(await coordinator.GetDiagnosticCredentialsAsync(CancellationToken.None)));
    }

    [Fact]
    public async Task Heartbeats_carry_consent_every_900_seconds_and_an_opt_out_is_sent_once()
    {
        var (coordinator, store) = Create();
        await LinkAsync(coordinator);

        // Opting in schedules a cycle at once; the next heartbeat then waits 900 seconds.
        await coordinator.SetUsageAsync(true, CancellationToken.None);
        await coordinator.RunCycleAsync(CancellationToken.None);
        // 899 seconds is one second short of the 900 second interval, so this cycle sends nothing
        // and only the first heartbeat is recorded.
        _clock.Now = _clock.Now.AddSeconds(899);
        await coordinator.RunCycleAsync(CancellationToken.None);
        Assert.Equal([true], _server.Heartbeats);
        Assert.NotNull((await coordinator.GetStatusAsync(CancellationToken.None)).LastHeartbeatAt);

        await coordinator.SetUsageAsync(false, CancellationToken.None);
        // The opt-out is first saved as pending, so it survives until the server has been told.
        Assert.True((await store.ReadAsync(CancellationToken.None))!.PendingOptOut);
        // The pending opt-out is sent on the next cycle without waiting out the 900 seconds, and
        // sending it clears the pending flag.
        await coordinator.RunCycleAsync(CancellationToken.None);
        Assert.Equal([true, false], _server.Heartbeats);
        Assert.False((await store.ReadAsync(CancellationToken.None))!.PendingOptOut);

        // With usage off, the next cycle only refreshes the status.
        _clock.Now = _clock.Now.AddSeconds(900);
        await coordinator.RunCycleAsync(CancellationToken.None);
        Assert.Equal([true, false], _server.Heartbeats);
        Assert.Equal(FeedbackLinkState.Linked, (await coordinator.GetStatusAsync(CancellationToken.None)).State);
    }

    /// <summary>
    /// Lets a test make saving fail. Protect throws while FailSaves is set, while Unprotect always
    /// uses the real protector, so stored state can still be read.
    /// </summary>
    private sealed class FailingSaveProtector : IFeedbackSecretProtector
    {
        private readonly WindowsCurrentUserFeedbackSecretProtector _inner = new();
        public bool FailSaves;
        public byte[] Protect(byte[] clear) => FailSaves ? throw new System.Security.Cryptography.CryptographicException("save failed") : _inner.Protect(clear);
        public byte[] Unprotect(byte[] cipher) => _inner.Unprotect(cipher);
    }

    [Fact]
    public async Task An_opt_out_whose_save_fails_as_the_first_call_keeps_usage_off()
    {
        var (linked, _) = Create();
        await LinkAsync(linked);
        // The run-cycle call sends the opt-in heartbeat and stores consent as on, which the next
        // coordinator then reads.
        await linked.SetUsageAsync(true, CancellationToken.None);
        await linked.RunCycleAsync(CancellationToken.None);
        Assert.Equal([true], _server.Heartbeats);

        // A fresh process loads the stored opt-in during the opt-out, whose save then fails.
        var protector = new FailingSaveProtector { FailSaves = true };
        var store = new FeedbackSecretStore(PeldedexPaths.Discover(_root, _root), protector);
        var coordinator = new FeedbackCoordinator(store, new FeedbackApiClient(new OfficialEndpointOptions { FeedbackServiceBaseUri = _server.BaseUri }), _clock, "1.2.3");
        // This is the new coordinator's first call, so it loads the stored opt-in during the
        // opt-out. Its save throws because FailSaves is set, yet the status it returns still shows
        // usage off.
        var status = await coordinator.SetUsageAsync(false, CancellationToken.None);
        Assert.False(status.UsageOptIn);

        protector.FailSaves = false;
        // With saving allowed again, this cycle sends the opt-out once. Advancing 900 seconds and
        // cycling again adds no heartbeat, leaving exactly true then false.
        await coordinator.RunCycleAsync(CancellationToken.None);
        _clock.Now = _clock.Now.AddSeconds(900);
        await coordinator.RunCycleAsync(CancellationToken.None);
        Assert.Equal([true, false], _server.Heartbeats);
    }
}
