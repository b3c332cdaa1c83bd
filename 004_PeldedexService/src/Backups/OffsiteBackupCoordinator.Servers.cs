/*
 * Finds which servers have backups on the configured offsite targets and reads their saved
 * settings. FindServersAsync lists every backup on each configured target, groups the copies by
 * server and then by backup id, reads the settings snapshot from each server's newest backup that
 * has one, and pairs each server with a local server through MatchLocalAsync and the stored links.
 * When a target fails, a message goes into the result's problem list and the scan goes on. Both
 * ReadSnapshotAsync overloads choose one copy that carries settings and parse its settings
 * companion. ListWithSourceAsync merges a profile's own listing with the listing of its linked
 * source profile.
 */
using System.IO;
using Peldedex.Core.Backup;
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Ipc;
using Peldedex.Service.Activity;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Backups;

internal sealed partial class OffsiteBackupCoordinator
{
    /// <summary>
    /// Returns the profile's own listing unchanged when GetSourceAsync finds no linked source;
    /// otherwise it appends the source's backups.
    /// </summary>
    private async Task<IReadOnlyList<OffsiteObject>> ListWithSourceAsync(
        IOffsiteTarget target,
        Guid profileId,
        CancellationToken cancellationToken)
    {
        var own = await target.ListAsync(profileId, cancellationToken).ConfigureAwait(false);
        var linked = await GetSourceAsync(profileId, cancellationToken).ConfigureAwait(false);
        if (linked is not { } source)
        {
            return own;
        }

        // Ids are compared ordinally, and the profile's own entries win. If own holds A and B and
        // the source holds B and C, the result is A, B (own copy), C.
        var ownIds = own.Select(item => item.BackupId).ToHashSet(StringComparer.Ordinal);
        var parent = await target.ListAsync(source, cancellationToken).ConfigureAwait(false);
        return [.. own, .. parent.Where(item => !ownIds.Contains(item.BackupId))];
    }

