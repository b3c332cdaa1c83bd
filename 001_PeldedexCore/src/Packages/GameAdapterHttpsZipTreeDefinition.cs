namespace Peldedex.Core.Packages;

/// <summary>
/// A whole installed folder taken from the HTTPS ZIP: every file under SourceDirectory ("" is the
/// archive root), bound by its count, total size and GameAdapterHttpsZipInventory.ComputeTreeSha256.
/// </summary>
public sealed record GameAdapterHttpsZipTreeDefinition
{
    public required string SourceDirectory { get; init; }
    public int FileCount { get; init; }
    public long TotalBytes { get; init; }
    public required string TreeSha256 { get; init; }
}

/// <summary>
/// Microsoft's Windows x64 .NET runtime ZIP pinned beside the game archive and installed under
/// "dotnet/": its exact version and URL, archive identity, and the tree it expands to.
/// </summary>
public sealed record GameAdapterHttpsZipDotNetRuntimeDefinition
{
    public required string Version { get; init; }
    public required string Url { get; init; }
    public long ArchiveLength { get; init; }
    public required string ArchiveSha256 { get; init; }
    public int FileCount { get; init; }
    public long TotalBytes { get; init; }
    public required string TreeSha256 { get; init; }
}
