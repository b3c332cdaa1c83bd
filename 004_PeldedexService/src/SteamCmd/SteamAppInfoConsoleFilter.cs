namespace Peldedex.Service.SteamCmd;

// `app_info_print` writes the app's whole Steam record as a Valve KeyValues block. Peldedex only reads
// the public build version from it. The live view replaces each block with one marker line so its
// progress stays readable. Matching starts at the list head, so a field inside the block cannot open
// it; SteamCMD repeats the header after its internal console locking, so the scan resumes after each
// section.
internal sealed class SteamAppInfoConsoleFilter
{
    private readonly object _gate = new();
    private Action<string> _console;
    private bool _inList;
    private bool _opened;
    private int _depth;
    private int _listLines;

    public SteamAppInfoConsoleFilter(Action<string> console) => _console = console;

    /// <summary>
    /// Lines outside a block pass through unchanged. Lines inside are held back until the braces
    /// balance, and then one summary line replaces them.
    /// </summary>
    internal void Line(string line)
    {
        string? summary = null;
        lock (_gate)
        {
            if (!_inList)
            {
                // The header itself is still written; only the lines after it are counted.
                if (line.StartsWith("AppID : ", StringComparison.OrdinalIgnoreCase))
                {
                    _inList = true;
                    _opened = false;
                    _depth = 0;
                    _listLines = 0;
                }
            }
            else
            {
                _listLines++;
                var trimmed = line.AsSpan().Trim();
                if (trimmed.SequenceEqual("{"))
                {
                    _opened = true;
                    _depth++;
                }
                else if (trimmed.SequenceEqual("}"))
                {
                    _depth--;
                }

                // Lines before the first brace are swallowed too. _opened stops a list that has
                // not opened yet from ending at depth zero. Example: "{", "a", "}" after the
                // header gives a 3-line summary.
                if (!_opened || _depth > 0)
                {
                    return;
                }

                _inList = false;
                summary = Summary(_listLines);
            }
        }

        // Written after the lock is released, so the console callback never runs while _gate is
        // held.
        _console(summary ?? line);
    }

    // End of run: a block still open is unterminated, so it is summarized with the lines counted so far.
    internal void Complete()
    {
        string? summary = null;
        lock (_gate)
        {
            if (_inList)
            {
                _inList = false;
                summary = Summary(_listLines);
            }
        }

        if (summary is not null)
        {
            _console(summary);
        }
    }

    internal static string Summary(int lines) =>
        $"{"[Peldedex] "}Steam sent the app's details ({lines} lines, not shown here). Peldedex reads the public build from them.";
}
