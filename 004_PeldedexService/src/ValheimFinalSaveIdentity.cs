/*
 * Enumerates settings transaction phases and the state a recovery restores; the defaults are
 * Prepared and NoTransaction.
 */
using Peldedex.Core;
using Peldedex.Core.Ipc;

namespace Peldedex.Service;

internal enum WindRoseSettingsTransactionPhase
{
    Prepared,
    WorldPublished,
    NativePublished,
    ProfilePublished,
}

internal enum WindRoseSettingsRecoveryOutcome
{
    NoTransaction,
    OriginalState,
    IntendedState,
}
