/*
 * Tests server jobs through the pipe of ServiceUnderTest with the SignedTestGame package
 * registered. Each test activates the game, adds one server, and then calls the list, rename,
 * reorder, update switch, install state, start and remove operations. It checks both the replies
 * and what the profile store keeps. The last test saves a profile from CoreKeeperProfileFactory
 * straight into ServerProfileStore. It shows that such a server cannot be read through the usual
 * operation and is removed through RemoveBlockedServer instead.
 */
using Microsoft.Extensions.DependencyInjection;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>
/// The game server jobs through their operations, on a server of the signed test game. The game's own server
/// process and SteamCMD are hosts and are not reached.
/// </summary>
public sealed class GameServerJobTests
{
    /// <summary>
    /// One game per test instance, used to register and activate the package and to add servers.
    /// </summary>
    private readonly SignedTestGame _game = new();

    private async Task<ServerProfile> AddServerAsync(ServiceUnderTest service)
    {
        // The game is activated before a server of it is added.
        await _game.ActivateAsync(service.Services);
        return await SignedTestGame.AddServerAsync(service.Services);
    }

    [Fact]
    public async Task A_server_is_listed_renamed_reordered_and_its_updates_switched_off()
    {
        using var service = new ServiceUnderTest(services => SignedTestGame.Use(services, _game));
        var server = await AddServerAsync(service);

        var listed = Assert.Single(await service.CallAsync<IReadOnlyList<ServerListItem>>(PipeOperation.ListServers));
        Assert.Equal(server.Id, listed.ProfileId);
        // The profile's package id is the signed test game's.
        Assert.Equal("test-game", (await service.CallAsync<ServerProfile>(PipeOperation.GetServerProfile, new ServerIdPayload(server.Id))).Package.PackageId);

        var renamed = await service.CallAsync<RenameServerResult>(PipeOperation.RenameServer, new RenameServerPayload(server.Id, "Main"));
        // The display name joins the game's name and the new name.
        Assert.Equal("Test Game · Main", renamed.DisplayName);
        Assert.Equal("Test Game · Main", (await service.CallAsync<ServerProfile>(PipeOperation.GetServerProfile, new ServerIdPayload(server.Id))).DisplayName);

        // Reorder accepts a list holding each current profile exactly once and returns it.
        Assert.Equal([server.Id], (await service.CallAsync<ReorderServersResult>(PipeOperation.ReorderServers, new ReorderServersPayload([server.Id]))).ProfileIds);
        // The extra unknown id means the list no longer matches the current profiles, so it is
        // refused.
        var partial = await service.SendAsync(PipeOperation.ReorderServers, new ReorderServersPayload([server.Id, Guid.NewGuid()]));
        Assert.Equal("Server order must contain every current profile ID exactly once.", partial.Error!.Message);

        // Once updates are switched off, GetGameUpdateSwitches lists the server in Off.
        await service.CallAsync<GameUpdateSwitchesResult>(PipeOperation.SetGameUpdateSwitch, new SetGameUpdateSwitchPayload(server.Id, false));
        Assert.Equal([server.Id], (await service.CallAsync<GameUpdateSwitchesResult>(PipeOperation.GetGameUpdateSwitches)).Off);
    }

    [Fact]
    public async Task A_server_whose_game_is_not_installed_is_refused_a_start_and_reports_its_install_state()
    {
        using var service = new ServiceUnderTest(services => SignedTestGame.Use(services, _game));
        var server = await AddServerAsync(service);

        var installation = await service.CallAsync<GamePackageInstallationResult>(PipeOperation.GetGamePackageInstallation, new ServerIdPayload(server.Id));
        Assert.Equal(GamePackageInstallationState.NotInstalled, installation.Status.State);
        // The install path is relative, under the SteamCMD common folder in the runtime directory.
        Assert.Equal("Runtime/SteamCMD/steamapps/common/TestGame", installation.Status.InstallationRelativePath);
        // The reported not-installed status is saved to GamePackageInstallationStatusStore before
        // the start is tried.
        await service.Services.GetRequiredService<GamePackageInstallationStatusStore>().SaveAsync(installation.Status);

        var start = await service.SendAsync(PipeOperation.StartServer, new StartServerPayload(server.Id));

        // The start is refused with an error, and the server stays stopped.
        Assert.Equal("Install and validate this package successfully before starting the server.", start.Error!.Message);
        var status = await service.CallAsync<ServerStatus>(PipeOperation.GetServerStatus, new ServerIdPayload(server.Id));
        Assert.Equal(ServerState.Stopped, status.State);
    }

    [Fact]
    public async Task A_server_is_removed_only_with_the_typed_word_and_then_no_longer_listed()
    {
        using var service = new ServiceUnderTest(services => SignedTestGame.Use(services, _game));
        var server = await AddServerAsync(service);

        // Lowercase remove is refused; the confirmation must be REMOVE exactly.
        var refused = await service.SendAsync(PipeOperation.RemoveGame, new RemoveGamePayload(server.Id, "remove"));
        Assert.Equal("Type the exact uppercase word REMOVE to remove this game. (Parameter 'confirmation')", refused.Error!.Message);
        Assert.Single(await service.CallAsync<IReadOnlyList<ServerListItem>>(PipeOperation.ListServers));

        await service.CallAsync<RemoveGameResult>(PipeOperation.RemoveGame, new RemoveGamePayload(server.Id, "REMOVE"));

        Assert.Empty(await service.CallAsync<IReadOnlyList<ServerListItem>>(PipeOperation.ListServers));
        // Removing the game also deletes the profile file.
        Assert.False(File.Exists(service.Paths.GetProfilePath(server.Id)));
    }

    [Fact]
    public async Task A_server_of_an_older_setup_is_refused_as_blocked_and_removed_through_its_own_operation()
    {
        using var service = new ServiceUnderTest();
        // A profile made by CoreKeeperProfileFactory is saved straight to the store instead of
        // being added through a game.
        var old = CoreKeeperProfileFactory.Create("Core Keeper", "Cavern", 8, 27015, "secret", Guid.NewGuid(), false);
        await service.Services.GetRequiredService<ServerProfileStore>().SaveAsync(old);

        var read = await service.SendAsync(PipeOperation.GetServerProfile, new ServerIdPayload(old.Id));
        // Reading it is refused with the blocked-setup message.
        Assert.StartsWith("Peldedex can no longer run this server's older setup.", read.Error!.Message);

        // RemoveBlockedServer takes the same REMOVE confirmation and returns the removed server's
        // display name.
        var removed = await service.CallAsync<RemoveBlockedServerResult>(PipeOperation.RemoveBlockedServer, new RemoveBlockedServerPayload(old.Id, "REMOVE"));

        Assert.Equal("Core Keeper", removed.DisplayName);
        Assert.False(File.Exists(service.Paths.GetProfilePath(old.Id)));
    }
}
