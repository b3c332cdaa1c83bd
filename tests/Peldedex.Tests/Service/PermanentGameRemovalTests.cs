/*
 * Runs PermanentGameRemovalTransaction once over a real folder and a folder that does not exist,
 * then checks every effect. The returned count covers only the existing folder, and that folder is
 * gone. The catalog in ServerCatalogStore keeps the other profile's order, and the removal journal
 * directory ends empty. The catalog passed in holds the order before removal; the one read back is
 * what the transaction wrote.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service;

namespace Peldedex.Tests.Service;

public sealed class PermanentGameRemovalTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("peldedex-removal-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public async Task A_removal_erases_the_server_folder_drops_it_from_the_order_and_leaves_no_journal()
    {
        var paths = PeldedexPaths.Discover(_home, _home);
        var catalogs = new ServerCatalogStore(paths);
        var profile = CoreKeeperProfileFactory.Create("Core Keeper", "Cavern", 8, 27015, "secret", Guid.NewGuid(), false);
        Guid kept = Guid.NewGuid(), removed = profile.Id;
        // The folder is named after the profile id in N format under Servers and holds a file, so
        // the erase has to remove contents, not just an empty directory.
        string folder = paths.ResolveRootRelative($"Servers/{removed:N}");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "world.sav"), "save");
        var removal = new PermanentGameRemovalTransaction(paths, catalogs, null, NullLogger.Instance);

        int moved = await removal.ExecuteAsync(
            profile,
            [folder, paths.ResolveRootRelative("Servers/missing")],
            new ServerCatalog { ProfileOrder = [kept, removed] },
            CancellationToken.None);

        Assert.Equal(1, moved);
        Assert.False(Directory.Exists(folder));
        Assert.Equal([kept], (await catalogs.GetAsync())!.ProfileOrder);
        Assert.Empty(Directory.EnumerateFileSystemEntries(paths.PermanentRemovalJournalDirectory));
    }
}
