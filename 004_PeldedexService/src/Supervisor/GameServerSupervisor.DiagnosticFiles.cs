/*
 * Gathers, describes and prunes the files of a diagnostic bundle. The log reader opens files with
 * read-write-delete sharing and enforces a byte cap both before and during the read. Most helpers
 * turn IO and access failures into null or an empty list instead of throwing;
 * DescribeDownloadAsync lets them reach the caller. Log and crash files are listed in a fixed
 * case-insensitive name order up to a file count, and a root that is a reparse point yields
 * nothing. Old bundles are pruned newest-first against an age cutoff, a file count and a total
 * size.
 */
using System.Security.Cryptography;
using System.Text;
using Peldedex.Core.Ipc;

namespace Peldedex.Service.Supervisor;

// The diagnostic-bundle file helpers, as the older supervisor holds them.
internal sealed partial class GameServerSupervisor
{
    private static async Task<string?> ReadSharedDiagnosticLogAsync(string path,long maximumBytes,CancellationToken cancellationToken)
    {
        try
        {
            // ReadWrite and Delete sharing let the log be read while the game still writes to it
            // or removes it.
            await using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete,65536,FileOptions.SequentialScan|FileOptions.Asynchronous);
            // This rejects an oversized file before any read; the loop checks again because the
            // file can grow meanwhile.
            if(input.Length>maximumBytes)return null;
            using var bytes=new MemoryStream((int)input.Length);
            var buffer=new byte[65536];
            while(true)
            {
                var read=await input.ReadAsync(buffer,cancellationToken);
                if(read==0)break;
                // Example: with a 100-byte cap, a 90-byte file that grows to 120 bytes during the
                // read returns null once the running total would pass 100.
                if(bytes.Length+read>maximumBytes)return null;
                await bytes.WriteAsync(buffer.AsMemory(0,read),cancellationToken);
            }
            // GetBuffer avoids a copy, but its array can be longer than the data, so only the
            // first Length bytes are decoded. Cancellation is not caught and propagates.
            return Encoding.UTF8.GetString(bytes.GetBuffer(),0,checked((int)bytes.Length));
        }
        catch(IOException){return null;}
        catch(UnauthorizedAccessException){return null;}
    }
    private static bool IsPathWithin(string directory,string candidate)
    {
        // Example: for directory /data/logs, the candidate /data/logs/a.log gives a.log and is
        // inside, /data/other gives ../other and is outside, and the directory itself gives . and
        // counts as inside. On Windows, a candidate on another drive comes back fully qualified
        // and is rejected.
        var relative=Path.GetRelativePath(Path.GetFullPath(directory),Path.GetFullPath(candidate));
        return !Path.IsPathFullyQualified(relative)&&!string.Equals(relative,"..",StringComparison.Ordinal)&&
            !relative.StartsWith($"..{Path.DirectorySeparatorChar}",StringComparison.Ordinal)&&
            !relative.StartsWith($"..{Path.AltDirectorySeparatorChar}",StringComparison.Ordinal);
    }
    internal static async Task<FileDownloadDescriptor> DescribeDownloadAsync(
        string path,
        string portableRelativePath,
        string contentType,
        CancellationToken cancellationToken)
    {
        // With read-only sharing and no catch, a file that another process is writing fails to
        // open and the exception reaches the caller.
        await using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.SequentialScan|FileOptions.Asynchronous);
        var hash=await SHA256.HashDataAsync(stream,cancellationToken);
        // The descriptor carries the file name, the relative path with backslashes turned to
        // forward slashes, the length, the SHA-256 as uppercase hex and the content type.
        return new(Path.GetFileName(path),
            portableRelativePath.Replace('\\','/'),
            stream.Length,
            Convert.ToHexString(hash),
            contentType);
    }
    /// <summary>
    /// Best-effort delete; only IO and access failures are ignored.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try{File.Delete(path);}
        catch(IOException){}
        catch(UnauthorizedAccessException){}
    }
    private static void PruneDiagnosticBundles(string directory,DateTimeOffset cutoffUtc)
    {
        const long quotaBytes=128*1024*1024;
        const int maxFiles=8;
        long usedBytes=0;
        var count=0;
        // Newest bundles come first, with name descending as the tie-break, so the bundles kept
        // are the most recent.
        foreach(var info in Directory.EnumerateFiles(directory,"Peldedex-diagnostics-*.zip",SearchOption.TopDirectoryOnly)
            .Select(path=>new FileInfo(path)).OrderByDescending(static info=>info.LastWriteTimeUtc)
            .ThenByDescending(static info=>info.Name,StringComparer.Ordinal))
        {
            try
            {
                // A bundle is removed if it is a reparse point, is older than the cutoff, comes
                // after the eighth kept file, or is larger than the quota still left. Example:
                // newest-first sizes of 100, 50 and 10 MiB keep the first (100 used), remove the
                // second (50 > 28) and keep the third (10 <= 28). Removed files, and files whose
                // delete fails, never count toward the quota.
                var remove=(info.Attributes&FileAttributes.ReparsePoint)!=0||info.LastWriteTimeUtc<cutoffUtc.UtcDateTime||
                    count>=maxFiles||info.Length>quotaBytes-usedBytes;
                if(remove)info.Delete();
                else {count++;usedBytes+=info.Length;}
            }
            catch(Exception exception)when(exception is IOException or UnauthorizedAccessException){}
        }
    }
    private static IReadOnlyList<string> EnumerateDiagnosticLogFiles(string logsDirectory,int maximumFiles)
    {
        if(maximumFiles<=0||!Directory.Exists(logsDirectory))return[];
        try
        {
            if((File.GetAttributes(logsDirectory)&FileAttributes.ReparsePoint)!=0)return [];
        }
        catch(Exception exception)when(exception is IOException or UnauthorizedAccessException){return [];}
        // The capacity is only a starting size, capped so that a large maximumFiles does not
        // preallocate.
        var paths=new List<string>(Math.Min(maximumFiles,MaximumTrackedPlayerIdentities));
        var directories=new Stack<DirectoryInfo>();
        directories.Push(new DirectoryInfo(logsDirectory));
        while(directories.TryPop(out var directory)&&paths.Count<maximumFiles)
        {
            FileSystemInfo[] entries;
            try
            {
                // Entries are sorted within each directory, but subdirectories go on a stack. A
                // directory's log files therefore come before its subdirectories, and those are
                // visited in reverse name order. Directories that cannot be read are skipped.
                entries=[.. directory.EnumerateFileSystemInfos().OrderBy(entry=>entry.Name,StringComparer.OrdinalIgnoreCase)];
            }
            catch(Exception exception)when(exception is IOException or UnauthorizedAccessException){continue;}
            foreach(var entry in entries)
            {
                // Reparse points are skipped at every level, so links are not followed.
                if((entry.Attributes&FileAttributes.ReparsePoint)!=0)continue;
                if(entry is DirectoryInfo childDirectory)directories.Push(childDirectory);
                else if(entry is FileInfo file&&file.Extension.Equals(".log",StringComparison.OrdinalIgnoreCase))
                {
                    paths.Add(file.FullName);
                    // Reaching maximumFiles here also ends the outer loop through its count check.
                    if(paths.Count==maximumFiles)break;
                }
            }
        }
        return paths;
    }
    private static IReadOnlyList<string> EnumerateDiagnosticCrashFiles(string crashDirectory,int maximumFiles)
    {
        if(maximumFiles<=0||!Directory.Exists(crashDirectory))return [];
        try
        {
            if((File.GetAttributes(crashDirectory)&FileAttributes.ReparsePoint)!=0)return [];
        }
        catch(Exception exception)when(exception is IOException or UnauthorizedAccessException){return [];}
        try
        {
            // The whole tree is listed and sorted by full path before Take, so the result is the
            // first maximumFiles in path order. Any IO or access failure while listing returns an
            // empty list, not a partial one. Only the root is checked for a reparse point.
            return [..Directory.EnumerateFiles(crashDirectory,"*",SearchOption.AllDirectories)
                .Where(static path=>path.EndsWith(".runtime-xml",StringComparison.OrdinalIgnoreCase)||
                    path.EndsWith(".ini",StringComparison.OrdinalIgnoreCase)||
                    path.EndsWith(".dmp",StringComparison.OrdinalIgnoreCase))
                .OrderBy(static path=>path,StringComparer.OrdinalIgnoreCase).Take(maximumFiles)];
        }
        catch(Exception exception)when(exception is IOException or UnauthorizedAccessException){return [];}
    }

}
