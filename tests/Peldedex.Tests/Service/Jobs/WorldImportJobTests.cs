using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>
/// World import. Discovery, preview and import of a portable save first make sure no game
/// process writes the save folder (SignedSaveWriterGuard asks the Windows kernel), so a full import
/// is checked by reading only; the refusal that comes before that step runs here.
/// </summary>
public sealed class WorldImportJobTests
{
    [Fact]
    public async Task AWorldImportWhileTheServersPackageInstallsIsRefusedAndLeavesItsSaveFolderAlone()
    {
        var game = new SignedTestGame();
        using var service = new ServiceUnderTest(services => SignedTestGame.Use(services, game));
        await game.ActivateAsync(service.Services);
        var profile = await SignedTestGame.AddServerAsync(service.Services);
        var source = Directory.CreateDirectory(Path.Combine(service.Home, "old-server")).FullName;
        File.WriteAllText(Path.Combine(source, "world.dat"), "old world");
        await new GamePackageInstallationStatusStore(service.Paths).SaveAsync(new GamePackageInstallationStatus
        {
            ProfileId = profile.Id, PackageId = SignedTestGame.PackageId, State = GamePackageInstallationState.Installing,
            InstallationRelativePath = "Games/test-game", Message = "Installing", UpdatedAtUtc = DateTimeOffset.UtcNow
        });

        var discover = await service.SendAsync(PipeOperation.DiscoverWorldSources, new DiscoverWorldSourcesPayload(profile.Id, source));
        var import = await service.SendAsync(PipeOperation.ImportWorlds, new ImportWorldsPayload(profile.Id, source));

        const string refusal = "Wait for the SteamCMD package installation to finish before accessing managed save data.";
        Assert.Equal(refusal, discover.Error?.Message);
        Assert.Equal(refusal, import.Error?.Message);
        Assert.False(Directory.Exists(service.Paths.ResolveRootRelative(SignedTestGame.SaveRoot.Replace("{profile-id}", profile.Id.ToString("D")))));
    }
}
