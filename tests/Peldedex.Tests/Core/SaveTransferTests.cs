/*
 * Tests moving game saves between a client and a server. ClientWorldFinder locates worlds under a
 * fake user-folder tree. SaveTransferEngine pulls a world into a zip with a manifest, plans a push
 * to a target, and pushes it back, moving any same-named world aside first, while
 * ServerWorldTransfer repackages a pulled zip for server import. Each test works under a unique
 * temp root that Dispose removes, and the engine is told no game process is running. The last test
 * alters a file inside an archive to show that SaveTransferArchive checks contents before
 * extracting anything.
 */
using System.IO.Compression;
using Peldedex.Core.Packages;
using Peldedex.Core.SaveTransfer;

namespace Peldedex.Tests.Core;

public sealed class SaveTransferTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "peldedex-transfer-test-" + Guid.NewGuid().ToString("N"));
    private readonly ClientUserFolders _folders;

    public SaveTransferTests()
    {
        // The four folders passed are the root, local app data, roaming app data and documents,
        // all under _root.
        _folders = new ClientUserFolders(
            _root,
            Path.Combine(_root, "AppData", "Local"),
            Path.Combine(_root, "AppData", "Roaming"),
            Path.Combine(_root, "Documents"));
        // Only LocalAppData is created up front; each test creates the other folders it needs.
        Directory.CreateDirectory(_folders.LocalAppData);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task BuiltInGameWorldIsFoundCopiedOutAndPutBackAndMadeIntoAServerImport()
    {
        var game = ClientTransferCatalog.Find("core-keeper")!;
        // The folder in the path named by a 17-digit number is what FindWorlds reports as
        // world.Folder.SteamId64.
        var worlds = Path.Combine(_folders.LocalLow, "Pugstorm", "Core Keeper", "Steam", "76561197960265729", "worlds");
        Directory.CreateDirectory(worlds);
        // A world here is a single file, and its reported name is "0", the part before
        // .world.gzip.
        var original = Path.Combine(worlds, "0.world.gzip");
        await File.WriteAllBytesAsync(original, [1, 2, 3, 4]);
        var engine = new SaveTransferEngine(_folders, isProcessRunning: _ => false);

        var world = Assert.Single(ClientWorldFinder.FindWorlds(game, _folders, steam: null));
        Assert.Equal("0", world.Name);
        Assert.Equal(76561197960265729UL, world.Folder.SteamId64);

        var zip = Path.Combine(_root, "out.zip");
        // The manifest lists file paths relative to the worlds folder, so the one entry is just
        // the file name.
        var manifest = await engine.PullAsync(game, world, zip, steam: null, toolVersion: "test");
        Assert.Equal("0.world.gzip", Assert.Single(manifest.Files).Path);

        // Deleting the original means the push writes into an empty folder: nothing is moved
        // aside, and only the restored file is present afterwards.
        File.Delete(original);
        // Push targets are filtered by the manifest's world variant, and exactly one matches here.
        var target = Assert.Single(engine.PushTargets(game, steam: null, manifest.WorldVariant));
        var plan = engine.PlanPush(game, zip, target, steam: null);
        var result = await engine.PushAsync(plan);
        Assert.Equal("0", result.WorldName);
        Assert.Null(result.MovedAsideFolder);
        Assert.Equal([1, 2, 3, 4], await File.ReadAllBytesAsync(original));
        Assert.Single(Directory.GetFileSystemEntries(worlds));

        var importZip = Path.Combine(_root, "import.zip");
        // The import zip places the world under a worlds/ folder rather than at the archive root.
        await ServerWorldTransfer.MakeImportZipAsync(game, zip, importZip);
        using var import = ZipFile.OpenRead(importZip);
        Assert.Equal("worlds/0.world.gzip", Assert.Single(import.Entries).FullName);
    }

    [Fact]
    public async Task PuttingAWorldInMovesTheSameNamedWorldAsideAndRefusesAnotherGamesZip()
    {
        // A declared game whose worlds are folders under TestGame/Saves in local app data, each
        // recognized by a level.dat marker. NotAWorld has no marker, so it is not found.
        var game = new ClientTransferDeclaration("test-game", "Test Game", new GameAdapterClientTransferDefinition
        {
            ClientProcessNames = ["TestGame.exe"],
            Locations = [new GameAdapterClientSaveLocation { Base = GameAdapterClientSaveBase.LocalAppData, RelativePath = "TestGame/Saves" }],
            World = new GameAdapterClientWorldDefinition { Shape = GameAdapterClientWorldShape.Folder, MarkerFile = "level.dat" },
            ServerBackupFolder = "Saves",
        });
        var saves = Path.Combine(_folders.LocalAppData, "TestGame", "Saves");
        Directory.CreateDirectory(Path.Combine(saves, "Farm", "region"));
        Directory.CreateDirectory(Path.Combine(saves, "NotAWorld"));
        await File.WriteAllTextAsync(Path.Combine(saves, "Farm", "level.dat"), "old");
        await File.WriteAllTextAsync(Path.Combine(saves, "Farm", "region", "r.0.dat"), "chunk");
        var engine = new SaveTransferEngine(_folders, isProcessRunning: _ => false);

        var world = Assert.Single(ClientWorldFinder.FindWorlds(game, _folders, steam: null));
        var zip = Path.Combine(_root, "farm.zip");
        await engine.PullAsync(game, world, zip, steam: null, toolVersion: "test");
        // The live world is changed after pulling so the push has a newer copy to move aside.
        await File.WriteAllTextAsync(Path.Combine(saves, "Farm", "level.dat"), "newer");

        var target = Assert.Single(engine.PushTargets(game, steam: null, worldVariant: null));
        var plan = engine.PlanPush(game, zip, target, steam: null);
        // The plan names the existing Farm folder as the one to move aside before anything is
        // written.
        Assert.Equal([Path.Combine(saves, "Farm")], plan.MovedAsidePaths);
        var result = await engine.PushAsync(plan);

        Assert.Equal("old", await File.ReadAllTextAsync(Path.Combine(saves, "Farm", "level.dat")));
        Assert.Equal("chunk", await File.ReadAllTextAsync(Path.Combine(saves, "Farm", "region", "r.0.dat")));
        // The moved-aside folder keeps the newer world inside its own Farm subfolder.
        Assert.Equal("newer", await File.ReadAllTextAsync(Path.Combine(result.MovedAsideFolder!, "Farm", "level.dat")));

        // The zip and target are the same but the package id differs, so the manifest's game does
        // not match and planning is refused.
        var other = game with { PackageId = "other-game" };
        Assert.Throws<InvalidDataException>(() => engine.PlanPush(other, zip, target, steam: null));
    }

    [Fact]
    public async Task AZipWhoseFileWasChangedIsRefusedAndLeavesNothingBehind()
    {
        var source = Path.Combine(_root, "a.sav");
        await File.WriteAllTextAsync(source, "world");
        var zip = Path.Combine(_root, "t.zip");
        // A client-to-server manifest for test-game with an empty file list; WriteAsync is given
        // the single source to pack as a.sav.
        var manifest = new SaveTransferManifest(1, "test-game", "a", SaveTransferDirection.ClientToServer, null, null, null, null, "test", DateTimeOffset.UnixEpoch, []);
        await SaveTransferArchive.WriteAsync(zip, manifest, [new SaveTransferSource("a.sav", source)]);
        // Replace the packed a.sav entry under the archive's files folder with different bytes of
        // the same length, so a length check alone would not catch it.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
        {
            archive.GetEntry(SaveTransferArchive.FilesFolder + "a.sav")!.Delete();
            using var writer = new StreamWriter(archive.CreateEntry(SaveTransferArchive.FilesFolder + "a.sav").Open());
            writer.Write("WORLD");
        }

        var staging = Path.Combine(_root, "staging");
        // Extraction refuses the archive and the staging folder does not exist afterwards, so a
        // refused archive leaves nothing on disk.
        await Assert.ThrowsAsync<InvalidDataException>(() => SaveTransferArchive.ExtractAsync(zip, staging));
        Assert.False(Directory.Exists(staging));
    }
}
