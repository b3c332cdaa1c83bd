/*
 * Covers the edition rules in two classes. EditionJobTests runs licence operations through the
 * pipe of a ServiceUnderTest, with both the licence server and the CA signer pointed at a
 * RefusingLicenceServerHandler. There, text that fails the local check never reaches the server,
 * and a well-formed code stops at the registration request. DemoLimitTests builds
 * PeldedexEditionCoordinator directly over a temporary home, a SteppedClock and an in-memory
 * inventory, then drives DemoRunLimitService and EditionGatedHostedService with it. In
 * DemoLimitTests the demo choice comes only from BuildEditionSource's demoBuild flag.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Peldedex.Core.Edition;
using Peldedex.Core.Ipc;
using Peldedex.Core.Licensing;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Peldedex.Service.Edition;
using Peldedex.Service.Hosting;
using Peldedex.Service.Licensing;
using Peldedex.Stubs;
using Peldedex.Stubs.LicenceServer;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>
/// SV23 through the pipe, with the licence server pointed at the refusing stand-in on this machine
/// and this PC's installation key in the key store the start hands in off Windows: the text that is
/// no code is refused here; for a well-formed code the installation registers with the licence
/// server, which refuses it.
/// </summary>
public sealed class EditionJobTests
{
    [Fact]
    public async Task WithoutALicenceTheServiceRunsLimitedAndRefusesTextThatIsNoCode()
    {
        var licenceServer = new RefusingLicenceServerHandler();
        using var service = new ServiceUnderTest(services =>
        {
            // Both HTTP clients below use the same RefusingLicenceServerHandler, so its Requests
            // list records every call either of them makes.
            var server = new Uri("http://127.0.0.1:9/peldedex/licence/v2/");
            services.AddSingleton<ILicenceServer>(provider => new HttpLicenceServer(
                new HttpClient(licenceServer), server, provider.GetRequiredService<IPeldedexCaRequestSigner>()));
            services.AddSingleton<IPeldedexCaRequestSigner>(provider => new PeldedexCaRequestSigner(
                provider.GetRequiredService<IInstallationIdentity>(), new HttpClient(licenceServer), server,
                LicenceFiles.LicencePath(provider.GetRequiredService<PeldedexPaths>()), TimeProvider.System,
                NullLogger<PeldedexCaRequestSigner>.Instance));
            services.AddSingleton<IInstallationKeyStore, FileInstallationKeyStore>();
            services.AddSingleton<IMachineIdentifier, MachineIdFileIdentifier>();
        });

        // Without a licence the edition is the demo, limited to one server and 120 minutes per
        // start.
        var status = await service.CallAsync<PeldedexEditionStatus>(PipeOperation.GetEditionStatus);
        Assert.True(status.IsDemo);
        Assert.Equal(PeldedexLimitReason.NoLicence, status.LimitedBecause);
        Assert.Equal((1, 120), (status.MaximumServers!.Value, status.MinutesPerStart!.Value));
        Assert.Equal(PeldedexLicenceState.NotActivated, status.Licence!.State);

        // This text is rejected locally, which is why Requests stays empty below.
        var activation = await service.CallAsync<LicenceActivationResult>(PipeOperation.ActivateLicenceCode, new ActivateLicenceCodePayload("KELD-UUUUU-12345-67890-ABCDE"));

        Assert.False(activation.Accepted);
        Assert.StartsWith("That is not a licence code.", activation.Message);
        Assert.True(activation.Edition.IsDemo);
        Assert.Empty(licenceServer.Requests);

        // This text passes the local check, so activation goes on to register the installation.
        var refused = await service.CallAsync<LicenceActivationResult>(PipeOperation.ActivateLicenceCode, new ActivateLicenceCodePayload("keld 12345 6789o abcde fghjk"));

        // The server refuses this installation's registration, so the code is never sent.
        Assert.Equal((false, "The licence server could not be reached. Check the connection and try again."), (refused.Accepted, refused.Message));
        Assert.True(refused.Edition.IsDemo);
        // Exactly one request was made, and the last segment of its path is register.
        Assert.Equal("register", Assert.Single(licenceServer.Requests).Segments[^1]);
        // No licence file is written after the refusal.
        Assert.False(File.Exists(LicenceFiles.LicencePath(service.Paths)));
    }

    [Fact]
    public async Task OnlyThePersonAtThePcEntersACode()
    {
        using var service = new ServiceUnderTest();

        // PipeClientKind.Unknown marks the caller as neither Desktop nor Local Web, so the request
        // comes back as an error response.
        var refused = await service.SendAsync(PipeOperation.ActivateLicenceCode, new ActivateLicenceCodePayload("x"), PipeClientKind.Unknown);

        Assert.Equal("A licence code can be entered only in Peldedex Desktop and Local Web.", refused.Error!.Message);
    }
}

/// <summary>The demo's rules the edition jobs rest on: the time per start, and features held back.</summary>
public sealed class DemoLimitTests : IDisposable
{
    /// <summary>
    /// Each instance uses its own temporary home, which Dispose deletes.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("peldedex-demo-").FullName;
    /// <summary>
    /// The clock starts at the current time and moves only when Now is set.
    /// </summary>
    private readonly SteppedClock _clock = new(DateTimeOffset.UtcNow);
    private readonly Inventory _inventory = new();

    public void Dispose() => Directory.Delete(_home, recursive: true);

    /// <summary>
    /// Each call builds a new coordinator over the same home, clock and inventory; demo decides
    /// whether the build counts as the demo.
    /// </summary>
    private PeldedexEditionCoordinator Edition(bool demo)
    {
        var paths = PeldedexPaths.Discover(AppContext.BaseDirectory, _home);
        paths.EnsureDirectories();
        return new PeldedexEditionCoordinator(new BuildEditionSource(paths, demoBuild: demo), _inventory, paths, _clock);
    }

    [Fact]
    public async Task ADemoServerIsWarnedTwiceThenStoppedAndTheStopRecordedEvenWithoutABackup()
    {
        var server = Guid.NewGuid();
        var started = _clock.Now;
        // The server is running from started, and the inventory reports that time as its process
        // start.
        _inventory.Running[server] = started;
        var edition = Edition(demo: true);
        var actions = new Actions(_inventory);
        var limit = new DemoRunLimitService(edition, actions, _clock, NullLogger<DemoRunLimitService>.Instance);

        // Minutes since the start: 111 leaves 9 minutes and 119.5 leaves half a minute, giving the
        // two expected warnings; 121 is past the 120-minute limit and stops the server; 0 and 112
        // give no warning.
        foreach (var minutes in new[] { 0, 111, 112, 119.5, 121 })
        {
            _clock.Now = started.AddMinutes(minutes);
            await limit.CheckAsync(CancellationToken.None);
        }

        Assert.Equal([TimeSpan.FromMinutes(9), TimeSpan.FromMinutes(0.5)], actions.Warnings);
        Assert.Equal([server], actions.Stopped);
        var stop = Assert.Single((await edition.GetStatusAsync(CancellationToken.None)).TimeLimitStops);
        // BackupAsync in Actions always throws, so the stop is recorded with BackupKept false.
        Assert.False(stop.BackupKept);
        Assert.EndsWith("the demo's time per start. No backup could be taken.", stop.Message);
    }

    [Fact]
    public async Task AFeatureHeldBackInTheDemoIsNotStarted()
    {
        var demo = Edition(demo: true);
        await demo.GetStatusAsync(CancellationToken.None);
        var held = new Inner();
        // The gate wraps Inner and starts it only when the edition allows offsite backups.
        await new EditionGatedHostedService(held, HeldBackFeatureIds.OffsiteBackups, demo, NullLogger<EditionGatedHostedService>.Instance).StartAsync(CancellationToken.None);

        var full = Edition(demo: false);
        await full.GetStatusAsync(CancellationToken.None);
        var allowed = new Inner();
        await new EditionGatedHostedService(allowed, HeldBackFeatureIds.OffsiteBackups, full, NullLogger<EditionGatedHostedService>.Instance).StartAsync(CancellationToken.None);

        // The feature is held back in the demo and started in the full build.
        Assert.Equal((false, true), (held.Started, allowed.Started));
    }

    private sealed class Inner : IHostedService
    {
        internal bool Started { get; private set; }
        public Task StartAsync(CancellationToken cancellationToken) { Started = true; return Task.CompletedTask; }
        public Task StopAsync(CancellationToken cancellationToken) { Started = false; return Task.CompletedTask; }
    }

    /// <summary>
    /// Records warnings and stops; a stop also removes the server from the inventory, so later
    /// checks no longer see it.
    /// </summary>
    private sealed class Actions(Inventory inventory) : IDemoTimeLimitActions
    {
        internal List<TimeSpan> Warnings { get; } = [];
        internal List<Guid> Stopped { get; } = [];
        public Task StopAsync(Guid profileId, CancellationToken cancellationToken) { Stopped.Add(profileId); inventory.Running.Remove(profileId); return Task.CompletedTask; }
        /// <summary>
        /// Always fails with a full-disk error, so a stop takes the no-backup path.
        /// </summary>
        public Task<bool> BackupAsync(Guid profileId, CancellationToken cancellationToken) => throw new IOException("The disk is full.");
        public Task WarnPlayersAsync(Guid profileId, TimeSpan remaining, CancellationToken cancellationToken) { Warnings.Add(remaining); return Task.CompletedTask; }
        public Task<string> GetServerNameAsync(Guid profileId, CancellationToken cancellationToken) => Task.FromResult("Valley");
    }

    /// <summary>
    /// Running maps each server to its process start time; every listed server reports Running with
    /// that time and no local backups.
    /// </summary>
    private sealed class Inventory : IEditionInventory
    {
        internal Dictionary<Guid, DateTimeOffset> Running { get; } = new();

        public Task<IReadOnlyList<(Guid ProfileId, string Name)>> ListServersAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<(Guid, string)>>(Running.Keys.Select(id => (id, "Valley")).ToArray());

        public Task<ServerStatus?> GetStatusAsync(Guid profileId, CancellationToken cancellationToken) =>
            Task.FromResult<ServerStatus?>(new ServerStatus { ProfileId = profileId, State = ServerState.Running, ProcessStartedAtUtc = Running[profileId] });

        public Task<int> CountLocalBackupsAsync(Guid profileId, CancellationToken cancellationToken) => Task.FromResult(0);
    }
}
