namespace Peldedex.Core.Mods;

/// <summary>
/// One outdated mod and the version it can be updated to.
/// </summary>
public sealed record ModUpdateAvailable(string ProjectId, string VersionId, string VersionNumber);
