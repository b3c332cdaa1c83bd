namespace Peldedex.Core.Backup.Offsite;

/// <summary>
/// S3 part of the save-settings request body.
/// </summary>
public sealed record OffsiteS3SettingsPayload(
    bool Enabled,
    string? Endpoint,
    string? Region,
    string? BucketName,
    int? RetentionCount,
    string? AccessKeyId,
    string? SecretAccessKey,
    bool ClearCredentials);
