using Peldedex.Core.Activity;
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Ipc;
using Peldedex.Service.Activity;
using Peldedex.Service.Supervisor;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Backups;

internal sealed partial class OffsiteBackupCoordinator
{
    internal string DownloadStagingDirectory => Path.Combine(_paths.OffsiteBackupStagingDirectory, "Download");

    /// <summary>
    /// Copies the chosen offsite backup from its provider and verifies it the same way an upload
    /// is verified: decrypt-to-hash, length, then SHA-256.
    /// </summary>
    private async Task<(IOffsiteTarget Target, OffsiteObject Object, OffsiteDecryptResult Verified)> FetchVerifiedAsync(
        Guid profileId,
        OffsiteTargetKind kind,
        string backupId,
        string staging,
        string plain,
        Action downloading,
        Action checking,
        CancellationToken cancellationToken)
    {
        var configuration = await GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
        if (!IsConfigured(configuration, kind))
        {
            throw new InvalidOperationException(TargetLabel(kind) + " is not set up.");
        }
        var target = await _targets.CreateAsync(kind, configuration, cancellationToken).ConfigureAwait(false);
        var objects = await ListWithSourceAsync(target, profileId, cancellationToken).ConfigureAwait(false);
        // The backup is matched by BackupId in the current listing. If it has since been removed,
        // the request fails and nothing is downloaded.
        var item = objects.FirstOrDefault(candidate => candidate.BackupId == backupId)
            ?? throw new FileNotFoundException("That offsite backup is no longer listed.");

        downloading();
        Directory.CreateDirectory(staging);
        // The name depends on whether the copy is encrypted. PrepareDownloadAsync deletes the
        // leftover ciphertext by this exact name.
        var downloaded = Path.Combine(staging, item.Encrypted ? "download.kenc" : "download.zip");
        // CreateNew fails rather than overwrite. The staging folder is new for each request, so
        // nothing is expected there yet.
        await using (var output = new FileStream(downloaded, FileMode.CreateNew,
            FileAccess.Write, FileShare.None, 65536, useAsync: true))
        {
            await target.DownloadAsync(item, output, cancellationToken).ConfigureAwait(false);
        }

        checking();
        OffsiteDecryptResult decrypted;
        if (item.Encrypted)
        {
            var keyring = await _secrets.GetKeyringAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await using var input = new FileStream(downloaded, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true);
                await using var output = new FileStream(plain, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 65536, useAsync: true);
                decrypted = await OffsiteBackupEnvelope.DecryptAsync(input, output, keyring, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // The keyring keys are zeroed even when decryption or the file opens throw.
                foreach (var key in keyring.Keys)
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
                }
            }
        }
        else
        {
            // An unencrypted copy is hashed after the move, so it is verified at the path that is
            // served.
            File.Move(downloaded, plain);
            var (sha256, length) = await LocalDriveOffsiteTarget.HashFileAsync(plain, cancellationToken).ConfigureAwait(false);
            decrypted = new OffsiteDecryptResult(sha256, length);
        }
        // Both the length and the SHA-256 must match what the listing recorded. Any mismatch
        // throws, and the caller deletes the whole staging folder.
        if (decrypted.PlainLength != item.PlainSizeBytes || decrypted.PlainSha256 != item.PlainSha256)
        {
            throw new InvalidDataException("The offsite backup was read back, but its checksum does not match the backup Peldedex copied.");
        }
        return (target, item, decrypted);
    }

    /// <summary>Stages one offsite copy for the portal and returns its download link.</summary>
    /// <remarks>
    /// Every copy is verified after download against the length and checksum Peldedex recorded,
    /// so the operator downloads the same artifact a restore uses, or gets an error instead.
    /// </remarks>
    public async Task<PrepareBackupDownloadResult> PrepareDownloadAsync(
        PrepareOffsiteBackupDownloadPayload payload,
        CancellationToken cancellationToken,
        IOperationSteps? steps = null)
    {
        ArgumentNullException.ThrowIfNull(payload);
        if (payload.ProfileId == Guid.Empty || !OffsiteBackupRules.IsBackupId(payload.BackupId)
            || !Enum.IsDefined(payload.Target))
        {
            throw new InvalidDataException("Choose a listed offsite backup.");
        }
        // Progress is optional; with no steps object, reporting is skipped.
        steps?.Report(1, DownloadOperationProgress.OffsiteSteps[0]);

        // Expired staging folders are cleared before each new request. This is the only cleanup
        // shown for them.
        PruneDownloadStaging();
        var staging = Path.Combine(DownloadStagingDirectory, Guid.NewGuid().ToString("N"));
        // BackupId becomes a file name only after IsBackupId has accepted it above.
        var plain = Path.Combine(staging, payload.BackupId);
        try
        {
            // The staged file must resolve inside RootDirectory. The relative path is also what
            // DescribeDownloadAsync receives.
            var relative = Path.GetRelativePath(_paths.RootDirectory, plain).Replace('\\', '/');
            if (relative.StartsWith("../", StringComparison.Ordinal) || Path.IsPathFullyQualified(relative))
            {
                throw new InvalidDataException("Peldedex's offsite download folder is outside its portable folder.");
            }

            await FetchVerifiedAsync(
                payload.ProfileId,
                payload.Target,
                payload.BackupId,
                staging,
                plain,
                () => steps?.Report(2, DownloadOperationProgress.OffsiteSteps[1]),
                () => steps?.Report(3, DownloadOperationProgress.OffsiteSteps[2]),
                cancellationToken).ConfigureAwait(false);

            // The verified plain copy is what downloads; the staged ciphertext is no longer needed.
            var encrypted = Path.Combine(staging, "download.kenc");
            if (File.Exists(encrypted))
            {
                File.Delete(encrypted);
            }

            // The folder time is stamped when staging finishes, so pruning counts
            // DownloadStagingLifetime from when the copy became available, not from when the
            // folder was created.
            Directory.SetLastWriteTimeUtc(staging, _time.GetUtcNow().UtcDateTime);
            return new PrepareBackupDownloadResult(
                await GameServerSupervisor.DescribeDownloadAsync(plain, relative, "application/zip",
                    cancellationToken).ConfigureAwait(false));
        }
        catch
        {
            // Any failure, including cancellation, removes the partial staging folder before the
            // exception continues upward.
            TryDeleteDirectory(staging);
            throw;
        }
    }

    internal void PruneDownloadStaging()
    {
        try
        {
            if (!Directory.Exists(DownloadStagingDirectory))
            {
                return;
            }
            var cutoff = _time.GetUtcNow().UtcDateTime - DownloadStagingLifetime;
            foreach (var directory in Directory.EnumerateDirectories(DownloadStagingDirectory))
            {
                // Only folders whose last write time is older than the cutoff are removed. Fresh
                // downloads in progress are left alone.
                if (Directory.GetLastWriteTimeUtc(directory) < cutoff)
                {
                    TryDeleteDirectory(directory);
                }
            }
        }
        catch (IOException)
        {
            // Cleanup is best-effort; a locked staging folder never blocks a new download request.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private async Task<bool> RunTargetAsync(OffsiteTargetKind kind, OffsiteBackupConfiguration configuration, CancellationToken stoppingToken)
    {
        // Only a real pause — and the pause alone, so shutdown still wins — is folded in. Sleep stops
        // the network mid-copy; that throws OperationCanceledException, which must not be read here
        // as "stopping".
        using var passTokenSource = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, _signal.PauseToken);
        var cancellationToken = passTokenSource.Token;
        var started = _time.GetUtcNow();
        lock (_state)
        {
            _state[kind].LastAttemptUtc = started;
        }
        var uploaded = 0;
        var removed = 0;
        // What this provider now holds of each server's backups, counted as the pass reads it:
        // every verified new copy, plus anything the provider already had.
        var stored = 0;
        long storedBytes = 0;
        var servers = 0;
        DateTimeOffset? newest = null;
        byte[]? key = null;
        // Each completed transfer, worded ready for the activity record. A pass that had nothing
        // to send writes no record.
        var copiedLines = new List<string>();
        var removedLines = new List<string>();
        string? working = null;
        var retention = Retention(configuration, kind);
        try
        {
            // Only cloud targets get a key. A null key means drive copies are stored unencrypted.
            key = IsCloud(kind) ? await _secrets.GetOrCreateEncryptionKeyAsync(cancellationToken).ConfigureAwait(false) : null;
            var target = await _targets.CreateAsync(kind, configuration, cancellationToken).ConfigureAwait(false);
            // A provider reconnected or raised in the schedule starts only from then on: what it
            // already holds is never counted as newly copied.
            var enabledAt = kind switch
            {
                OffsiteTargetKind.BackblazeB2 => configuration.B2EnabledAtUtc,
                OffsiteTargetKind.S3 => configuration.S3EnabledAtUtc,
                _ => configuration.DriveEnabledAtUtc
            };
            var removedServers = await GetRemovedAsync(cancellationToken).ConfigureAwait(false);
            foreach (var (profileId, profileLabel) in await _local.ListProfilesAsync(cancellationToken).ConfigureAwait(false))
            {
                // A server the operator removed is not read or backed up again.
                if (removedServers.ContainsKey(profileId))
                {
                    continue;
                }
                var serverName = ActivityDetailText.Label(profileLabel, "A game server");
                var catalog = await _local.GetCatalogAsync(profileId, cancellationToken).ConfigureAwait(false);
                // A server with no catalog is skipped entirely and adds nothing to the provider
                // summary.
                if (catalog is null)
                {
                    continue;
                }
                // A registered server may not have made its first backup yet, or its folder may be on
                // a drive that is not connected. Its remote copies still count toward what the
                // provider holds; nothing is copied or removed for it.
                if (catalog.Backups.Count == 0)
                {
                    RememberCopies(await _targets.CreateAsync(kind, configuration, cancellationToken).ConfigureAwait(false) is null
                        ? Array.Empty<OffsiteObject>()
                        : await target.ListAsync(profileId, cancellationToken).ConfigureAwait(false),
                        ref stored, ref storedBytes, ref servers, ref newest);
                    continue;
                }
                var remote = (await target.ListAsync(profileId, cancellationToken).ConfigureAwait(false)).ToList();
                // The non-null assertion holds because an empty catalog has already continued
                // above.
                var newestBackup = catalog.Backups.MaxBy(item => item.CreatedAtUtc)!;
                // Order matters here: the reconnect filter runs first, Take(retention) keeps the
                // newest eligible backups, and only then are those already on the target dropped.
                // With retention 3, five local backups and the two newest already remote, only the
                // third newest is uploaded. The already-held copies still use up retention slots.
                var wanted = catalog.Backups.OrderByDescending(item => item.CreatedAtUtc)
                    // A reconnected provider starts from the backups made after that moment, not
                    // from a full re-copy of whatever this PC still keeps locally: backups already
                    // on the target survive reconnects. The server's newest backup is the
                    // exception - its settings companion describes the current configuration,
                    // which a drive that was away may hold from an older upload, so it stays
                    // eligible for the catch-up.
                    .Where(item => enabledAt is null || item.CreatedAtUtc >= enabledAt.Value || item.BackupId == newestBackup.BackupId)
                    .Take(retention)
                    .Where(item => remote.All(copy => copy.BackupId != item.BackupId))
                    .ToList();
                foreach (var item in wanted)
                {
                    working = $"{serverName}, the backup made {ActivityDetailText.When(item.CreatedAtUtc, _time)} ({ActivityDetailText.Bytes(item.SizeBytes)})";
                    var copyStarted = _time.GetUtcNow();
                    var copy = await UploadAsync(target, profileId, item, key, cancellationToken).ConfigureAwait(false);
                    // The new copy is added to the remote list so SelectExpired weighs it
                    // alongside older copies in this same pass.
                    remote.Add(copy);
                    uploaded++;
                    copiedLines.Add(DescribeCopy(kind, serverName, item, copy, _time.GetUtcNow() - copyStarted, _time));
                }
                working = serverName + ", removing copies past retention";
                foreach (var expired in SelectExpired(remote, catalog, retention))
                {
                    await target.DeleteAsync(expired, cancellationToken).ConfigureAwait(false);
                    // Removing the expired copy keeps the list to the copies that survive, which
                    // is what RememberCopies counts into the provider summary.
                    remote.Remove(expired);
                    removed++;
                    removedLines.Add($"• {serverName}: the copy of the backup made {ActivityDetailText.When(expired.CreatedAtUtc, _time)} ({ActivityDetailText.Bytes(expired.StoredBytes)})");
                }
                working = null;
                RememberCopies(remote, ref stored, ref storedBytes, ref servers, ref newest);
            }
            // Peldedex's own settings ride along, independent of any one server.
            working = "Peldedex settings";
            // Settings uploads add to the uploaded count, so a pass that copied only settings
            // still writes an activity record.
            uploaded += await CopyPeldedexSettingsAsync(target, key, copiedLines, cancellationToken).ConfigureAwait(false);
            working = null;
            lock (_state)
            {
                var state = _state[kind];
                // Clearing NotifiedProblem means a failure with the same message after a success
                // is announced again, not suppressed as a repeat.
                state.LastSuccessUtc = _time.GetUtcNow(); state.LastProblem = null;
                state.Uploaded = uploaded; state.Removed = removed; state.NotifiedProblem = null;
                state.FolderMissingSinceUtc = null;
                // This provider's stable summary: repainted after every run so switching or
                // returning to a provider shows its own numbers, not this pass's leftovers.
                state.CopiesStored = stored;
                state.StoredBytes = storedBytes;
                state.ServersCovered = servers;
                state.NewestCopyUtc = newest;
            }
            // A pass that copied and removed nothing writes no record, but the state summary above
            // is still refreshed.
            if (uploaded + removed > 0)
            {
                await RecordAsync(kind, PeldedexActivityStatus.Success,
                    $"Copied {uploaded} backup(s) to {TargetLabel(kind)} and verified each copy." + (removed == 0 ? string.Empty : $" Removed {removed} older offsite copy(ies) past retention."),
                    stoppingToken,
                    DescribePass(kind, retention, copiedLines, removedLines, stored, storedBytes, servers, newest, _time)).ConfigureAwait(false);
            }
            return true;
        }
        catch (OperationCanceledException) when (passTokenSource.IsCancellationRequested && !stoppingToken.IsCancellationRequested)
        {
            // Sleep interrupted a real pause. The interrupted transfer is retried on the next pass.
            // Deliberately not recorded in the activity history: a sleep and wake must not litter it
            // with an entry an operator would read as something having stopped working.
            lock (_state)
            {
                _state[kind].LastProblem = "Paused for scheduled sleep; resumes after wake.";
            }
            _logger.LogInformation("Offsite copy to {Target} paused for scheduled sleep after {Uploaded} upload(s)", kind, uploaded);
            return true;
        }
        catch (Exception exception) when (IsTargetFailure(exception, stoppingToken)
            && kind == OffsiteTargetKind.LocalDrive && IsFolderMissing(exception, configuration.DriveFolder))
        {
            // The backup folder is not reachable: the drive is not connected, or the network share
            // has not mounted yet. A drive legitimately away for hours must not raise the red
            // offsite alert: the next scheduled check retries quietly, and the operator is told on
            // Discord and in the window only once the folder has stayed missing for
            // OffsiteBackupRules.FolderMissingAlertAfter.
            var now = _time.GetUtcNow();
            DateTimeOffset since;
            bool critical;
            bool alert;
            lock (_state)
            {
                var state = _state[kind];
                // The first missing time is kept across retries and cleared only by a successful
                // pass. That is why the alert threshold measures how long the folder has been
                // missing, not how long one attempt took.
                since = state.FolderMissingSinceUtc ??= now;
                state.Uploaded = uploaded; state.Removed = removed;
                // Below the threshold the run is treated as waiting: it is logged at information
                // level, with no record and no Discord notice.
                critical = now - since >= OffsiteBackupRules.FolderMissingAlertAfter;
                state.LastProblem = critical ? FolderMissingForADayMessage : FolderWaitingMessage;
                // Governed by the remembered problem and its Discord timer, never by this run's
                // uploaded count: that count belongs to the whole run and can reset between retries.
                alert = critical && (state.NotifiedProblem != FolderMissingForADayMessage
                    || state.NotifiedAtUtc is null || now - state.NotifiedAtUtc >= DiscordRepeatInterval);
                if (alert)
                {
                    state.NotifiedProblem = FolderMissingForADayMessage;
                    state.NotifiedAtUtc = now;
                }
            }
            if (critical)
            {
                _logger.LogWarning("The offsite backup folder has not been reachable for over a day ({FailureType})", exception.GetType().Name);
                if (alert)
                {
                    var folderMessage = $"Offsite copy to {TargetLabel(kind)} did not finish: {FolderMissingForADayMessage} Local backups are unaffected; Peldedex keeps checking.";
                    await RecordAsync(kind, PeldedexActivityStatus.Failure, folderMessage, stoppingToken,
                        DescribeFailure(kind, FolderMissingForADayMessage, working, copiedLines, removedLines,
                            "Not reachable since: " + ActivityDetailText.When(since, _time))).ConfigureAwait(false);
                    try
                    {
                        await _notifier.NotifyAsync(folderMessage, stoppingToken).ConfigureAwait(false);
                    }
                    catch (Exception notifyException) when (notifyException is not OperationCanceledException)
                    {
                        _logger.LogWarning("The offsite failure Discord notice was not delivered ({FailureType})", notifyException.GetType().Name);
                    }
                }
            }
            else
            {
                _logger.LogInformation("Offsite copy to the backup folder is waiting: the folder is not reachable ({FailureType})", exception.GetType().Name);
            }
            // Returning false marks the pass as unfinished for the caller, as with any other
            // target failure.
            return false;
        }
        catch (Exception exception) when (IsTargetFailure(exception, stoppingToken))
        {
            var message = Describe(exception);
            bool notify;
            lock (_state)
            {
                var state = _state[kind]; state.LastProblem = message;
                state.Uploaded = uploaded; state.Removed = removed;
                var now = _time.GetUtcNow();
                // A different message notifies at once. The same message is held back until
                // DiscordRepeatInterval has passed, so a provider failing on every pass does not
                // send repeated notices.
                notify = state.NotifiedProblem != message || state.NotifiedAtUtc is null || now - state.NotifiedAtUtc >= DiscordRepeatInterval;
                if (notify)
                {
                    state.NotifiedProblem = message;
                    state.NotifiedAtUtc = now;
                }
            }
            _logger.LogWarning("Offsite copy to {Target} failed ({FailureType}); local backups are unaffected", kind, exception.GetType().Name);
            var failureMessage = $"Offsite copy to {TargetLabel(kind)} did not finish: {message} Local backups are unaffected; Peldedex retries automatically.";
            await RecordAsync(kind, PeldedexActivityStatus.Failure, failureMessage, stoppingToken,
                DescribeFailure(kind, message, working, copiedLines, removedLines, null)).ConfigureAwait(false);
            if (notify)
            {
                try
                {
                    await _notifier.NotifyAsync(failureMessage, stoppingToken).ConfigureAwait(false);
                }
                catch (Exception notifyException) when (notifyException is not OperationCanceledException)
                {
                    _logger.LogWarning("The offsite failure Discord notice was not delivered ({FailureType})", notifyException.GetType().Name);
                }
            }
            return false;
        }
        finally
        {
            // The key is zeroed on every exit path: success, pause, or failure.
            if (key is not null)
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
            }
        }
    }

    private async Task<byte[]?> ReadSettingsCompanionAsync(IOffsiteTarget target, OffsiteObject item, CancellationToken cancellationToken)
    {
        await using var downloaded = new MemoryStream();
        // The ciphertext cap is the 262_144-byte plaintext cap plus 4_096 bytes of slack, so an
        // oversized companion fails while streaming, not after it has been buffered in memory.
        await target.DownloadSettingsAsync(item, new LimitedWriteStream(downloaded, 266_240), cancellationToken).ConfigureAwait(false);
        if (!item.Encrypted)
        {
            return downloaded.ToArray();
        }
        var keyring = await _secrets.GetKeyringAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            downloaded.Position = 0;
            await using var plain = new MemoryStream();
            // Decrypted settings are capped at 262_144 bytes, the same limit enforced before
            // upload.
            await OffsiteBackupEnvelope.DecryptAsync(downloaded, new LimitedWriteStream(plain, 262_144), keyring, cancellationToken).ConfigureAwait(false);
            return plain.ToArray();
        }
        finally
        {
            foreach (var key in keyring.Keys)
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
            }
        }
    }

    private async Task<OffsiteObject> UploadAsync(IOffsiteTarget target, Guid profileId, ServerBackupItem item, byte[]? key, CancellationToken cancellationToken)
    {
        var stored = await UploadCopyAsync(target, profileId, item, key, cancellationToken, null).ConfigureAwait(false);
        // The saved server settings travel as a companion of the backup, never as new availability.
        var settingsPath = _local.SettingsPath(profileId, item.BackupId);
        if (settingsPath is null)
        {
            return stored;
        }
        if (key is null)
        {
            await target.UploadSettingsAsync(profileId, item.BackupId, settingsPath, cancellationToken).ConfigureAwait(false);
            // HasSettings is set on the returned copy only after the companion upload succeeds.
            return stored with { HasSettings = true };
        }
        Directory.CreateDirectory(_paths.OffsiteBackupStagingDirectory);
        // A unique scratch name keeps concurrent uploads from writing to the same temporary file.
        var encrypted = Path.Combine(_paths.OffsiteBackupStagingDirectory, Guid.NewGuid().ToString("N") + ".kenc.tmp");
        try
        {
            await using (var input = new FileStream(settingsPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true))
            await using (var output = new FileStream(encrypted, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, useAsync: true))
            {
                // Settings above 262_144 bytes are refused before encrypting, so every uploaded
                // companion fits under the cap ReadSettingsCompanionAsync applies on readback.
                if (input.Length > 262_144)
                {
                    throw new InvalidDataException("The saved server settings are too large.");
                }
                await OffsiteBackupEnvelope.EncryptAsync(
                    input,
                    output,
                    key,
                    cancellationToken,
                    1_048_576).ConfigureAwait(false);
            }
            await target.UploadSettingsAsync(profileId, item.BackupId, encrypted, cancellationToken).ConfigureAwait(false);
            return stored with { HasSettings = true };
        }
        finally
        {
            try
            {
                // The scratch file is deleted whether encryption or upload succeeded or failed.
                File.Delete(encrypted);
            }
            catch (IOException)
            {
                // A private scratch file cannot make a complete encrypted backup become unavailable.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
