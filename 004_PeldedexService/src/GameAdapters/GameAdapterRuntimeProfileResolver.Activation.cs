/*
 * Builds the resolver from an activation coordinator, handing its exact retained package and
 * metadata loaders to the other constructor; a null coordinator throws ArgumentNullException.
 */
using Peldedex.Service.Packages;

namespace Peldedex.Service.GameAdapters;

internal sealed partial class GameAdapterRuntimeProfileResolver
{
    internal GameAdapterRuntimeProfileResolver(GameAdapterRepositoryV2ActivationCoordinator activationCoordinator)
        : this(
            (activationCoordinator ?? throw new ArgumentNullException(nameof(activationCoordinator)))
                .LoadExactRetainedPackageAsync,
            activationCoordinator.LoadExactRetainedMetadataAsync)
    {
    }
}
