namespace Peldedex.Core.Mods;

/// <summary>
/// Deployment for a dedicated server, which downloads its own copies when it starts: there is no folder Peldedex could tell
/// is correct, so inspection never finds anything and nothing is deployed.
/// </summary>
public sealed class ServerDownloadsListDeployment : IModDeployment
{
    public bool UnknownFilesBlockStart => false;

    /// <summary>
    /// Null because there is no local folder for these mods.
    /// </summary>
    public string? Folder => null;

    public Task<ModFolderInspection> InspectAsync(IReadOnlyList<ModSetEntry> mods, CancellationToken cancellationToken) =>
        Task.FromResult(new ModFolderInspection(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>()));

    /// <summary>
    /// Does nothing, not even the download check, so mods that are not downloaded do not fail here.
    /// </summary>
    public Task DeployAsync(
        IReadOnlyList<ModSetEntry> previous,
        IReadOnlyList<ModSetEntry> target,
        ModContentStore store,
        CancellationToken cancellationToken) => Task.CompletedTask;
}
