using Peldedex.Core.Configuration;
using Peldedex.Service.GameAdapters;

namespace Peldedex.Service.ConsoleOwner;

/// <summary>
/// Whether a server may be removed permanently: only a profile resolved from its signed adapter
/// package carries the provider-neutral removal contract.
/// </summary>
internal static class ConsoleOwnerPermanentRemovalPolicy
{
    internal const string UnsignedAdapterReason =
        "Permanent removal needs this server's signed game adapter. Nothing was removed.";

    internal sealed record Projection(bool IsSupported, string? UnavailableReason);

    internal static Projection Project(ServerProfile profile, ResolvedGameAdapterRuntimeProfile resolved)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return resolved?.CompiledPackageV2 is null
            ? new Projection(false, UnsignedAdapterReason)
            : new Projection(true, null);
    }

    internal static void RequireSupported(ResolvedGameAdapterRuntimeProfile resolved)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        var projection = Project(resolved.Profile, resolved);
        if (!projection.IsSupported)
        {
            throw new InvalidOperationException(projection.UnavailableReason);
        }
    }
}
