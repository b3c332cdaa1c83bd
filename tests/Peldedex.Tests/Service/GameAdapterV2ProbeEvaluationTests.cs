/*
 * Checks GameAdapterV2ProbeEngine.Fold, which folds a set of probe observations into a readiness
 * state, a player roster and a world name. It uses a player definition with join, leave and
 * world-name probes, and a readiness definition with two ready probes, one failure probe and a
 * chosen match mode. Seen turns (id, state, captures) tuples into observations keyed by id, all of
 * the Ready result kind.
 */
using System.Collections.Immutable;
using Peldedex.Core.Packages;
using Peldedex.Service;
using Peldedex.Service.GameAdapters;
using Xunit;

namespace Peldedex.Tests.Service;

public sealed class GameAdapterV2ProbeEvaluationTests
{
    private static readonly GameAdapterPlayerDefinition Players = new()
    {
        JoinProbeIds = ["join"],
        LeaveProbeIds = ["leave"],
        WorldNameProbeId = "world",
    };

    /// <summary>
    /// The match mode is the only thing the tests vary, so the same two ready probes give different
    /// results under Any and All.
    /// </summary>
    private static GameAdapterReadinessDefinition Readiness(GameAdapterReadyProbeMatch match) => new()
    {
        ReadyProbeIds = ["listening", "loaded"],
        FailureProbeIds = ["crashed"],
        UnconfirmedMessage = "unconfirmed",
        ReadyMessage = "ready",
        ReadyProbeMatch = match,
    };

    private static ImmutableDictionary<string, GameAdapterV2ProbeObservation> Seen(
        params (string Id, GameAdapterV2ProbeObservationState State, string[] Captures)[] observations) =>
        observations.ToImmutableDictionary(o => o.Id, o => new GameAdapterV2ProbeObservation(
            o.Id, GameAdapterProbeResultKind.Ready, o.State, [.. o.Captures], null, []));

    private const GameAdapterV2ProbeObservationState Matched = GameAdapterV2ProbeObservationState.Matched;
    private const GameAdapterV2ProbeObservationState NotMatched = GameAdapterV2ProbeObservationState.NotMatched;

    [Fact]
    public void ReadinessFollowsTheDeclaredMatchAndAFailureWins()
    {
        var oneReady = Seen(("listening", Matched, []), ("loaded", NotMatched, []));
        Assert.Equal(GameAdapterV2ProbeReadinessState.Ready,
            GameAdapterV2ProbeEngine.Fold(Readiness(GameAdapterReadyProbeMatch.Any), Players, oneReady).Readiness);
        // Only one of the two ready probes matched, so All leaves readiness Unconfirmed while Any
        // counts it as Ready.
        Assert.Equal(GameAdapterV2ProbeReadinessState.Unconfirmed,
            GameAdapterV2ProbeEngine.Fold(Readiness(GameAdapterReadyProbeMatch.All), Players, oneReady).Readiness);
        // A matched observation of the Failure kind makes readiness Failure, even though a ready
        // probe also matched under Any.
        var failed = oneReady.Add("crashed", new GameAdapterV2ProbeObservation(
            "crashed", GameAdapterProbeResultKind.Failure, Matched, [], null, []));
        Assert.Equal(GameAdapterV2ProbeReadinessState.Failure,
            GameAdapterV2ProbeEngine.Fold(Readiness(GameAdapterReadyProbeMatch.Any), Players, failed).Readiness);
        // With no observations at all, readiness is Unavailable rather than Unconfirmed.
        Assert.Equal(GameAdapterV2ProbeReadinessState.Unavailable,
            GameAdapterV2ProbeEngine.Fold(Readiness(GameAdapterReadyProbeMatch.Any), Players, Seen()).Readiness);
    }

    [Fact]
    public void JoinsAndLeavesGiveTheRosterAndAnUnsafeWorldNameIsNotShown()
    {
        // Ann joins twice and Bo once, then Bo leaves, so the roster is Ann alone with a count of
        // 1.
        var evaluation = GameAdapterV2ProbeEngine.Fold(Readiness(GameAdapterReadyProbeMatch.All), Players, Seen(
            ("join", Matched, ["Ann", "Bo", "Ann"]),
            ("leave", Matched, ["Bo"]),
            ("world", Matched, ["Isle", "Bad\u202Ename"])));

        Assert.Equal(["Ann"], evaluation.CurrentPlayerNames.ToArray());
        Assert.Equal(1, evaluation.CurrentPlayers);
        // The capture holding a right-to-left override character is not used, so the plain "Isle"
        // is the world name.
        Assert.Equal("Isle", evaluation.WorldName);
    }
}
