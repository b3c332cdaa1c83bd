using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Ipc;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>
/// Offsite backups. The local-folder place must be a Windows path on another drive than Peldedex,
/// which no folder made here is, and S3/B2 want https hosts; so the passes that copy and the restore
/// from an offsite copy are checked by reading only, and the settings, status, listing and finding run here.
/// </summary>
public sealed class OffsiteBackupJobTests
{
    [Fact]
    public async Task AFolderOnPeldedexsDriveIsRefusedAndNoPlaceMeansNothingToListOrFind()
    {
        using var service = new ServiceUnderTest();
        var folder = Directory.CreateDirectory(Path.Combine(service.Home, "copies")).FullName;

        var refused = await service.SendAsync(PipeOperation.SaveOffsiteBackupSettings,
            new OffsiteBackupSettingsPayload(false, null, null, null, null, false, true, folder, 3));
        var status = await service.CallAsync<OffsiteBackupStatus>(PipeOperation.RunOffsiteBackupsNow);
        var listed = await service.CallAsync<OffsiteBackupCatalogResult>(PipeOperation.ListOffsiteBackups, new ServerIdPayload(Guid.NewGuid()));
        var found = await service.CallAsync<OffsiteServersResult>(PipeOperation.FindOffsiteServers);
        var create = await service.SendAsync(PipeOperation.CreateServerFromOffsite, new CreateServerFromOffsitePayload(Guid.NewGuid(), "backup.zip"));

        Assert.Contains("another drive", refused.Error?.Message);
        Assert.False(status.Configuration.DriveEnabled);
        Assert.Empty(listed.Backups);
        Assert.Empty(found.Servers);
        Assert.Equal("That server was not found in the offsite copies.", create.Error?.Message);
    }
}
