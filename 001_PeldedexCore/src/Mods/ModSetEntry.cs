namespace Peldedex.Core.Mods;

/// <summary>One mod in a server's mod set: where it comes from, the exact file chosen, and how it relates to the others.</summary>
public sealed record ModSetEntry
{
    public ModSourceKind Source { get; init; }
    public string ProjectId { get; init; } = string.Empty;
    public string Slug { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string VersionId { get; init; } = string.Empty;
    public string VersionNumber { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    /// <summary>Lowercase hex SHA-512 of the file; empty while its files have not been downloaded.</summary>
    public string Sha512 { get; init; } = string.Empty;
    public long Size { get; init; }
    public string? DownloadUrl { get; init; }
    public ModSideRequirement ClientSide { get; init; }
    public ModSideRequirement ServerSide { get; init; }
    public IReadOnlyList<string> RequiredProjectIds { get; init; } = [];
    public IReadOnlyList<string> IncompatibleProjectIds { get; init; } = [];
    public bool AddedAsDependency { get; init; }
    /// <summary>A mod is on when added; turning it off keeps it in the set.</summary>
    public bool Enabled { get; init; } = true;
    /// <summary>The modpack the mod came with, if any.</summary>
    public string? PackId { get; init; }
    /// <summary>The Workshop collection the mod was picked from, if any.</summary>
    public string? CollectionId { get; init; }
}

/// <summary>What a mods folder holds against the mod set: files nobody listed, listed files that differ, and listed files that are absent.</summary>
public sealed record ModFolderInspection(
    IReadOnlyList<string> UnknownFiles,
    IReadOnlyList<string> ChangedFiles,
    IReadOnlyList<string> MissingFiles)
{
    public bool IsClean => UnknownFiles.Count == 0 && ChangedFiles.Count == 0 && MissingFiles.Count == 0;
}

/// <summary>One Steam Workshop item as Steam describes it.</summary>
public sealed record SteamWorkshopItem(
    string PublishedFileId,
    string Title,
    string Description,
    long ConsumerAppId,
    bool Banned,
    long Subscriptions,
    DateTimeOffset UpdatedAtUtc);
