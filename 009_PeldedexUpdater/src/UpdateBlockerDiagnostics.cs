/*
 * Works out why replacing an update file failed, and which processes are holding it. Classify
 * reads the Win32 code carried in an exception's HResult chain. Inspect turns an in-use failure
 * into an UpdateBlock that lists the holders. FindHolders merges two sources, keyed by process id:
 * Restart Manager results for the target's files, and a scan for processes whose executable or
 * current directory lies under the target. The native helpers below read another process's image
 * path and current directory through handles that each helper opens and closes.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Peldedex.Core.IO;

namespace Peldedex.Updater;

internal static class UpdateBlockerDiagnostics
{
    internal const int ErrorAccessDenied = 5;
    internal const int ErrorSharingViolation = 32;
    internal const int ErrorLockViolation = 33;
    internal const int ErrorVirusInfected = 225;
    internal const int ErrorVirusDeleted = 226;
    private const int MaximumFilesToCheck = 4096;
    private const int RestartManagerBatch = 256;

    /// <summary>
    /// Walks the exception and its inner exceptions and returns the first Win32 code wrapped as an
    /// HRESULT with facility 7. For example, 0x80070020 yields 32 (sharing violation). Returns null
    /// when no exception in the chain has that form.
    /// </summary>
    internal static int? Win32Error(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            uint value = (uint)current.HResult;
            if ((value & 0xFFFF0000U) == 0x80070000U) return (int)(value & 0xFFFF);
        }
        return null;
    }

    /// <summary>
    /// The antivirus codes are checked first. An UnauthorizedAccessException counts as in use even
    /// when no Win32 code is found.
    /// </summary>
    internal static UpdateBlockKind? Classify(Exception exception)
    {
        var error = Win32Error(exception);
        if (error is ErrorVirusInfected or ErrorVirusDeleted) return UpdateBlockKind.Antivirus;
        if (error is ErrorAccessDenied or ErrorSharingViolation or ErrorLockViolation || exception is UnauthorizedAccessException)
            return UpdateBlockKind.InUse;
        return null;
    }

    /// <summary>
    /// Holders are only searched for in-use blocks, so an antivirus block reports an empty list.
    /// The separator is trimmed before taking the name so that a directory such as "C:\App\"
    /// reports "App" rather than an empty string.
    /// </summary>
    internal static UpdateBlock? Inspect(Exception exception, string target)
    {
        if (target is null) return null;
        var kind = Classify(exception);
        if (kind is null) return null;

        var holders = kind == UpdateBlockKind.InUse ? FindHolders(target) : Array.Empty<UpdateBlocker>();
        return new UpdateBlock(kind.Value, Path.GetFileName(Path.TrimEndingDirectorySeparator(target)),
            holders, Win32Error(exception));
    }

    /// <summary>
    /// Restart Manager failures caught below still let the process scan run, so a partial list can
    /// come back. The caller's own process is removed last, because its image may live under the
    /// target. Results are ordered by display name, ignoring case, then by process id.
    /// </summary>
    internal static IReadOnlyList<UpdateBlocker> FindHolders(string target)
    {
        var holders = new Dictionary<int, UpdateBlocker>();
        try
        {
            // A directory is expanded lazily and cut at 4096 files, so a huge tree stops early. A
            // path that does not exist gives an empty array, and the Restart Manager step then
            // returns nothing.
            var files = Directory.Exists(target)
                ? EnumerateFilesSafely(target).Take(MaximumFilesToCheck).ToArray()
                : File.Exists(target) ? new[] { target } : Array.Empty<string>();
            foreach (var holder in FindRestartManagerHolders(files)) holders.TryAdd(holder.ProcessId, holder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception) { }

        foreach (var holder in FindProcessesRunningFrom(target))
        {
            // A Restart Manager entry keeps its name, and the scan only fills in a missing
            // executable name.
            if (holders.TryGetValue(holder.ProcessId, out var existing))
                holders[holder.ProcessId] = existing with { ExecutableName = existing.ExecutableName ?? holder.ExecutableName };
            else holders.Add(holder.ProcessId, holder);
        }
        holders.Remove(Environment.ProcessId);
        return holders.Values.OrderBy(holder => holder.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(holder => holder.ProcessId).ToArray();
    }

    /// <summary>
    /// Reparse points are skipped so links cannot pull files from outside the target into the
    /// search. Unreadable entries are passed over rather than aborting the enumeration.
    /// </summary>
    private static IEnumerable<string> EnumerateFilesSafely(string directory) =>
        Directory.EnumerateFiles(directory, "*", new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        });

    [SupportedOSPlatform("windows")]
    private static IEnumerable<UpdateBlocker> FindRestartManagerHolders(string[] files)
    {
        // The key buffer holds the session key plus its terminator. A failed session start yields
        // no holders rather than an exception.
        if (files.Length == 0) return Array.Empty<UpdateBlocker>();
        var key = new StringBuilder(33);
        if (NativeMethods.RmStartSession(out var handle, 0, key) != 0) return Array.Empty<UpdateBlocker>();

        try
        {
            // Files are registered 256 at a time, so 600 files take batches of 256, 256 and 88.
            // Any failed batch abandons the whole query.
            for (var offset = 0; offset < files.Length; offset += RestartManagerBatch)
            {
                var batch = files.Skip(offset).Take(RestartManagerBatch).ToArray();
                if (NativeMethods.RmRegisterResources(handle, (uint)batch.Length, batch, 0, IntPtr.Zero, 0, null) != 0)
                    return Array.Empty<UpdateBlocker>();
            }

            var needed = 0U;
            var count = 0U;
            var reasons = 0U;
            NativeMethods.RmProcessInfo[]? processes = null;
            // The first call passes no array, only to learn the needed size. The list can grow
            // between calls, so each retry asks for four extra slots, with at most three retries.
            // A first call that succeeds leaves processes null, and this is treated as no holders.
            var result = NativeMethods.RmGetList(handle, out needed, ref count, null, ref reasons);
            for (var attempt = 0; result == NativeMethods.ErrorMoreData && attempt < 3; attempt++)
            {
                count = needed + 4;
                processes = new NativeMethods.RmProcessInfo[(int)count];
                result = NativeMethods.RmGetList(handle, out needed, ref count, processes, ref reasons);
            }
            if (result != 0 || processes is null) return Array.Empty<UpdateBlocker>();
            // count holds the number actually filled in, so the spare slots are dropped. A blank
            // application name falls back to "Process <id>".
            return processes.Take((int)count).Select(info => new UpdateBlocker(
                string.IsNullOrWhiteSpace(info.AppName) ? $"Process {info.Process.ProcessId}" : info.AppName.Trim(),
                ExecutableName(info.Process.ProcessId), info.Process.ProcessId)).ToArray();
        }
        finally
        {
            // Runs on every path out of the try, including the early returns.
            NativeMethods.RmEndSession(handle);
        }
    }

    [SupportedOSPlatform("windows")]
    private static IEnumerable<UpdateBlocker> FindProcessesRunningFrom(string target)
    {
        // The root is normalised once so every process is compared against the same full, trimmed
        // path.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target));
        var holders = new List<UpdateBlocker>();
        foreach (var process in System.Diagnostics.Process.GetProcesses())
        {
            // Each Process object is disposed even when it is skipped.
            using (process)
            {
                if (process.Id == Environment.ProcessId) continue;
                var image = ImagePath(process.Id);
                var currentDirectory = CurrentDirectory(process.Id);
                if (IsInside(image, root) || IsInside(currentDirectory, root))
                {
                    // When the image path cannot be read, the process name stands in for the name
                    // and the executable name stays null.
                    var name = image is null ? process.ProcessName : Path.GetFileNameWithoutExtension(image);
                    holders.Add(new UpdateBlocker(name, image is null ? null : Path.GetFileName(image), process.Id));
                }
            }
        }
        return holders;
    }

    private static bool IsInside(string? path, string root) =>
        !string.IsNullOrEmpty(path) && PathSafety.IsAtOrWithinCanonical(root, path);

    /// <summary>
    /// Reads the target's current directory from its process parameters, using the 32-bit layout
    /// for WOW64 processes and the 64-bit layout otherwise.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static string? CurrentDirectory(int processId)
    {
        // Both query and VM-read rights are required because the parameters are read out of the
        // target's memory. Without them the method returns null.
        var process = NativeMethods.OpenProcess(NativeMethods.ProcessQueryInformation | NativeMethods.ProcessVmRead, false, processId);
        if (process == IntPtr.Zero) return null;
        try
        {
            // Information class 26 (ProcessWow64Information) yields the 32-bit PEB of a WOW64 process.
            if (NativeMethods.NtQueryInformationProcess(process, 26,
                out var wow64Peb, IntPtr.Size, out _) == 0
                && wow64Peb != IntPtr.Zero)
            {
                // For a WOW64 target, the 32-bit pointer at offset 0x10 leads to the parameters,
                // and the string header sits 0x24 into them. The 64-bit path below uses offsets
                // 0x20 and 0x38 instead.
                var parameters32 = ReadUInt32(process, wow64Peb + 0x10);
                return parameters32 is null or 0 ? null : ReadUnicodeString(process, (IntPtr)(ulong)parameters32.Value + 0x24, 4);
            }

            var basic = new NativeMethods.ProcessBasicInformation();
            if (NativeMethods.NtQueryInformationProcess(process, NativeMethods.BasicInformation, ref basic,
                Marshal.SizeOf<NativeMethods.ProcessBasicInformation>(), out _) != 0 || basic.PebBaseAddress == IntPtr.Zero) return null;
            var parameters = ReadPointer(process, basic.PebBaseAddress + 0x20);
            return parameters is null or 0 ? null : ReadUnicodeString(process, parameters.Value + 0x38, 8);
        }
        catch (Exception exception) when (exception is OverflowException or ArgumentException) { return null; }
        finally
        {
            NativeMethods.CloseHandle(process);
        }
    }

    [SupportedOSPlatform("windows")]
    private static uint? ReadUInt32(IntPtr process, IntPtr address)
    {
        var buffer = new byte[sizeof(uint)];
        // A partial read counts as failure, so a short copy cannot yield a half-filled value.
        return NativeMethods.ReadProcessMemory(process, address, buffer, buffer.Length, out var read) && read == buffer.Length
            ? BitConverter.ToUInt32(buffer) : null;
    }

    [SupportedOSPlatform("windows")]
    private static IntPtr? ReadPointer(IntPtr process, IntPtr address)
    {
        var buffer = new byte[sizeof(long)];
        return NativeMethods.ReadProcessMemory(process, address, buffer, buffer.Length, out var read) && read == buffer.Length
            ? (IntPtr)BitConverter.ToInt64(buffer) : null;
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadUnicodeString(IntPtr process, IntPtr address, int pointerSize)
    {
        // The header is a length followed by a buffer pointer. The pointer sits at offset 4 in a
        // 32-bit layout (8-byte header) and at offset 8 in a 64-bit layout (16-byte header).
        var header = new byte[pointerSize == 8 ? 16 : 8];
        if (!NativeMethods.ReadProcessMemory(process, address, header, header.Length, out var read) || read != header.Length) return null;

        var length = BitConverter.ToUInt16(header, 0);
        var buffer = pointerSize == 8 ? (IntPtr)BitConverter.ToInt64(header, 8) : (IntPtr)BitConverter.ToUInt32(header, 4);
        // length counts bytes, so 40 means 20 UTF-16 characters. Empty, over-long (above 4096
        // bytes) or null-buffer strings are rejected.
        if (length == 0 || length > 4096 || buffer == IntPtr.Zero) return null;

        var bytes = new byte[length];
        return NativeMethods.ReadProcessMemory(process, buffer, bytes, bytes.Length, out read) && read == length
            ? Encoding.Unicode.GetString(bytes) : null;
    }

    private static string? ExecutableName(int processId)
    {
        var path = ImagePath(processId);
        return path is null ? null : Path.GetFileName(path);
    }

    [SupportedOSPlatform("windows")]
    private static string? ImagePath(int processId)
    {
        // Limited query rights are enough to read the image name, and they are granted for more
        // processes than full query rights.
        var process = NativeMethods.OpenProcess(NativeMethods.ProcessQueryLimitedInformation, false, processId);
        if (process == IntPtr.Zero) return null;
        try
        {
            var value = new StringBuilder(1024);
            var size = value.Capacity;
            // size goes in as the buffer capacity and comes back as the number of characters
            // written, which bounds the returned string.
            return NativeMethods.QueryFullProcessImageName(process, 0, value, ref size) ? value.ToString(0, size) : null;
        }
        finally
        {
            NativeMethods.CloseHandle(process);
        }
    }
}

/// <summary>
/// Derives from IOException, so handlers that catch IOException also catch an update block.
/// </summary>
internal sealed class PeldedexUpdateBlockedException(string message, Exception inner) : IOException(message, inner);
