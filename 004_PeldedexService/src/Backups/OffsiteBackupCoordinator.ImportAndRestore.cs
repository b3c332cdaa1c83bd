/*
 * Adds two operations to the offsite backup coordinator: importing offsite keys from a keys file,
 * and restoring a chosen offsite backup into the server's local catalog. The import holds the
 * _settings lock while it restores secrets and merges each target's settings into the stored
 * configuration, then zeroes the key bytes. The restore holds the _restore lock while it downloads
 * and verifies the archive into a fresh staging folder. It then places the archive into the local
 * portable directory, or checks that an existing local copy matches, and hands off to the local
 * restore while reporting numbered steps.
 */
using System.IO.Compression;
using Peldedex.Core;
using Peldedex.Core.Backup;
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Ipc;
using Peldedex.Service.Activity;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Backups;

internal sealed partial class OffsiteBackupCoordinator {
    public async Task<OffsiteBackupStatus> ImportKeysAsync(
        string fileText,
        CancellationToken cancellationToken
    ) {
        // The file is parsed before any lock is taken, so a parse failure leaves no key bytes to
        // clear.
        OffsiteKeysFileContent file = OffsiteKeysFile.Read(fileText);

        // The outer finally clears the key bytes even when the lock wait, the secret restore or
        // the configuration write throws.
        try {
            await _settings.WaitAsync(cancellationToken).ConfigureAwait(false);

            try {
                DateTimeOffset now = _time.GetUtcNow();
                await _secrets.RestoreKeysAsync(file, now, cancellationToken).ConfigureAwait(false);

                OffsiteBackupConfiguration configuration = await GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
                OffsiteBackupConfiguration updated = configuration;

                // Re-enabling keeps an existing enable time and only stamps now when none was set,
                // so importing the same enabled target twice keeps the first timestamp; disabling
                // clears it.
                if (file.BackblazeB2 is OffsiteKeysB2 backblaze) {
                    updated = updated with {
                        B2Enabled = backblaze.Enabled,
                        B2BucketName = backblaze.BucketName,
                        B2EnabledAtUtc = backblaze.Enabled
                            ? configuration.B2EnabledAtUtc ?? now
                            : null,
                    };
                }

                if (file.S3 is OffsiteKeysS3 s3) {
                    updated = updated with {
                        S3Enabled = s3.Enabled,
                        S3Endpoint = OffsiteBackupRules.ParseS3Endpoint(s3.Endpoint).ToString().TrimEnd('/'),
                        S3Region = s3.Region,
                        S3BucketName = s3.BucketName,
                        S3EnabledAtUtc = s3.Enabled
                            ? configuration.S3EnabledAtUtc ?? now
                            : null,
                    };
                }

                // Only the first folder in the file is used, and the drive stays disabled unless
                // that folder is reachable from this machine.
                if (file.Folders.FirstOrDefault() is OffsiteKeysFolder folder) {
                    bool folderVisible = IsReachableFolder(folder.Path);
                    updated = updated with {
                        DriveFolder = Path.GetFullPath(folder.Path),
                        DriveEnabled = folder.Enabled && folderVisible,
                        DriveEnabledAtUtc = folder.Enabled && folderVisible
                            ? configuration.DriveEnabledAtUtc ?? now
                            : null,
                    };
                }

                // Record equality skips rewriting the configuration when the file changed nothing.
                if (updated != configuration) {
                    await _json.WriteAsync(_paths.OffsiteBackupConfigurationPath, updated, cancellationToken).ConfigureAwait(false);
                }

                // The restored key set is identified in the log by the first key's id.
                _logger.LogInformation("Offsite keys {KeyId} restored from a keys file", OffsiteBackupEnvelope.KeyId(file.Keys[0]));
            } finally {
                _settings.Release();
            }
        } finally {
            foreach (byte[] key in file.Keys) {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
            }
        }

        // Status is read after the settings lock has been released.
        return await GetStatusAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<RestoreServerBackupResult> RestoreAsync(
        RestoreOffsiteBackupPayload payload,
        IOperationSteps? steps,
        CancellationToken cancellationToken
    ) {
        ArgumentNullException.ThrowIfNull(payload);

        // The profile, backup id and target must all be valid before any lock or download work
        // starts.
        if (payload.ProfileId == Guid.Empty
            || !OffsiteBackupRules.IsBackupId(payload.BackupId)
            || !Enum.IsDefined(payload.Target)) {
            throw new InvalidDataException("Choose a listed offsite backup.");
        }

        steps?.Report(1, OffsiteRestoreSteps[0]);

        // Only one restore runs at a time; the lock is released in the finally below.
        await _restore.WaitAsync(cancellationToken).ConfigureAwait(false);

        // Each restore stages into its own new folder, so concurrent leftovers cannot collide.
        string downloadDirectory = Path.Combine(_paths.OffsiteBackupStagingDirectory, "Restore", Guid.NewGuid().ToString("N"));

        try {
            steps?.Report(2, OffsiteRestoreSteps[1]);
            ServerBackupCatalogResult? catalog = await _local.GetCatalogAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);

            // A null catalog means the profile has no local backup support to restore into.
            if (catalog is null) {
                throw new NotSupportedException("This server has no reviewed backup support.");
            }

            string archivePath = Path.Combine(downloadDirectory, payload.BackupId);
            (IOffsiteTarget target, OffsiteObject archive, OffsiteDecryptResult decrypted) = await FetchVerifiedAsync(
                payload.ProfileId,
                payload.Target,
                payload.BackupId,
                downloadDirectory,
                archivePath,
                () => steps?.Report(StepDownloadAndVerify, OffsiteRestoreSteps[2]),
                () => steps?.Report(StepDecrypt, OffsiteRestoreSteps[3]),
                cancellationToken
            ).ConfigureAwait(false);

            steps?.Report(5, OffsiteRestoreSteps[4]);

            // The settings companion is fetched only when the archive has one and no local
            // settings file exists yet.
            if (archive.HasSettings && _local.SettingsPath(payload.ProfileId, payload.BackupId) is null) {
                await _local.WriteSettingsAsync(
                    payload.ProfileId,
                    payload.BackupId,
                    await ReadSettingsCompanionAsync(target, archive, cancellationToken).ConfigureAwait(false),
                    cancellationToken
                ).ConfigureAwait(false);
            }

            string localDirectory = _paths.ResolveRootRelative(catalog.PortableDirectory);
            string localPath = Path.Combine(localDirectory, payload.BackupId);

            // If the catalog already lists this backup id, the local file's hash must equal the
            // decrypted archive's plaintext SHA-256; otherwise the restore is refused rather than
            // overwriting it.
            if (catalog.Backups.SingleOrDefault(entry => entry.BackupId == payload.BackupId) is not null) {
                (string localHash, _) = await LocalDriveOffsiteTarget.HashFileAsync(localPath, cancellationToken).ConfigureAwait(false);

                if (localHash != decrypted.PlainSha256) {
                    throw new InvalidDataException("A different local backup already has this name; restore the local one instead.");
                }
            } else {
                Directory.CreateDirectory(localDirectory);
                // The local file gets the archive's creation time instead of the download time.
                File.SetLastWriteTimeUtc(archivePath, archive.CreatedAtUtc.UtcDateTime);
                // Moving without overwrite fails rather than replacing a file that appeared under
                // the same name.
                File.Move(archivePath, localPath, overwrite: false);

                ServerBackupCatalogResult? refreshed = await _local.GetCatalogAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);

                // If the refreshed catalog does not accept the file, it is moved back to staging
                // so the finally deletes it.
                if (refreshed is null || !refreshed.Backups.Any(entry => entry.BackupId == payload.BackupId)) {
                    File.Move(localPath, archivePath);
                    throw new InvalidDataException("The offsite copy is not a valid backup for this server.");
                }

                _logger.LogInformation("Offsite backup copy returned to the local catalog for profile {ProfileId} from {Target}", payload.ProfileId, payload.Target);
            }

            // The local restore does the actual work, continuing the step numbering through
            // LocalRestoreSteps.
            return await _local.RestoreAsync(
                new RestoreServerBackupPayload(payload.ProfileId, payload.BackupId, payload.SelectedWorldId, false),
                cancellationToken,
                LocalRestoreSteps(steps)
            ).ConfigureAwait(false);
        } finally {
            // Staging is removed before the lock is released, on success and on failure.
            TryDeleteDirectory(downloadDirectory);
            _restore.Release();
        }
    }
}
