using Peldedex.Core.Backup;
using Peldedex.Core.Ipc;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>
/// Local backups. Taking, restoring and exporting a backup check that no game process writes the
/// save folder first (Windows process queries), so they are checked by reading only; the catalog and
/// the download run here.
/// </summary>
public sealed class LocalBackupJobTests
{
    [Fact]
    public async Task ABackupOfTheServersWorldIsListedAndPreparedForDownload()
    {
        var game = new SignedTestGame();
        using var service = new ServiceUnderTest(services => SignedTestGame.Use(services, game));
        await game.ActivateAsync(service.Services);
        var profile = await SignedTestGame.AddServerAsync(service.Services);
        var save = service.Paths.ResolveRootRelative(SignedTestGame.SaveRoot.Replace("{profile-id}", profile.Id.ToString("D")));
        Directory.CreateDirectory(save);
        File.WriteAllText(Path.Combine(save, "world.dat"), "first");
        var taken = await SignedTestGame.TakeBackupAsync(service.Services, profile.Id);

        var catalog = await service.CallAsync<ServerBackupCatalogResult>(PipeOperation.GetServerBackups, new ServerIdPayload(profile.Id));
        var download = await service.CallAsync<PrepareBackupDownloadResult>(
            PipeOperation.PrepareBackupDownload, new PrepareBackupDownloadPayload(profile.Id, taken));

        Assert.Equal(taken, Assert.Single(catalog.Backups).BackupId);
        Assert.EndsWith(".zip", download.Download.FileName);
        Assert.StartsWith("Data/Backups/", download.Download.PortableRelativePath);
    }
}
