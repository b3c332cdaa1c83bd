/*
 * Runs the satellite receiver in-process with a throwaway application directory and talks to it
 * over HTTP on loopback. The fixture starts one receiver for the whole class, and each test
 * instance gets its own profile id so tests sharing it do not touch each other's stage. A stage is
 * begun, filled with files and completed. Only a completed stage that was not begun again returns
 * files and shows up in health.
 */
using System.Net;
using System.Net.Http;
using Peldedex.Satellite;

namespace Peldedex.Tests.Satellite;

// The receiver listens on its own fixed LAN port; the tests reach it on this machine. One receiver serves
// the whole class, so the port is bound once.
public sealed class SatelliteReceiverFixture : IAsyncLifetime
{
    /// <summary>
    /// A unique temp folder per fixture, deleted again in DisposeAsync.
    /// </summary>
    public string ApplicationDirectory { get; } = Path.Combine(Path.GetTempPath(), "peldedex-satellite-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The constructor receives only the directory and a callback, so this port must be the one the
    /// receiver binds by itself.
    /// </summary>
    public HttpClient Client { get; } = new() { BaseAddress = new Uri("http://127.0.0.1:48177") };
    private SatelliteReceiver _receiver = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(ApplicationDirectory);
        // The callback ignores every message passed to it.
        _receiver = new SatelliteReceiver(ApplicationDirectory, _ => { });
        await _receiver.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // The receiver is disposed before the folder is deleted, so it no longer writes into that
        // folder.
        await _receiver.DisposeAsync();
        Client.Dispose();
        Directory.Delete(ApplicationDirectory, recursive: true);
    }
}

public sealed class SatelliteReceiverTests(SatelliteReceiverFixture receiver) : IClassFixture<SatelliteReceiverFixture>
{
    private readonly string _applicationDirectory = receiver.ApplicationDirectory;
    private readonly HttpClient _client = receiver.Client;
    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets a fresh profile id.
    /// </summary>
    private readonly Guid _profileId = Guid.NewGuid();

    private string RuntimeRoot => Path.Combine(_applicationDirectory, "Peldedex Satellite Runtime");

    [Fact]
    public async Task AStagedFileLandsUnderTheRuntimeRootAndAPathOutOfItIsRefused()
    {
        Assert.True((await _client.PostAsync($"/api/stage/{_profileId:D}/begin", null)).IsSuccessStatusCode);

        // The path is relative to the runtime root, and the file is expected under it.
        var saved = await _client.PutAsync($"/api/stage/{_profileId:D}/file?path=Data/Servers/{_profileId:D}/world.db", new StringContent("world"));
        // A path climbing out of the root gets 400, and nothing is written next to the application
        // directory.
        var escaped = await _client.PutAsync($"/api/stage/{_profileId:D}/file?path=../outside.txt", new StringContent("x"));

        Assert.True(saved.IsSuccessStatusCode);
        Assert.Equal("world", File.ReadAllText(Path.Combine(RuntimeRoot, "Data", "Servers", _profileId.ToString("D"), "world.db")));
        Assert.Equal(HttpStatusCode.BadRequest, escaped.StatusCode);
        Assert.False(File.Exists(Path.Combine(_applicationDirectory, "outside.txt")));
    }

    [Fact]
    public async Task FilesReturnOnlyFromAStageThatIsCompleteAndNotBegunAgain()
    {
        await _client.PostAsync($"/api/stage/{_profileId:D}/begin", null);
        // Right after begin the stage is incomplete, so asking for the returned files gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"/api/games/{_profileId:D}/return/files")).StatusCode);

        Assert.True((await _client.PostAsync($"/api/stage/{_profileId:D}/complete", null)).IsSuccessStatusCode);
        Assert.Contains(_profileId.ToString("D"), await _client.GetStringAsync("/api/health"));

        // Beginning again withdraws the completed stage: the file is no longer returned and the
        // profile leaves the health listing.
        await _client.PostAsync($"/api/stage/{_profileId:D}/begin", null);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"/api/games/{_profileId:D}/return/file?path=Data/Servers/{_profileId:D}/world.db")).StatusCode);
        Assert.DoesNotContain(_profileId.ToString("D"), await _client.GetStringAsync("/api/health"));
    }
}
