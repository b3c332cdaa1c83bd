/*
 * Restore phrase states: none, waiting for confirmation, or confirmed; None is the default.
 */
using Peldedex.Core.Ipc;

namespace Peldedex.Service.PeldedexSettings;

internal enum RestorePhraseState
{
    None,
    WaitingForConfirmation,
    Confirmed
}
