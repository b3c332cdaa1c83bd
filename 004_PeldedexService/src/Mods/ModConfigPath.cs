namespace Peldedex.Service.Mods;

/// <summary>
/// One configuration file a game declares for its mods: the declared (server-relative) path, and
/// where it resolves to on this machine when that is known.
/// </summary>
internal sealed record ModConfigPath(string RelativePath, string? FullPath = null)
{
    /// <summary>The file on disk: the resolved path, or the declared one when none was resolved.</summary>
    public string Resolved => FullPath ?? Path.GetFullPath(RelativePath);
}
