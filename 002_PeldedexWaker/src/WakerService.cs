/*
 * Owns the current pairing and at most one background poll loop. Start stops any previous loop,
 * stores the pairing and launches RunAsync with a fresh token, while Stop swaps the token out
 * under the lock and cancels it outside. RunAsync builds its own HttpClient and WakeCycle each
 * time, so handled request ids and burst spacing start fresh on every pairing. Each cycle's result
 * becomes a wait, a status line, and log lines written once per streak of problems. The UI-facing
 * properties read fields the loop writes, all under one lock.
 */
using System.Net.Http;
using System.Reflection;

namespace Peldedex.Waker;

// The background side of a pairing: start from the saved one, poll the
// Portal on the announced cadence, send an asked wake (at most once per
// request), take pasted pairing strings, remove pairings. The UI reads the
// same observations for its status lines.
public sealed class WakerService : IDisposable
{
    private readonly PairingStore store;
    private readonly WakerLog log;
    /// <summary>
    /// Guards pairing, status, lastWake and running, which both the caller and the poll loop touch.
    /// </summary>
    private readonly Lock gate = new();
    private CancellationTokenSource? running;
    private WakePairing? pairing;
    private string status = "Not paired";
    private string lastWake = string.Empty;

    public WakerService(PairingStore store, WakerLog log)
    {
        this.store = store;
        this.log = log;
    }

    public bool IsPaired
    {
        get
        {
            using var _ = gate.EnterScope();
            return pairing is not null;
        }
    }

    public string PcName
    {
        get
        {
            using var _ = gate.EnterScope();
            // Falls back to a generic name when there is no pairing or its name is empty.
            return pairing is null || pairing.PcName.Length == 0 ? "the Peldedex PC" : pairing.PcName;
        }
    }

    public string Status
    {
        get
        {
            using var _ = gate.EnterScope();
            return status;
        }
    }

    public string LastWake
    {
        get
        {
            using var _ = gate.EnterScope();
            return lastWake;
        }
    }

    public void StartFromSaved()
    {
        // Null means nothing was saved, and the service then stays unpaired without logging.
        var text = store.Load();
        if (text is null)
        {
            return;
        }
        // The saved text goes through the same TryParse as a pasted one, so a saved string is
        // re-validated at every start.
        if (WakePairing.TryParse(text, out var saved) != PairingProblem.None || saved is null)
        {
            log.Write("the saved pairing is no good");
            return;
        }
        Start(saved);
    }

    // The answer to a pasted pairing string: null on success, the reason
    // otherwise.
    public string? Pair(string pasted)
    {
        var problem = WakePairing.TryParse(pasted, out var parsed);
        if (problem != PairingProblem.None || parsed is null)
        {
            return WakerText.For(problem);
        }
        try
        {
            // The raw pasted text is saved, not the parsed pairing. If saving fails, the pairing
            // is not started.
            store.Save(pasted);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            log.Write("the pairing could not be saved: " + error.GetType().Name);
            return "The pairing could not be saved on this PC.";
        }
        log.Write(parsed.HasDiscord ? "paired, with Discord" : "paired");
        Start(parsed);
        return null;
    }

    public void Unpair()
    {
        // The loop is stopped before the saved pairing is deleted, so it does not keep polling
        // with a removed pairing.
        Stop();
        store.Delete();
        using (var _ = gate.EnterScope())
        {
            pairing = null;
            status = "Not paired";
            lastWake = string.Empty;
        }
        log.Write("pairing removed");
    }

    private void Start(WakePairing next)
    {
        // Cancels any earlier loop first, so no more than one loop is started per service.
        Stop();
        var cancellation = new CancellationTokenSource();
        using (var _ = gate.EnterScope())
        {
            pairing = next;
            status = "Starting…";
            running = cancellation;
        }
        // The task is not awaited, and RunAsync ends quietly when this source's token is
        // cancelled.
        _ = Task.Run(() => RunAsync(next, cancellation.Token), CancellationToken.None);
    }

