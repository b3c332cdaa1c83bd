/*
 * Outcomes of restoring one settings group; Restored is zero and is therefore the default.
 */
namespace Peldedex.Core.Backup.PeldedexSettings;

public enum PeldedexSettingsGroupOutcome
{
    Restored,
    RestoredWithoutSecrets,
    Failed,
    NotInBackup,
}
