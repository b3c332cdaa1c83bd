using System.Text.Json;
using Peldedex.Core.Backup.Offsite;
using Peldedex.Service.Backups;

namespace Peldedex.Service.PeldedexSettings;

/// <summary>
///     The secret half of the Offsite group: the exported keys file of the cloud targets.
/// </summary>
internal sealed record OffsiteSettingsSecrets(string KeysFile);

/// <summary>
///     The plain half of the Offsite group: where the copies go, what each target
///     keeps, and which of them are on. No key of any of those targets is in it.
/// </summary>
internal sealed record OffsitePlainSettings(
    bool? DriveEnabled = null,
    string? DriveFolder = null,
    int? DriveRetentionCount = null,
    bool? B2Enabled = null,
    string? B2BucketName = null,
    int? B2RetentionCount = null,
    bool? S3Enabled = null,
    string? S3Endpoint = null,
    string? S3Region = null,
    string? S3BucketName = null,
    int? S3RetentionCount = null)
{
    /// <summary>
    /// Copies only the plain fields, so no key passes through this record.
    /// </summary>
    public static OffsitePlainSettings From(OffsiteBackupConfiguration configuration) =>
        new(configuration.DriveEnabled, configuration.DriveFolder, configuration.DriveRetentionCount,
            configuration.B2Enabled, configuration.B2BucketName, configuration.B2RetentionCount,
            configuration.S3Enabled, configuration.S3Endpoint, configuration.S3Region, configuration.S3BucketName,
            configuration.S3RetentionCount);

    /// <summary>
    ///     Whether these settings name a B2 or S3 target, whose keys only come along
    ///     with this group's secret.
    /// </summary>
    public bool HasCloud => B2Enabled is true || S3Enabled is true ||
                            !string.IsNullOrEmpty(B2BucketName) || !string.IsNullOrEmpty(S3BucketName);
}

/// <summary>
///     Where offsite copies are made, and the keys of the two clouds they may live on.
///     The keys travel in the secret half; the plain half holds the targets themselves.
/// </summary>
internal sealed class OffsiteSettingsGroup(Func<OffsiteBackupCoordinator?> coordinator) : IPeldedexSettingsGroup
{
    public string Id => "offsite";

    public async Task<CapturedSettingsGroup?> CaptureAsync(CancellationToken cancellationToken)
    {
        var offsite = coordinator();
        if (offsite is null) return null;

        var configuration = await offsite.GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
        // Nothing is captured when all three targets are off and neither a folder nor a B2 bucket
        // is set.
        if (configuration is { DriveEnabled: false, B2Enabled: false, S3Enabled: false }
            && string.IsNullOrEmpty(configuration.DriveFolder)
            && string.IsNullOrEmpty(configuration.B2BucketName)) return null;

        // The keys are exported on every capture, even when only the folder target is set.
        var keys = await offsite.ExportKeysAsync(cancellationToken).ConfigureAwait(false);
        return new CapturedSettingsGroup(
            SettingsJson.ToElement(OffsitePlainSettings.From(configuration)),
            SettingsJson.ToElement(new OffsiteSettingsSecrets(keys.FileText)));
    }

    public async Task<string?> ApplyAsync(
        JsonElement plain, JsonElement? secretsElement, LocalServerLookup servers, CancellationToken cancellationToken)
    {
        var saved = SettingsJson.Read<OffsitePlainSettings>(plain);
        // A bundle without DriveEnabled counts as older. Without secrets it is left out entirely;
        // with secrets only its keys are restored.
        var older = saved.DriveEnabled is null;

        // Without its key an older bundle's clouds cannot be described and may not be
        // switched on, so the whole read-write is left out.
        if (secretsElement is null && older)
            return "Offsite backup locations were left as they are: they need the restore phrase.";

        // This is reached only past the early return, so an older bundle without secrets gets its
        // note even where the coordinator is missing.
        var offsite = coordinator()
            ?? throw new InvalidOperationException("Offsite backups are not available in this Peldedex Service.");

        // The keys first, so that the destinations a moment later describe clouds
        // this PC can reach.
        if (secretsElement is { } secretsJson)
        {
            var secrets = SettingsJson.Read<OffsiteSettingsSecrets>(secretsJson);
            OffsiteKeysFile.Read(secrets.KeysFile);
            await offsite.ImportKeysAsync(secrets.KeysFile, cancellationToken).ConfigureAwait(false);
        }

        if (older) return null;

        // The current settings, so that the clouds' switches and buckets stay as this
        // PC has them.
        var now = await offsite.GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
        // A blank or whitespace-only saved folder keeps this PC's folder. For example, saved " "
        // with current "X" gives "X".
        var folder = string.IsNullOrWhiteSpace(saved.DriveFolder) ? now.DriveFolder : saved.DriveFolder;
        // The folder target is switched on only when it was on in the bundle, a folder is known
        // and this PC can reach it. Otherwise it is saved off and a note says so.
        var driveOn = saved.DriveEnabled is true && folder is not null && offsite.IsReachableFolder(folder);

        // Through the coordinator, not straight to the file.
        await offsite.SaveSettingsAsync(new OffsiteBackupSettingsPayload(
            B2Enabled: now.B2Enabled,
            B2BucketName: now.B2BucketName,
            B2RetentionCount: saved.B2RetentionCount,
            B2KeyId: null,
            B2ApplicationKey: null,
            ClearB2Credentials: false,
            DriveEnabled: driveOn,
            DriveFolder: folder,
            DriveRetentionCount: saved.DriveRetentionCount,
            S3: new OffsiteS3SettingsPayload(
                Enabled: now.S3Enabled,
                Endpoint: now.S3Endpoint,
                Region: now.S3Region,
                BucketName: now.S3BucketName,
                RetentionCount: saved.S3RetentionCount,
                null,
                null,
                false)), cancellationToken).ConfigureAwait(false);

        // Notes are joined with spaces. With no notes the method returns null, meaning there is
        // nothing to report.
        var notes = new List<string>();
        if (saved.DriveEnabled is true && !driveOn)
            notes.Add("The backup folder was restored switched off: this PC cannot reach it.");
        // HasCloud is also true when a bucket name is set with its target off.
        if (secretsElement is null && saved.HasCloud)
            notes.Add("Backblaze B2 and S3 were left as they are: their keys need the restore phrase.");
        return notes.Count == 0 ? null : string.Join(" ", notes);
    }
}
