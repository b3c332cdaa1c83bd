/*
 * World creation decisions and the two phases a creation record can take.
 */
using Peldedex.Core.Configuration;

namespace Peldedex.Service.Games;

internal enum TerrariaWorldCreationDecision
{
    Held,
    ReserveCreation,
    RecordExisting,
    LoadExisting
}

internal enum TerrariaWorldCreationPhase
{
    CreationReserved,
    ExistingObserved
}
