using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service.Activity;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;

namespace Peldedex.Service.Packages;

/// <summary>
/// Makes another server of the same signed game from an existing one: the new profile is added
/// through the package registry (so capacity, ports and the game-file install follow the same
/// rules as any add), with the source's settings when asked, and its world comes from the
/// source's latest backup, a backup taken now, or not at all. The work is one ServerDuplicate
/// activity on the source server.
/// </summary>
internal sealed class ServerDuplicationCoordinator
{
    private readonly PeldedexPaths _paths;
    private readonly ServerProfileStore _profiles;
    private readonly BuiltInGamePackageRegistry _registry;
    private readonly CoreKeeperBackupCoordinator _backups;
    private readonly CoreKeeperMigrationCoordinator _migration;
    private readonly PeldedexActivityRecorder _activity;
    private readonly GameAdapterRuntimeProfileResolver _resolver;

    public ServerDuplicationCoordinator(
        PeldedexPaths paths,
        ServerProfileStore profiles,
        BuiltInGamePackageRegistry registry,
        CoreKeeperBackupCoordinator backups,
        CoreKeeperMigrationCoordinator migration,
        PeldedexActivityRecorder activity,
        GameAdapterRuntimeProfileResolver resolver)
    {
        _paths = paths;
        _profiles = profiles;
        _registry = registry;
        _backups = backups;
        _migration = migration;
        _activity = activity;
        _resolver = resolver;
    }

    public async Task<DuplicateGameServerResult> DuplicateAsync(
        DuplicateGameServerPayload payload,
        PeldedexActivityOrigin origin,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(payload);
        var source = await _profiles.GetAsync(payload.SourceProfileId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The server to duplicate no longer exists.");
        if (source.SchemaVersion != 2)
            throw new InvalidOperationException($"{source.DisplayName} is not on a signed game package, so it cannot be duplicated.");

        var activity = await _activity.BeginAsync(source, PeldedexActivityOperation.ServerDuplicate, cancellationToken, origin,
            message: $"Duplicating {source.DisplayName} as {payload.ServerName}.").ConfigureAwait(false);
        try
        {
            // The source's settings are the base and the values the user entered (the new
            // server's ports) win over them.
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (payload.CopySettings)
                foreach (var (key, value) in source.GameSettings) settings[key] = value;
            foreach (var (key, value) in payload.Settings ?? new Dictionary<string, string>()) settings[key] = value;

            activity = await _activity.ReportProgressAsync(activity, $"Adding {payload.ServerName}…", 10).ConfigureAwait(false);
            var added = await _registry.AddAsync(
                new AddGameServerPayload(source.Package.PackageId, payload.ServerName, settings),
                cancellationToken,
                new InstallationActivityContext(origin)).ConfigureAwait(false);
            var profile = added.Profile;

            // A server that chose its own files keeps them apart; otherwise it joins the source's
            // shared copy when the layout already is what sharing would build.
            var shared = new SharedGameFilesStore(_paths).IsShared(profile.Id);
            if (!shared && !payload.OwnGameFiles && (await _resolver.ResolveAsync(profile, cancellationToken).ConfigureAwait(false)).CompiledPackageV2 is { } plan)
                shared = SharedGameFilesAdoption.TryAdopt(_paths, profile.Id, plan.Manifest, ownGameFiles: false);

            var worldCopied = false;
            if (payload.World != DuplicateWorldChoice.NewWorld)
            {
                activity = await _activity.ReportProgressAsync(activity, payload.World == DuplicateWorldChoice.CurrentWorld
                    ? $"Backing up {source.DisplayName}'s current world…"
                    : $"Copying {source.DisplayName}'s latest backup…", 50).ConfigureAwait(false);
                worldCopied = await CopyWorldAsync(source, profile, payload.World, cancellationToken).ConfigureAwait(false);
            }

            var message = $"{profile.DisplayName} was made from {source.DisplayName}"
                + (worldCopied ? " with its world." : " with a new world.")
                + (shared ? " It shares the first server's game files." : added.InstallationQueued ? " Its game files are being installed." : string.Empty);
            var result = new DuplicateGameServerResult(profile, false, worldCopied, false, message, shared);
            await _activity.CompleteOperationAsync(activity, message).ConfigureAwait(false);
            return result;
        }
        catch (Exception exception)
        {
            await _activity.CompleteExceptionAsync(activity, exception).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Imports the source's world into the new server from a backup archive: the newest one, or
    /// one taken now (the backup coordinator stops and restarts the source for it). A source with
    /// no backup gives the new server a fresh world.
    /// </summary>
    private async Task<bool> CopyWorldAsync(ServerProfile source, ServerProfile target, DuplicateWorldChoice world,
        CancellationToken cancellationToken)
    {
        ServerBackupItem? backup;
        if (world == DuplicateWorldChoice.CurrentWorld)
        {
            backup = (await _backups.CreateAsync(source.Id, cancellationToken).ConfigureAwait(false)).Backup;
        }
        else
        {
            var catalog = await _backups.GetCatalogAsync(source.Id, cancellationToken).ConfigureAwait(false);
            backup = catalog.Backups.OrderByDescending(static item => item.CreatedAtUtc).FirstOrDefault();
        }
        if (backup is null) return false;

        var archive = await _backups.ResolveCatalogBackupPathAsync(source.Id, backup.BackupId, cancellationToken).ConfigureAwait(false);
        await _migration.ImportArchiveAsync(new ImportWorldArchivePayload(target.Id, archive), cancellationToken).ConfigureAwait(false);
        return true;
    }
}
