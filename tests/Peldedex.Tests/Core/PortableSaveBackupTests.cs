/*
 * Tests the portable-directory save backup store, using a temporary home as both discovery roots.
 * Store builds a store with a single save root, the per-profile Saves folder, and only .sav files
 * included. Create snapshots that folder, and Restore swaps the snapshot back after first
 * recording a safety backup. BackupCatalogRetention.Prune trims the catalog. Each test lays out
 * save files, calls the store, then checks the files on disk and the catalog.
 */
using Peldedex.Core.Backup;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;

namespace Peldedex.Tests.Core;

public sealed class PortableSaveBackupTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh temporary folder, and Dispose deletes it together with
    /// everything the store wrote there.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("peldedex-backup-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    /// <summary>
    /// The {profile-id} token in RelativePath is filled in per profile. The tests resolve the same
    /// path with the D-format Guid so they write files exactly where the store looks.
    /// </summary>
    private PortableDirectorySaveBackupStore Store(PeldedexPaths paths) => new(paths, "test-game", new GameAdapterSaveDefinition
    {
        SupportsBackup = true,
        SupportsRestore = true,
        RequiresStoppedServer = true,
        RestoreKind = GameAdapterSaveRestoreKind.AtomicDirectorySwap,
        Roots = [new() { Id = "worlds", DisplayName = "Worlds", Provider = GameAdapterSaveProviderKind.PortableDirectory,
            RelativePath = "Data/Servers/{profile-id}/Saves", IncludeGlobs = ["**/*.sav"], ExcludeGlobs = [] }],
    });

    [Fact]
    public void ARestoreBringsBackTheBackedUpWorldAndKeepsASafetyCopy()
    {
        var paths = PeldedexPaths.Discover(_home, _home);
        var profile = Guid.NewGuid();
        var saves = paths.ResolveRootRelative($"Data/Servers/{profile:D}/Saves");
        Directory.CreateDirectory(Path.Combine(saves, "main"));
        File.WriteAllText(Path.Combine(saves, "main", "world.sav"), "first");
        var store = Store(paths);
        var backup = store.Create(profile, ServerBackupKind.Manual, CancellationToken.None).Backup;
        // One file is changed and another added after the backup, so the restore has to both
        // revert content and remove a file.
        File.WriteAllText(Path.Combine(saves, "main", "world.sav"), "second");
        File.WriteAllText(Path.Combine(saves, "main", "new.sav"), "later");

        // After this call new.sav is gone as well as world.sav reverted, showing the whole
        // directory is replaced rather than the backed-up files being copied over it.
        var restored = store.Restore(profile, backup.BackupId, () => { }, CancellationToken.None);

        Assert.Equal("first", File.ReadAllText(Path.Combine(saves, "main", "world.sav")));
        Assert.False(File.Exists(Path.Combine(saves, "main", "new.sav")));
        // Restore first backs up the current saves as a PreRestoreSafety entry and reports that
        // entry's id.
        Assert.Contains(store.GetCatalog(profile).Backups, item => item.BackupId == restored.SafetyBackupId && item.Kind == ServerBackupKind.PreRestoreSafety);
        Assert.False(store.HasIncompleteTransactions(profile));
    }

    [Fact]
    public void RetentionKeepsTheTenNewestAndTheOneJustMade()
    {
        var paths = PeldedexPaths.Discover(_home, _home);
        var profile = Guid.NewGuid();
        var saves = paths.ResolveRootRelative($"Data/Servers/{profile:D}/Saves");
        Directory.CreateDirectory(saves);
        File.WriteAllText(Path.Combine(saves, "world.sav"), "w");
        var store = Store(paths);
        // Twelve manual backups of the same one-file world.
        var ids = Enumerable.Range(0, 12).Select(_ => store.Create(profile, ServerBackupKind.Manual, CancellationToken.None).Backup.BackupId).ToArray();
        var directory = paths.ResolveRootRelative(store.GetCatalog(profile).PortableDirectory);
        // The oldest archive is the one just made: it stays, and the next two oldest go.
        for (var i = 0; i < ids.Length; i++)
            File.SetLastWriteTimeUtc(Path.Combine(directory, ids[i]), new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddHours(i));

        // By write time ids[0] is the oldest, yet it is passed as newestBackupId and is kept. Of
        // the other eleven, the nine newest stay and ids[1] and ids[2] are removed. That leaves 10
        // in the catalog and gives a pruned count of 2.
        Assert.Equal(2, BackupCatalogRetention.Prune(paths, store.GetCatalog(profile), newestBackupId: ids[0]));

        var kept = store.GetCatalog(profile).Backups.Select(item => item.BackupId).ToHashSet();
        Assert.Contains(ids[0], kept);
        Assert.DoesNotContain(ids[1], kept);
        Assert.DoesNotContain(ids[2], kept);
        Assert.Equal(10, kept.Count);
    }
}
