/*
 * States from inspecting a Terraria setup: the world record, the target folder and the XNA
 * dependency. For XNA they give the architecture found and whether it is missing, available as
 * managed or unavailable.
 */
using System.Reflection.PortableExecutable;
using Microsoft.Win32;

namespace Peldedex.Service.Games;

internal enum TerrariaWorldRecordState
{
    Absent,
    Present,
    Unavailable
}

internal enum TerrariaWorldTargetObservation
{
    AbsentEmptyRoot,
    AbsentNonemptyRoot,
    ExistingRegularWorld,
    Unavailable
}

internal enum TerrariaXnaArchitecture
{
    X86,
    AnyCpu,
    Other
}

internal enum TerrariaXnaAvailabilityState
{
    Missing,
    ManagedAvailable,
    Unavailable
}

/// <summary>
/// Reasons use implicit values in declared order, with IncompleteObservation at 0 as the default.
/// </summary>
internal enum TerrariaXnaAvailabilityReason
{
    IncompleteObservation,
    AmbiguousRelatedProduct,
    AssemblyInspectionUnavailable,
    ReviewedXna4NotInstalled,
    ReviewedProductNotInstalledOrDifferentVersion,
    RelatedProductInventoryMismatch,
    RequiredAssemblyIdentityUnavailable,
    RequiredManagedIdentitiesObservedNativeClosureUnproven
}
