/*
 * Exercises the portal update coordinator over a temporary home folder, using the bundled package
 * source and embedded trust as built. A portal response is observed first and the status is read
 * afterwards. Checking unlocks only when the advertised signing key id equals the embedded trust's
 * key id. A check then ends Failed with no available version, and install is refused afterwards.
 * Each test gets its own folder and client, and Dispose releases both.
 */
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.RemotePortal;
using Peldedex.Service;

namespace Peldedex.Tests.Service;

public sealed class RemotePortalUpdateTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a unique folder, so test instances never share update state on
    /// disk.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("peldedex-portal-update-").FullName;
    private readonly RemotePortalClient _client = new();
    private readonly RemotePortalUpdateCoordinator _coordinator;

    /// <summary>
    /// Normalised once through the validator, so every call uses a configuration shaped the way the
    /// service would accept it.
    /// </summary>
    private static readonly RemotePortalConfiguration Configuration =
        RemotePortalConfigurationValidator.NormalizeAndValidate(new() { Enabled = true, PortalUrl = "https://portal.test", SiteId = "home-pc" });

    public RemotePortalUpdateTests() =>
        _coordinator = new RemotePortalUpdateCoordinator(
            new RemotePortalUpdateStateStore(PeldedexPaths.Discover(_home, _home)),
            new BundledRemotePortalUpdatePackageSource(),
            new EmbeddedRemotePortalUpdateTrust(),
            _client,
            TimeProvider.System);

    public void Dispose()
    {
        _client.Dispose();
        Directory.Delete(_home, recursive: true);
    }

    /// <summary>
    /// Builds a successful bridge response that advertises the update capability and endpoint. Only
    /// the signing key id varies between tests.
    /// </summary>
    private static RemotePortalBridgeResponse Advertising(string signingKeyId) => new()
    {
        Success = true,
        Message = "ok",
        PortalVersion = "1.0.30",
        PortalCapabilities = ["peldedex-portal-update-v1"],
        PortalUpdateEndpoint = "api/portal-update.php",
        PortalUpdateSigningKeyId = signingKeyId,
    };

    /// <summary>
    /// Status is always read as connected with a usable key, so the phase depends only on what was
    /// observed.
    /// </summary>
    private Task<RemotePortalUpdateStatus> StatusAsync() =>
        _coordinator.GetStatusAsync(Configuration, RemotePortalConnectionState.Connected, hasUsableApiKey: true, CancellationToken.None);

    [Fact]
    public async Task OnlyAPortalNamingThePinnedPublisherKeyUnlocksTheUpdateCheck()
    {
        // Sixty-four 'a' characters have the shape of a key id but do not equal the embedded one,
        // so the portal stays Unsupported and cannot be checked.
        await _coordinator.ObserveAsync(Configuration, Advertising(new string('a', 64)), CancellationToken.None);
        var locked = await StatusAsync();
        Assert.False(locked.CanCheck);
        Assert.Equal(RemotePortalUpdatePhase.Unsupported, locked.Phase);

        // Observing again replaces the earlier advertisement. The embedded trust's own key id
        // gives Ready, and the advertised portal version becomes CurrentVersion.
        await _coordinator.ObserveAsync(Configuration, Advertising(new EmbeddedRemotePortalUpdateTrust().SigningKeyId), CancellationToken.None);
        var unlocked = await StatusAsync();
        Assert.True(unlocked.CanCheck);
        Assert.Equal(RemotePortalUpdatePhase.Ready, unlocked.Phase);
        Assert.Equal("1.0.30", unlocked.CurrentVersion);
    }

    [Fact]
    public async Task ACheckWithoutTheBundledSignedPackageFailsAndOffersNoUpdate()
    {
        await _coordinator.ObserveAsync(Configuration, Advertising(new EmbeddedRemotePortalUpdateTrust().SigningKeyId), CancellationToken.None);

        // The check runs after a matching key was observed, so the Failed phase comes from the
        // check itself and not from an unsupported portal.
        var checkedStatus = await _coordinator.CheckAsync(Configuration, RemotePortalConnectionState.Connected, hasUsableApiKey: true, CancellationToken.None);

        Assert.Equal(RemotePortalUpdatePhase.Failed, checkedStatus.Phase);
        Assert.False(checkedStatus.CanUpdate);
        Assert.Null(checkedStatus.AvailableVersion);
        // Install throws InvalidOperationException even though the confirmation callback would
        // approve.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _coordinator.InstallAsync(
            Configuration, RemotePortalConnectionState.Connected, "portal-api-key-0123456789", _ => Task.FromResult(true), CancellationToken.None));
    }
}
