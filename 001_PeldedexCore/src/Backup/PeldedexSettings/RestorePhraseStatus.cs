/*
 * States of a restore phrase, from None through WaitingForConfirmation to Confirmed; None is the
 * default.
 */
namespace Peldedex.Core.Backup.PeldedexSettings;

public enum RestorePhraseStatus
{
    None,
    WaitingForConfirmation,
    Confirmed,
}
