using Peldedex.Core.Ipc;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>
/// World rollback. Rolling back stops the server and swaps the save folder under the Windows
/// process checks, so RollBackWorld is checked by reading only (WorldRollbackTests covers its order).
/// </summary>
public sealed class WorldRollbackJobTests
{
    [Fact]
    public async Task RollbackTurnedOffThroughTheServiceShowsInTheServersRollbackStatus()
    {
        var game = new SignedTestGame();
        using var service = new ServiceUnderTest(services => SignedTestGame.Use(services, game));
        await game.ActivateAsync(service.Services);
        var profile = await SignedTestGame.AddServerAsync(service.Services);

        var before = await service.CallAsync<WorldRollbackStatusResult>(PipeOperation.GetWorldRollback, new ServerIdPayload(profile.Id));
        await service.CallAsync<WorldRollbackStatusResult>(PipeOperation.SaveWorldRollbackSettings, new WorldRollbackSettingsPayload(profile.Id, false));
        var after = await service.CallAsync<WorldRollbackStatusResult>(PipeOperation.GetWorldRollback, new ServerIdPayload(profile.Id));

        Assert.True(before.Supported);
        Assert.True(before.Enabled);
        Assert.False(after.Enabled);
        Assert.Empty(after.Points);
    }
}
