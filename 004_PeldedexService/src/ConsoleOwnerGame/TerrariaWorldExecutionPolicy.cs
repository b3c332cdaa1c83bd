using Peldedex.Service.Games;

namespace Peldedex.Service.ConsoleOwnerGame;

internal static class TerrariaWorldExecutionPolicy
{
    /// <summary>
    /// A default decision counts as unavailable. ReserveCreation needs the CreationReserved phase, an
    /// absent world in an empty root and no prior non-session evidence. Any other decision needs only an
    /// existing regular world, and the phase and evidence are not checked.
    /// </summary>
    internal static void RequireOriginalTarget(
        TerrariaWorldCreationDecision? originalDecision,
        TerrariaWorldCreationPhase recordPhase,
        TerrariaWorldTargetObservation observation,
        bool priorNonSessionEvidence)
    {
        if (originalDecision is null or default(TerrariaWorldCreationDecision)
            || !Enum.IsDefined(originalDecision.Value)
            || !Enum.IsDefined(recordPhase) || !Enum.IsDefined(observation))
        {
            throw new InvalidDataException("Original world execution decision unavailable.");
        }

        if (originalDecision == TerrariaWorldCreationDecision.ReserveCreation)
        {
            if (recordPhase != TerrariaWorldCreationPhase.CreationReserved
                || observation != TerrariaWorldTargetObservation.AbsentEmptyRoot
                || priorNonSessionEvidence)
            {
                throw new InvalidDataException("Original fresh-world execution target changed.");
            }

            return;
        }

        if (observation != TerrariaWorldTargetObservation.ExistingRegularWorld)
        {
            throw new InvalidDataException("Original existing-world execution target changed.");
        }
    }
}
