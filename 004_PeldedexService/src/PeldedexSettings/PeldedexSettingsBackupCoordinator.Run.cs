/*
 * Runs one settings backup pass or one restore under the coordinator's shared _gate, so the two
 * never work on the groups at the same time. A backup asks the phrase source for a key and
 * captures each group's plain and secret JSON. It fingerprints both and writes a new backup file
 * only when forced or when the fingerprint differs from the stored state. A restore reads a backup
 * and tries to open its secrets with the given phrase. It then applies each requested group
 * separately, and may adopt the phrase afterwards.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Backup.PeldedexSettings;
using Peldedex.Service.Activity;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.PeldedexSettings;

/// <summary>
/// What the coordinator keeps between runs: whether backing up is on, when the last backup was written,
/// the last pass's problem, and the fingerprint of what that backup held.
/// </summary>
internal sealed record PeldedexSettingsBackupState
{
    public bool Enabled { get; init; }
    public DateTimeOffset? LastBackupUtc { get; init; }
    public string LastProblem { get; init; }
    /// <summary>
    /// Set only after a backup file was written; the next pass compares its fresh fingerprint with
    /// this to decide whether anything changed.
    /// </summary>
    public string? LastFingerprint { get; init; }
}

internal sealed partial class PeldedexSettingsBackupCoordinator
{
    /// <summary>
    /// One pass: captures every group, and writes a backup when the settings changed since the last one,
    /// or always when forced. A problem is recorded in the state rather than thrown.
    /// </summary>
    private async Task BackUpAsync(bool force, IOperationSteps? steps, CancellationToken cancellationToken)
    {
        // The wait happens before the try, so a cancelled wait throws without releasing a gate it
        // never took.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            steps?.Report(1, BackUpChange.Steps[0] + "…");
            var key = await _phrase.GetKeyAsync(cancellationToken).ConfigureAwait(false);
            // Without a key, nothing is captured or written and only the problem is stored in the
            // state.
            if (key is null)
            {
                await WriteStateAsync(state => state with { LastProblem = "Write down the restore phrase and type it back first." }, cancellationToken).ConfigureAwait(false);
                return;
            }

            steps?.Report(2, BackUpChange.Steps[1] + "…");
            var groups = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            var secrets = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var group in _groups)
            {
                // A group that captures nothing is left out of the backup altogether.
                if (await group.CaptureAsync(cancellationToken).ConfigureAwait(false) is not { } captured)
                {
                    continue;
                }

                groups[group.Id] = captured.Plain;
                if (captured.Secrets is { } secret)
                {
                    secrets[group.Id] = secret;
                }
            }

            // The secrets are serialized once and zeroed in the finally below, whether the pass
            // writes a backup, skips it or fails.
            var secretBytes = JsonSerializer.SerializeToUtf8Bytes(secrets);
            try
            {
                // The fingerprint covers plain and secret values together and is computed with the
                // key, so a change in either makes the pass write.
                var fingerprint = PeldedexSettingsSecrets.Fingerprint(key,
                    JsonSerializer.SerializeToUtf8Bytes(new { groups, secrets }));
                // A forced pass skips this comparison and always writes.
                if (!force && fingerprint == (await ReadStateAsync(cancellationToken).ConfigureAwait(false)).LastFingerprint)
                {
                    return;
                }

                steps?.Report(3, BackUpChange.Steps[2] + "…");
                var now = _time.GetUtcNow();
                var backupId = PeldedexSettingsBackupFile.NewBackupId(now);
                // Every group with secrets is listed by ID even though their values are sealed;
                // with no secrets the sealed part is null. The version falls back to 0.0.0 when
                // unset.
                var text = PeldedexSettingsBackupFile.Write(new PeldedexSettingsBackupContent(
                    backupId,
                    now,
                    Version ?? "0.0.0",
                    groups,
                    secrets.Keys.ToArray(),
                    secrets.Count == 0 ? null : PeldedexSettingsSecrets.Seal(secretBytes, key, backupId)));
                Directory.CreateDirectory(_paths.PeldedexSettingsBackupsDirectory);
                // The file name is the new backup ID plus the backup file extension.
                await File.WriteAllTextAsync(Path.Combine(_paths.PeldedexSettingsBackupsDirectory, backupId + PeldedexSettingsBackupFile.FileExtension),
                    text, cancellationToken).ConfigureAwait(false);
                Prune();
                // The state is updated only after the file is written and pruned, so a failed
                // write leaves the old fingerprint and the next pass tries again.
                await WriteStateAsync(state => state with { LastBackupUtc = now, LastProblem = null, LastFingerprint = fingerprint }, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(secretBytes);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning("The Peldedex settings backup failed ({Type}).", exception.GetType().Name);
            await WriteStateAsync(state => state with { LastProblem = "Peldedex could not back up its settings." }, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Applies the ticked groups of one backup. Each group reports its own outcome; one failing group does not
    /// stop the others. A phrase that opened the backup is adopted when this PC has no confirmed phrase.
    /// </summary>
    public async Task<RestorePeldedexSettingsResult> RestoreAsync(RestorePeldedexSettingsPayload payload, IOperationSteps? steps, CancellationToken cancellationToken)
    {
        // The phrase check runs before the source is read.
        PeldedexSettingsBackupRules.ValidatePhrase(payload.Phrase);
        steps?.Report(1, RestoreChange.Steps[0] + "…");
        var content = await ReadSourceAsync(payload.Source, cancellationToken).ConfigureAwait(false);

        steps?.Report(2, RestoreChange.Steps[1] + "…");
        // When opened is null, groups are restored without their secrets and phraseProblem goes
        // back with the results.
        var (opened, phraseProblem) = await TryOpenAsync(content, payload.Phrase, cancellationToken).ConfigureAwait(false);

        steps?.Report(3, RestoreChange.Steps[2] + "…");
        // The local server lookup is done once, before taking the gate, and passed to every
        // group's apply.
        var servers = await LocalServerLookupAsync(cancellationToken).ConfigureAwait(false);
        var results = new List<PeldedexSettingsGroupResult>();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A null group list restores nothing, and a repeated ID is applied only once.
            foreach (var id in (payload.Groups ?? []).Distinct(StringComparer.Ordinal))
            {
                var name = PeldedexSettingsGroups.NameOf(id);
                var group = _groups.FirstOrDefault(candidate => candidate.Id == id);
                // A group absent from the backup is reported before checking whether this service
                // knows that group.
                if (!content.Groups.TryGetValue(id, out var plain))
                {
                    results.Add(new PeldedexSettingsGroupResult(id, name, PeldedexSettingsGroupOutcome.NotInBackup, null));
                    continue;
                }

                if (group is null)
                {
                    results.Add(new PeldedexSettingsGroupResult(id, name, PeldedexSettingsGroupOutcome.Failed, "This Peldedex Service cannot restore this group."));
                    continue;
                }

                JsonElement? secrets = opened is not null && opened.TryGetValue(id, out var secret) ? secret : null;
                try
                {
                    var note = await group.ApplyAsync(plain, secrets, servers, cancellationToken).ConfigureAwait(false);
                    // RestoredWithoutSecrets marks a group whose backup held secrets that were not
                    // opened.
                    var outcome = content.GroupsWithSecrets.Contains(id) && secrets is null
                        ? PeldedexSettingsGroupOutcome.RestoredWithoutSecrets
                        : PeldedexSettingsGroupOutcome.Restored;
                    results.Add(new PeldedexSettingsGroupResult(id, name, outcome, note));
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _logger.LogWarning("Restoring the Peldedex settings group {Group} failed ({Type}).", id, exception.GetType().Name);
                    // One group's failure is recorded and the loop moves on; cancellation still
                    // ends the whole restore, and the gate is released in the finally.
                    results.Add(new PeldedexSettingsGroupResult(id, name, PeldedexSettingsGroupOutcome.Failed, SafeMessage(exception)));
                }
            }
        }
        finally
        {
            _gate.Release();
        }

        steps?.Report(4, RestoreChange.Steps[3] + "…");
        var adopted = false;
        // Adoption runs after the gate is released. It happens only when the secrets opened, the
        // backup has sealed secrets and the phrase parses, and the normalized phrase is what gets
        // adopted.
        if (opened is not null && content.Secrets is not null && RestorePhrase.TryParse(payload.Phrase, out _) is { } normalized)
        {
            adopted = await _phrase.AdoptAsync(normalized, content.Secrets, _time.GetUtcNow(), cancellationToken).ConfigureAwait(false);
        }

        return new RestorePeldedexSettingsResult(results, adopted, phraseProblem);
    }
}
