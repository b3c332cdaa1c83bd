using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

/// <summary>
/// The consoles of Steam operations, keyed by activity and held while anything renders them, a
/// request for them is in flight, or the operations center still lists their activity.
/// </summary>
internal sealed class SteamConsoleViewModel(IDesktopShell shell, OperationsCenterViewModel operations)
{
    readonly Dictionary<string, Console> _consoles = new(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, Console> Consoles => _consoles;

    /// <summary>
    /// One operation's key. Everything that carries a console is an activity row; rows without an
    /// activity get an empty key.
    /// </summary>
    public static string Key(object? dataContext)
        => dataContext is ActivityEntry { ActivityId: { } id } ? $"a:{id:N}" : string.Empty;

    public Console For(string key)
    {
        if (!_consoles.TryGetValue(key, out var console))
            _consoles[key] = console = new Console();
        return console;
    }

    /// <summary>
    /// One timer tick: drops consoles that nothing renders, requests or lists any more, and returns the
    /// keys due for a refresh.
    /// </summary>
    public IReadOnlyList<string> Tick(Func<string, bool> hasBoxes, Func<string, bool> hasVisibleBox)
    {
        // Once shutdown is requested nothing is pruned and nothing is refreshed.
        if (shell.ShutdownRequested)
            return [];
        var due = new List<string>();
        // Iterates a copy because entries are removed inside the loop.
        foreach (var (key, console) in _consoles.ToArray())
        {
            // A console is kept while a request is in flight, a box holds it, or its activity is
            // listed as current or recent.
            if (console.InFlight || hasBoxes(key) || operations.Activities.Concat(operations.Recent).Any(e => Key(e) == key))
                continue;
            _consoles.Remove(key);
        }
        foreach (var (key, console) in _consoles)
        {
            // Terminal and absent: keep asking, far more rarely, only while the console can actually be seen.
            if (!console.InFlight && console.Loaded && !console.Available && hasVisibleBox(key))
            {
                console.QuietTicks++;
                console.Probe |= SteamConsolePresentationRules.ShouldAskAgain(console.Loaded, console.Available, console.QuietTicks);
            }
            // A console with a request in flight is never queued again.
            if (!console.InFlight &&
                SteamConsolePresentationRules.ShouldRefresh(hasVisibleBox(key), console.Loaded, console.Running, console.Probe))
                due.Add(key);
        }
        return due;
    }

    public async Task RefreshAsync(string key)
    {
        var console = For(key);
        console.InFlight = true;
        try
        {
            var result = await shell.Client.SendAsync<SteamConsolePayload, SteamConsoleResult>(
                PipeOperation.GetSteamConsole,
                new SteamConsolePayload(null, Guid.ParseExact(key[2..], "N"), console.SessionId, console.After));
            console.Loaded = true;
            console.Failure = null;
            console.Available = result.Available;
            // Running is false whenever the console is unavailable.
            console.Running = result.Available && result.Running;
            if (result.Available)
            {
                // A new session jumps the view back to the tail.
                if (console.SessionId != result.SessionId)
                    console.FollowTail = true;
                SteamConsolePresentationRules.Merge(console.Lines, ref console.SessionId, result);
                // After advances only on available answers.
                console.After = result.LastSequence;
            }
        }
        catch (Exception exception)
        {
            // An answer we already have is worth more than the apology for the newest one.
            if (console.Lines.Count == 0)
                console.Failure = exception.Message;
        }
        finally
        {
            // Both flags clear even on failure, so the console can be due again on the next tick.
            console.Probe = false;
            console.InFlight = false;
        }
    }

    public static string Text(Console console)
    {
        var placeholder = SteamConsolePresentationRules.Placeholder(
            console.Lines.Count, console.Loaded, console.Available, console.Failure is not null);
        if (placeholder is not null)
            return DesktopLanguage.Translate(placeholder) + (console.Failure is { } failure ? $" {failure}" : "");
        // Lines are stored without their line terminators; join them with one separator each.
        return string.Join(Environment.NewLine, console.Lines);
    }

    internal sealed class Console
    {
        public Guid? SessionId;
        public long After;
        public readonly List<string> Lines = [];
        public bool Loaded, Available, Running, Probe, InFlight;
        public string? Failure;
        public bool FollowTail = true;
        public double Offset;
        public int Painting;
        public int QuietTicks;
    }
}
