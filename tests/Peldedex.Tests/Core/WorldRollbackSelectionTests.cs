/*
 * Tests WorldRollbackSelection, built from include globs, exclude globs and globs for SQLite
 * stores.
 */
using Peldedex.Core.Backup;

namespace Peldedex.Tests.Core;

public sealed class WorldRollbackSelectionTests
{
    [Fact]
    public void APointKeepsTheSelectedFilesButNotTheJournalsOfItsSqliteStores()
    {
        // A file is selected when it matches an include and no exclude. The -wal journal of a
        // matched SQLite store is left out, while a -wal beside a file that is not a SQLite store
        // is still selected.
        var selection = new WorldRollbackSelection(["worlds/**/*"], ["worlds/*/cache/*"], ["worlds/*/world.db"]);
        Assert.True(selection.IsSelected("worlds/main/world.db"));
        Assert.True(selection.IsSqlite("worlds/main/world.db"));
        Assert.False(selection.IsSelected("worlds/main/world.db-wal"));
        Assert.True(selection.IsSelected("worlds/main/players.dat-wal"));
        Assert.False(selection.IsSelected("worlds/main/cache/tiles.bin"));
        Assert.False(selection.IsSelected("logs/server.log"));
    }
}
