/*
 * Outcomes of capturing a world rollback: Created, Changing or NoFiles, with Created as the
 * default value.
 */
namespace Peldedex.Core.Backup;

public enum WorldRollbackCaptureOutcome
{
    Created,
    Changing,
    NoFiles,
}
