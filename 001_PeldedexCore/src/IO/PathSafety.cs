namespace Peldedex.Core.IO;

/// <summary>Checks on local paths: links, containment and equality.</summary>
public static class PathSafety
{
    /// <summary>Whether the file or folder at <paramref name="path"/> is itself a link, junction or other reparse point.</summary>
    public static bool IsReparsePoint(string path, MissingPathComponent missing)
    {
        FileSystemInfo info = new FileInfo(path);
        if (!info.Exists)
        {
            info = new DirectoryInfo(path);
            if (!info.Exists)
            {
                return missing == MissingPathComponent.Skip
                    ? false
                    : throw new FileNotFoundException("The path doesn't exist.", path);
            }
        }
        return info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.LinkTarget is not null;
    }

    /// <summary>Whether two paths name the same place, compared as full paths without case on Windows.</summary>
    public static bool PathsEqual(string? left, string? right)
    {
        if (left is null || right is null)
        {
            return false;
        }
        return string.Equals(Trim(Path.GetFullPath(left)), Trim(Path.GetFullPath(right)), Comparison);
    }

    /// <summary>Whether <paramref name="path"/> lies strictly inside <paramref name="root"/>.</summary>
    public static bool IsWithin(string root, string path)
    {
        var fullRoot = Trim(Path.GetFullPath(root));
        var fullPath = Trim(Path.GetFullPath(path));
        return fullPath.Length > fullRoot.Length + 1
            && fullPath.StartsWith(fullRoot, Comparison)
            && (fullPath[fullRoot.Length] == Path.DirectorySeparatorChar || fullPath[fullRoot.Length] == Path.AltDirectorySeparatorChar);
    }

    private static StringComparison Comparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private static string Trim(string path) =>
        path.Length > (Path.GetPathRoot(path)?.Length ?? 0) ? path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : path;
}
