using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;

namespace Peldedex.Service.GameAdapters;

/// <summary>
/// Exact V2 adapter selected for one catalogued profile at the inert process-construction
/// boundary. The core compiler remains the sole source of launcher wrappers, settings
/// documents, bootstrap fact checking and runtime value authority; the Service exposes only
/// accent presentation projected from the same verified manifest.
/// </summary>
internal sealed class ResolvedGameAdapterRuntimeProfile
{
    /// <summary>
    /// Instances come only from the PackageV2 factory.
    /// </summary>
    private ResolvedGameAdapterRuntimeProfile(
        ServerProfile profile,
        CompiledGameAdapterPackageV2 compiledPackageV2,
        string? artworkPngBase64 = null)
    {
        Profile = profile;
        CompiledPackageV2 = compiledPackageV2;
        ArtworkPngBase64 = artworkPngBase64;
    }

    internal ServerProfile Profile { get; }
    internal CompiledGameAdapterPackageV2 CompiledPackageV2 { get; }
    /// <summary>
    /// Null when no artwork is supplied.
    /// </summary>
    internal string? ArtworkPngBase64 { get; }
    /// <summary>
    /// Every instance comes from the PackageV2 factory, so none is a built-in adapter.
    /// </summary>
    internal bool IsBuiltIn => false;
    /// <summary>
    /// Recomputed on every read from the manifest tile colour, so it always follows the compiled
    /// package.
    /// </summary>
    internal string AccentColor =>
        TrustedPackageColors.GetProjectedOrNeutral(CompiledPackageV2.Manifest.Presentation.TileColor).CssHex;

    internal static ResolvedGameAdapterRuntimeProfile PackageV2(
        ServerProfile profile,
        CompiledGameAdapterPackageV2 package,
        string? artworkPngBase64 = null) => new(profile, package, artworkPngBase64);
}
