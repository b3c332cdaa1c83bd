using System.IO;

namespace Peldedex.Desktop;

/// <summary>Copies out the wake client bundled with the Desktop application.</summary>
public static class PeldedexWakerFiles
{
    public const string FolderName = "Peldedex Waker";
    public const string SaveButton = "Save Peldedex Waker…";

    public static readonly IReadOnlyList<string> Names = ["Peldedex.Waker.exe", "Peldedex.Waker.dll", "Peldedex.Waker.deps.json", "Peldedex.Waker.runtimeconfig.json", "Peldedex.Core.dll"];
    public static string Saved(string folder) => $"Peldedex Waker saved to {folder}.";

    /// <summary>Copies the bundled wake client to a chosen folder without replacing unrelated Desktop files.</summary>
    public static string Save(string applicationDirectory, string chosenFolder)
    {
        // All five files are checked before anything is created. A missing file therefore leaves
        // no partial Peldedex Waker folder.
        foreach (string name in Names)
        {
            if (!File.Exists(Path.Combine(applicationDirectory, name)))
            {
                throw new FileNotFoundException(null, name);
            }
        }

        // Always copies into a "Peldedex Waker" subfolder. Only these five names are overwritten
        // there.
        var destination = Path.Combine(chosenFolder, FolderName);
        Directory.CreateDirectory(destination);
        foreach (string name in Names)
        {
            File.Copy(Path.Combine(applicationDirectory, name), Path.Combine(destination, name), overwrite: true);
        }

        return destination;
    }
}
