using Peldedex.Core.Paths;
using Peldedex.Service.Firewall;

namespace Peldedex.Service.Packages;

/// <summary>
/// Measures an installed game folder under the portable root: the bytes of its files, never
/// following a link out of the folder.
/// </summary>
internal sealed class InstalledGamePackageSizeScanner(PeldedexPaths paths)
{
    /// <summary>
    /// Null when the folder is absent. A link inside it throws InvalidDataException; a total past
    /// long throws OverflowException.
    /// </summary>
    internal long? Calculate(string installationRelativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installationRelativePath);
        string root = paths.ResolveRootRelative(installationRelativePath);
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, root);
        if (!Directory.Exists(root)) return null;
        long total = 0;
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(root));
        while (pending.Count > 0)
        {
            foreach (FileSystemInfo entry in pending.Pop().EnumerateFileSystemInfos())
            {
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("An installed game folder holds a link: " + entry.FullName);
                if (entry is DirectoryInfo directory) pending.Push(directory);
                else total = checked(total + ((FileInfo)entry).Length);
            }
        }
        return total;
    }
}
