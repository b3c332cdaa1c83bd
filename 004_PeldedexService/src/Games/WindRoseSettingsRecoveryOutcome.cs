using Peldedex.Core.Updates;

namespace Peldedex.Service.Games;

/// <summary>
/// Outcome of the startup matcher. Only <see cref="NoTransaction"/> and
/// <see cref="OriginalState"/> permit a new update attempt; every unmatched or ambiguous
/// state remains a hard block.
/// </summary>
internal enum WindRoseSettingsRecoveryOutcome
{
    /// <summary>
    /// NoTransaction is 0, the default, and it is one of the two outcomes that permit an update.
    /// </summary>
    NoTransaction,
    OriginalState,
    /// <summary>
    /// IntendedState is not listed as permitting a new attempt.
    /// </summary>
    IntendedState
}
