/*
 * Turns a snapshot of installer inventory and assembly observations into an availability state
 * with a reason. Evaluate runs its checks in a fixed order: completeness, well-formed related
 * products, readable assemblies, the all-absent Missing case, the exact product version, a single
 * matching related product, and then the pinned identity of each assembly. The first failing check
 * returns Unavailable with its own reason. Passing every check gives ManagedAvailable, while the
 * result's four proof flags stay false.
 */
using System.Collections.Immutable;
using Peldedex.Service.Games;

namespace Peldedex.Service;

internal sealed record TerrariaXnaAssemblyObservation(
  string Name, TerrariaXnaReadState State,
  string? AssemblyVersion = null, string? PublicKeyToken = null, string? ClrMetadata = null,
  TerrariaXnaArchitecture Architecture = TerrariaXnaArchitecture.Other, bool ExactPinnedPath = false,
  string? Sha256 = null, Version? NumericFileVersion = null);
internal sealed record TerrariaXnaSnapshot(
  bool InstallerInventoryRead, TerrariaXnaProductObservation? ExactProduct,
  ImmutableArray<TerrariaXnaProductObservation> RelatedProducts, ImmutableArray<TerrariaXnaAssemblyObservation> Assemblies);
internal sealed record TerrariaXnaAvailabilityResult(
  TerrariaXnaAvailabilityState State, TerrariaXnaAvailabilityReason Reason)
{
  /// <summary>
  /// These four flags return false whatever the state, so even a ManagedAvailable result never
  /// claims dependency closure, native readiness, installer authorization or payload authenticity.
  /// </summary>
  internal bool FullDependencyClosureProven => false;
  internal bool NativeReady => false;
  internal bool InstallerAuthorized => false;
  internal bool InstalledPayloadAuthenticityProven => false;
}
internal static class TerrariaXnaAvailability
{
  internal const string ProductCode = "{D69C8EDE-BBC5-436B-8E0E-C5A6D311CF4F}";
  internal const string UpgradeCode = "{AF8BB005-3F5D-4A2D-9DFE-0CE170209D93}";
  internal const string ProductVersion = "4.0.30901.0", AssemblyVersion = "4.0.0.0", PublicKeyToken = "842cf8be1de50553";

  /// <summary>
  /// Evaluate sorts both lists ordinally before comparing them, so snapshot order does not matter
  /// but case and count do.
  /// </summary>
  internal static ImmutableArray<string> RequiredNames { get; } = ["Microsoft.Xna.Framework","Microsoft.Xna.Framework.Graphics","Microsoft.Xna.Framework.Game","Microsoft.Xna.Framework.Xact"];

  internal static TerrariaXnaAvailabilityResult Evaluate(TerrariaXnaSnapshot? observation)
  {
    // A null snapshot makes the left side null, which is not true, so it returns here. Default
    // arrays and more than 16 related products are also rejected. Two Graphics rows with Xact
    // missing pass the length test but fail the sorted comparison.
    if (observation?.InstallerInventoryRead != true || observation.ExactProduct is null || observation.ExactProduct.ProductCode != ProductCode
        || observation.RelatedProducts.IsDefault || observation.RelatedProducts.Length > 16 || observation.Assemblies.IsDefault
        || observation.Assemblies.Length != RequiredNames.Length || observation.Assemblies.Any(row => row is null)
        || !observation.Assemblies.Select(row=>row.Name).Order(StringComparer.Ordinal).SequenceEqual(RequiredNames.Order(StringComparer.Ordinal))) return Unavailable(TerrariaXnaAvailabilityReason.IncompleteObservation);
    // Each related product must carry a braced GUID, an installed state and a four-part version,
    // and no code may appear twice (case ignored), or the inventory is treated as ambiguous.
    if (observation.RelatedProducts.Any(row=>row is null || !Guid.TryParseExact(row.ProductCode,"B",out _) || row.State != MsiProductState.Installed || !Version.TryParse(row.Version,out var v) || v.Revision<0) || observation.RelatedProducts.Select(row=>row.ProductCode).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=observation.RelatedProducts.Length) return Unavailable(TerrariaXnaAvailabilityReason.AmbiguousRelatedProduct);
    // Enum.IsDefined rejects state values cast from out-of-range integers.
    if (observation.Assemblies.Any(row => row.State == TerrariaXnaReadState.Unavailable || !Enum.IsDefined(row.State))) return Unavailable(TerrariaXnaAvailabilityReason.AssemblyInspectionUnavailable);
    var product = observation.ExactProduct;
    // Missing needs every sign of absence together: a product that is not installed and has no
    // version, no related products, and all four assemblies absent. A single Present assembly
    // falls through, and the next check reports Unavailable.
    if (product.State == MsiProductState.NotInstalled && product.Version is null
        && observation.RelatedProducts.IsEmpty && observation.Assemblies.All(row=>row.State==TerrariaXnaReadState.Absent))
      return new(TerrariaXnaAvailabilityState.Missing, TerrariaXnaAvailabilityReason.ReviewedXna4NotInstalled);
    // Versions are compared as exact strings, so a version written as "4.0.30901" fails.
    if (product.State != MsiProductState.Installed || product.Version != ProductVersion) return Unavailable(TerrariaXnaAvailabilityReason.ReviewedProductNotInstalledOrDifferentVersion);
    // The inventory must hold exactly one related product, and it must be the pinned product
    // itself. This comparison is case-sensitive, unlike the duplicate check above.
    if (observation.RelatedProducts.Length!=1 || observation.RelatedProducts[0].ProductCode != ProductCode || observation.RelatedProducts[0].Version != ProductVersion) return Unavailable(TerrariaXnaAvailabilityReason.RelatedProductInventoryMismatch);
    foreach (var row in observation.Assemblies)
    {
      // Every pin must hold. Sha256 must be exactly 64 lowercase hexadecimal characters, so an
      // uppercase digest fails.
      if (row.State == TerrariaXnaReadState.Present && row.ExactPinnedPath && row.AssemblyVersion == AssemblyVersion
          && row.PublicKeyToken == PublicKeyToken && row.ClrMetadata == "v4.0.30319" && row.Architecture == TerrariaXnaArchitecture.X86
          && row.NumericFileVersion == new Version(4,0,30901,0) && row.Sha256 is { Length: 64 } && row.Sha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f')) continue;
      // The first assembly that fails any pin stops the loop.
      return Unavailable(TerrariaXnaAvailabilityReason.RequiredAssemblyIdentityUnavailable);
    }
    return new(TerrariaXnaAvailabilityState.ManagedAvailable, TerrariaXnaAvailabilityReason.RequiredManagedIdentitiesObservedNativeClosureUnproven);
  }
  private static TerrariaXnaAvailabilityResult Unavailable(TerrariaXnaAvailabilityReason reason) => new(TerrariaXnaAvailabilityState.Unavailable, reason);
}
