using Peldedex.Core.Packages;

namespace Peldedex.Core.Mods;

/// <summary>Rules every mod deployment shares.</summary>
public static class ModDeployments
{
    /// <summary>The mods that are switched on, in set order.</summary>
    public static IReadOnlyList<ModSetEntry> Enabled(IReadOnlyList<ModSetEntry> mods) =>
        mods.Where(mod => mod.Enabled).ToArray();

    /// <summary>Refuses a mod whose files have not been downloaded yet.</summary>
    public static void RequireDownloaded(ModSetEntry mod)
    {
        if (!ModSetRules.IsSha512(mod.Sha512))
            throw new InvalidDataException(mod.Title + " has not been downloaded yet.");
    }

    /// <summary>
    /// The deployment a game's mods declaration names. Its paths are root-relative templates that <paramref name="replace"/>
    /// fills with the profile id; Peldedex keeps its records of what it wrote in <paramref name="stateDirectory"/>.
    /// </summary>
    public static IModDeployment Create(GameAdapterModsDefinition mods, Func<string, string> replace, string stateDirectory)
    {
        var folder = Path.GetFullPath(replace(mods.ContentRelativePath));
        var state = Path.GetFullPath(stateDirectory);
        return mods.Deployment switch
        {
            GameAdapterModDeploymentKind.Folder => new ModFolderDeployment(folder, mods.FileExtension),
            GameAdapterModDeploymentKind.ConanPakList => new ConanPakListDeployment(
                folder,
                Path.GetFullPath(replace(mods.ModListRelativePath
                    ?? throw new InvalidDataException("A .pak list deployment needs the mod list file."))),
                state),
            GameAdapterModDeploymentKind.ArkWorkshopFolders => new ArkWorkshopFolderDeployment(folder, state),
            GameAdapterModDeploymentKind.ServerDownloadsList => new ServerDownloadsListDeployment(),
            _ => throw new NotSupportedException("This game's mod deployment is not supported."),
        };
    }
}
