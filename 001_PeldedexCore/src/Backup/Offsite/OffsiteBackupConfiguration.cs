/*
 * Holds the saved offsite backup settings for three targets (B2, Drive and S3), each with an
 * enabled flag, a destination, an optional retention count and an optional enabled time.
 */
namespace Peldedex.Core.Backup.Offsite;

/// <summary>
/// Persisted offsite backup settings. Credentials are not part of this record.
/// </summary>
public sealed record OffsiteBackupConfiguration
{
    public int SchemaVersion { get; init; } = 1;

    public bool B2Enabled { get; init; }

    public string? B2BucketName { get; init; }

    /// <summary>
    /// Null means no count was set, and the record itself does no range check.
    /// </summary>
    public int? B2RetentionCount { get; init; }

    public DateTimeOffset? B2EnabledAtUtc { get; init; }

    public bool DriveEnabled { get; init; }

    public string? DriveFolder { get; init; }

    public int? DriveRetentionCount { get; init; }

    public DateTimeOffset? DriveEnabledAtUtc { get; init; }

    public bool S3Enabled { get; init; }

    public string? S3Endpoint { get; init; }

    public string? S3Region { get; init; }

    public string? S3BucketName { get; init; }

    public int? S3RetentionCount { get; init; }

    public DateTimeOffset? S3EnabledAtUtc { get; init; }
}
