/*
 * Enums for why a digest was skipped and which offsite target kind it names.
 */
namespace Peldedex.Core.Notifications;

public enum DigestSkipReason
{
    Unknown,
    Override,
    ScheduleOff,
    PeldedexUnavailable,
    SleepRequestFailed,
}

public enum DigestOffsiteKind
{
    SecondDrive,
    BackblazeB2,
    S3,
}
