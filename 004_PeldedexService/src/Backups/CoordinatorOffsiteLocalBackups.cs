/*
 * Adapts the backup coordinator and the server profile store to the offsite backup surface.
 * Listing servers puts live profiles first, each probed by loading its catalogue, then appends
 * retired profiles, which are always marked blocked. Catalogue lookups turn KeyNotFoundException
 * and NotSupportedException into null. Path resolution, restore and settings writes pass straight
 * to the coordinator, and settings paths are checked on disk before being returned.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Persistence;
using Peldedex.Service.Activity;
using Peldedex.Service.Games;

namespace Peldedex.Service.Backups;

/// <summary>
/// Serves <see cref="IOffsiteLocalBackups"/> out of the backup coordinator and its settings store,
/// both of which already exist.
/// </summary>
internal sealed class CoordinatorOffsiteLocalBackups : IOffsiteLocalBackups
{
    private readonly CoreKeeperBackupCoordinator backups;
    private readonly ServerProfileStore profiles;

    public CoordinatorOffsiteLocalBackups(CoreKeeperBackupCoordinator backups, ServerProfileStore profiles)
    {
        this.backups = backups;
        this.profiles = profiles;
    }

    public async Task<IReadOnlyList<OffsiteLocalServer>> ListLocalServersAsync(CancellationToken cancellationToken)
    {
        List<OffsiteLocalServer> servers = [];

        IReadOnlyList<ServerProfile> active = await profiles.ListAsync(cancellationToken).ConfigureAwait(false);

        foreach (ServerProfile profile in active)
        {
            bool blocked;

            // Probing the catalogue here rather than trusting it is what keeps this list and the
            // detail view telling one story. A server whose catalogue cannot be read would
            // otherwise look healthy in the list and then explain it could not load.
            try
            {
                // The catalogue itself is discarded; only whether loading it throws decides the
                // Blocked flag.
                await backups.GetCatalogAsync(profile.Id, cancellationToken).ConfigureAwait(false);
                blocked = false;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Cancellation is excluded so that it propagates and stops the whole listing,
                // rather than marking every remaining server blocked.
                blocked = true;
            }

            servers.Add(new OffsiteLocalServer(
                ProfileId: profile.Id,
                DisplayName: profile.DisplayName,
                PackageDisplayName: profile.Package.DisplayName,
                Blocked: blocked));
        }

        // Retired profiles get no catalogue probe and are always Blocked, so the result lists live
        // servers first and retired ones after.
        servers.AddRange((await profiles.ListRetiredAsync(cancellationToken).ConfigureAwait(false))
            .Select(retired => new OffsiteLocalServer(
                ProfileId: retired.Id,
                DisplayName: retired.DisplayName,
                PackageDisplayName: retired.PackageDisplayName,
                Blocked: true)));

        return servers;
    }

    public async Task<IReadOnlyList<(Guid ProfileId, string DisplayName)>> ListProfilesAsync(CancellationToken cancellationToken)
    {
        // Reads only the profile list and loads no catalogue, so a server whose catalogue fails to
        // load still appears here.
        IReadOnlyList<ServerProfile> profiles = await this.profiles.ListAsync(cancellationToken).ConfigureAwait(false);

        return
        [
            .. profiles.Select(profile => (ProfileId: profile.Id, DisplayName: profile.DisplayName)),
        ];
    }

    public async Task<ServerBackupCatalogResult?> GetCatalogAsync(Guid profileId, CancellationToken cancellationToken)
    {
        try
        {
            return await backups.GetCatalogAsync(profileId, cancellationToken).ConfigureAwait(false);
        }
        catch (KeyNotFoundException)
        {
            // A missing profile and an unsupported one both come back as null, the same answer as
            // a server with no backups; any other exception still propagates.
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    public Task<string?> ResolveBackupPathAsync(Guid profileId, string backupId, CancellationToken cancellationToken)
    {
        return backups.ResolveCatalogBackupPathAsync(profileId, backupId, cancellationToken);
    }

    public Task<RestoreServerBackupResult> RestoreAsync(RestoreServerBackupPayload payload, CancellationToken cancellationToken, IOperationSteps? steps = null)
    {
        return backups.RestoreAsync(payload, cancellationToken, steps);
    }

    public string? SettingsPath(Guid profileId, string backupId)
    {
        // The returned path is only where the settings file would be; whether it exists is checked
        // on the next line.
        string path = backups.Settings.PathOf(profileId, backupId);

        // A backup without a captured settings file yields null rather than a path that would fail
        // when read.
        return File.Exists(path) ? path : null;
    }

    public Task WriteSettingsAsync(Guid profileId, string backupId, byte[] snapshot, CancellationToken cancellationToken)
    {
        return backups.Settings.WriteBytesAsync(profileId, backupId, snapshot, cancellationToken);
    }
}
