/*
 * Runs licence activation end to end against a licence server handler that refuses every request,
 * with a new temporary home for each test instance. The constructor builds the pieces in
 * dependency order: paths, a clock, the edition source, maintenance over an HTTP licence client,
 * the edition coordinator and then the activator. The edition source is shared by maintenance and
 * the coordinator, so the status the activator returns reflects the same licence state. The tests
 * check three cases: a refused code leaves the copy in demo with no licence file, text that is not
 * a code is rejected before any request, and a stored licence that fails verification counts as no
 * licence.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Peldedex.Core.Configuration;
using Peldedex.Core.Edition;
using Peldedex.Core.Licensing;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Peldedex.Service.Edition;
using Peldedex.Service.Licensing;
using Peldedex.Stubs.LicenceServer;

namespace Peldedex.Tests.Service;

public class LicenceActivationTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder, and Dispose
    /// deletes that folder recursively.
    /// </summary>
    private readonly string _home = Path.Combine(Path.GetTempPath(), "peldedex-licence-" + Guid.NewGuid().ToString("N"));
    private readonly PeldedexPaths _paths;
    /// <summary>
    /// Requests records the URIs the client sent, and tests use it to prove whether, and where, a
    /// call went over the wire.
    /// </summary>
    private readonly RefusingLicenceServerHandler _server = new();
    private readonly LicenceCodeActivator _activator;
    private readonly PeldedexEditionCoordinator _edition;

    public LicenceActivationTests()
    {
        // EnsureDirectories runs before any test, so the folders under _home exist before a test
        // reads or writes a file there.
        _paths = PeldedexPaths.Discover(AppContext.BaseDirectory, _home);
        _paths.EnsureDirectories();
        // The setting points the client at this machine; the handler answers before any socket opens.
        var endpoints = new OfficialEndpointOptions { LicenceServiceBaseUri = "http://127.0.0.1:9/peldedex/licence/v2/" };
        var clock = new LicenceClock(_paths, TimeProvider.System);
        var source = new LicenceEditionSource(_paths, new Identity(), LicenceTrust.Official, clock, TimeProvider.System);
        // The HttpClient wraps the refusing handler directly, so requests to the configured base
        // URI are answered in-process. The Signer always succeeds and never asks for a retry,
        // which keeps request signing out of these tests.
        var maintenance = new LicenceMaintenance(_paths, LicenceTrust.Official,
            new HttpLicenceServer(new HttpClient(_server), new Uri(endpoints.LicenceServiceBaseUri), new Signer()),
            source, clock, TimeProvider.System, NullLogger<LicenceMaintenance>.Instance);
        // NoServers reports an empty inventory, so the reported edition depends only on the
        // licence.
        _edition = new PeldedexEditionCoordinator(source, new NoServers(), _paths);
        _activator = new LicenceCodeActivator(maintenance, _edition);
    }

    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public async Task ActivationRefusedByTheServerLeavesTheCopyUnlicensed()
    {
        // The client accepts this text as a code and sends it, because exactly one activate
        // request reaches the handler below. The server then refuses it.
        var result = await _activator.ActivateAsync("keld 12345 6789o abcde fghjk", CancellationToken.None);

        Assert.False(result.Accepted);
        Assert.Equal("The licence server refused this code.", result.Message);
        Assert.True(result.Edition.IsDemo);
        Assert.Equal(PeldedexLimitReason.NoLicence, result.Edition.LimitedBecause);
        Assert.Equal(PeldedexLicenceState.NotActivated, result.Edition.Licence!.State);
        // Single proves the refusal was not retried, and the URI is the configured base with
        // activate appended.
        Assert.Equal("http://127.0.0.1:9/peldedex/licence/v2/activate", Assert.Single(_server.Requests).AbsoluteUri);
        // A refused activation writes no licence file.
        Assert.False(File.Exists(LicenceFiles.LicencePath(_paths)));
    }

    [Fact]
    public async Task TextThatIsNoCodeNeverReachesTheServer()
    {
        // The client rejects this text locally, so the handler records no request at all.
        var result = await _activator.ActivateAsync("KELD-UUUUU-12345-67890-ABCDE", CancellationToken.None);

        Assert.False(result.Accepted);
        Assert.Empty(_server.Requests);
    }

    [Fact]
    public async Task ALicenceNotSignedByThePinnedKeysIsNoLicence()
    {
        // The file is a JSON envelope around a base64 document that holds only a licence id. Its
        // signature and keyId belong to no pinned key, so the status must fall back to demo
        // instead of trusting the content.
        var document = Convert.ToBase64String("""{"licenceId":"0123456789abcdef0123456789abcdef"}"""u8.ToArray());
        File.WriteAllText(LicenceFiles.LicencePath(_paths),
            $$"""{"schema":1,"document":"{{document}}","signature":"AAAA","keyId":"made-up"}""");

        // Only the file on disk is read and checked here, and no server call is involved.
        var status = await _edition.GetStatusAsync(CancellationToken.None);

        Assert.True(status.IsDemo);
        Assert.Equal("The stored licence could not be verified.", status.Licence!.Message);
    }

    /// <summary>
    /// A fixed installation identity with no registration record, whose save and forget calls do
    /// nothing.
    /// </summary>
    private sealed class Identity : IInstallationIdentity
    {
        public InstallationHandle Get() => new(new Key(), "thumbprint", "machine");
        public string? RegistrationRecord => null;
        public void SaveRegistration(string recordJson) { }
        public void ForgetRegistration() { }
    }

    /// <summary>
    /// Its Sign returns an empty array, and its public key bytes are fixed.
    /// </summary>
    private sealed class Key : IInstallationKey
    {
        public string Provider => "test";
        public byte[] PublicKey => [1, 2, 3];
        public byte[] Sign(ReadOnlySpan<byte> data) => [];
    }

    private sealed class Signer : IPeldedexCaRequestSigner
    {
        public Task<bool> SignAsync(HttpRequestMessage request, CancellationToken cancellationToken) => Task.FromResult(true);
        public bool ShouldRetry(string refusalBody) => false;
    }

    /// <summary>
    /// Lists no servers, reports no status and counts zero local backups.
    /// </summary>
    private sealed class NoServers : IEditionInventory
    {
        public Task<IReadOnlyList<(Guid ProfileId, string Name)>> ListServersAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<(Guid, string)>>([]);
        public Task<ServerStatus?> GetStatusAsync(Guid profileId, CancellationToken cancellationToken) => Task.FromResult<ServerStatus?>(null);
        public Task<int> CountLocalBackupsAsync(Guid profileId, CancellationToken cancellationToken) => Task.FromResult(0);
    }
}
