using Peldedex.Core.Configuration;
using Peldedex.Core.Feedback;
using Peldedex.Core.Paths;
using Peldedex.Service;
using Peldedex.Service.Diagnostics;
using Peldedex.Stubs.FeedbackServer;

namespace Peldedex.Tests.Service.Feedback;

public sealed class FeedbackCoordinatorTests : IDisposable
{
    private sealed class PlainProtector : IFeedbackSecretProtector
    {
        public byte[] Protect(byte[] clear) => clear.ToArray();
        public byte[] Unprotect(byte[] cipher) => cipher.ToArray();
    }

    private sealed class SteppedClock : TimeProvider
    {
        internal DateTimeOffset Now = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private readonly string _root = Directory.CreateTempSubdirectory("feedback-").FullName;
    private readonly FeedbackServerStandIn _server = new();

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task Pairing_is_polled_when_due_and_claimed_into_a_confirmed_link()
    {
        var clock = new SteppedClock();
        var store = new FeedbackSecretStore(PeldedexPaths.Discover(_root, _root), new PlainProtector());
        var api = new FeedbackApiClient(new OfficialEndpointOptions { FeedbackServiceBaseUri = _server.BaseUri });
        var coordinator = new FeedbackCoordinator(store, api, clock, "1.2.3");

        var pairing = await coordinator.BeginPairingAsync(CancellationToken.None);
        Assert.Equal(FeedbackLinkState.Pairing, pairing.State);
        Assert.Equal("ABCDE-23456", pairing.UserCode);

        // The first poll waits one 5 second interval.
        await coordinator.RunCycleAsync(CancellationToken.None);
        Assert.Equal(FeedbackLinkState.Pairing, (await coordinator.GetStatusAsync(CancellationToken.None)).State);

        clock.Now = clock.Now.AddSeconds(5);
        await coordinator.RunCycleAsync(CancellationToken.None);
        var linked = await coordinator.GetStatusAsync(CancellationToken.None);
        Assert.Equal(FeedbackLinkState.Linked, linked.State);
        Assert.True(linked.HasConfirmedLink);
        Assert.Equal("Tester", linked.DisplayName);
        Assert.False(linked.UsageOptIn);
        Assert.True((await store.ReadAsync(CancellationToken.None))!.Linked);
        Assert.True(coordinator.IsDiagnosticCredentialCurrent(await coordinator.GetDiagnosticCredentialsAsync(CancellationToken.None)));
    }
}
