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
}
