namespace Peldedex.Core.Mods;

/// <summary>
/// A mods folder holds files the mod list does not name, so Peldedex will not change it.
/// </summary>
public sealed class ModFolderUnknownFilesException : InvalidOperationException
{
    public ModFolderUnknownFilesException(IReadOnlyList<string> files)
        : base("The mods folder holds files Peldedex did not put there (" +
               string.Join(", ", files.Take(5)) + "). Open Mods to move them aside or adopt them.")
    {
        Files = files;
    }

    public IReadOnlyList<string> Files { get; }
}
