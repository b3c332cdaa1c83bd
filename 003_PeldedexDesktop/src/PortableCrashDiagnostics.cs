using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Peldedex.Core.Paths;

namespace Peldedex.Desktop;

/// <summary>One written crash report.</summary>
internal sealed record CrashDiagnosticRecord(string ReportPath, DateTimeOffset RecordedAtUtc, string Source);

/// <summary>
/// Writes Desktop crash reports into the portable Logs folder and remembers the one whose recovery
/// notice is still due, so the next start can offer it.
/// </summary>
internal sealed class PortableCrashDiagnostics
{
    private const string PendingFileName = "desktop-crash-pending.json";
    private readonly string _directory;
    private readonly object _gate = new();

    private PortableCrashDiagnostics(string directory) => _directory = directory;

    internal static PortableCrashDiagnostics Create(string applicationDirectory) =>
        new(Path.Combine(PeldedexPaths.Discover(applicationDirectory).LogsDirectory, "Desktop crashes"));

    private string PendingPath => Path.Combine(_directory, PendingFileName);

    /// <summary>
    /// Null when the report could not be written. With requirePendingNotice the report is also
    /// marked as the one the next start offers.
    /// </summary>
    internal CrashDiagnosticRecord? TryRecordException(Exception exception, string source, bool requirePendingNotice)
    {
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(_directory);
                var now = DateTimeOffset.UtcNow;
                var path = Path.Combine(_directory, $"desktop-crash-{now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.txt");
                File.WriteAllText(path,
                    $"Recorded (UTC): {now:O}{Environment.NewLine}" +
                    $"Source: {source}{Environment.NewLine}" +
                    $"Desktop: {typeof(PortableCrashDiagnostics).Assembly.GetName().Version}{Environment.NewLine}" +
                    $"OS: {Environment.OSVersion}{Environment.NewLine}{Environment.NewLine}" +
                    exception);
                var record = new CrashDiagnosticRecord(path, now, source);
                if (requirePendingNotice)
                    File.WriteAllText(PendingPath, JsonSerializer.Serialize(record));
                return record;
            }
        }
        catch (Exception writeFailure) when (writeFailure is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal bool TryGetPending(out CrashDiagnosticRecord? record)
    {
        record = null;
        try
        {
            if (!File.Exists(PendingPath))
                return false;
            record = JsonSerializer.Deserialize<CrashDiagnosticRecord>(File.ReadAllText(PendingPath));
            return record is not null && File.Exists(record.ReportPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    /// <summary>Clears the pending notice only when it still names this record.</summary>
    internal void ClearPending(CrashDiagnosticRecord record)
    {
        lock (_gate)
        {
            if (TryGetPending(out var pending) && pending is not null &&
                string.Equals(pending.ReportPath, record.ReportPath, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(PendingPath);
            }
        }
    }

    /// <summary>Writes a ZIP holding the report; an existing file at the path is replaced.</summary>
    internal void CreateDiagnosticBundle(CrashDiagnosticRecord record, string zipPath)
    {
        var temporary = zipPath + ".partial";
        File.Delete(temporary);
        using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
        {
            archive.CreateEntryFromFile(record.ReportPath, Path.GetFileName(record.ReportPath));
        }
        File.Move(temporary, zipPath, overwrite: true);
    }
}
