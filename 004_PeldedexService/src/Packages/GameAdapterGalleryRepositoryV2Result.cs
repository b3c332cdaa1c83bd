using Peldedex.Core.Packages;

namespace Peldedex.Service.Packages;

/// <summary>
/// Declarative repository context that may accompany an exact local gallery
/// selection. It deliberately excludes local archive paths, credentials and
/// raw endpoint responses.
/// </summary>
internal sealed record GameAdapterGalleryRepositoryV2Result(
    ActiveGameAdapterPackageGallerySnapshot Gallery,
    GamePackageRepositoryCheckState RepositoryCheckState,
    int AvailableChangeCount,
    string? ExpectedUpdateToken,
    string? RepositoryStatusMessage)
{
    /// <summary>
    /// Both properties default to empty collections, never null. The default version map compares
    /// package ids ordinally.
    /// </summary>
    public IReadOnlyDictionary<string, string> AvailablePackageVersions { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
    public IReadOnlyList<GamePackageRefusalNotice> Refusals { get; init; } =
        Array.Empty<GamePackageRefusalNotice>();
}
