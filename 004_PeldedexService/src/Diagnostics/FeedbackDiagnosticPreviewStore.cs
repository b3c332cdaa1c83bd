/*
 * Builds a redacted, zipped snapshot of the Service text log and holds at most one snapshot in
 * memory as a reviewable preview tied to a caller-supplied binding string. CreateAsync runs one
 * build at a time through a semaphore. BuildAsync collects secrets, reads and sanitizes complete
 * log lines, then zips a summary with the log. The result is stored only if no invalidation
 * happened meanwhile. ReadPage and CopyUploadBytes serve UTF-8-safe text pages and a zip copy only
 * for the matching id and binding within the lifetime. Stored buffers are zeroed when replaced,
 * expired or disposed.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Feedback;
using Peldedex.Core.Paths;
using Peldedex.Service.Activity;
using Peldedex.Service.RemotePortal;
using static Peldedex.Service.DiagnosticPreparationFailure;

namespace Peldedex.Service.Diagnostics;

sealed class FeedbackDiagnosticPreviewStore : IDisposable
{
    /// <summary>
    /// 2 MiB, that is 2,097,152 bytes; BuildAsync rejects any zip larger than this.
    /// </summary>
    internal const int MaximumUploadBytes = 2 * 1024 * 1024;
    internal const int MaximumInputBytes = 512 * 1024;
    /// <summary>
    /// A line longer than this many bytes, after a trailing CR is stripped, is dropped and counted
    /// rather than truncated.
    /// </summary>
    internal const int MaximumLineBytes = 8 * 1024;
    /// <summary>
    /// Upper bound for one ReadPage slice; a slice can be shorter so that it ends on a UTF-8
    /// character boundary.
    /// </summary>
    internal const int MaximumPageBytes = 32 * 1024;
    /// <summary>
    /// RequirePreview enforces this against both the wall-clock expiry and the monotonic elapsed
    /// time.
    /// </summary>
    internal static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
    internal const string PreviewSummaryTitle = "Peldedex log-only diagnostic preview";
    internal const string PreviewSummaryRedaction = "Known secrets and credential-shaped lines were removed conservatively. Personal details may remain; review every page before approving upload.";
    internal const string DirectSummaryTitle = "Peldedex log sent to the developers without a peldedex.example account";
    internal const string DirectSummaryRedaction = "Known secrets and credential-shaped lines were removed conservatively. Personal details may remain. The owner sent this from the Diagnostics tile, where it is not previewed.";
    /// <summary>
    /// Emits no BOM and throws on malformed bytes instead of substituting replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    private readonly PeldedexPaths _paths;
    private readonly IFeedbackDiagnosticSecretCollector _secretCollector;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Guards _generation, _preview and _disposed.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Allows one CreateAsync at a time and is held across the whole asynchronous build.
    /// </summary>
    private readonly SemaphoreSlim _creation = new(1, 1);
    /// <summary>
    /// Bumped by every invalidation; CreateAsync compares it before and after building to detect an
    /// Invalidate that ran during the build.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Owns its arrays; InvalidateCore zeroes them before dropping the reference.
    /// </summary>
    private OwnedPreview? _preview;
    private bool _disposed;

    public FeedbackDiagnosticPreviewStore(
        PeldedexPaths paths,
        IFeedbackDiagnosticSecretCollector secretCollector,
        TimeProvider? timeProvider = null)
    {
        _paths = paths;
        _secretCollector = secretCollector;
        _clock = timeProvider ?? TimeProvider.System;
    }

    internal async Task<FeedbackDiagnosticPreviewResult> CreateAsync(
        string binding,
        CancellationToken token,
        IOperationSteps? steps = null)
    {
        // The binding is checked before the semaphore wait, so a bad binding fails without
        // queueing.
        ValidateBinding(binding);
        await _creation.WaitAsync(token).ConfigureAwait(false);
        byte[]? zipBytes = null;
        byte[]? textBytes = null;
        var source = DiagnosticSource.Unknown;
        try
        {
            long generation;
            lock (_sync)
            {
                ThrowIfDisposed();
                // Starting a build discards any existing preview, so an earlier preview id stops
                // working at once.
                InvalidateCore();
                generation = _generation;
            }
            // The callback records the stage reached, so a failure can be described by where it
            // happened.
            var built = await BuildAsync(token, steps, value => source = value).ConfigureAwait(false);
            zipBytes = built.Zip;
            textBytes = built.Text;
            var result = new FeedbackDiagnosticPreviewResult(
                Guid.NewGuid(),
                Convert.ToHexStringLower(SHA256.HashData(zipBytes)),
                zipBytes.LongLength,
                built.Created + Lifetime,
                built.Entries,
                "Review every page before uploading. Redaction is conservative, but personal details may remain. This preview expires in ten minutes.",
                built.Omissions);
            // Cancellation that arrives after the build still fails here, and the finally block
            // zeroes the built arrays.
            token.ThrowIfCancellationRequested();
            source = DiagnosticSource.Preview;
            lock (_sync)
            {
                ThrowIfDisposed();
                // Example: generation 5 is captured, and an Invalidate during the build makes it
                // 6. The mismatch throws, and the fresh arrays are zeroed in finally instead of
                // being stored.
                if (generation != _generation)
                {
                    throw new InvalidOperationException("The diagnostic preview was invalidated while being prepared.");
                }
                _preview = new OwnedPreview(binding, result, zipBytes, textBytes, _clock.GetTimestamp());
                // Clearing the locals hands the arrays to the stored preview, so the finally block
                // does not zero them.
                zipBytes = null;
                textBytes = null;
            }
            return result;
        }
        catch (Exception exception)
        {
            // The exception is tagged with a failure description for the recorded stage and then
            // rethrown unchanged.
            Attach(exception, Describe(exception, source));
            throw;
        }
        finally
        {
            if (zipBytes is not null) CryptographicOperations.ZeroMemory(zipBytes);
            if (textBytes is not null) CryptographicOperations.ZeroMemory(textBytes);
            _creation.Release();
        }
    }

    /// <summary>
    /// Returns a zip that the caller owns. It takes neither the creation semaphore nor the stored
    /// preview, and leaves any existing preview in place.
    /// </summary>
    internal async Task<byte[]> BuildUploadBytesAsync(CancellationToken token)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
        }
        // A direct upload deliberately builds immediately, without a preview.
        var built = await BuildAsync(token, null, _ => { }, sentWithoutPreview: true)
            .ConfigureAwait(false);
        // The plain preview text is not needed on this path, so it is wiped at once.
        CryptographicOperations.ZeroMemory(built.Text);
        return built.Zip;
    }

    private async Task<BuiltSnapshot> BuildAsync(
        CancellationToken token,
        IOperationSteps? steps,
        Action<DiagnosticSource> setSource,
        bool sentWithoutPreview = false)
    {
        steps?.Report(2, FeedbackDiagnosticsCoordinator.PreviewChange.Steps[1] + "…");
        var secrets = await _secretCollector.CollectAsync(token).ConfigureAwait(false);
        // Building stops if collection is incomplete, using the collector's own failure when one
        // is given, otherwise an IncompleteSecretCollection failure.
        if (!secrets.IsComplete)
        {
            throw Attach(
                new InvalidDataException("Complete diagnostic secret collection is unavailable."),
                secrets.Failure ??
                new DiagnosticPreparationFailure(
                    DiagnosticSource.Unknown,
                    DiagnosticFailureCategory.IncompleteSecretCollection,
                    nameof(InvalidDataException)));
        }

        setSource(DiagnosticSource.ServiceLog);
        steps?.Report(3, FeedbackDiagnosticsCoordinator.PreviewChange.Steps[2] + "…");
        // A null snapshot becomes an error here.
        var snapshot = await DiagnosticPinnedTextFile.ReadAsync(
            _paths.RootDirectory,
            Path.Combine(_paths.LogsDirectory, "Peldedex.Service.log"),
            MaximumInputBytes,
            true,
            token).ConfigureAwait(false) ??
            throw new InvalidOperationException("No supported current text log is available for a diagnostic preview.");
        string content;
        int framingOmissions;
        int oversizedOmissions;
        try
        {
            steps?.Report(4, FeedbackDiagnosticsCoordinator.PreviewChange.Steps[3] + "…");
            content = SanitizeCompleteLines(
                snapshot.Bytes,
                snapshot.StartsInsideFile,
                secrets.Values,
                out framingOmissions,
                out oversizedOmissions);
        }
        finally
        {
            // The raw log bytes are wiped whether sanitizing succeeds or throws.
            CryptographicOperations.ZeroMemory(snapshot.Bytes);
        }
        // Empty when every line was partial or oversized, or when the file held no complete line.
        if (content.Length == 0)
        {
            throw new InvalidOperationException("No complete supported text log lines are available for a diagnostic preview.");
        }

        var logBytes = StrictUtf8.GetBytes(content);
        var omissions = new List<string>
        {
            "Only the current normal Service log is included. Game logs, rotated logs, crash reports, configurations, worlds and other files are excluded."
        };
        // Each skipped category becomes a summary line, so the reader knows what is absent.
        if (snapshot.StartsInsideFile) omissions.Add("Older log bytes were omitted by the bounded tail snapshot.");
        if (framingOmissions != 0) omissions.Add($"Skipped {framingOmissions} partial log line(s).");
        if (oversizedOmissions != 0) omissions.Add($"Skipped {oversizedOmissions} oversized log line(s).");
        var created = _clock.GetUtcNow();
        var summary = (sentWithoutPreview ? DirectSummaryTitle : PreviewSummaryTitle) + "\n" +
            $"Created UTC: {created:O}\n" +
            "Scope: current normal Peldedex Service text log only.\n" +
            (sentWithoutPreview ? DirectSummaryRedaction : PreviewSummaryRedaction) + "\n" +
            string.Join("\n", omissions) + "\n";
        var summaryBytes = StrictUtf8.GetBytes(summary);
        steps?.Report(5, FeedbackDiagnosticsCoordinator.PreviewChange.Steps[4] + "…");
        byte[] zipBytes;
        using (var stream = new MemoryStream())
        {
            // leaveOpen keeps the stream usable after the archive is disposed; disposing the
            // archive finishes writing it, so the length check must come afterwards.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true, StrictUtf8))
            {
                WriteEntry(zip, "Summary.txt", summaryBytes);
                WriteEntry(zip, "Peldedex.Service.log", logBytes);
            }
            // This checks the compressed archive size, not the uncompressed text.
            if (stream.Length is < 1 or > MaximumUploadBytes)
            {
                throw new InvalidDataException("The diagnostic preview exceeded its upload limit.");
            }
            zipBytes = stream.ToArray();
        }
        // The preview text shows both entries in plain form under header lines, and it is what
        // ReadPage pages through.
        var text = StrictUtf8.GetBytes(
            "=== Summary.txt ===\n" + summary + "\n=== Peldedex.Service.log ===\n" + content);
        // Entry sizes are uncompressed byte counts.
        var entries = Array.AsReadOnly(
        [
            new FeedbackDiagnosticPreviewEntry("Summary.txt", summaryBytes.LongLength),
            new FeedbackDiagnosticPreviewEntry("Peldedex.Service.log", logBytes.LongLength)
        ]);
        CryptographicOperations.ZeroMemory(logBytes);
        return new BuiltSnapshot(zipBytes, text, created, entries, Array.AsReadOnly(omissions.ToArray()));
    }

    internal FeedbackDiagnosticPreviewPage ReadPage(Guid previewId, string binding, int offset)
    {
        lock (_sync)
        {
            var preview = RequirePreview(previewId, binding);
            // Valid offsets run from 0 to Length, and Length yields an empty page. An offset on a
            // continuation byte (10xxxxxx) is rejected because it lies inside a character.
            if (offset < 0 || offset > preview.Text.Length ||
                (offset < preview.Text.Length && (preview.Text[offset] & 0b1100_0000) == 0b1000_0000))
            {
                throw new ArgumentException("The diagnostic preview page offset is invalid.");
            }
            // Example: text of 40,000 bytes and offset 0 give an end of 32,768. If that byte is a
            // continuation byte, end steps back to the lead byte, so the page holds only whole
            // characters and the next offset starts there. A null next offset marks the last page.
            var end = Math.Min(preview.Text.Length, offset + MaximumPageBytes);
            while (end < preview.Text.Length && (preview.Text[end] & 0b1100_0000) == 0b1000_0000) end--;
            var page = StrictUtf8.GetString(preview.Text, offset, end - offset);
            return new FeedbackDiagnosticPreviewPage(page, end < preview.Text.Length ? end : null);
        }
    }

    internal byte[] CopyUploadBytes(Guid previewId, string binding)
    {
        lock (_sync)
        {
            var preview = RequirePreview(previewId, binding);
            // A clone keeps the caller's copy intact when the stored array is later zeroed.
            return (byte[])preview.Zip.Clone();
        }
    }

    internal void Invalidate()
    {
        lock (_sync) InvalidateCore();
    }

    private void InvalidateCore()
    {
        // The counter increments even without a preview, so a build that is still running is
        // invalidated too.
        _generation++;
        if (_preview is not null)
        {
            CryptographicOperations.ZeroMemory(_preview.Zip);
            CryptographicOperations.ZeroMemory(_preview.Text);
            _preview = null;
        }
    }

    private OwnedPreview RequirePreview(Guid id, string binding)
    {
        ThrowIfDisposed();
        ValidateBinding(binding);
        // Either check expires the preview, so moving the system clock backwards cannot extend its
        // life.
        if (_preview is not null &&
            (_clock.GetUtcNow() >= _preview.Result.ExpiresAt ||
             _clock.GetElapsedTime(_preview.CreatedTimestamp) >= Lifetime))
        {
            InvalidateCore();
        }
        // Guid.Empty never matches, and the binding is compared ordinally; every mismatch gives
        // the same message.
        if (_preview is null || id == Guid.Empty || _preview.Result.PreviewId != id ||
            !string.Equals(_preview.Binding, binding, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The diagnostic preview is unavailable, expired or belongs to a different report/link.");
        }
        return _preview;
    }

    private static void ValidateBinding(string binding)
    {
        // A binding must be non-blank, at most 512 characters long, and free of control
        // characters.
        if (string.IsNullOrWhiteSpace(binding) || binding.Length > 512 || binding.Any(char.IsControl))
        {
            throw new ArgumentException("The diagnostic preview binding is invalid.");
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    public void Dispose()
    {
        lock (_sync)
        {
            InvalidateCore();
            // After this, calls that check ThrowIfDisposed throw ObjectDisposedException.
            _disposed = true;
        }
    }

    private static void WriteEntry(ZipArchive zip, string name, byte[] bytes)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        // 1980-01-01 is the earliest date the zip format stores; a fixed value keeps entry
        // timestamps independent of build time.
        entry.LastWriteTime = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
        using var output = entry.Open();
        output.Write(bytes);
    }

    /// <summary>
    /// Splits on LF and returns the sanitized complete lines, each ending in LF, counting skipped
    /// lines. Example: "abc\r\nde" keeps "abc", and "de" has no LF, so partial becomes 1. With
    /// startsInsideFile, bytes up to the first LF are dropped as partial, and a buffer without any
    /// LF returns empty.
    /// </summary>
    internal static string SanitizeCompleteLines(
        byte[] bytes,
        bool startsInsideFile,
        IReadOnlyList<string> secrets,
        out int partial,
        out int oversized)
    {
        partial = 0;
        oversized = 0;
        var start = 0;
        if (startsInsideFile)
        {
            var newline = Array.IndexOf(bytes, (byte)'\n');
            partial++;
            if (newline < 0) return string.Empty;
            start = newline + 1;
        }
        var builder = new StringBuilder(bytes.Length);
        while (start < bytes.Length)
        {
            var newline = Array.IndexOf(bytes, (byte)'\n', start);
            if (newline < 0)
            {
                partial++;
                break;
            }
            var length = newline - start;
            // This turns CRLF endings into LF.
            if (length > 0 && bytes[newline - 1] == (byte)'\r') length--;
            if (length > MaximumLineBytes)
            {
                oversized++;
            }
            else
            {
                string line;
                try { line = StrictUtf8.GetString(bytes, start, length); }
                catch (DecoderFallbackException)
                {
                    throw new InvalidDataException("The supported log contains invalid UTF-8 text.");
                }
                // One such line rejects the whole log; a CR that does not sit right before the LF
                // also counts here.
                if (line.Any(character => char.IsControl(character) && character != '\t'))
                {
                    throw new InvalidDataException("The supported log is binary or contains unsupported control characters.");
                }
                // Only the first line of the buffer can carry a BOM, and it is reached only when
                // the snapshot starts at the beginning of the file.
                if (start == 0) line = line.TrimStart('\uFEFF');
                builder.Append(DiagnosticTextSanitizer.SanitizeComplete(line, secrets));
                builder.Append('\n');
            }
            start = newline + 1;
        }
        return builder.ToString();
    }

    /// <summary>
    /// Pairs the returned result with its binding, its owned arrays, and a monotonic creation
    /// timestamp used for expiry.
    /// </summary>
    private sealed record OwnedPreview(
        string Binding,
        FeedbackDiagnosticPreviewResult Result,
        byte[] Zip,
        byte[] Text,
        long CreatedTimestamp);
    private sealed record BuiltSnapshot(
        byte[] Zip,
        byte[] Text,
        DateTimeOffset Created,
        IReadOnlyList<FeedbackDiagnosticPreviewEntry> Entries,
        IReadOnlyList<string> Omissions);
}
