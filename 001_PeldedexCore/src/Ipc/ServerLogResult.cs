/*
 * Wraps server log lines in an immutable record whose constructor rejects input beyond 500 entries
 * or containing null, overlong or multi-line strings.
 */
namespace Peldedex.Core.Ipc;

public sealed record ServerLogResult
{
    public const int MaximumLines = 500;
    public const int MaximumLineLength = 4096;

    public ServerLogResult(IReadOnlyList<string> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        if (lines.Count > MaximumLines)
            throw new ArgumentOutOfRangeException(nameof(lines), $"A log result may contain at most {MaximumLines} lines.");
        if (lines.Any(line => line is null || line.Length > MaximumLineLength || line.Contains('\r') || line.Contains('\n')))
            throw new ArgumentException($"Log lines must be non-null, single-line values no longer than {MaximumLineLength} characters.", nameof(lines));

        // Copying to a new array keeps later changes to the caller's list from reaching Lines
        // after validation.
        Lines = lines.ToArray();
    }

    public IReadOnlyList<string> Lines { get; }
}
