/*
 * Kinds of off-site backup target, numbered from 1, so the default value of zero matches no
 * member.
 */
namespace Peldedex.Core.Backup.Offsite;

public enum OffsiteTargetKind
{
    BackblazeB2 = 1,
    LocalDrive = 2,
    S3 = 3,
    OneDriveSync = 4,
}
