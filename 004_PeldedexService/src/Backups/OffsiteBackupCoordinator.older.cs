using Peldedex.Core.Backup.Offsite;

namespace Peldedex.Service.Backups;

// Another version of two of OffsiteBackupCoordinator's methods, moved here from
// OffsiteBackupCoordinator.cs: a settings save with keep counts and path prefixes, and a listing
// by place. The pipe handler and the settings group fit SaveSettingsAsync (.SettingsAndService.cs) and
// GetSafeCatalogAsync (.Catalog.cs), on Core's payload and catalog result.
internal sealed partial class OffsiteBackupCoordinator
{
    public async Task<OffsiteBackupStatus> SaveAsync(OffsiteBackupSettingsPayload payload, CancellationToken cancellationToken)
    {
        // Validation runs before the lock is taken, so a bad payload never waits on or blocks
        // another settings edit.
        payload.Validate();
        await _settings.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Reading under the lock throws on an unsupported schema, so a save never overwrites a
            // settings file this code cannot read.
            OffsiteBackupConfiguration current = await GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
            OffsiteBackupConfiguration configuration = new()
            {
                B2BucketName = payload.B2BucketName.Trim(),
                B2PathPrefix = payload.B2PathPrefix?.Trim().Trim('/') ?? string.Empty,
                S3Enabled = payload.S3Enabled,
                S3BucketName = payload.S3BucketName.Trim(),
                S3Region = payload.S3Region.Trim().ToLowerInvariant(),
                S3PathPrefix = payload.S3PathPrefix?.Trim().Trim('/') ?? string.Empty,
                DriveEnabled = payload.DriveEnabled,
                DriveFolder = payload.DriveFolder.Trim(),
                B2KeepCount = payload.B2KeepCount,
                S3KeepCount = payload.S3KeepCount,
                DriveKeepCount = payload.DriveKeepCount,
                PeldedexSettingsKeepCount = payload.PeldedexSettingsKeepCount
            };

            // Both secret stores are written before the configuration file. A failure in either
            // leaves the earlier settings file in place.
            await _secrets.SaveB2Async(payload.B2KeyId, payload.B2ApplicationKey, cancellationToken).ConfigureAwait(false);
            await _secrets.SaveS3Async(payload.S3AccessKeyId, payload.S3SecretAccessKey, cancellationToken).ConfigureAwait(false);
            await _json.WriteAsync(_paths.OffsiteBackupConfigurationPath, configuration, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _settings.Release();
        }

        // The pass is signalled only after the lock is released and the file is written, so a pass
        // it starts reads the new settings.
        _signal.Notify();
        return await GetStatusAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The backups each place has, for one server.
    /// </summary>
    /// <remarks>
    /// Reads only, so it does not wait for a pass.
    /// </remarks>
    public async Task<OffsiteBackupCatalogResult> ListAsync(Guid profileId, CancellationToken cancellationToken)
    {
        OffsiteBackupConfiguration configuration = await GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
        List<OffsiteBackupCatalogPlace> places = [];
        bool anySet = false;
        foreach (OffsiteTargetKind kind in Kinds)
        {
            if (!IsConfigured(configuration, kind))
            {
                // A place that is not set up has nothing to list.
                continue;
            }

            anySet = true;
            List<OffsiteBackupRecord> all;
            try
            {
                all = await (OffsiteCatalog.ListAsync(
                    await _targets.CreateAsync(kind, configuration, cancellationToken).ConfigureAwait(false),
                    profileId,
                    cancellationToken)).ConfigureAwait(false);
            }
            catch (Exception exception) when (IsTargetFailure(exception, cancellationToken))
            {
                // A place that cannot be read is left out of the result. It has still set anySet,
                // so the status is Listed even when every set-up place failed.
                continue;
            }

            Guid? sourceProfileId = await GetSourceAsync(profileId, cancellationToken).ConfigureAwait(false);
            // The linked ID is tried only when the server's own ID has no copies at all. Once one
            // copy exists under its own ID, the linked copies are no longer listed.
            if (all.Count == 0 && sourceProfileId is not null)
            {
                // Nothing yet under its own ID, so the copies under the ID it is linked to are listed instead.
                try
                {
                    all = await OffsiteCatalog.ListAsync(
                        await _targets.CreateAsync(kind, configuration, cancellationToken).ConfigureAwait(false),
                        sourceProfileId.Value,
                        cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (IsTargetFailure(exception, cancellationToken))
                {
                    continue;
                }
            }

            List<OffsiteBackupRecord> backups = [];
            int unreadable = 0;
            foreach (OffsiteBackupRecord backup in all)
            {
                // A settings entry that cannot be read is counted rather than listed.
                OffsiteObject? entry = backup.Entries.FirstOrDefault(e => e is { EntryName: PeldedexSettingsEntryName });
                // Only a backup that has a settings entry is checked. A backup without that entry
                // is listed as it is.
                if (entry is not null && await LooksLikeSettingsBackupAsync(entry, cancellationToken).ConfigureAwait(false) is null)
                {
                    unreadable++;
                    continue;
                }

                backups.Add(backup);
            }

            places.Add(new OffsiteBackupCatalogPlace(kind, backups, unreadable));
        }

        return new OffsiteBackupCatalogResult(anySet ? OffsiteCatalogStatus.Listed : OffsiteCatalogStatus.NothingSet, DisplayNameOf(configuration), places);
    }

}
