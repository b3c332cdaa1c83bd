using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Peldedex.Core.Ipc;
using Peldedex.Core.Mods;
using Peldedex.Service.Mods;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>
/// Mods on a server of a package that takes Modrinth mods, with Modrinth served on 127.0.0.1.
/// Applying backs up the world before it places the files, and that backup first asks the Windows
/// kernel whether a game process writes the save folder, which fails here: the test checks the
/// staging, the download and the recorded change; placing the files in the server folder is
/// checked by reading only (ServerModsTests covers it on the coordinator).
/// </summary>
public sealed class ServerModsApplyJobTests
{
    [Fact]
    public async Task AModStagedAndAppliedThroughTheServiceIsFetchedFromModrinthAndStopsAtTheWorldBackup()
    {
        using var modrinth = new ServerModsTests.ModrinthStandIn();
        var jar = Encoding.UTF8.GetBytes("sodium mod bytes");
        modrinth.Add("AANobbMI", "sodium", ModSideRequirement.Optional, jar);
        var game = new SignedTestGame { Mods = JsonNode.Parse("""
            { "ContentRelativePath": "Data/Servers/{profile-id}/server/mods", "FileExtension": ".jar", "ConfigRelativePaths": [],
              "LoaderDisplayName": "Fabric", "Deployment": "Folder", "StartupTimeoutSeconds": 60, "PlayerDownloads": "ClientPack",
              "Source": { "Provider": "Modrinth", "GameVersion": "1.21.1", "Loader": "fabric", "LoaderVersion": "0.16.5" } }
            """) };
        using var service = new ServiceUnderTest(services =>
        {
            SignedTestGame.Use(services, game);
            services.AddSingleton<IModrinthApi>(new ModrinthApiClient(new HttpClient { BaseAddress = modrinth.BaseAddress }, "Peldedex/test"));
        });
        await game.ActivateAsync(service.Services);
        var profile = await SignedTestGame.AddServerAsync(service.Services);
        Directory.CreateDirectory(service.Paths.ResolveRootRelative($"Data/Servers/{profile.Id:D}/server"));

        var staged = await service.CallAsync<ServerModsResult>(PipeOperation.StageServerModChange,
            new StageServerModChangePayload(profile.Id, ServerModStageAction.Add, "AANobbMI"));
        await service.CallAsync<ServerModsResult>(PipeOperation.ApplyServerMods,
            new ApplyServerModsPayload(profile.Id, ModApplyTiming.Now, staged.Generation));
        await service.Services.GetRequiredService<ServerModCoordinator>().WaitForIdleAsync(profile.Id);
        var after = await service.CallAsync<ServerModsResult>(PipeOperation.GetServerMods, new ServerIdPayload(profile.Id));

        Assert.Equal("sodium.jar", Assert.Single(staged.Staged).FileName);
        var cached = new ModContentStore(Path.Combine(service.Paths.DataDirectory, "ModCache")).GetPath(Convert.ToHexStringLower(SHA512.HashData(jar)));
        Assert.Equal(jar, File.ReadAllBytes(cached));
        var change = Assert.Single(after.History);
        Assert.Equal(["Added sodium 1.0.0"], change.Changes);
    }
}
