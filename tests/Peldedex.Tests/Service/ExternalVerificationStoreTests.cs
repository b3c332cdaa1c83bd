/*
 * Checks that ExternalVerificationStore keeps a verified external port test on disk for each
 * profile. A second store instance over the same paths reads it back, which stands for a restart.
 * A test with an earlier CheckedAtUtc cannot overwrite the stored one. ReplaceIfUnchangedAsync
 * only swaps a record when it still equals the copy the caller read.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Service.ManagedPorts;

namespace Peldedex.Tests.Service;

public sealed class ExternalVerificationStoreTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("peldedex-external-verified-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    private static readonly DateTimeOffset Noon = new(2026, 5, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task AVerifiedTestSurvivesARestartAndNeitherAnOlderTestNorAStaleBindReplacesIt()
    {
        var paths = PeldedexPaths.Discover(_home, _home);
        var profileId = Guid.NewGuid();
        // EndpointKey joins the protocol and port into a key, which is read back below as
        // "udp:2456".
        var endpoints = new[] { ExternalVerificationStore.EndpointKey(NetworkProtocol.Udp, 2456) };
        var verified = new ExternalVerificationStore.Verification(Noon, endpoints, RecordedAtUtc: Noon);
        // Noon is passed as CheckedAtUtc, as RecordedAtUtc and as the time of the call.
        await new ExternalVerificationStore(paths).SetAsync(profileId, verified, Noon, CancellationToken.None);

        var store = new ExternalVerificationStore(paths);
        var loaded = await store.GetAsync(profileId, CancellationToken.None);
        Assert.NotNull(loaded);
        Assert.Equal(["udp:2456"], loaded.Endpoints);
        // Nothing has bound this record to a process yet, so it is not bound.
        Assert.False(loaded.IsBound);

        // A test that ran earlier than the stored one does not replace it.
        await store.SetAsync(profileId, verified with { CheckedAtUtc = Noon.AddMinutes(-5) }, Noon.AddMinutes(1), CancellationToken.None);
        Assert.Equal(Noon, (await store.GetAsync(profileId, CancellationToken.None))!.CheckedAtUtc);

        // Binding to the game process succeeds only against the record as it was read.
        var bound = loaded with { ProcessId = 4321, ProcessStartedAtUtc = Noon.AddMinutes(2) };
        // The store still holds exactly the loaded record, so the swap to the bound copy succeeds.
        Assert.True(await store.ReplaceIfUnchangedAsync(profileId, loaded, bound, CancellationToken.None));
        Assert.True((await store.GetAsync(profileId, CancellationToken.None))!.IsBound);
        // The stored record is now the bound one, so passing the stale loaded copy fails and the
        // record is not cleared.
        Assert.False(await store.ReplaceIfUnchangedAsync(profileId, loaded, null, CancellationToken.None));
        Assert.NotNull(await store.GetAsync(profileId, CancellationToken.None));
    }
}
