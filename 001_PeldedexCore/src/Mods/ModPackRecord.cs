/*
 * Immutable record describing one mod pack archive: its id, origin, title and version, optional
 * project, version, slug and file name, the archive's SHA-512 hash and size, its config default
 * files and its ignored paths.
 */
using System;
using System.Collections.Generic;

namespace Peldedex.Core.Mods;

public sealed record ModPackRecord
{
    public required string Id { get; init; }
    /// <summary>Separates user packs from setup-owned publish intent.</summary>
    public ModPackOrigin Origin { get; init; }
    public required string Title { get; init; }
    public required string VersionNumber { get; init; }
    public string? ProjectId { get; init; }
    public string? VersionId { get; init; }
    public string? Slug { get; init; }
    public string? FileName { get; init; }
    public required string ArchiveSha512 { get; init; }
    public long ArchiveSize { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a record built without this list reads as empty rather than
    /// null.
    /// </summary>
    public IReadOnlyList<ModPackConfigFile> ConfigDefaults { get; init; } = Array.Empty<ModPackConfigFile>();
    public IReadOnlyList<string> IgnoredPaths { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Set on its own; this record does not derive it from IgnoredPaths.
    /// </summary>
    public int IgnoredCount { get; init; }
}
