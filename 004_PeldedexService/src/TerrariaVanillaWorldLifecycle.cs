/*
 * Enumerates world creation decisions, target observations, creation phases and record states;
 * three of these enums explicitly pin their first member to zero.
 */
namespace Peldedex.Service;

internal enum TerrariaWorldCreationDecision
{
    Held,
    ReserveCreation,
    RecordExisting,
    LoadExisting,
}

internal enum TerrariaWorldTargetObservation
{
    AbsentEmptyRoot = 0,
    AbsentNonemptyRoot,
    ExistingRegularWorld,
    Unavailable,
}

internal enum TerrariaWorldCreationPhase
{
    CreationReserved = 0,
    ExistingObserved,
}

internal enum TerrariaWorldRecordState
{
    Absent = 0,
    Present,
    Unavailable,
}
