using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace Peldedex.Service.Hosting;

/// <summary>
/// Short-lived helper processes the Service starts (SteamCMD, taskkill, the elevated broker). Each
/// adopted helper is recorded on disk until it is released, so a helper left behind by a Service
/// that ended abruptly is found and ended by <see cref="HelperProcessRecoveryService" /> at the
/// next start.
/// </summary>
internal static class PeldedexHelperProcesses
{
    private static readonly object Gate = new();
    private static string? _recordsDirectory;

    /// <summary>
    /// A working directory outside the Peldedex root, so no helper holds the install folder open.
    /// </summary>
    internal static string NeutralWorkingDirectory => Environment.SystemDirectory;

    /// <summary>
    /// Where adopted helpers are recorded; null until the recovery service has run, and then
    /// nothing is recorded.
    /// </summary>
    internal static string? RecordsDirectory
    {
        get { lock (Gate) return _recordsDirectory; }
        set { lock (Gate) _recordsDirectory = value; }
    }

    /// <summary>
    /// Records a started helper. <paramref name="purpose" /> names it in the log of a later
    /// recovery; <paramref name="entireProcessTree" /> ends its children with it.
    /// </summary>
    internal static void Adopt(Process process, string? purpose = null, bool entireProcessTree = false)
    {
        ArgumentNullException.ThrowIfNull(process);
        var directory = RecordsDirectory;
        if (directory is null)
        {
            return;
        }

        HelperProcessRecord record;
        try
        {
            record = new HelperProcessRecord(
                process.Id,
                process.StartTime.ToUniversalTime().Ticks,
                purpose ?? process.ProcessName,
                entireProcessTree);
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // A helper that already ended has nothing left to recover.
            return;
        }

        Directory.CreateDirectory(directory);
        File.WriteAllText(RecordPath(directory, process.Id), JsonSerializer.Serialize(record));
    }

    /// <summary>
    /// Forgets a helper once it has ended or been ended by its caller.
    /// </summary>
    internal static void Release(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        var directory = RecordsDirectory;
        if (directory is not null)
        {
            File.Delete(RecordPath(directory, process.Id));
        }
    }

    /// <summary>
    /// Ends every recorded helper that still runs as the same process (same id and start time) and
    /// clears the records; returns the names of the helpers ended.
    /// </summary>
    internal static IReadOnlyList<string> EndLeftovers(string directory)
    {
        var ended = new List<string>();
        if (!Directory.Exists(directory))
        {
            return ended;
        }

        foreach (var path in Directory.EnumerateFiles(directory, "*.json"))
        {
            HelperProcessRecord? record = null;
            try
            {
                record = JsonSerializer.Deserialize<HelperProcessRecord>(File.ReadAllText(path));
            }
            catch (JsonException)
            {
                // A record cut short by the abrupt end names no process to end.
            }

            if (record is not null && TryEnd(record))
            {
                ended.Add(record.Purpose);
            }

            File.Delete(path);
        }

        return ended;
    }

    private static bool TryEnd(HelperProcessRecord record)
    {
        try
        {
            using var process = Process.GetProcessById(record.ProcessId);
            // A reused process id belongs to another process, which is left alone.
            if (process.StartTime.ToUniversalTime().Ticks != record.StartedAtUtcTicks)
            {
                return false;
            }

            process.Kill(record.EntireProcessTree);
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Gone already, or no longer ours to end.
            return false;
        }
    }

    private static string RecordPath(string directory, int processId) =>
        Path.Combine(directory, processId.ToString(CultureInfo.InvariantCulture) + ".json");

    private sealed record HelperProcessRecord(int ProcessId, long StartedAtUtcTicks, string Purpose, bool EntireProcessTree);
}
