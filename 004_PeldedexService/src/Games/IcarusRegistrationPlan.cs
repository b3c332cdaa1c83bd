/*
 * Derives the Icarus-specific launch facts from a resolved runtime profile: the full paths of the
 * auxiliary executables, the per-profile log path and the Steam query port. TryCreate returns null
 * instead of throwing whenever the package is not an exact-replay Icarus v2 package or any
 * required piece is missing.
 */
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service.GameAdapters;

namespace Peldedex.Service.Games;

/// <summary>
/// Immutable Icarus-only facts planned from a compiled exact-replay v2 manifest.
/// </summary>
internal sealed record IcarusRegistrationPlan(
    IReadOnlyList<string> ShippingExecutablePaths,
    string GameLogPath,
    int QueryPort)
{
    internal static IcarusRegistrationPlan? TryCreate(
        ResolvedGameAdapterRuntimeProfile resolved,
        PeldedexPaths paths)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        ArgumentNullException.ThrowIfNull(paths);

        CompiledGameAdapterPackageV2? plan = resolved.CompiledPackageV2;
        if (plan is null
            || !plan.IsExactReplay
            || !string.Equals(plan.Manifest.PackageId, "icarus", StringComparison.Ordinal))
        {
            return null;
        }

        string[] shippingPaths = plan.Manifest.Process.AuxiliaryExecutableRelativePaths
            .Select(paths.ResolveRootRelative)
            .Select(Path.GetFullPath)
            .ToArray();
        string? logRelativePath = plan.Manifest.Presentation.PrimaryLogRelativePath;
        // The query probe is the first ready probe that uses Steam A2S and names a port. Its port
        // ID must also exist in the profile's port map.
        GameAdapterProbeDefinition? queryProbe = plan.Manifest.Readiness.ReadyProbeIds
            .Select(id => plan.ProbesById[id])
            .FirstOrDefault(probe => probe.SourceKind
                == GameAdapterProbeSourceKind.SteamA2s
                && probe.PortId is not null);
        if (shippingPaths.Length == 0
            || logRelativePath is null
            || queryProbe is null
            || !resolved.Profile.Network.Ports.TryGetValue(queryProbe.PortId!, out int portBase))
        {
            return null;
        }

        // '{profile-id}' is replaced by the profile GUID in hyphenated form before the path is
        // resolved under the root.
        string logPath = Path.GetFullPath(paths.ResolveRootRelative(
            logRelativePath.Replace(
                "{profile-id}",
                resolved.Profile.Id.ToString("D"),
                StringComparison.Ordinal)));
        // With a base port of 17777 and an offset of 1, the query port is 17778. checked throws
        // OverflowException instead of wrapping.
        return new IcarusRegistrationPlan(shippingPaths, logPath, checked(portBase + queryProbe.PortOffset));
    }
}
