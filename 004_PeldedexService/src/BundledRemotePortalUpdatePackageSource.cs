/*
 * Finds one fixed-name update package in a PortalUpdates folder under the service's base directory
 * and reads it into memory. It throws InvalidDataException if the folder is missing or is a
 * reparse point, if the file is missing or unreadable, or if the path is a directory or reparse
 * point. The bytes are returned only when the file's length matches a fixed byte count. The exact
 * name, size and SHA-256 hex are exposed through the interface properties, but no hash is computed
 * here.
 */
using System.Buffers;

namespace Peldedex.Service;

internal sealed class BundledRemotePortalUpdatePackageSource : IRemotePortalUpdatePackageSource
{
    internal const string PackageDirectoryName = "PortalUpdates";
    internal const string ReviewedPackageFileName = "Peldedex_Remote_Portal_Update_V1.0.34.zip";
    /// <summary>
    /// Exact byte count required on disk; it also sizes the single buffer, so it must stay within
    /// int range for the cast in ReadExactPackageAsync.
    /// </summary>
    internal const long ReviewedPackageSize = 100534L;
    internal const string ReviewedPackageSha256 = "c326020fc906006f4db2c447019cef85bb0fc5950060ed1da5533da143f3eb39";
    public string PackageFileName => ReviewedPackageFileName;

    public long ExactPackageSize => ReviewedPackageSize;

    public string ExactPackageSha256 => ReviewedPackageSha256;

    public async Task<byte[]?> ReadPackageAsync(CancellationToken cancellationToken)
    {
        var path = GetPackagePath(AppContext.BaseDirectory);
        var directory = new DirectoryInfo(Path.GetDirectoryName(path)!);
        // The folder is checked before the file, because a reparse point there could redirect the
        // path even though GetPackagePath's string check passed.
        if (!directory.Exists || directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new InvalidDataException("The reviewed bundled Remote Portal update directory is missing or unsafe.");
        }

        FileAttributes attributes;
        try
        {
            // Reading attributes also serves as the existence check: a missing file or folder
            // raises an IOException subclass, which is rethrown as InvalidDataException so callers
            // handle one exception type.
            attributes = File.GetAttributes(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new InvalidDataException("The reviewed bundled Remote Portal update is missing or unreadable.", exception);
        }

        // Either flag rejects the path, whether it is a directory named like the package or a
        // link.
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
        {
            throw new InvalidDataException("The reviewed bundled Remote Portal update path is unsafe.");
        }

        return await ReadExactPackageAsync(path, cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<byte[]?> ReadExactPackageAsync(string path, CancellationToken cancellationToken)
    {
        var options = new FileStreamOptions
        {
            Access = FileAccess.Read,
            BufferSize = 16 * 1024,
            Mode = FileMode.Open,
            Options = FileOptions.Asynchronous | FileOptions.SequentialScan,
            Share = FileShare.Read
        };
        await using var stream = new FileStream(path, options);
        // Length is checked on the open handle before allocating, so a file one byte short fails
        // here rather than after reading.
        if (stream.Length != ReviewedPackageSize)
        {
            throw new InvalidDataException("The reviewed bundled Remote Portal update has an unexpected length.");
        }

        var content = GC.AllocateUninitializedArray<byte>((int)ReviewedPackageSize);
        var offset = 0;
        // ReadAsync may return fewer bytes than requested, so the loop advances offset until the
        // buffer is full or the stream ends early with a 0 read.
        while (offset < content.Length)
        {
            var read = await stream
                .ReadAsync(content.AsMemory(offset, content.Length - offset), cancellationToken)
                .ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            offset += read;
        }

        // A short offset means the file shrank after the length check, and a nonzero extra
        // one-byte read means it grew; either way the content no longer matches the checked size.
        if (offset != content.Length || await stream.ReadAsync(new byte[1], cancellationToken).ConfigureAwait(false) != 0)
        {
            throw new InvalidDataException("The reviewed bundled Remote Portal update changed while it was being read.");
        }

        return content;
    }

    internal static string GetPackagePath(string serviceBaseDirectory)
    {
        // Null, empty or whitespace input throws ArgumentException before any path work.
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceBaseDirectory);

        var serviceRoot = Path.GetFullPath(serviceBaseDirectory);
        var path = Path.GetFullPath(Path.Combine(serviceRoot, PackageDirectoryName, ReviewedPackageFileName));
        // Trimming and re-adding one separator makes the prefix end in exactly one separator, so a
        // sibling root like C:\svc2 cannot match C:\svc. The comparison ignores case.
        var allowedPrefix = serviceRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!path.StartsWith(allowedPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The reviewed bundled Remote Portal update path is outside Peldedex.Service.");
        }

        return path;
    }
}
