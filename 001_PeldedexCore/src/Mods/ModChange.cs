namespace Peldedex.Core.Mods;

/// <summary>
/// One user-facing change within a recorded action: a project added, removed or updated.
/// </summary>
/// <param name="Kind">What happened to the project.</param>
/// <param name="ProjectId">The Modrinth project ID.</param>
/// <param name="Title">The human title (best effort).</param>
/// <param name="FromVersion">
/// The previous version number/name; <c>null</c> for an install or a pack file added.
/// </param>
/// <param name="ToVersion">
/// The new version number/name; <c>null</c> for a removal or a pack file removed.
/// </param>
public sealed record ModChange(
    ModChangeKind Kind,
    string ProjectId,
    string Title,
    string? FromVersion,
    string? ToVersion);
