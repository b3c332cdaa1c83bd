namespace Peldedex.Core.Mods;

/// <summary>1 project from /v2/search.</summary>
public sealed record ModrinthSearchHit(
    string ProjectId,
    string Slug,
    string Title,
    string Description,
    ModSideRequirement ClientSide,
    ModSideRequirement ServerSide,
    long Downloads);
/// <summary>1 project from /v2/project/{id|slug}.</summary>
public sealed record ModrinthProject(
    string Id,
    string Slug,
    string Title,
    string Description,
    ModSideRequirement ClientSide,
    ModSideRequirement ServerSide);
/// <summary>1 dependency of a version.</summary>
public sealed record ModrinthDependency(
    string? ProjectId,
    string? VersionId,
    ModrinthDependencyKind Kind);
