/*
 * Covers offsite backups. OffsiteTargetFactory refuses a local-drive target whose folder it cannot
 * use or that is not configured. OffsiteBackupCoordinator.SelectExpired picks which remote copies
 * to delete. Each test instance gets its own home in the temp folder, removed on dispose.
 */
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Service.Backups;

namespace Peldedex.Tests.Service;

public class OffsiteBackupTests : IDisposable
{
    private readonly string _home = Path.Combine(Path.GetTempPath(), "peldedex-offsite-" + Guid.NewGuid().ToString("N"));
    private readonly PeldedexPaths _paths;

    public OffsiteBackupTests()
    {
        _paths = PeldedexPaths.Discover(AppContext.BaseDirectory, _home);
        _paths.EnsureDirectories();
    }

    public void Dispose() => Directory.Delete(_home, recursive: true);

    // The code's own rules want the backup folder as a Windows path ('/' is refused) on another
    // drive from Peldedex; a folder made here is a '/' path on the one root Peldedex is on, so the
    // factory refuses it and no local-folder round trip can run on Linux.
    [Fact]
    public async Task FolderTargetOnPeldedexDriveIsRefused()
    {
        // The folder is made beside _home rather than inside it, so it is removed in finally,
        // since Dispose deletes only _home.
        var folder = Directory.CreateDirectory(Path.Combine(_home, "..", Path.GetFileName(_home) + "-copies")).FullName;
        try
        {
            var factory = new OffsiteTargetFactory(_paths, new OffsiteBackupSecretStore(_paths, null!));
            var configuration = new OffsiteBackupConfiguration { DriveEnabled = true, DriveFolder = folder };

            await Assert.ThrowsAsync<InvalidDataException>(
                () => factory.CreateAsync(OffsiteTargetKind.LocalDrive, configuration, CancellationToken.None));
            // A default configuration makes the factory report the target as not configured,
            // rather than as invalid data.
            await Assert.ThrowsAsync<OffsiteNotConfiguredException>(
                () => factory.CreateAsync(OffsiteTargetKind.LocalDrive, new OffsiteBackupConfiguration(), CancellationToken.None));
        }
        finally
        {
            Directory.Delete(folder);
        }
    }

    [Fact]
    public void RetentionExpiresOldestPastCountButKeepsTheOnlyBackup()
    {
        var now = DateTimeOffset.UtcNow;
        // Copies differ only in id and age.
        OffsiteObject Copy(string id, int hoursAgo) => new(
            OffsiteTargetKind.LocalDrive, Guid.Empty, id, ServerBackupKind.Manual, now.AddHours(-hoursAgo), 1, "", 1, id, id);
        ServerBackupCatalogResult Catalog(params string[] ids) => new(
            Guid.Empty, "Backups", ids.Select(id => new ServerBackupItem(id, ServerBackupKind.Manual, now, 1, 1, 1)).ToArray());
        OffsiteObject[] remote = [Copy("a", 1), Copy("b", 2), Copy("c", 3), Copy("d", 4), Copy("e", 5)];

        // The copies a to e are 1 to 5 hours old. With count 3 and a and b in the catalog, d and e
        // expire. With count 0, everything but the newest copy, a, expires. With count 3 and only
        // e in the catalog, just d expires, so e survives past the count.
        Assert.Equal(["d", "e"], OffsiteBackupCoordinator.SelectExpired(remote, Catalog("a", "b"), 3).Select(c => c.BackupId));
        Assert.Equal(["b", "c", "d", "e"], OffsiteBackupCoordinator.SelectExpired(remote, Catalog("a", "b"), 0).Select(c => c.BackupId));
        Assert.Equal(["d"], OffsiteBackupCoordinator.SelectExpired(remote, Catalog("e"), 3).Select(c => c.BackupId));
    }
}
