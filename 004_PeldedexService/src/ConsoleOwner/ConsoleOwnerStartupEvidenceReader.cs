/*
 * Reads optional files and directory listings beneath the installation root as startup evidence. A
 * missing target is a normal result (null or an empty array), but anything present must be a plain
 * file or directory rather than a reparse point or device. Both readers first pin whichever
 * ancestors already exist through PinExistingParents and check the target's attributes. Only then
 * do they pin the full root-to-target tree and open or list it. Every rejection raises the same
 * InvalidDataException from Invalid.
 */
using System.Security.Cryptography;
using Peldedex.Core.Paths;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service.ConsoleOwner;

internal static class ConsoleOwnerStartupEvidenceReader
{
    internal static byte[]? ReadOptional(PeldedexPaths paths, string path, int maximumBytes)
    {
        // Allowed limit is 1 byte to 1 MiB. A present file of zero length is rejected, not treated
        // as missing.
        if (maximumBytes is < 1 or > 1_048_576) throw Invalid();
        using IDisposable existingParents = PinExistingParents(paths, Path.GetDirectoryName(path) ?? throw Invalid());
        FileAttributes? attributes = Attributes(path);
        if (attributes is null) return null;
        RequireRegular(attributes.Value, false);
        using IDisposable rootTree = ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory, Path.GetDirectoryName(path) ?? throw Invalid());
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        ConsoleOwnerPinnedFile.Verify(stream, path);
        if (stream.Length < 1 || stream.Length > maximumBytes) throw Invalid();
        byte[] bytes = new byte[checked((int)stream.Length)];
        try
        {
            stream.ReadExactly(bytes);
            ConsoleOwnerPinnedFile.Verify(stream, path);
            // The length must be unchanged and the stream must be at end of file after the read,
            // so a file that changed size during the read is rejected.
            if (stream.Length != bytes.Length || stream.ReadByte() != -1) throw Invalid();
            return bytes;
        }
        catch
        {
            // Bytes already read are wiped before the exception leaves.
            CryptographicOperations.ZeroMemory(bytes);
            throw;
        }
    }

    internal static string[] DirectoryEntries(PeldedexPaths paths, string directory, int maximumEntries)
    {
        if (maximumEntries is < 1 or > 4_096) throw Invalid();
        using var existingParents = PinExistingParents(paths, directory);
        FileAttributes? attributes = Attributes(directory);
        if (attributes is null) return [];
        RequireRegular(attributes.Value, true);
        using IDisposable rootTree = ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory, directory);
        // Taking one more entry than the limit is enough to detect overflow without enumerating a
        // large directory. Ordinal case-insensitive sorting gives callers a stable order.
        string[] entries = Directory.EnumerateFileSystemEntries(directory)
            .Take(maximumEntries + 1)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (entries.Length > maximumEntries) throw Invalid();
        foreach (string entry in entries)
        {
            // An entry that disappeared after the listing is rejected as well.
            FileAttributes? entryAttributes = Attributes(entry);
            if (entryAttributes is null ||
                (entryAttributes.Value & (FileAttributes.ReparsePoint | FileAttributes.Device)) != 0)
                throw Invalid();
        }

        return entries;
    }

    /// <summary>
    /// Leaves exactly the missing suffix unpinned while preserving the rule that
    /// every existing parent must be a non-reparse directory.
    /// </summary>
    internal static IDisposable PinExistingParents(PeldedexPaths paths, string directory)
    {
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(paths.RootDirectory));
        string target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        // Example: root C:\R and directory C:\R\A\B, where only A exists, gives parts A and B. The
        // loop stops at B and pins C:\R\A. A directory outside the root yields .. or a fully
        // qualified path and is rejected, while the root itself gives "." and no parts.
        string relative = Path.GetRelativePath(root, target);
        string[] parts = relative == "." ? [] : relative.Split(Path.DirectorySeparatorChar);
        if (Path.IsPathFullyQualified(relative) || parts.Length > 15 ||
            parts.Any(part => part is "." or ".." or "")) throw Invalid();
        string current = root;
        FileAttributes? rootAttributes = Attributes(current);
        if (rootAttributes is null) throw Invalid();
        RequireRegular(rootAttributes.Value, true);
        foreach (string part in parts)
        {
            string next = Path.Combine(current, part);
            FileAttributes? attributes = Attributes(next);
            if (attributes is null) break;
            RequireRegular(attributes.Value, true);
            current = next;
        }

        return ConsoleOwnerFileSafety.PinDirectoryTree(root, current);
    }

    /// <summary>
    /// Only not-found errors mean absent; access and other IO errors propagate.
    /// </summary>
    private static FileAttributes? Attributes(string path)
    {
        try { return File.GetAttributes(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    /// <summary>
    /// Rejects reparse points and devices, and requires the directory flag to match what the caller
    /// expects.
    /// </summary>
    private static void RequireRegular(FileAttributes value, bool directory)
    {
        if ((value & (FileAttributes.ReparsePoint | FileAttributes.Device)) != 0
            || ((value & FileAttributes.Directory) != 0) != directory)
            throw Invalid();
    }

    private static InvalidDataException Invalid() => new("Durable startup evidence is unavailable or unsupported.");
}
