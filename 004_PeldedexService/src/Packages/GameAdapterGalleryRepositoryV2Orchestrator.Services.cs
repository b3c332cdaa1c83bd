using Peldedex.Core.Packages;

namespace Peldedex.Service.Packages;

internal sealed partial class GameAdapterGalleryRepositoryV2Orchestrator
{
    /// <summary>
    /// Joins the orchestrator to the Service's repository pieces: the repository fetch (its staged
    /// set narrowed to the packages asked for), the activation store, the Gallery projection, the
    /// activation validator and the server counts. availabilityChanged runs after packages become
    /// available again.
    /// </summary>
    internal GameAdapterGalleryRepositoryV2Orchestrator(
        GameAdapterRepositoryV2Coordinator repository,
        GameAdapterRepositoryV2ActivationCoordinator activation,
        ActiveGameAdapterPackageGalleryProvider gallery,
        IGameAdapterPackageV2ActivationValidator validator,
        IGameAdapterPackageProfileCountSource counts,
        Func<CancellationToken, Task>? availabilityChanged = null)
        : this(
            async (wanted, cancellationToken) =>
            {
                var staged = await repository.FetchAndStageAsync(cancellationToken).ConfigureAwait(false);
                return staged with
                {
                    Packages = staged.Packages.Where(package => wanted.Contains(package.CatalogEntry.PackageId)).ToArray()
                };
            },
            activation.LoadActiveAsync,
            activation.ActivateWantedAsync,
            gallery.LoadAsync,
            validator.ValidateForActivation,
            counts.GetCountsByPackageIdAsync,
            availabilityChanged: availabilityChanged)
    {
    }
}
