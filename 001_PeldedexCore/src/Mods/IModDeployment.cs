/*
 * Contract for putting mods into a game folder. InspectAsync checks a mod list and returns a
 * ModFolderInspection, and DeployAsync takes the previous and target lists and a ModContentStore.
 */
using System.Security.Cryptography;
using Peldedex.Core.Configuration;
using Peldedex.Core.IO;

namespace Peldedex.Core.Mods;

public interface IModDeployment
{
    bool UnknownFilesBlockStart { get; }

    string Folder { get; }

    Task<ModFolderInspection> InspectAsync(
        IReadOnlyList<ModSetEntry> mods,
        CancellationToken cancellationToken);
    Task DeployAsync(
        IReadOnlyList<ModSetEntry> previous,
        IReadOnlyList<ModSetEntry> target,
        ModContentStore store,
        CancellationToken cancellationToken);
}
