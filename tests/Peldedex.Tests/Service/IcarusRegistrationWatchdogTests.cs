/*
 * Drives IcarusSteamRegistrationWatchdogPolicy.Evaluate one call at a time, starting from a null
 * state and feeding each result's State into the next call. Whether a restart is requested depends
 * on both the log evidence and the local query evidence. Only an explicit failure paired with no
 * query response counts toward it, and the third such call in a row is the one that asks.
 */
using Peldedex.Service.Games;
using Xunit;

namespace Peldedex.Tests.Service;

// Watchdogs: the Icarus Steam-registration watchdog asks for a restart only after
// back-to-back confirmed failures, and never on an ambiguous log.
public class IcarusRegistrationWatchdogTests
{
    private static readonly Guid Profile = Guid.NewGuid();
    private static readonly DateTimeOffset Started = new(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// One fixed run identity is reused, so every evaluation concerns the same process run.
    /// </summary>
    private static readonly IcarusProcessRunIdentity Run = new(4242, Started, @"C:\P\Icarus\IcarusServer.exe", @"C:\P");

    [Fact]
    public void ThirdConsecutiveExplicitFailureRequestsOneRestart()
    {
        // Evaluation starts ten minutes after Started, and the three calls are one second apart.
        var now = Started + TimeSpan.FromMinutes(10);
        IcarusSteamRegistrationWatchdogState? state = null;
        var results = new List<IcarusSteamRegistrationPolicyResult>();
        for (int i = 0; i < 3; i++)
        {
            var result = IcarusSteamRegistrationWatchdogPolicy.Evaluate(Profile, state, Run, now.AddSeconds(i),
                IcarusRegistrationLogEvidence.ExplicitFailure, IcarusLocalQueryEvidence.NoResponse, false);
            results.Add(result);
            state = result.State;
        }

        // The first two calls only build up state; the third is the only one to request a restart.
        Assert.Equal([false, false, true], results.Select(static r => r.RequestRestart));
    }

    [Theory]
    [InlineData((int)IcarusRegistrationLogEvidence.Ambiguous, (int)IcarusLocalQueryEvidence.NoResponse)]
    [InlineData((int)IcarusRegistrationLogEvidence.ExplicitFailure, (int)IcarusLocalQueryEvidence.Unavailable)]
    [InlineData((int)IcarusRegistrationLogEvidence.ExplicitFailure, (int)IcarusLocalQueryEvidence.Responding)]
    public void UnprovenFailureNeverRestarts(int logValue, int queryValue)
    {
        // The inline data passes the enum values as ints, which are cast back here.
        var log = (IcarusRegistrationLogEvidence)logValue;
        var query = (IcarusLocalQueryEvidence)queryValue;
        IcarusSteamRegistrationWatchdogState? state = null;
        for (int i = 0; i < 5; i++)
        {
            // Five calls a minute apart: an ambiguous log, or an explicit failure while the query
            // is unavailable or responding, never requests a restart however often it repeats.
            var result = IcarusSteamRegistrationWatchdogPolicy.Evaluate(Profile, state, Run,
                Started + TimeSpan.FromMinutes(10 + i), log, query, false);
            Assert.False(result.RequestRestart);
            state = result.State;
        }
    }
}