    private void Stop()
    {
        CancellationTokenSource? was;
        using (var _ = gate.EnterScope())
        {
            was = running;
            running = null;
        }
        // Cancel runs outside the lock, after running has been cleared.
        was?.Cancel();
        was?.Dispose();
    }

    private async Task RunAsync(WakePairing with, CancellationToken cancellation)
    {
        // No proxy and no redirects, and the 12-second timeout turns a hung request into a
        // NotAnswering cycle.
        using var handler = new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) };
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0";
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PeldedexWaker/" + version);

        var cycle = new WakeCycle(http, with, address => MagicPacket.Send(address), Environment.MachineName);
        var name = with.PcName.Length == 0 ? "the Peldedex PC" : with.PcName;
        var problems = 0; // consecutive polls that failed — logged once per streak
        var discordProblems = 0; // the same, for the Discord half

        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                var result = await cycle.RunOnceAsync(cancellation).ConfigureAwait(false);
                int wait;
                switch (result.Answer)
                {
                    case PortalAnswer.Watching:
                    {
                        // First healthy answer after a streak of problems.
                        if (problems > 0)
                        {
                            log.Write("the Portal is answering again");
                        }
                        problems = 0;
                        wait = cycle.PollSeconds;
                        Say($"Watching for wake requests for {name}");
                        Note(result);
                        // A cycle that did not look at Discord also reports no problem, which ends
                        // a Discord streak.
                        if (result.DiscordProblem is null)
                        {
                            discordProblems = 0;
                        }
                        else if (discordProblems++ == 0)
                        {
                            log.Write("Discord: " + result.DiscordProblem);
                        }
                        break;
                    }
                    case PortalAnswer.UnknownPairing:
                        // A 404 counts into the same streak as other failures, so a later healthy
                        // answer logs that the Portal is answering again.
                        if (problems++ == 0)
                        {
                            log.Write("the Portal does not know this pairing (404)");
                        }
                        wait = 60; // a pairing is replaced, not waited out
                        Say("The Portal does not know this pairing");
                        break;
                    default:
                        // The waits run 5, 10, 15 seconds and so on, reaching 60 on the twelfth
                        // failure in a row.
                        if (problems++ == 0)
                        {
                            log.Write("the Portal is not answering: " + result.Error);
                        }
                        wait = Math.Min(60, 5 * problems); // ramp up to a minute so a flapping Portal can never turn into a busy loop
                        Say("The Portal is not answering");
                        break;
                }
                // Cancellation during the wait throws and is caught below, which ends the loop
                // quietly.
                await Task.Delay(TimeSpan.FromSeconds(wait), cancellation).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Note(CycleResult result)
    {
        // None and Expired leave lastWake unchanged; Expired is only logged.
        if (result.Wake == WakeOutcome.None)
        {
            return;
        }
        if (result.Wake == WakeOutcome.Expired)
        {
            log.Write("a wake request had already expired; ignored");
            return;
        }
        // The short local time, in the user's culture.
        var when = DateTime.Now.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
        var who = result.ViaDiscord ? "asked in Discord" : "asked from the Portal";
        var sent = result.Wake == WakeOutcome.Sent;
        log.Write(sent ? who + "; wake signal sent" : who + "; not sent: " + result.Error);
        using var _ = gate.EnterScope();
        lastWake = sent ? $"Sent the wake signal at {when}" : $"A wake at {when} failed: {result.Error}";
    }

    private void Say(string what)
    {
        using var _ = gate.EnterScope();
        // After Unpair clears the pairing, a loop still finishing a cycle cannot overwrite "Not
        // paired".
        if (pairing is not null)
        {
            status = what;
        }
    }

    /// <summary>
    /// Disposing only stops the loop; the saved pairing stays in the store.
    /// </summary>
    public void Dispose() => Stop();
}
