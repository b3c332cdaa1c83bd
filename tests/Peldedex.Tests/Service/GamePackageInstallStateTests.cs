/*
 * Checks GamePackageInstallationStatusStore, which keeps one install status file per server
 * profile. The store refuses invalid statuses before writing, so a failed save leaves the stored
 * state as it was. A status file copied to another profile's path is refused on read, and a
 * profile with no file reads as null.
 */
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Tests.Service;

public sealed class GamePackageInstallStateTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("peldedex-install-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    /// <summary>
    /// Builds a valid status in the Installing state, with UTC times and a relative folder inside
    /// the home.
    /// </summary>
    private static GamePackageInstallationStatus Installing(Guid profileId) => new()
    {
        ProfileId = profileId,
        PackageId = "core-keeper",
        State = GamePackageInstallationState.Installing,
        InstallationRelativePath = "Games/core-keeper",
        Message = "Installing",
        UpdatedAtUtc = DateTimeOffset.UtcNow,
        StartedAtUtc = DateTimeOffset.UtcNow
    };

    [Fact]
    public async Task A_refused_state_leaves_the_stored_one_and_a_moved_file_is_not_served_for_another_server()
    {
        var paths = PeldedexPaths.Discover(_home, _home);
        var store = new GamePackageInstallationStatusStore(paths);
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        await store.SaveAsync(Installing(first));

        // A local time or an escaping folder is refused before the write.
        await Assert.ThrowsAsync<InvalidDataException>(() => store.SaveAsync(Installing(first) with
        {
            State = GamePackageInstallationState.Installed,
            UpdatedAtUtc = DateTimeOffset.Now.ToOffset(TimeSpan.FromHours(2))
        }));
        // A path that climbs out with ".." fails validation.
        Assert.ThrowsAny<Exception>(() => GamePackageInstallationStatusStore.Validate(
            Installing(first) with { InstallationRelativePath = "../outside" }));
        Assert.Equal(GamePackageInstallationState.Installing, (await store.GetAsync(first))!.State);

        // Copies the first profile's status file into the second profile's place. Reading it
        // throws, because the record does not belong to the profile whose path it was found at.
        Directory.CreateDirectory(Path.GetDirectoryName(paths.GetGamePackageInstallationStatePath(second))!);
        File.Copy(paths.GetGamePackageInstallationStatePath(first), paths.GetGamePackageInstallationStatePath(second));
        await Assert.ThrowsAsync<InvalidDataException>(() => store.GetAsync(second));
        Assert.Null(await store.GetAsync(Guid.NewGuid()));
    }
}
