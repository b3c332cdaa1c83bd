using Peldedex.Core.Ipc;
using Peldedex.Core.Mods;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>
/// Mods through the composed Service: the stage, apply and rollback requests are sent as the
/// Desktop sends them, across the pipe's wire rules, and reach the mod coordinator, which answers
/// for a server it does not hold. A staged and applied mod on a server is ServerModsApplyJobTests.
/// </summary>
public sealed class ServerModsJobTests
{
    [Fact]
    public async Task Mod_changes_as_the_desktop_sends_them_cross_the_pipe_and_reach_the_server_mods()
    {
        using var service = new ServiceUnderTest();
        var id = Guid.NewGuid();
        StageServerModChangePayload[] changes =
        [
            new(id, ServerModStageAction.Add, "AANobbMI"),
            new(id, ServerModStageAction.InstallPack, "fabulously-optimized"),
            new(id, ServerModStageAction.Disable, "AANobbMI"),
            new(id, ServerModStageAction.Move, "AANobbMI", Index: 0),
            new(id, ServerModStageAction.Remove, "AANobbMI"),
            new(id, ServerModStageAction.AddWorkshop, null!, Reference: "2503622437"),
            new(id, ServerModStageAction.ChooseConfig, null!, Reference: "config/sodium-options.json", Choice: ModConfigChoice.KeepMine),
            new(id, ServerModStageAction.Discard, null!),
        ];

        foreach (var change in changes)
        {
            var received = await AcrossTheWireAsync(PipeRequest.Create(PipeOperation.StageServerModChange, change));
            var answer = await service.SendAsync(PipeOperation.StageServerModChange, received.GetRequiredPayload<StageServerModChangePayload>());
            Assert.Equal("The requested server profile was not found.", answer.Error?.Message);
        }
        var apply = await service.SendAsync(PipeOperation.ApplyServerMods, new ApplyServerModsPayload(id, ModApplyTiming.Now, 1));
        Assert.Equal("The requested server profile was not found.", apply.Error?.Message);
        Assert.False(Directory.Exists(Path.Combine(service.Paths.DataDirectory, "Servers", id.ToString("D"))));
        await Assert.ThrowsAsync<InvalidDataException>(() => AcrossTheWireAsync(
            PipeRequest.Create(PipeOperation.StageServerModChange, new StageServerModChangePayload(id, ServerModStageAction.Add, null!))));
    }

    /// <summary>The request written and read back by the pipe's wire protocol, which checks its rules both ways.</summary>
    private static async Task<PipeRequest> AcrossTheWireAsync(PipeRequest request)
    {
        using var wire = new MemoryStream();
        await PipeJsonProtocol.WriteRequestAsync(wire, request);
        wire.Position = 0;
        return await PipeJsonProtocol.ReadRequestAsync(wire);
    }
}
