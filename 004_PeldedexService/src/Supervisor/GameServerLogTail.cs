using System.Text;
using Peldedex.Core.Ipc;

namespace Peldedex.Service.Supervisor;

/// <summary>
/// Line splitting and redaction for the bounded tail of a game-server log.
/// </summary>
internal static class GameServerLogTail
{
    // Lines returned to a client for one log request.
    internal const int ReturnedLogLines = 200;
    // Longest line kept; longer lines are cut.
    private const int MaximumLineCharacters = 4096;
    internal const string RedactedLine = "[Peldedex redacted a log line containing password material]";

    internal static string SanitizeLogLine(string line, string transientPassword = null)
        => SanitizeLogLine(line, string.IsNullOrEmpty(transientPassword) ? [] : [transientPassword]);

    internal static string SanitizeLogLine(string line, IReadOnlyCollection<string> secrets)
    {
        if (line is null) return null;
        // A line holding a known secret, or the word "password" in any casing, is replaced whole.
        if (secrets.Any(secret => line.Contains(secret, StringComparison.Ordinal)) ||
            line.Contains("password", StringComparison.OrdinalIgnoreCase))
            return RedactedLine;
        return line.Length > MaximumLineCharacters ? line[..MaximumLineCharacters] : line;
    }

    /// <summary>
    /// A tail that begins mid-file drops its first, partial line. The last ReturnedLogLines lines
    /// are kept.
    /// </summary>
    internal static ServerLogResult Parse(ReadOnlySpan<byte> bytes, bool startsMidFile, IReadOnlyCollection<string> secrets)
    {
        var text = Encoding.UTF8.GetString(bytes);
        var cursor = 0;
        if (startsMidFile)
        {
            var firstBreak = FindLineBreak(text, cursor);
            if (firstBreak < 0) return new([]);
            cursor = GetNextLineStart(text, firstBreak);
        }
        var lines = new Queue<string>(ReturnedLogLines);
        while (cursor < text.Length)
        {
            var lineBreak = FindLineBreak(text, cursor);
            var lineEnd = lineBreak < 0 ? text.Length : lineBreak;
            if (lines.Count == ReturnedLogLines) lines.Dequeue();
            lines.Enqueue(SanitizeLogLine(text[cursor..lineEnd], secrets));
            if (lineBreak < 0) break;
            cursor = GetNextLineStart(text, lineBreak);
        }
        return new(lines.ToArray());
    }

    internal static int FindLineBreak(string text, int startIndex)
    {
        var carriageReturn = text.IndexOf('\r', startIndex);
        var lineFeed = text.IndexOf('\n', startIndex);
        if (carriageReturn < 0) return lineFeed;
        return lineFeed < 0 ? carriageReturn : Math.Min(carriageReturn, lineFeed);
    }

    internal static int GetNextLineStart(string text, int lineBreak)
    {
        var nextIndex = lineBreak + 1;
        // CRLF is one break.
        return text[lineBreak] == '\r' && nextIndex < text.Length && text[nextIndex] == '\n'
            ? nextIndex + 1
            : nextIndex;
    }
}
