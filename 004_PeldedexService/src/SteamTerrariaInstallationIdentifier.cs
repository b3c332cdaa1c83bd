/*
 * Enumerates the availability, read state, reasons and architecture recorded when checking for a
 * required framework; Missing, Absent, IncompleteObservation and X86 are each the zero value.
 */
using Peldedex.Core.Resolver;

namespace Peldedex.Service;

internal enum TerrariaXnaAvailabilityState
{
    Missing,
    ManagedAvailable,
    Unavailable,
}

internal enum TerrariaXnaReadState
{
    Absent,
    Present,
    Unavailable,
}

internal enum TerrariaXnaAvailabilityReason
{
    IncompleteObservation,
    AmbiguousRelatedProduct,
    AssemblyInspectionUnavailable,
    ReviewedXna4NotInstalled,
    ReviewedProductNotInstalledOrDifferentVersion,
    RelatedProductInventoryMismatch,
    RequiredAssemblyIdentityUnavailable,
    RequiredManagedIdentitiesObservedNativeClosureUnproven,
}

internal enum TerrariaXnaArchitecture
{
    X86,
    AnyCpu,
    Other,
}
