using System.Security.AccessControl;
using System.Security.Principal;
using Peldedex.Core.Paths;

namespace Peldedex.Service.ConsoleOwner;

/// <summary>
/// Private console-owner state under Runtime/ConsoleOwners: every directory and file it makes is
/// owned by the current Windows account with FullControl for that account only and no inherited
/// rules, every path is checked for links, and every open file is verified through its handle.
/// </summary>
internal sealed class ConsoleOwnerPrivateFiles
{
    private readonly PeldedexPaths paths;

    internal SecurityIdentifier Sid { get; }

    internal ConsoleOwnerPrivateFiles(PeldedexPaths paths)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        this.paths = paths;
        using var identity = WindowsIdentity.GetCurrent();
        Sid = identity.User ?? throw new InvalidDataException("Console-owner Windows identity unavailable.");
    }

    internal void EnsureConsoleRoot()
    {
        Directory.CreateDirectory(paths.RuntimeDirectory);
        EnsureDirectory(Path.Combine(paths.RuntimeDirectory, "ConsoleOwners"));
    }

    /// <summary>
    /// Creates the directory private to this account, or requires the existing one to be private.
    /// An exclusive directory must not exist yet.
    /// </summary>
    internal void EnsureDirectory(string path, bool exclusive = false)
    {
        var parent = Path.GetDirectoryName(Path.GetFullPath(path)) ?? throw Invalid();
        ConsoleOwnerFileSafety.NoLinks(parent);
        if (!Directory.Exists(parent)) throw Invalid();
        if (Directory.Exists(path) || File.Exists(path))
        {
            if (exclusive) throw new IOException("Console-owner directory already exists.");
        }
        else
        {
            var security = new DirectorySecurity();
            Protect(security);
            security.AddAccessRule(new FileSystemAccessRule(Sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            new DirectoryInfo(path).Create(security);
        }

        RequireDirectory(path);
    }

    internal void RequireDirectory(string path)
    {
        ConsoleOwnerFileSafety.NoLinks(path);
        if (!Directory.Exists(path)) throw Invalid();
        ConsoleOwnerFileSafety.RequirePrivateAcl(path, true, Sid);
    }

    internal void Verify(FileStream stream, string path)
    {
        ConsoleOwnerPinnedFile.Verify(stream, path);
        ConsoleOwnerFileSafety.RequirePrivateAcl(path, false, Sid);
    }

    /// <summary>
    /// Writes a file that must not exist yet, flushes it through to the disk and verifies it.
    /// </summary>
    internal void WriteNew(string path, byte[] bytes, int maximum)
    {
        if (bytes.Length < 1 || bytes.Length > maximum) throw new InvalidDataException("Console-owner file bound exceeded.");
        using var lease = CreateNew(path);
        lease.File.Write(bytes);
        lease.File.Flush(true);
        Verify(lease.File, path);
    }

    internal byte[] ReadPrivate(string path, int maximum)
    {
        RequireDirectory(Path.GetDirectoryName(Path.GetFullPath(path)) ?? throw Invalid());
        ConsoleOwnerFileSafety.NoLinks(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        Verify(stream, path);
        if (stream.Length < 1 || stream.Length > maximum) throw new InvalidDataException("Console-owner file bound exceeded.");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        // A file that grew or changed during the read is refused.
        Verify(stream, path);
        if (stream.Length != bytes.Length || stream.ReadByte() != -1) throw Invalid();
        return bytes;
    }

    /// <summary>
    /// Opens or creates the lease file with no sharing; null when another holder has it open.
    /// </summary>
    internal FileLease? TryLease(string path)
    {
        RequireDirectory(Path.GetDirectoryName(Path.GetFullPath(path)) ?? throw Invalid());
        FileStream stream;
        try
        {
            stream = new FileInfo(path).Create(FileMode.OpenOrCreate, FileSystemRights.FullControl, FileShare.None,
                4096, FileOptions.None, FileAcl());
        }
        catch (IOException) when (File.Exists(path))
        {
            return null;
        }

        return Lease(stream, path);
    }

    internal FileLease CreateNew(string path)
    {
        RequireDirectory(Path.GetDirectoryName(Path.GetFullPath(path)) ?? throw Invalid());
        var stream = new FileInfo(path).Create(FileMode.CreateNew, FileSystemRights.FullControl, FileShare.None,
            4096, FileOptions.None, FileAcl());
        return Lease(stream, path);
    }

    private FileLease Lease(FileStream stream, string path)
    {
        try
        {
            Verify(stream, path);
            return new FileLease(this, stream, path);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    private FileSecurity FileAcl()
    {
        var security = new FileSecurity();
        Protect(security);
        security.AddAccessRule(new FileSystemAccessRule(Sid, FileSystemRights.FullControl, AccessControlType.Allow));
        return security;
    }

    private void Protect(FileSystemSecurity security)
    {
        security.SetOwner(Sid);
        security.SetAccessRuleProtection(true, false);
    }

    private static InvalidDataException Invalid() => new("Console-owner private state is missing or not a plain directory.");

    /// <summary>An open, unshared private file; Recheck verifies it is still the file at its path.</summary>
    internal sealed class FileLease(ConsoleOwnerPrivateFiles files, FileStream file, string path) : IDisposable
    {
        internal FileStream File { get; } = file;

        internal void Recheck() => files.Verify(File, path);

        public void Dispose() => File.Dispose();
    }
}
