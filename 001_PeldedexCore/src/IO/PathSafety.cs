namespace Peldedex.Core.IO;

/// <summary>
/// Containment and link checks for paths Peldedex writes, moves or deletes. Paths compare without
/// regard to case, as Windows does.
/// </summary>
public static class PathSafety
{
    private const StringComparison Comparison = StringComparison.OrdinalIgnoreCase;

    public static bool PathsEqual(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }
        try
        {
            return string.Equals(Canonical(left), Canonical(right), Comparison);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>True when <paramref name="path"/> is <paramref name="root"/> or lies beneath it.</summary>
    public static bool IsAtOrWithin(string root, string path)
        => IsAtOrWithinCanonical(Canonical(root), Canonical(path));

    /// <summary>True only when <paramref name="path"/> lies beneath <paramref name="root"/>, not at it.</summary>
    public static bool IsWithin(string root, string path)
    {
        var fullRoot = Canonical(root);
        var fullPath = Canonical(path);
        return !string.Equals(fullRoot, fullPath, Comparison) && IsAtOrWithinCanonical(fullRoot, fullPath);
    }

    /// <summary>As <see cref="IsAtOrWithin"/> for paths already full; nothing is resolved.</summary>
    public static bool IsAtOrWithinCanonical(string root, string path)
    {
        var trimmedRoot = Path.TrimEndingDirectorySeparator(root);
        var trimmedPath = Path.TrimEndingDirectorySeparator(path);
        return string.Equals(trimmedRoot, trimmedPath, Comparison)
            || trimmedPath.StartsWith(trimmedRoot + Path.DirectorySeparatorChar, Comparison)
            || trimmedRoot.EndsWith(Path.DirectorySeparatorChar) && trimmedPath.StartsWith(trimmedRoot, Comparison);
    }

    /// <summary>The full directory with one trailing separator, for prefix comparisons.</summary>
    public static string DirectoryPrefix(string directory)
        => Canonical(directory) + Path.DirectorySeparatorChar;

    public static string ResolveUnder(string root, string relativePath)
        => SafeRelativePath.ResolveUnder(root, relativePath);

    public static string NormalizeRelativePath(string relativePath)
        => SafeRelativePath.Normalize(relativePath);

    public static bool TryNormalizeRelativePath(string? value, out string normalized, out string? reason)
        => SafeRelativePath.TryNormalize(value, out normalized, out reason);

    /// <summary>True when the value is already a normalized forward-slash relative path.</summary>
    public static bool IsForwardSlashRelativePath(string? value)
        => SafeRelativePath.TryNormalize(value, out var normalized, out _)
            && string.Equals(normalized, value, StringComparison.Ordinal);

    public static bool IsReparsePoint(string path, MissingPathComponent missing)
    {
        var attributes = ReadAttributes(path);
        if (attributes is null)
        {
            return missing switch
            {
                MissingPathComponent.Throw => throw new FileNotFoundException("The path does not exist.", path),
                MissingPathComponent.Refuse => true,
                _ => false,
            };
        }
        return (attributes.Value & FileAttributes.ReparsePoint) != 0;
    }

    /// <summary>
    /// Walks the tree under <paramref name="root"/> and returns the first entry carrying any of
    /// <paramref name="attributes"/>, or null. Every other file is handed to <paramref name="onFile"/>;
    /// a matching directory is not entered.
    /// </summary>
    public static string? FindInTree(string root, FileAttributes attributes, Action<string>? onFile = null)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            foreach (var entry in new DirectoryInfo(pending.Pop()).EnumerateFileSystemInfos())
            {
                if ((entry.Attributes & attributes) != 0)
                {
                    return entry.FullName;
                }
                if ((entry.Attributes & FileAttributes.Directory) != 0)
                {
                    pending.Push(entry.FullName);
                }
                else
                {
                    onFile?.Invoke(entry.FullName);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Checks that <paramref name="path"/> lies at or under <paramref name="root"/> and that no
    /// component from the root down to the path is a reparse point. A null
    /// <paramref name="attributeReader"/> reads the file system; a reader returns null for a
    /// missing component.
    /// </summary>
    public static PathCheck CheckUnderRoot(
        string root,
        string path,
        ReparseWalk walk,
        Func<string, FileAttributes?>? attributeReader = null)
    {
        ArgumentNullException.ThrowIfNull(walk);
        var fullRoot = Canonical(root);
        var fullPath = Canonical(path);
        if (!IsAtOrWithinCanonical(fullRoot, fullPath))
        {
            return PathCheck.OutsideRoot;
        }
        var read = attributeReader ?? ReadAttributes;
        var components = new List<string> { fullRoot };
        var relative = Path.GetRelativePath(fullRoot, fullPath);
        if (relative != ".")
        {
            var current = fullRoot;
            foreach (var segment in relative.Split(Path.DirectorySeparatorChar))
            {
                current = Path.Combine(current, segment);
                components.Add(current);
            }
        }
        for (var index = 0; index < components.Count; index++)
        {
            var isRoot = index == 0;
            var attributes = read(components[index]);
            if (attributes is null)
            {
                if (isRoot && walk.RequireRoot || walk.RequireLeaf)
                {
                    // Below a missing component nothing exists, the leaf included.
                    return PathCheck.MissingLeaf;
                }
                return Missing(walk.Missing, components[index]);
            }
            if (isRoot && !walk.IncludeRoot)
            {
                continue;
            }
            if ((attributes.Value & FileAttributes.ReparsePoint) != 0)
            {
                return PathCheck.ReparsePoint;
            }
        }
        return PathCheck.Plain;
    }

    /// <summary>
    /// Checks every existing ancestor of <paramref name="path"/> (and the path itself when
    /// <paramref name="includeTarget"/>) below the volume root for <paramref name="attributes"/>.
    /// </summary>
    public static PathCheck CheckAncestry(
        string path,
        MissingPathComponent missing,
        bool includeTarget,
        FileAttributes attributes)
    {
        var full = Canonical(path);
        var chain = new List<string>();
        for (var current = includeTarget ? full : Path.GetDirectoryName(full);
             current is not null && Path.GetDirectoryName(current) is not null;
             current = Path.GetDirectoryName(current))
        {
            chain.Add(current);
        }
        chain.Reverse();
        foreach (var component in chain)
        {
            var found = ReadAttributes(component);
            if (found is null)
            {
                return Missing(missing, component);
            }
            if ((found.Value & attributes) != 0)
            {
                return PathCheck.ReparsePoint;
            }
        }
        return PathCheck.Plain;
    }

    private static PathCheck Missing(MissingPathComponent missing, string component) => missing switch
    {
        MissingPathComponent.Throw => throw new DirectoryNotFoundException($"A path component does not exist: {component}"),
        MissingPathComponent.Refuse => PathCheck.ReparsePoint,
        MissingPathComponent.Report => PathCheck.MissingLeaf,
        _ => PathCheck.Plain,
    };

    private static FileAttributes? ReadAttributes(string path)
    {
        try
        {
            return File.GetAttributes(path);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    private static string Canonical(string path)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
