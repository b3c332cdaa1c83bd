namespace Peldedex.Core.Backup.Offsite;

/// <summary>
/// Save-settings request body.
/// </summary>
public sealed record OffsiteBackupSettingsPayload(
    bool B2Enabled,
    string? B2BucketName,
    int? B2RetentionCount,
    string? B2KeyId,
    string? B2ApplicationKey,
    bool ClearB2Credentials,
    bool DriveEnabled,
    string? DriveFolder,
    int? DriveRetentionCount,
    OffsiteS3SettingsPayload? S3 = null);
