using Peldedex.Core.Packages;

namespace Peldedex.Service;

/// <summary>
/// The repository-verified package presentation and the update contract that supplied it.
/// </summary>
internal sealed record GameAdapterGalleryRepositoryV2Result(
    ActiveGameAdapterPackageGallerySnapshot Gallery,
    GamePackageRepositoryCheckState RepositoryCheckState,
    int AvailableChangeCount,
    string ExpectedUpdateToken,
    string RepositoryStatusMessage)
{
    /// <summary>
    /// Keys are compared case-sensitively and the collection is empty unless it is set at
    /// initialization.
    /// </summary>
    public IReadOnlyDictionary<string, string> AvailablePackageVersions { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
}
