/*
 * Copies catalogued local backups to an offsite target and checks each copy before it counts. With
 * a key, the backup is encrypted into a uniquely named temp file in the staging directory, and
 * that file is uploaded and then deleted. Without a key, the file is hashed and uploaded as it is.
 * Either way, the SHA-256 and length the target reports must match the local values. The staging
 * directory is shared by the encrypted copies, the settings zip and the stale-file sweep. The
 * remaining helpers export keys while wiping parsed key bytes, pick remote copies past retention,
 * copy the newest settings backup, and build the text for Recent Operations and user-facing
 * errors.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Backup;
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Backup.PeldedexSettings;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Service.Activity;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO.Compression;
using System.Security;

namespace Peldedex.Service.Backups;

internal sealed partial class OffsiteBackupCoordinator
{
    /// <summary>
    /// Exports the key backup stamped with the current UTC time and this machine's name, and
    /// returns that exported blob unchanged. It parses the blob only to derive the ID of the first
    /// key, which goes into the log and the result.
    /// </summary>
    public async System.Threading.Tasks.Task<OffsiteKeysExport> ExportKeysAsync(
        System.Threading.CancellationToken cancellationToken)
    {
        var configuration = await GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
        var backup = await _secrets.ExportKeysAsync(
                configuration, _time.GetUtcNow(), Environment.MachineName, cancellationToken)
            .ConfigureAwait(false);
        var read = OffsiteKeysFile.Read(backup);
        try
        {
            var keyId = OffsiteBackupEnvelope.KeyId(read.Keys[0]);
            _logger.LogInformation(
                "Offsite keys {KeyId} exported to Peldedex Desktop", keyId);
            return new OffsiteKeysExport(keyId, backup);
        }
        finally
        {
            // The parsed key arrays are raw secret bytes. They are zeroed in the finally block, so
            // they are wiped whether the ID lookup and logging succeed or throw.
            foreach (var keyBytes in read.Keys)
            {
                CryptographicOperations.ZeroMemory(keyBytes);
            }
        }
    }

    /// <summary>
    /// A given sourcePath skips resolving the backup from the catalogue; the settings copy uses
    /// this to send its own zip. A null key takes the unencrypted path. Otherwise the data goes
    /// through a staged ciphertext file.
    /// </summary>
    private async System.Threading.Tasks.Task<OffsiteObject> UploadCopyAsync(
        IOffsiteTarget target,
        System.Guid profileId,
        ServerBackupItem item,
        byte[]? key,
        System.Threading.CancellationToken cancellationToken,
        string? sourcePath = null)
    {
        var backupPath = sourcePath
            ?? await _local.ResolveBackupPathAsync(profileId, item.BackupId, cancellationToken).ConfigureAwait(false);
        if (key is null)
        {
            return await CopyPlainAsync(target, profileId, item, backupPath, cancellationToken).ConfigureAwait(false);
        }
        Directory.CreateDirectory(_paths.OffsiteBackupStagingDirectory);
        // The "N" format gives 32 hex digits with no dashes. The .kenc.tmp suffix is the pattern
        // RemoveStaleStaging sweeps. CreateNew throws rather than overwrite an existing file.
        var encrypted = Path.Combine(_paths.OffsiteBackupStagingDirectory, Guid.NewGuid().ToString("N") + ".kenc.tmp");
        try
        {
            OffsiteEnvelopeResult envelope;
            // Both streams are disposed at the end of this block, before UploadAsync runs. The
            // ciphertext file is therefore fully flushed and closed, and the target can open it.
            await using (var input = new FileStream(backupPath, FileMode.Open, FileAccess.Read, FileShare.Read,
                             bufferSize: 65536, FileOptions.Asynchronous | FileOptions.SequentialScan))
            await using (var output = new FileStream(encrypted, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                             bufferSize: 65536, FileOptions.Asynchronous))
            {
                // the catalogue recorded the archive's size, so a changed or
                // cut-down source file fails before it is sent
                if (input.Length != item.SizeBytes)
                {
                    throw new InvalidDataException("The local backup changed after it was catalogued.");
                }
                // The returned envelope holds the plaintext SHA-256 and length and the cipher
                // length. The plaintext values are the ones checked after upload.
                envelope = await OffsiteBackupEnvelope.EncryptAsync(input, output, key, cancellationToken, 1048576).ConfigureAwait(false);
            }
            var objectResult = await target.UploadAsync(
                    new OffsiteUploadRequest(profileId, item.BackupId, item.Kind, item.CreatedAtUtc, encrypted, envelope, Encrypted: true),
                    cancellationToken)
                .ConfigureAwait(false);
            // The target must report the plaintext hash and size, not those of the ciphertext. A
            // mismatch in either throws, so the copy is not returned, and the finally block still
            // removes the temp file.
            if (objectResult.PlainSha256 != envelope.PlainSha256 || objectResult.PlainSizeBytes != envelope.PlainLength)
            {
                throw new OffsiteVerificationException("The offsite copy's recorded checksum does not match the local backup.");
            }
            _logger.LogInformation("Offsite copy to {Target} verified for profile {ProfileId} ({Bytes} bytes)",
                target.Kind, profileId, envelope.CipherLength);
            return objectResult;
        }
        finally
        {
            // Delete failures are swallowed so they never hide the upload's own result or
            // exception. A leftover file is removed by RemoveStaleStaging once it is older than
            // six hours.
            try { File.Delete(encrypted); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /* A copy to a drive or folder sends the backup file itself, unencrypted.
       Its checksums come from the bytes themselves, and the checksum the target
       records must match them before the copy is counted. */

    private async System.Threading.Tasks.Task<OffsiteObject> CopyPlainAsync(
        IOffsiteTarget target,
        System.Guid profileId,
        ServerBackupItem item,
        string source,
        System.Threading.CancellationToken cancellationToken)
    {
        // Only the file length is checked against the catalogue. The hashes come from the bytes
        // actually read here, so they describe exactly what is uploaded next.
        OffsiteEnvelopeResult hashes;
        await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read,
                         bufferSize: 65536, FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            if (input.Length != item.SizeBytes)
            {
                throw new InvalidDataException("The local backup changed after it was catalogued.");
            }
            // SHA-1 and SHA-256 are fed from the same buffer in a single read pass, so the file is
            // read only once.
            using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
            using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[65536];
            long length = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                sha1.AppendData(buffer, 0, read);
                sha256.AppendData(buffer, 0, read);
                length += read;
            }
            var sha256Hex = Convert.ToHexStringLower(sha256.GetHashAndReset());
            // No encryption takes place, so the same SHA-256 hex and byte count fill both their
            // positions, and the SHA-1 hex takes the third.
            hashes = new OffsiteEnvelopeResult(
                sha256Hex, length, Convert.ToHexStringLower(sha1.GetHashAndReset()), sha256Hex, length);
        }
        // The source file itself is uploaded, so there is no temp file to clean up afterwards.
        var objectResult = await target.UploadAsync(
                new OffsiteUploadRequest(profileId, item.BackupId, item.Kind, item.CreatedAtUtc, source, hashes, Encrypted: false),
                cancellationToken)
            .ConfigureAwait(false);
        if (objectResult.PlainSha256 != hashes.PlainSha256 || objectResult.PlainSizeBytes != hashes.PlainLength)
        {
            throw new OffsiteVerificationException("The offsite copy's recorded checksum does not match the local backup.");
        }
        _logger.LogInformation("Offsite copy to {Target} verified for profile {ProfileId} ({Bytes} bytes)",
            target.Kind, profileId, hashes.PlainLength);
        return objectResult;
    }
    /// <summary>
    /// Builds a target only to run its constructor's checks on the folder, then discards it. IO,
    /// invalid-data and access errors mean false; any other exception propagates to the caller.
    /// </summary>
    internal bool IsReachableFolder(string folder)
    {
        try
        {
            // reuses the target's own checks for which folders a destination may be
            _ = new LocalDriveOffsiteTarget(folder, _paths.RootDirectory);
            return true;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return false;
        }
    }
    internal static IEnumerable<OffsiteObject> SelectExpired(
        IReadOnlyList<OffsiteObject> remote, ServerBackupCatalogResult catalog, int retention)
    {
        /* A copy of the only backup there is never expires, whatever the remote
           keeps: some kind of history always exists offsite. */
        var onlyLocal = catalog.Backups.Count == 1 ? catalog.Backups[0].BackupId : null;
        // Sorts newest first, breaking equal times by ordinal BackupId so the result is
        // deterministic. Skip keeps at least one copy even when retention is zero or negative.
        // Example: retention 3 with five remote copies returns the two oldest. The filter runs
        // after Skip, so the protected copy does not free a slot for another. When the catalogue
        // holds zero or several backups, onlyLocal is null.
        return remote.OrderByDescending(item => item.CreatedAtUtc)
            .ThenBy(item => item.BackupId, StringComparer.Ordinal)
            .Skip(Math.Max(1, retention))
            .Where(item => item.BackupId != onlyLocal)
            .ToArray();
    }
    /* Each pass is one operation in Recent Operations: if recording ever fails,
       the debug log keeps a warning. */

    private async System.Threading.Tasks.Task RecordAsync(
        OffsiteTargetKind kind,
        PeldedexActivityStatus status,
        string message,
        System.Threading.CancellationToken cancellationToken,
        string? details = null)
    {
        // Without an activity service, nothing is recorded.
        if (_activity is null)
        {
            return;
        }
        try
        {
            // Each call opens an entry and completes it at once, giving one entry per pass. The
            // entry is always marked as scheduled, whatever started the pass.
            var item = await _activity.BeginSystemAsync(PeldedexActivityOperation.Backup,
                    "Offsite copy to " + TargetLabel(kind), "Copying backups to " + TargetLabel(kind) + ".", cancellationToken,
                    PeldedexActivityOrigin.Scheduled)
                .ConfigureAwait(false);
            await _activity.CompleteOperationAsync(item, message, status, details).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Only the exception type name is logged. Cancellation is excluded from the filter and
            // propagates.
            _logger.LogWarning(
                "Could not record the offsite copy in Recent Operations ({FailureType})", exception.GetType().Name);
        }
    }
    private void RemoveStaleStaging()
    {
        try
        {
            if (!Directory.Exists(_paths.OffsiteBackupStagingDirectory))
            {
                return;
            }
            /* A file untouched for hours was left by a pass that died (power, forced kill). */
            var cutoff = _time.GetUtcNow().UtcDateTime.AddHours(-6);
            foreach (var file in Directory.EnumerateFiles(_paths.OffsiteBackupStagingDirectory, "*.kenc.tmp"))
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                {
                    File.Delete(file);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Stale offsite staging files could not be removed ({FailureType})", exception.GetType().Name);
        }
    }
    private static void TryDeleteDirectory(string directory)
    {
        try
        {
            // A directory carrying a reparse-point attribute is left in place. Any IO or access
            // failure is ignored, so callers never see an exception from this.
            if (Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0)
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Only Backblaze B2 and S3 count as cloud. The switches below treat every other kind as the
    /// drive or folder target.
    /// </summary>
    internal static bool IsCloud(OffsiteTargetKind kind) => kind is OffsiteTargetKind.BackblazeB2 or OffsiteTargetKind.S3;
    private static bool IsEnabled(OffsiteBackupConfiguration configuration, OffsiteTargetKind kind) => kind switch
    {
        OffsiteTargetKind.BackblazeB2 => configuration.B2Enabled,
        OffsiteTargetKind.S3 => configuration.S3Enabled,
        _ => configuration.DriveEnabled
    };
    /// <summary>
    /// S3 needs both a bucket name and an endpoint. Whitespace-only values count as missing.
    /// </summary>
    private static bool IsConfigured(OffsiteBackupConfiguration configuration, OffsiteTargetKind kind) => kind switch
    {
        OffsiteTargetKind.BackblazeB2 => !string.IsNullOrWhiteSpace(configuration.B2BucketName),
        OffsiteTargetKind.S3 => !string.IsNullOrWhiteSpace(configuration.S3BucketName) && !string.IsNullOrWhiteSpace(configuration.S3Endpoint),
        _ => !string.IsNullOrWhiteSpace(configuration.DriveFolder)
    };
    /// <summary>
    /// Picks the raw retention count for the kind and passes it through
    /// OffsiteBackupRules.Retention before use.
    /// </summary>
    private static int Retention(OffsiteBackupConfiguration configuration, OffsiteTargetKind kind) =>
        OffsiteBackupRules.Retention(kind switch
        {
            OffsiteTargetKind.BackblazeB2 => configuration.B2RetentionCount,
            OffsiteTargetKind.S3 => configuration.S3RetentionCount,
            _ => configuration.DriveRetentionCount
        });
    /* One line under "Copied to …" in a pass's Recent Operations entry: the
       server, the backup's date and size, and how long copying and verifying took. */

    internal static string DescribeCopy(OffsiteTargetKind kind, string serverName, ServerBackupItem item, OffsiteObject copy, TimeSpan took, TimeProvider time) =>
        $"• {serverName}: the backup made {ActivityDetailText.When(item.CreatedAtUtc, time)}, {ActivityDetailText.Bytes(item.SizeBytes)}"
        + (IsCloud(kind) ? " (" + ActivityDetailText.Bytes(copy.StoredBytes) + " stored, encrypted)" : string.Empty)
        + ", copied and verified in " + ActivityDetailText.Duration(took)
        + (copy.HasSettings ? "; its server settings were copied too" : string.Empty);
    /// <summary>
    /// The "Copied" and "Removed" sections appear only when their lists are non-empty. The summary
    /// line always appears, and its newest-copy clause only when newestCopy has a value.
    /// ActivityDetailText.Count chooses the singular or plural word.
    /// </summary>
    internal static string DescribePass(
        OffsiteTargetKind kind,
        int retention,
        IReadOnlyList<string> copied,
        IReadOnlyList<string> removed,
        int stored,
        long storedBytes,
        int servers,
        DateTimeOffset? newestCopy,
        TimeProvider time)
    {
        var lines = new List<string>();
        if (copied.Count > 0)
        {
            lines.Add("Copied to " + TargetLabel(kind) + ", each copy read back and checked against the backup on this PC:");
            lines.AddRange(copied);
        }
        if (removed.Count > 0)
        {
            lines.Add($"Removed past retention ({TargetLabel(kind)} keeps the newest {ActivityDetailText.Count(retention, "copy", "copies")} of each server):");
            lines.AddRange(removed);
        }
        lines.Add($"Now on {TargetLabel(kind)}: {ActivityDetailText.Count(stored, "copy", "copies")}, {ActivityDetailText.Bytes(storedBytes)}, " +
            $"covering {ActivityDetailText.Count(servers, "server", "servers")}" +
            (newestCopy is { } newest ? "; the newest copy is of the backup made " + ActivityDetailText.When(newest, time) : string.Empty) + ".");
        lines.Add("The backups on this PC were only read, not changed.");
        return ActivityDetailText.Lines(lines);
    }
    internal static string DescribeFailure(
        OffsiteTargetKind kind,
        string problem,
        string? working,
        IReadOnlyList<string> copied,
        IReadOnlyList<string> removed,
        string? extra)
    {
        // extra and the "Working on" line may be null. They are passed to ActivityDetailText.Lines
        // as they are.
        var lines = new List<string?>
        {
            "Problem: " + problem,
            extra,
            working is null ? null : "Working on when it stopped: " + working
        };
        if (copied.Count > 0)
        {
            lines.Add("Copied and verified before it stopped (these copies are kept):");
            lines.AddRange(copied);
        }
        else
        {
            // When nothing was copied, this line appears in place of the copied list, so the entry
            // states that outright.
            lines.Add("No backup was copied in this pass.");
        }
        if (removed.Count > 0)
        {
            lines.Add("Removed past retention before it stopped:");
            lines.AddRange(removed);
        }
        lines.Add("Local backups on this PC are unaffected.");
        // The advice differs by target: bucket and keys for cloud kinds, and the drive's
        // connection, space and write access otherwise.
        lines.Add("What to do next: "
            + (IsCloud(kind)
                ? "check the bucket and keys for " + TargetLabel(kind) + " on the Offsite World Backups tile, and that this PC is online. "
                : "check that the drive or network share for the backup folder is connected, has free space, and that Peldedex can write to it. ")
            + "Peldedex retries on its own; select Backup Now on the Offsite World Backups tile to try again sooner.");
        return ActivityDetailText.Lines(lines);
    }
    internal static string TargetLabel(OffsiteTargetKind kind) => kind switch
    {
        OffsiteTargetKind.BackblazeB2 => "Backblaze B2",
        OffsiteTargetKind.S3 => "S3 storage",
        _ => "the backup folder"
    };
    private static bool IsTargetFailure(Exception exception, System.Threading.CancellationToken cancellationToken) =>
        /* Being stopped (shutdown, a settings save, the operator) is never an error
           to recall: offsite work is copies that may simply not have happened yet. */
        exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested;
    /// <summary>
    /// Arms are tried in order and the first match wins. A B2 error with code bucket_not_found and
    /// status 401 gets the bucket message, because that arm comes first. For IO errors only the low
    /// 16 bits of HResult are compared: 0x80070070 masks to 0x70, which is 112, and maps to the
    /// full-drive message.
    /// </summary>
    internal static string Describe(Exception exception) => exception switch
    {
        OffsiteNotConfiguredException => exception.Message,
        BackblazeB2Exception b2 when b2.Code is "bucket_not_found" or "bucket_not_allowed" =>
            "The Backblaze B2 bucket was not found, or the application key cannot use it.",
        BackblazeB2Exception { Status: System.Net.HttpStatusCode.Unauthorized } =>
            "Backblaze B2 did not accept the key ID and application key.",
        BackblazeB2Exception { Status: System.Net.HttpStatusCode.Forbidden } =>
            "Backblaze B2 refused the request; the key may lack a capability or the account may be over its cap.",
        BackblazeB2Exception b2 => $"Backblaze B2 returned an error ({(int)b2.Status}).",
        S3Exception { Code: "NoSuchBucket" } =>
            "The S3 bucket was not found at that endpoint.",
        S3Exception { Code: "InvalidAccessKeyId" or "SignatureDoesNotMatch" } or S3Exception { Status: System.Net.HttpStatusCode.Unauthorized } =>
            "The S3 storage did not accept the access key ID and secret access key.",
        S3Exception { Code: "AuthorizationHeaderMalformed" } =>
            "The S3 storage expects a different region.",
        S3Exception { Status: System.Net.HttpStatusCode.Forbidden } =>
            "The S3 storage refused the request; the key may lack permission for this bucket.",
        S3Exception s3 => $"The S3 storage returned an error ({(int)s3.Status}).",
        OffsiteVerificationException => "The stored copy did not verify against the checksum Peldedex uploaded, so it was not counted.",
        OffsiteKeyUnavailableException => exception.Message,
        CryptographicException => "The offsite copy could not be decrypted. The key is wrong, or the copy was changed or damaged.",
        HttpRequestException or TaskCanceledException or TimeoutException => "Peldedex could not reach the cloud storage.",
        DirectoryNotFoundException or DriveNotFoundException => "The backup folder is not available. Is the drive connected, or the network share reachable from this PC?",
        UnauthorizedAccessException => "Windows refused access to the backup folder. For a network share, the Peldedex Service account needs write access to it.",
        IOException io when (io.HResult & 0xFFFF) is 39 or 112 => "The backup folder's drive is full.",
        InvalidDataException => "Peldedex found unexpected data and stopped to keep the copies safe.",
        _ => "The offsite copy did not finish (" + exception.GetType().Name + ")."
    };
    /// <summary>
    /// Uploads the newest local settings backup as an encrypted single-entry zip, only if no remote
    /// copy already has the ID BackupId + ".zip". It then prunes old remote copies even when
    /// nothing was uploaded. Returns 1 after an upload and 0 otherwise.
    /// </summary>
    private async System.Threading.Tasks.Task<int> CopyPeldedexSettingsAsync(IOffsiteTarget target, byte[] key, System.Collections.Generic.List<string> copiedLines, System.Threading.CancellationToken cancellationToken)
    {
        var newest = NewestLocalPeldedexSettings();
        if (newest is null)
        {
            return 0;
        }
        var remote = (await target.ListAsync(PeldedexSettingsProfileId, cancellationToken).ConfigureAwait(false)).ToList();
        var objectSuffix = ".zip";
        var objectId = newest.Value.Content.BackupId + objectSuffix;
        var uploaded = 0;
        if (remote.All(copy => copy.BackupId != objectId))
        {
            Directory.CreateDirectory(_paths.OffsiteBackupStagingDirectory);
            var zip = Path.Combine(_paths.OffsiteBackupStagingDirectory, Guid.NewGuid().ToString("N") + ".settings.zip.tmp");
            try
            {
                var settingsText = newest.Value.Text;
                var bytes = Encoding.UTF8.GetBytes(settingsText);
                // The archive must be disposed before its file length is read and before upload,
                // because ZipArchive writes the zip's central directory on dispose.
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                {
                    var entry = archive.CreateEntry(PeldedexSettingsEntryName, CompressionLevel.Optimal);
                    // The entry's timestamp is the backup's own creation time, not the moment the
                    // zip is built.
                    entry.LastWriteTime = newest.Value.Content.CreatedUtc;
                    await using var stream = entry.Open();
                    await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                }
                // SizeBytes is the zip file's length. UploadCopyAsync compares that against the
                // file it opens, so the zip must not change between here and the upload.
                var item = new ServerBackupItem(
                    objectId,
                    ServerBackupKind.Manual,
                    newest.Value.Content.CreatedUtc,
                    new FileInfo(zip).Length,
                    1,
                    bytes.Length,
                    null, null, false);
                // The new remote object joins the list, so the pruning below counts it among the
                // copies kept.
                remote.Add(await UploadCopyAsync(target, PeldedexSettingsProfileId, item, key, cancellationToken, sourcePath: zip).ConfigureAwait(false));
                uploaded = 1;
                copiedLines.Add("• Peldedex settings: the settings backup made " + ActivityDetailText.When(newest.Value.Content.CreatedUtc, _time));
            }
            finally
            {
                try { File.Delete(zip); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        // Copies are ordered newest first, and everything past PeldedexSettingsOffsiteKeepCount is
        // deleted. Example: with a keep count of 3 and four copies listed, only the oldest is
        // deleted. A delete failure propagates and stops the pruning.
        foreach (var copy in remote.OrderByDescending(copy => copy.CreatedAtUtc).Skip(PeldedexSettingsOffsiteKeepCount))
        {
            await target.DeleteAsync(copy, cancellationToken).ConfigureAwait(false);
        }
        return uploaded;
    }

    // the newest Peldedex settings backup on this PC whose file name matches its content
    private (string Text, PeldedexSettingsBackupContent Content)? NewestLocalPeldedexSettings()
    {
        if (!Directory.Exists(_paths.PeldedexSettingsBackupsDirectory))
        {
            return null;
        }
        // Files are tried in descending ordinal name order, and the first that passes the checks
        // is returned. Files over the size limit are skipped without being read.
        foreach (var file in Directory.EnumerateFiles(_paths.PeldedexSettingsBackupsDirectory, "*.peldedex-settings.json")
            .OrderByDescending(file => Path.GetFileName(file), StringComparer.Ordinal))
        {
            try
            {
                if (new FileInfo(file).Length > 786432L)
                {
                    continue;
                }
                var text = File.ReadAllText(file);
                var content = Peldedex.Core.Backup.PeldedexSettings.PeldedexSettingsBackupFile.Read(text);
                // The file name must equal the parsed BackupId plus the suffix. A renamed or
                // mismatched file is passed over in favour of the next one.
                if (Path.GetFileName(file) == content.BackupId + ".peldedex-settings.json")
                {
                    return (text, content);
                }
            }
            catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                // a newer file may be mid-write; an older backup still applies
            }
        }
        // Reached when the directory holds no valid settings backup. The caller then uploads
        // nothing and returns 0.
        return null;
    }
}
