/*
 * Checks GameUpdateSwitchStore, which keeps each server's game-update switch in a file under the
 * discovered paths. Each test builds fresh stores over one temporary home, so a later store sees a
 * value only if an earlier one wrote it to that file. The first test also shows that SetAsync
 * returns the servers still switched off. The second shows that a corrupt file reads as every
 * server on, while an empty id is still rejected.
 */
using Peldedex.Core.Paths;
using Peldedex.Service.Packages;

namespace Peldedex.Tests.Service;

public sealed class GameUpdateSwitchStoreTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary home, which Dispose removes recursively, so the
    /// switch file never carries over between tests.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("peldedex-switches-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public async Task A_server_switched_off_stays_off_for_a_new_store_until_switched_back_on()
    {
        // Both arguments are the temporary home, so the switch file lands inside it.
        var paths = PeldedexPaths.Discover(_home, _home);
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        await new GameUpdateSwitchStore(paths).SetAsync(first, enabled: false, CancellationToken.None);
        await new GameUpdateSwitchStore(paths).SetAsync(second, enabled: false, CancellationToken.None);

        var store = new GameUpdateSwitchStore(paths);
        Assert.False(await store.IsOnAsync(first, CancellationToken.None));
        // Turning first back on leaves only second off, and SetAsync returns that remaining off
        // list.
        Assert.Equal([second], await store.SetAsync(first, enabled: true, CancellationToken.None));
        Assert.True(await new GameUpdateSwitchStore(paths).IsOnAsync(first, CancellationToken.None));
    }

    [Fact]
    public async Task A_damaged_file_reads_as_every_server_on_and_no_server_is_refused()
    {
        var store = new GameUpdateSwitchStore(PeldedexPaths.Discover(_home, _home));
        Directory.CreateDirectory(Path.GetDirectoryName(store.FilePath)!);
        await File.WriteAllTextAsync(store.FilePath, "{ not json");

        Assert.True(await store.IsOnAsync(Guid.NewGuid(), CancellationToken.None));
        // Guid.Empty is rejected with ArgumentException even when the file could not be read.
        await Assert.ThrowsAsync<ArgumentException>(() => store.SetAsync(Guid.Empty, false, CancellationToken.None));
    }
}
