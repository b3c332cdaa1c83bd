namespace Peldedex.Core.Mods;

/// <summary>
/// Typed view of the subset of Modrinth API v2 the mods section consumes.
/// </summary>
public interface IModrinthApi
{
    /// <summary>
    /// BrowseAsync routes here whenever packs is false, so every source needs this for plain mod
    /// browsing.
    /// </summary>
    Task<IReadOnlyList<ModrinthSearchHit>> SearchAsync(
        string query,
        string gameVersion,
        string loader,
        CancellationToken cancellationToken);

    /// <summary>Resolve project ids/slugs to projects.</summary>
    Task<IReadOnlyList<ModrinthProject>> GetProjectsAsync(
        IReadOnlyCollection<string> ids,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<ModrinthVersion>> GetProjectVersionsAsync(
        string projectId,
        string gameVersion,
        string loader,
        CancellationToken cancellationToken);

    Task<ModrinthVersion> GetVersionAsync(string versionId, CancellationToken cancellationToken);

    /// <summary>
    /// Reverse lookup: map each sha512 we recognise to the version that owns it.
    /// </summary>
    Task<IReadOnlyDictionary<string, ModrinthVersion>> LookupHashesAsync(
        IReadOnlyCollection<string> sha512,
        CancellationToken cancellationToken);

    Task<Stream> OpenDownloadAsync(ModrinthFile file, CancellationToken cancellationToken);

    /// <summary>Browse mods or packs; the sort order is not applied here.</summary>
    public Task<IReadOnlyList<ModrinthSearchHit>> BrowseAsync(
        string query,
        string gameVersion,
        string loader,
        bool packs,
        ModSearchSort sort,
        CancellationToken cancellationToken)
        => packs
            ? SearchPacksAsync(query, gameVersion, loader, cancellationToken)
            : SearchAsync(query, gameVersion, loader, cancellationToken);

    /// <summary>
    /// Default for sources that cannot search packs: it always throws NotSupportedException.
    /// BrowseAsync with packs set therefore fails unless the implementing source supplies its own
    /// SearchPacksAsync.
    /// </summary>
    public Task<IReadOnlyList<ModrinthSearchHit>> SearchPacksAsync(
        string query,
        string gameVersion,
        string loader,
        CancellationToken cancellationToken)
        => throw new NotSupportedException(
            "This Modrinth source cannot search mod packs.");
}
