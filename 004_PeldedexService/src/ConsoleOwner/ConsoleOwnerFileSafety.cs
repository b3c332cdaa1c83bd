/*
 * Checks that console-owner paths are private and link-free: RequirePrivateAcl accepts only ACLs
 * that give one account full control and no one else any rights. PinDirectoryTree opens a handle
 * on each directory from a root down to a target, checks each one, and returns the handles as one
 * disposable that keeps them pinned until the caller disposes it. NoLinks refuses any path whose
 * ancestry includes a reparse point.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Peldedex.Core.IO;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service.ConsoleOwner;

internal static class ConsoleOwnerFileSafety
{
    /// <summary>
    /// The owner must be sid, and every rule must be an Allow rule for sid with FullControl; there
    /// must be 1 to 16 rules, and directories must also block inherited rules.
    /// </summary>
    internal static void RequirePrivateAcl(string path, bool directory, SecurityIdentifier sid)
    {
        FileSystemSecurity acl = directory ? new DirectoryInfo(path).GetAccessControl() : new FileInfo(path).GetAccessControl();
        // Takes 17 so that an ACL with more than 16 rules is detected without enumerating all of
        // them.
        var rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().Take(17).ToArray();
        if (acl.GetOwner(typeof(SecurityIdentifier))?.Equals(sid) != true || (directory && !acl.AreAccessRulesProtected) || rules.Length is 0 or > 16 || rules.Any(rule => !rule.IdentityReference.Equals(sid) || rule.AccessControlType != AccessControlType.Allow || rule.FileSystemRights != FileSystemRights.FullControl)) throw new InvalidDataException("Console-owner state is not private to this Windows account.");
    }
    // Pins a handle for every directory on the root-to-target chain; any mismatch disposes them all.
    internal static IDisposable PinDirectoryTree(string root, string target)
    {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)); target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
        // A target on another drive yields a fully qualified relative path, and ".." parts mean
        // the target is outside the root; both are refused. For root C:\A and target C:\A\B\C the
        // relative path is "B\C".
        var relative = Path.GetRelativePath(root, target); if (relative != "." && (Path.IsPathFullyQualified(relative) || relative.Split(Path.DirectorySeparatorChar).Any(part => part is ".." or ".")))
            throw new InvalidDataException("Console-owner directory escaped its root.");
        var paths = new List<string> { root }; var current = root;
        // The example gives the chain C:\A, C:\A\B, C:\A\B\C; if target equals root, relative is
        // "." and only the root is pinned.
        if (relative != ".") foreach (var part in relative.Split(Path.DirectorySeparatorChar)) { current = Path.Combine(current, part); paths.Add(current); }
        // The chain may hold at most 16 directories, root included.
        if (paths.Count > 16) throw new InvalidDataException("Console-owner parent chain exceeds bound.");
        var handles = new List<SafeFileHandle>();
        try
        {
            foreach (var path in paths)
            {
                NoLinks(path);
                var handle = NativeMethods.CreateFileWSafe(ConsoleOwnerWindowsPath.ToExtended(path), 0x81U, 3, nint.Zero, 3, 0x02200000U, nint.Zero);
                // The handle is added before it is checked so the catch disposes it too; invalid
                // handles, unreadable information and failed attribute tests are rejected.
                handles.Add(handle); if (handle.IsInvalid || !NativeMethods.GetFileInformationByHandle(handle, out var info) || (info.Attributes & 0x10) == 0 || (info.Attributes & 0x400) != 0) throw new InvalidDataException("Console-owner parent directory unavailable or linked.");
                var builder = new StringBuilder(32768); var written = NativeMethods.GetFinalPathNameByHandleW(handle, builder, (uint)builder.Capacity, 0);
                // Zero means the call failed; a value at or above capacity means the buffer was
                // too small for the path.
                if (written == 0 || written >= builder.Capacity) throw new InvalidDataException("Console-owner parent path unavailable.");
                // Strips extended prefixes, for example "\\?\C:\A" becomes "C:\A" and
                // "\\?\UNC\srv\share" becomes "\\srv\share".
                var finalPath = builder.ToString(); if (finalPath.StartsWith("\\\\?\\UNC\\", StringComparison.Ordinal)) finalPath = "\\\\" + finalPath[8..]; else if (finalPath.StartsWith("\\\\?\\", StringComparison.Ordinal)) finalPath = finalPath[4..];
                // The opened handle must resolve to the expected path, compared
                // case-insensitively; otherwise the directory was replaced or redirected.
                if (!string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(finalPath)), path, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Console-owner parent directory changed path.");
            }
            // Ownership of the handles moves to the returned object, and disposing it closes them
            // all.
            return new DirectoryPins(handles);
        }
        catch { foreach (var handle in handles) handle.Dispose(); throw; }
    }
    private sealed class DirectoryPins(IReadOnlyList<SafeFileHandle> handles) : IDisposable { public void Dispose() { foreach (var handle in handles) handle.Dispose(); } }
    internal static void NoLinks(string path) { if (PathSafety.CheckAncestry(path, MissingPathComponent.Refuse, true, FileAttributes.ReparsePoint) != PathCheck.Plain) throw new InvalidDataException("Console-owner path contains a reparse point."); }
}
