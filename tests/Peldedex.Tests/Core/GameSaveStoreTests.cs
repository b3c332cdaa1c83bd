/*
 * Exercises the save backup stores inside a temporary home folder. WriteWorld lays out a WindRose
 * save tree with one WorldDescription.json per world, holding islandId and WorldName, under
 * Account/RocksDB_v2/1.0/Worlds/<id>. The tests cover a WindRose restore that selects a world, an
 * import whose failed selection rolls back, Valheim and Icarus file choice with refusal of an
 * empty folder, and retention that spares the backup just restored.
 */
using Peldedex.Core.Backup;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;

namespace Peldedex.Tests.Core;

public sealed class GameSaveStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own directory.
    /// Dispose removes that directory with everything below it.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("peldedex-gamesaves-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    /// <summary>
    /// With three dollar signs, interpolations need triple braces, so the JSON's own single and
    /// double braces stay literal.
    /// </summary>
    private static void WriteWorld(string saveProfiles, string id, string name) =>
        WriteFile(Path.Combine(saveProfiles, "Account", "RocksDB_v2", "1.0", "Worlds", id, "WorldDescription.json"),
            $$$"""{"WorldDescription":{"islandId":"{{{id}}}","WorldName":"{{{name}}}"}}""");

    private static void WriteFile(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public void AWindRoseRestoreBringsBackTheTreeAndSelectsTheChosenWorld()
    {
        var paths = PeldedexPaths.Discover(_home, _home);
        var profile = Guid.NewGuid();
        var saveProfiles = Path.Combine(_home, "R5", "Saved", "SaveProfiles");
        WriteWorld(saveProfiles, "ISLAND-A", "Alpha");
        WriteWorld(saveProfiles, "ISLAND-B", "Beta");
        // Trash/old.bin lies outside Account and is expected to be left out. That is why FileCount
        // is 2: one WorldDescription.json for each of the two worlds.
        WriteFile(Path.Combine(saveProfiles, "Trash", "old.bin"), "never copied");
        var store = new WindRoseSaveBackupStore(paths);
        var backup = store.Create(profile, saveProfiles, ServerBackupKind.Manual, CancellationToken.None).Backup;
        Assert.Equal(2, backup.FileCount);
        // Deleting Account and adding ISLAND-C makes the live tree differ from the backup, so the
        // restore's effect can be seen.
        Directory.Delete(Path.Combine(saveProfiles, "Account"), recursive: true);
        WriteWorld(saveProfiles, "ISLAND-C", "Gamma");

        string? selected = null;
        // The world is asked for as "island-b" in lower case, but the selection callback must
        // receive "ISLAND-B". The id is therefore matched without regard to case and reported as
        // stored.
        var restored = store.Restore(profile, backup.BackupId, saveProfiles, () => { }, "island-b", id => selected = id, CancellationToken.None);

        // After the restore, ISLAND-A is back and ISLAND-C is gone. The catalog must also hold a
        // PreRestoreSafety backup under the SafetyBackupId the restore returned.
        Assert.Equal("ISLAND-B", selected);
        Assert.Equal(("ISLAND-B", "Beta"), (restored.SelectedWorldId, restored.SelectedWorldName));
        Assert.True(Directory.Exists(Path.Combine(saveProfiles, "Account", "RocksDB_v2", "1.0", "Worlds", "ISLAND-A")));
        Assert.False(Directory.Exists(Path.Combine(saveProfiles, "Account", "RocksDB_v2", "1.0", "Worlds", "ISLAND-C")));
        Assert.Contains(store.GetCatalog(profile, saveProfiles).Backups, item => item.BackupId == restored.SafetyBackupId && item.Kind == ServerBackupKind.PreRestoreSafety);
    }

    [Fact]
    public void AWindRoseImportWhoseWorldSelectionFailsPutsTheOriginalTreeBack()
    {
        var paths = PeldedexPaths.Discover(_home, _home);
        var saveProfiles = Path.Combine(_home, "live", "SaveProfiles");
        var source = Path.Combine(_home, "copy", "SaveProfiles");
        WriteWorld(saveProfiles, "ISLAND-A", "Alpha");
        WriteWorld(source, "ISLAND-B", "Beta");
        var store = new WindRoseSaveBackupStore(paths);
        var reselected = new List<string>();

        // The selection callback throws for the imported world ISLAND-B. The store is expected to
        // put the original tree back, select ISLAND-A again, and then rethrow the IOException. No
        // incomplete transaction may be left behind.
        Assert.Throws<IOException>(() => store.ImportDirectory(Guid.NewGuid(), source, saveProfiles, () => { },
            id => { reselected.Add(id); if (id == "ISLAND-B") throw new IOException("selection failed"); }, CancellationToken.None));

        Assert.Equal(["ISLAND-B", "ISLAND-A"], reselected);
        Assert.True(Directory.Exists(Path.Combine(saveProfiles, "Account", "RocksDB_v2", "1.0", "Worlds", "ISLAND-A")));
        Assert.False(Directory.Exists(Path.Combine(saveProfiles, "Account", "RocksDB_v2", "1.0", "Worlds", "ISLAND-B")));
        Assert.False(store.HasIncompleteTransactions(saveProfiles));
    }

    [Fact]
    public void ValheimAndIcarusBackUpOnlyTheirWorldFilesAndRefuseAnEmptyFolder()
    {
        var paths = PeldedexPaths.Discover(_home, _home);
        var profile = Guid.NewGuid();
        var worlds = Path.Combine(_home, "worlds_local");
        WriteFile(Path.Combine(worlds, "Dedicated.fwl"), "meta");
        WriteFile(Path.Combine(worlds, "Dedicated.db"), "data");
        WriteFile(Path.Combine(worlds, "notes.txt"), "not a save");
        var prospects = Path.Combine(_home, "Prospects");
        Directory.CreateDirectory(prospects);

        // Only Dedicated.fwl and Dedicated.db count for Valheim, so notes.txt is skipped and the
        // count is 2. Icarus given an empty Prospects folder must throw an InvalidDataException
        // that EmptySaveData.Is recognises.
        Assert.Equal(2, new ValheimSaveBackupStore(paths).Create(profile, worlds, ServerBackupKind.Manual, CancellationToken.None).Backup.FileCount);
        var refused = Assert.Throws<InvalidDataException>(() => new IcarusSaveBackupStore(paths).Create(profile, prospects, ServerBackupKind.Manual, CancellationToken.None));
        Assert.True(EmptySaveData.Is(refused));
    }

    [Fact]
    public void RetentionKeepsTheBackupJustRestored()
    {
        var paths = PeldedexPaths.Discover(_home, _home);
        var profile = Guid.NewGuid();
        var worlds = Path.Combine(_home, "worlds_local");
        WriteFile(Path.Combine(worlds, "Dedicated.fwl"), "meta");
        var store = new ValheimSaveBackupStore(paths);
        // Eleven backups of one world are created.
        var ids = Enumerable.Range(0, 11).Select(_ => store.Create(profile, worlds, ServerBackupKind.Manual, CancellationToken.None).Backup.BackupId).ToArray();
        // Backup files sit in the catalog's root-relative PortableDirectory and are named by
        // backup id. The loop stamps them one hour apart so that ids[0] is the oldest and ids[1]
        // the next oldest.
        var directory = paths.ResolveRootRelative(store.GetCatalog(profile).PortableDirectory);
        for (var i = 0; i < ids.Length; i++)
            File.SetLastWriteTimeUtc(Path.Combine(directory, ids[i]), new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddHours(i));

        // Exactly one backup is pruned. ids[0] is the oldest but is protected as the restored one,
        // so ids[1] goes instead.
        Assert.Equal(1, BackupCatalogRetention.Prune(paths, store.GetCatalog(profile), ids[^1], restoredBackupId: ids[0]));

        var kept = store.GetCatalog(profile).Backups.Select(item => item.BackupId).ToHashSet();
        Assert.Contains(ids[0], kept);
        Assert.DoesNotContain(ids[1], kept);
    }
}
