namespace Peldedex.Core.Mods;

/// <summary>
/// Lays every enabled mod's file flat in one mods folder under its own file name. Anything else loadable in the folder is
/// a file nobody listed, and the game would load it too, so unknown files block a start.
/// </summary>
public sealed class ModFolderDeployment(string folder, string extension) : IModDeployment
{
    public bool UnknownFilesBlockStart => true;

    public string Folder => folder;

    public Task<ModFolderInspection> InspectAsync(IReadOnlyList<ModSetEntry> mods, CancellationToken cancellationToken) =>
        ModFolder.InspectAsync(folder, extension, ModDeployments.Enabled(mods), cancellationToken);

    /// <summary>
    /// The previous set's files count as Peldedex's own, so a mod that was removed or turned off has its file deleted
    /// rather than reported as unknown.
    /// </summary>
    public Task DeployAsync(
        IReadOnlyList<ModSetEntry> previous,
        IReadOnlyList<ModSetEntry> target,
        ModContentStore store,
        CancellationToken cancellationToken) =>
        ModFolder.DeployAsync(folder, extension, previous.Select(mod => mod.FileName).ToArray(), target, store, cancellationToken);
}
