namespace Peldedex.Service.Mods;

/// <summary>
/// Reads mod pack archives for the coordinator.
/// </summary>
internal static class ModPackScanner
{
    /// <summary>
    /// The folder, under the client pack presentation root, that holds the presentation files the
    /// service generates (one <c>{project-id}.json</c> per pack).
    /// </summary>
    public const string GeneratedFileName = "generated";
}
