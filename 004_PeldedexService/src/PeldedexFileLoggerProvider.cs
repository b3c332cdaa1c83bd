/*
 * Writes the entries of every logger it creates to one UTF-8 file, appending each formatted entry
 * under a shared lock. Entries below Information are written only while a JSON settings file,
 * re-read at most once per second, has Enabled set to true. Any message or exception text
 * containing "password" is replaced whole by a fixed notice, and such an exception also gets a
 * compact metadata line of type codes and HResults. Before each append, the file is moved to a
 * timestamped archive if the entry would push it past 35 MiB, and archives are pruned at
 * construction and after each rotation.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Persistence;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Hosting;

internal sealed class PeldedexFileLoggerProvider : ILoggerProvider
{
    private const long MaximumRetainedServiceLogBytes = 70L * 1024L * 1024L;
    /// <summary>
    /// Size cap for the live log; pruning also uses it as the byte budget for the live file plus
    /// all kept archives together.
    /// </summary>
    private const long MaximumCurrentServiceLogBytes = 35L * 1024L * 1024L;

    /// <summary>
    /// The numeric value of each member is written as K= in DescribeClosedException, so the
    /// declaration order fixes the codes (Other is 0, Json is 9).
    /// </summary>
    private enum ClosedExceptionKind
    {
        Other,
        InvalidData,
        Io,
        Unauthorized,
        InvalidOperation,
        Argument,
        Win32,
        Cancelled,
        Cryptographic,
        Json
    }

    private readonly string _path;
    private readonly object _writeLock = new();
    private readonly string? _fullDebugSettingsPath;
    /// <summary>
    /// Cached result of the last settings read; MinValue as the check time forces a real read on
    /// the first call.
    /// </summary>
    private bool _fullDebugEnabled;
    private DateTimeOffset _fullDebugCheckedAtUtc = DateTimeOffset.MinValue;
    private bool _disposed;

    public PeldedexFileLoggerProvider(string path, string? fullDebugSettingsPath = null)
    {
        // Resolved to an absolute path once, so rotation, pruning and appends all name the same
        // file.
        _path = Path.GetFullPath(path);
        _fullDebugSettingsPath = fullDebugSettingsPath;
        // The directory must exist before pruning enumerates it.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        PruneArchivedServiceLogs(Path.GetDirectoryName(_path)!);
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose() => _disposed = true;

    private void Write(string category, LogLevel level, string message, Exception? exception)
    {
        // After Dispose, entries are dropped; nothing needs closing because each append opens and
        // closes the file itself.
        if (_disposed || !IsEnabled(level)) return;

        var redactedMessage = Redact(message);
        var builder = new StringBuilder()
            .Append(DateTimeOffset.Now.ToString("O"))
            .Append(' ')
            .Append(level)
            .Append(' ')
            .Append(category)
            .Append(" - ")
            .AppendLine(redactedMessage);
        if (exception is not null)
        {
            var exceptionText = exception.ToString();
            builder.AppendLine(Redact(exceptionText));
            // Tested on the raw text, so the metadata line is added exactly when the exception
            // text above was replaced by the notice.
            if (exceptionText.Contains("password", StringComparison.OrdinalIgnoreCase))
            {
                builder.AppendLine(DescribeClosedException(exception));
            }
        }

        // Holding the lock across the size check, rotation and append keeps concurrent writers
        // from appending to a file that is being moved.
        lock (_writeLock)
        {
            // The entry's UTF-8 byte size is passed so rotation happens before the write that
            // would cross the cap; e.g. a file 10 bytes under 35 MiB plus a 20-byte entry is
            // archived first.
            RotateServiceLogIfNeeded(Encoding.UTF8.GetByteCount(builder.ToString()));
            File.AppendAllText(_path, builder.ToString(), Encoding.UTF8);
        }
    }

    private void RotateServiceLogIfNeeded(int incomingBytes)
    {
        try
        {
            var current = new FileInfo(_path);
            // Reaching exactly the cap is allowed; only exceeding it moves the file.
            if (!current.Exists ||
                current.Length + incomingBytes <= MaximumCurrentServiceLogBytes) return;

            var directory = Path.GetDirectoryName(_path)!;
            // The timestamp goes down to fractions of a second, so archive names sort by time; if
            // the move fails, the IOException is swallowed and the entry is appended to the
            // unrotated file.
            var archived = Path.Combine(
                directory,
                $"Peldedex.Service.previous-{DateTimeOffset.UtcNow:yyyyMMddTHHmmssfffffffZ}.log");
            File.Move(_path, archived);
            PruneArchivedServiceLogs(directory);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void PruneArchivedServiceLogs(string directory)
    {
        try
        {
            // If this check or any step below throws one of the caught exceptions, pruning stops
            // quietly and the remaining archives stay.
            OwnedArtifactRetention.EnsurePlainPath(directory, _path);
            // Newest first by write time, with the name as a tiebreaker.
            var archived = Directory
                .EnumerateFiles(directory, "Peldedex.Service.previous-*.log")
                .Select(path => new FileInfo(path))
                .OrderByDescending(info => info.LastWriteTimeUtc)
                .ThenByDescending(info => info.Name, StringComparer.Ordinal)
                .ToArray();
            // The live file counts against the same budget as the archives.
            var retainedBytes = File.Exists(_path) ? new FileInfo(_path).Length : 0L;
            var retainedByteLimit = MaximumCurrentServiceLogBytes;
            var retainedCount = 0;
            foreach (var info in archived)
            {
                // Reparse points are neither kept, counted nor deleted.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                // Keeps at most nine archives, newest first, while the live log plus kept archives
                // stays within 35 MiB; e.g. with a 30 MiB live log, a 4 MiB archive is kept, the
                // next 2 MiB one is deleted, and a later 1 MiB one would still fit.
                if (retainedCount < 9 &&
                    retainedBytes + info.Length <= retainedByteLimit)
                {
                    retainedCount++;
                    retainedBytes += info.Length;
                    continue;
                }

                File.Delete(info.FullName);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (InvalidDataException) { }
    }

    /// <summary>
    /// Builds a line with no message text: for the exception and at most two inner exceptions, its
    /// depth, kind code, HResult, and Win32 native error code or "-".
    /// </summary>
    internal static string DescribeClosedException(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        var builder = new StringBuilder("ClosedExceptionMetadata;Facts=");
        var current = exception;
        var truncated = false;
        for (var depth = 0; depth < 3 && current is not null; depth++)
        {
            // Subclasses map to the first matching base type, e.g. FileNotFoundException gives Io
            // and ArgumentNullException gives Argument.
            var kind = current switch
            {
                InvalidDataException => ClosedExceptionKind.InvalidData,
                IOException => ClosedExceptionKind.Io,
                UnauthorizedAccessException => ClosedExceptionKind.Unauthorized,
                InvalidOperationException => ClosedExceptionKind.InvalidOperation,
                ArgumentException => ClosedExceptionKind.Argument,
                System.ComponentModel.Win32Exception => ClosedExceptionKind.Win32,
                OperationCanceledException => ClosedExceptionKind.Cancelled,
                CryptographicException => ClosedExceptionKind.Cryptographic,
                JsonException => ClosedExceptionKind.Json,
                _ => ClosedExceptionKind.Other
            };
            if (depth > 0) builder.Append('|');
            var nativeCode = current is System.ComponentModel.Win32Exception win32
                ? win32.NativeErrorCode.ToString(CultureInfo.InvariantCulture)
                : "-";
            builder.Append(FormattableString.Invariant(
                $"D={depth},K={(int)kind},H={current.HResult},N={nativeCode}"));
            var nested = current.InnerException;
            // At the third level the loop stops and records only whether a further inner exception
            // exists; a chain of four gives D=0 to D=2 and InnerTruncated=1.
            if (depth == 2)
            {
                truncated = nested is not null;
                break;
            }
            current = nested;
        }

        builder.Append(truncated ? ";InnerTruncated=1" : ";InnerTruncated=0");
        // Output longer than 1024 characters is replaced by a fixed overflow marker rather than
        // cut.
        return builder.Length <= 1024 ? builder.ToString() : "ClosedExceptionMetadata;Overflow=1";
    }

    private static string Redact(string value)
    {
        // A case-insensitive hit anywhere discards the entire value, not just the matching part.
        if (!value.Contains("password", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        return "[Peldedex redacted a diagnostic containing password material]";
    }

    /// <summary>
    /// None is never written; Information and above always are; Trace and Debug depend on the
    /// settings file.
    /// </summary>
    private bool IsEnabled(LogLevel level) =>
        level != LogLevel.None && (level >= LogLevel.Information || IsFullDebugEnabled());

    private bool IsFullDebugEnabled()
    {
        // Without a settings path the cached false is returned; otherwise a result less than a
        // second old is reused instead of reading the file on every call.
        if (string.IsNullOrWhiteSpace(_fullDebugSettingsPath) ||
            DateTimeOffset.UtcNow - _fullDebugCheckedAtUtc < TimeSpan.FromSeconds(1))
        {
            return _fullDebugEnabled;
        }

        _fullDebugCheckedAtUtc = DateTimeOffset.UtcNow;
        try
        {
            // A JSON null or a read or parse failure (including a missing file) gives false.
            _fullDebugEnabled = JsonSerializer
                .Deserialize<FullDebugLogsSettings>(
                    File.ReadAllText(_fullDebugSettingsPath, Encoding.UTF8))?.Enabled == true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                     or JsonException)
        {
            _fullDebugEnabled = false;
        }

        return _fullDebugEnabled;
    }

    private sealed class FileLogger : ILogger
    {
        private readonly PeldedexFileLoggerProvider _provider;
        private readonly string _category;

        public FileLogger(PeldedexFileLoggerProvider provider, string category)
        {
            _provider = provider;
            _category = category;
        }

        /// <summary>
        /// Scopes are not supported, so scope state never reaches the file.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => _provider.IsEnabled(logLevel);

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            // The message is formatted here, before Write applies the level filter; the event id
            // is not written.
            ArgumentNullException.ThrowIfNull(formatter);

            _provider.Write(
                _category,
                logLevel,
                formatter(state, exception),
                exception);
        }
    }
}
