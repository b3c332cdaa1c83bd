/*
 * Reads a bounded snapshot of a diagnostic text file under a root, either the whole file or only
 * its last bytes. ReadAsync checks the path through OwnedArtifactRetention before opening and
 * again after reading. VerifyHandle checks the open handle before and after the read, so the file
 * is checked on both sides of the snapshot. VerifyHandle throws when not on Windows, and otherwise
 * needs the handle's type, attributes and link count to pass and its final path to match the
 * requested one. On any failure after allocation the buffer is zeroed before the exception
 * propagates.
 */
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using Peldedex.Core.Diagnostics;

namespace Peldedex.Service.Diagnostics;

internal static class DiagnosticPinnedTextFile
{
    internal static void EnsurePlainPath(string root, string path) =>
        OwnedArtifactRetention.EnsurePlainPath(root, path);

    internal static async Task<DiagnosticPinnedRead?> ReadAsync(
        string root,
        string path,
        int maximumBytes,
        bool tail,
        CancellationToken token)
    {
        EnsurePlainPath(root, path);
        if (!File.Exists(path)) return null;
        // Tail mode lets other handles keep writing to or deleting the file during the read;
        // whole-file mode allows only other readers.
        await using var input = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            tail ? FileShare.ReadWrite | FileShare.Delete : FileShare.Read,
            65_536,
            FileOptions.Asynchronous);
        VerifyHandle(input.SafeFileHandle, path);
        var length = input.Length;
        if (!tail && length > maximumBytes)
            throw new InvalidDataException("A diagnostic input exceeded its safe bound.");
        // Example: a 10,000-byte file with maximumBytes 4,096 in tail mode gives start 5,904 and a
        // 4,096-byte buffer; a smaller file starts at 0.
        var start = Math.Max(0L, length - maximumBytes);
        input.Position = start;
        var bytes = new byte[checked((int)(length - start))];
        try
        {
            await input.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
            VerifyHandle(input.SafeFileHandle, path);
            EnsurePlainPath(root, path);
            // Only shrinking fails here; bytes appended during the read are ignored.
            if (input.Length < length)
                throw new InvalidDataException("A diagnostic input was truncated during its snapshot.");
            // The flag is true only when leading bytes were skipped.
            return new DiagnosticPinnedRead(bytes, start != 0);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(bytes);
            throw;
        }
    }

    private static void VerifyHandle(SafeFileHandle handle, string expectedPath)
    {
        if (!OperatingSystem.IsWindows() ||
            NativeMethods.GetFileType(handle) != 0x0001 ||
            !NativeMethods.GetFileInformationByHandleIntoFeedbackDiagnosticPreviewStoreFileInformation(
                handle,
                out var information) ||
            (information.Attributes & 0x450) != 0 ||
            information.Links != 1)
            throw new InvalidDataException("A diagnostic input is not an independently pinned regular disk file.");
        var builder = new System.Text.StringBuilder(32_768);
        var count = NativeMethods.GetFinalPathNameByHandleW(
            handle,
            builder,
            (uint)builder.Capacity,
            0);
        // A count at or above the capacity means the path did not fit the buffer.
        if (count == 0 || count >= builder.Capacity)
            throw new InvalidDataException("A diagnostic input path could not be authenticated.");
        var actual = builder.ToString();
        // Strips the extended-length prefix so the path compares in ordinary form, turning the UNC
        // form back into a leading double backslash.
        if (actual.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
            actual = @"\\" + actual[8..];
        else if (actual.StartsWith(@"\\?\", StringComparison.Ordinal))
            actual = actual[4..];
        if (!string.Equals(
                Path.GetFullPath(actual),
                Path.GetFullPath(expectedPath),
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A diagnostic input changed its authenticated path.");
    }
}

internal sealed record DiagnosticPinnedRead(byte[] Bytes, bool StartsInsideFile);
