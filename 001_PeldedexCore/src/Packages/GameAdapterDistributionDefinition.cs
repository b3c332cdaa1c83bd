/*
 * Immutable records that describe where a game adapter's install comes from: a distribution kind,
 * a Steam app id and an install directory, plus optional HTTPS ZIP and shared-folder sections. The
 * System.Text.Json attributes leave the optional sections out of serialized output when they are
 * unset. As a result, a written definition carries only the sections it actually uses.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

public sealed record GameAdapterDistributionDefinition
{
    public GameAdapterDistributionKind Kind { get; init; }
    public uint SteamAppId { get; init; }
    public required string InstallDirectoryRelativePath { get; init; }
    public bool ValidateBeforeLaunch { get; init; }
    /// <summary>
    /// When serializing, this property is left out entirely if it is null. On reading, an absent
    /// property stays null, so callers must check it before use.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterHttpsZipDistributionDefinition? HttpsZip { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterSharedFilesDefinition? SharedFiles { get; init; }
}

/// <summary>
/// Folders of the install that servers of one package share, and the paths below them each
/// server keeps for itself.
/// </summary>
public sealed record GameAdapterSharedFilesDefinition
{
    /// <summary>
    /// Both lists are required members, so object initializers and System.Text.Json deserialization
    /// fail when either is missing; an empty list is still accepted.
    /// </summary>
    public required IReadOnlyList<string> Folders { get; init; }
    public required IReadOnlyList<string> PerServerPaths { get; init; }
    /// <summary>
    /// The server folder is built from an HTTPS ZIP download kept beside it, not shared.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool BuiltFromDownload { get; init; }
}

public sealed record GameAdapterHttpsZipDistributionDefinition
{
    public required string Url { get; init; }
    /// <summary>
    /// This value is a long, so sizes over 2 GiB fit. It is not required and reads as 0 when
    /// absent.
    /// </summary>
    public long ArchiveLength { get; init; }
    public required string ArchiveSha256 { get; init; }
    public required string Version { get; init; }
    public long MaximumExpandedBytes { get; init; }
    /// <summary>
    /// Unlike RawFiles, Tree and DotNetRuntime, this list is required and is always serialized,
    /// even when it is empty.
    /// </summary>
    public required IReadOnlyList<GameAdapterHttpsZipFileDefinition> Files { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<GameAdapterHttpsRawFileDefinition>? RawFiles { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterHttpsZipTreeDefinition? Tree { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterHttpsZipDotNetRuntimeDefinition? DotNetRuntime { get; init; }
}

/// <summary>
/// This record has the same shape as the ZIP file entry, but it carries its own Url in place of a
/// source path inside the archive.
/// </summary>
public sealed record GameAdapterHttpsRawFileDefinition
{
    public required string Url { get; init; }
    public required string DestinationRelativePath { get; init; }
    public long Length { get; init; }
    public required string Sha256 { get; init; }
}

public sealed record GameAdapterHttpsZipFileDefinition
{
    public required string SourceRelativePath { get; init; }
    public required string DestinationRelativePath { get; init; }
    public long Length { get; init; }
    public required string Sha256 { get; init; }
}