    /// <summary>
    /// Lists the servers that have backups on any configured offsite target and matches each one to a local server.
    /// </summary>
    /// <param name="cancellationToken">Cancels discovery of a hung target.</param>
    public async Task<OffsiteServersResult> FindServersAsync(
        CancellationToken cancellationToken,
        IOperationSteps? steps = null)
    {
        steps?.Report(1, FindServersChange.Steps[0]);
        var configuration = await GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
        var localServers = await _local.ListLocalServersAsync(cancellationToken).ConfigureAwait(false);
        var removedServers = await GetRemovedAsync(cancellationToken).ConfigureAwait(false);
        // Maps a local profile id to the source profile id it is linked to. A null read becomes an
        // empty map, so no server gets a linked match.
        var links = await _json.ReadAsync<Dictionary<Guid, Guid>>(SourcesPath, cancellationToken)
            .ConfigureAwait(false) ?? [];
        var problems = new List<string>();
        var copies = new List<(IOffsiteTarget Target, OffsiteObject Backup)>();
        steps?.Report(2, FindServersChange.Steps[1]);
        // Only configured target kinds are scanned, and each one runs inside its own try block, so
        // one failing target does not stop the others.
        foreach (var kind in Kinds.Where(kind => IsConfigured(configuration, kind)))
        {
            try
            {
                var target = await _targets.CreateAsync(kind, configuration, cancellationToken).ConfigureAwait(false);
                var ids = await target.ListServerIdsAsync(cancellationToken).ConfigureAwait(false);
                // Backups filed under PeldedexSettingsProfileId are not treated as a server.
                foreach (var id in ids.Where(id => id != PeldedexSettingsProfileId))
                {
                    var items = await target.ListAsync(id, cancellationToken).ConfigureAwait(false);
                    // Each item is paired with the target it came from, because reading settings
                    // later needs that target. Items added before a target fails stay in the list.
                    copies.AddRange(items.Select(item => (target, item)));
                }
            }
            catch (Exception exception) when (IsTargetFailure(exception, cancellationToken))
            {
                // The message is prefixed with the target's label so the problem list shows which
                // target failed.
                problems.Add(TargetLabel(kind) + ": " + Describe(exception));
            }
        }

        var servers = new List<OffsiteFoundServer>();
        // Copies are grouped by the ProfileId stored on each object, not by the id the target
        // listed them under.
        foreach (var server in copies.GroupBy(copy => copy.Backup.ProfileId))
        {
            // A backup on several targets becomes one entry. Its metadata comes from the first
            // copy, HasSettings is true if any copy has settings, and the targets are listed once
            // each in sorted order. Entries are sorted newest first.
            var backups = server.GroupBy(copy => copy.Backup.BackupId, StringComparer.Ordinal)
                .Select(backup =>
                {
                    var backupItem = backup.First().Backup;
                    return new OffsiteFoundBackup(
                        backupItem.BackupId,
                        backupItem.Kind,
                        backupItem.CreatedAtUtc,
                        backupItem.PlainSizeBytes,
                        backup.Any(copy => copy.Backup.HasSettings),
                        [.. backup.Select(copy => copy.Backup.Target).Distinct().Order()]);
                })
                .OrderByDescending(backup => backup.CreatedAtUtc)
                .ToArray();
            // Counts distinct backup ids per target. For example, backup A on two targets and B on
            // one gives counts of 2 and 1 for the first target and 1 for the second.
            var places = server.GroupBy(copy => copy.Backup.Target)
                .OrderBy(group => group.Key)
                .Select(group => new OffsitePlaceCount(
                    group.Key,
                    group.Select(copy => copy.Backup.BackupId).Distinct(StringComparer.Ordinal).Count()))
                .ToArray();

            ServerBackupSettingsSnapshot? snapshot = null;
            // The backups are sorted newest first, so the first one with settings is the newest
            // that can supply a display name and package.
            if (backups.FirstOrDefault(backup => backup.HasSettings) is { } newest)
            {
                try
                {
                    // Step 3 is reported again for each server whose settings are read.
                    steps?.Report(3, FindServersChange.Steps[2]);
                    snapshot = await ReadSnapshotAsync(server.ToArray(), newest.BackupId, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (IsTargetFailure(exception, cancellationToken))
                {
                    // This message has no target label, and a null description becomes an empty
                    // string.
                    problems.Add(Describe(exception) ?? "");
                }
            }

            var match = await MatchLocalAsync(server.Key, backups, localServers, links, cancellationToken)
                .ConfigureAwait(false);
            // The last argument is a package id taken from the first backup id that yields one,
            // and it is used only when no snapshot was read.
            servers.Add(new OffsiteFoundServer(
                server.Key,
                snapshot?.Profile.DisplayName,
                snapshot?.Profile.Package.PackageId,
                snapshot?.Profile.Package.DisplayName,
                match is not null,
                places,
                backups,
                match,
                removedServers.GetValueOrDefault(server.Key),
                snapshot is not null ? null : backups.Select(backup =>
                    OffsiteBackupRules.PackageIdFromBackupId(backup.BackupId)).FirstOrDefault(id => id is not null)));
            snapshot = null;
        }

        // The sort name falls back from the snapshot name to the local match, then to the removed
        // record. Servers with none of these all share one fixed key.
        return new OffsiteServersResult(
            servers.OrderBy(server => server.DisplayName ?? server.Local?.DisplayName ?? server.Removed?.DisplayName ??
                "\uFFFF", StringComparer.CurrentCultureIgnoreCase).ToArray(),
            problems);
    }

    private async Task<OffsiteLocalMatch?> MatchLocalAsync(
        Guid sourceProfileId,
        IReadOnlyList<OffsiteFoundBackup> backups,
        IReadOnlyList<OffsiteLocalServer> localServers,
        IReadOnlyDictionary<Guid, Guid> links,
        CancellationToken cancellationToken)
    {
        // A linked match needs a local server that is not blocked, has a different id, and is
        // mapped to this source in links.
        var linked = localServers.FirstOrDefault(candidate => !candidate.Blocked &&
            candidate.ProfileId != sourceProfileId && links.TryGetValue(candidate.ProfileId, out var source) &&
            source == sourceProfileId);
        var same = localServers.FirstOrDefault(candidate => candidate.ProfileId == sourceProfileId);
        // The linked server is preferred over a local server with the same id, which may be
        // blocked.
        var owner = linked ?? same;
        if (owner is null)
        {
            return null;
        }

        // The nullable cast makes Max return null for an empty list instead of throwing.
        var newestOffsite = backups.Max(backup => (DateTimeOffset?)backup.CreatedAtUtc);
        var newer = false;
        // A blocked owner, or one without a catalog, is never reported as having newer local
        // backups.
        if (!owner.Blocked && await _local.GetCatalogAsync(owner.ProfileId, cancellationToken)
            .ConfigureAwait(false) is { } catalog)
        {
            // Counts only local backups that have a settings path and are later than the newest
            // offsite backup; every backup qualifies when there are no offsite backups.
            newer = catalog.Backups.Any(item =>
                (newestOffsite is null || item.CreatedAtUtc > newestOffsite) &&
                _local.SettingsPath(owner.ProfileId, item.BackupId) is not null);
        }

        // The fifth value is true when the match came from a local server with the same id rather
        // than from a link.
        return new OffsiteLocalMatch(owner.ProfileId, owner.DisplayName, owner.PackageDisplayName, owner.Blocked,
            owner == same, newer);
    }

    /// <summary>
    /// Reads one saved backup snapshot from any configured target for inspection or local import.
    /// </summary>
    /// <param name="sourceProfileId">Original server identity.</param>
    /// <param name="backupId">Offsite backup point.</param>
    /// <param name="cancellationToken">Cancels listing or decryption.</param>
    internal async Task<ServerBackupSettingsSnapshot> ReadSnapshotAsync(Guid sourceProfileId, string backupId,
        CancellationToken cancellationToken)
    {
        var configuration = await GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
        var copies = new List<(IOffsiteTarget Target, OffsiteObject Backup)>();
        foreach (var kind in Kinds.Where(kind => IsConfigured(configuration, kind)))
        {
            try
            {
                var target = await _targets.CreateAsync(kind, configuration, cancellationToken).ConfigureAwait(false);
                var backups = await target.ListAsync(sourceProfileId, cancellationToken).ConfigureAwait(false);
                // Keeps only copies whose id equals backupId, using ordinal string equality,
                // across every readable target.
                copies.AddRange(backups.Where(item => item.BackupId == backupId).Select(item => (target, item)));
            }
            catch (Exception exception) when (IsTargetFailure(exception, cancellationToken) &&
                exception is not OperationCanceledException)
            {
                // The filter excludes OperationCanceledException, so cancellation propagates;
                // other target failures are only logged and that target is skipped.
                _logger.LogInformation(
                    "Offsite target {Target} was not readable while looking for saved settings ({FailureType})", kind,
                    exception.GetType().Name);
            }
        }

        // Throws FileNotFoundException when no readable target has a copy with settings.
        return await ReadSnapshotAsync(copies, backupId, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ServerBackupSettingsSnapshot> ReadSnapshotAsync(
        IReadOnlyList<(IOffsiteTarget Target, OffsiteObject Backup)> copies,
        string backupId,
        CancellationToken cancellationToken)
    {
        // Copies with Encrypted equal to false sort first, and null or true sort after them.
        // OrderBy is stable, so ties keep listing order. The nullable cast lets FirstOrDefault
        // return null for an empty list, which leads to the throw.
        var copy = copies.Where(candidate => candidate.Backup.BackupId == backupId && candidate.Backup.HasSettings)
            .OrderBy(candidate => candidate.Backup.Encrypted != false ? 1 : 0)
            .Select(candidate => (Nullable<(IOffsiteTarget Target, OffsiteObject Backup)>)candidate)
            .FirstOrDefault()
                   ?? throw new FileNotFoundException("That backup has no saved server settings offsite.");
        // The settings companion of the chosen copy is read from that copy's own target.
        return ServerBackupSettingsStore.Parse(
            await ReadSettingsCompanionAsync(copy.Target, copy.Backup, cancellationToken).ConfigureAwait(false),
            backupId);
    }

    /// <summary>
    /// A null steps value stays null; otherwise the reporter is wrapped in OffsetRestoreSteps.
    /// </summary>
    internal static IOperationSteps? LocalRestoreSteps(IOperationSteps? steps) =>
        steps is null ? null : new OffsetRestoreSteps(steps);
}
