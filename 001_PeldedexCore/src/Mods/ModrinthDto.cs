namespace Peldedex.Core.Mods;

/// <summary>One downloadable file attached to a version.</summary>
public sealed record ModrinthFile(
    string Url,
    string FileName,
    string Sha512,
    long Size,
    bool Primary)
{
    /// <summary>Hex sha1 when Modrinth supplies one, else null.</summary>
    public string Sha1 { get; init; }
}

/// <summary>A Modrinth <c>version</c> object, trimmed to what we consume.</summary>
public sealed record ModrinthVersion(
    string Id,
    string ProjectId,
    string VersionNumber,
    string VersionType,
    DateTimeOffset PublishedAtUtc,
    IReadOnlyList<string> GameVersions,
    IReadOnlyList<string> Loaders,
    IReadOnlyList<ModrinthFile> Files,
    IReadOnlyList<ModrinthDependency> Dependencies);
