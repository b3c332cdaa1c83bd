/*
 * Computes remaining admission time from a bootstrap body, keeping a high-water mark that advances
 * to each accepted `now`. After any failure the clock latches and refuses every later call.
 */
using System.IO;

namespace Peldedex.Service;

internal sealed class ConsoleOwnerGameAdmissionClock(
    ConsoleOwnerGameBootstrapBody body)
{
    private readonly ConsoleOwnerGameBootstrapBody body = body;
    private ulong highWater = body.IssuedMilliseconds; private bool failed;

    internal int Remaining(ulong now)
    {
        if (failed)
        {
            throw new InvalidDataException(
                "Game bootstrap original clock is held.");
        }

        try
        {
            int remaining = ConsoleOwnerGameBootstrapPolicy.Remaining(
                body, highWater, now);
            highWater = now;
            return remaining;
        }
        catch
        {
            // Latch before rethrowing so a clock that rejected a reading can never be consulted
            // again.
            failed = true;
            throw;
        }
    }
}
