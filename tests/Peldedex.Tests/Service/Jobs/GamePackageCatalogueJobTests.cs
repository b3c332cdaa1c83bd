using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>The game package catalogue: the signed repository stands in at the configured catalogue address.</summary>
public sealed class GamePackageCatalogueJobTests
{
    [Fact]
    public async Task A_refresh_activates_the_signed_catalogue_and_a_failed_one_keeps_it()
    {
        var repository = new SignedRepositoryStandIn();
        repository.Publish(sequence: 1);
        using var service = new ServiceUnderTest(repository.Replace);

        var refreshed = await service.CallAsync<GamePackageCatalogResult>(PipeOperation.RefreshGamePackages);

        Assert.Equal(OfficialEndpointOptions.DefaultGameAdapterCatalogV2Uri, repository.Asked[0]);
        Assert.True(refreshed.IsVerified);
        Assert.Equal(1, refreshed.Sequence);
        Assert.Equal(GamePackageRepositoryCheckState.UpToDate, refreshed.RepositoryCheckState);

        repository.Withdraw();
        var failed = await service.CallAsync<GamePackageCatalogResult>(PipeOperation.RefreshGamePackages);
        Assert.Equal(GamePackageRepositoryCheckState.Failed, failed.RepositoryCheckState);
        Assert.Equal(1, failed.Sequence);

        // Nothing checked is pending, so no update can be applied.
        var apply = await service.SendAsync(PipeOperation.ApplyGamePackageCatalogUpdate, new ApplyGamePackageCatalogUpdatePayload(new string('a', 64)));
        Assert.Contains("no longer available", apply.Error!.Message);
        // A server that is gone is named before the repository is asked.
        var update = await service.SendAsync(PipeOperation.UpdateServerAdapterPackage, new ServerIdPayload(Guid.NewGuid()));
        Assert.Equal("The server profile no longer exists.", update.Error!.Message);
    }
}
