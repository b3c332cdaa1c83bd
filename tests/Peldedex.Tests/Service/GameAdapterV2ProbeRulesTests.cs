/*
 * Checks two rules from the probe engine. One decides whether a captured value may be shown. The
 * other binds a run's probe sources and process start to their first identity and refuses a later,
 * different one.
 */
using System.Collections.Immutable;
using Peldedex.Core.Packages;
using Peldedex.Service;
using Peldedex.Service.GameAdapters;
using Xunit;

namespace Peldedex.Tests.Service;

public sealed class GameAdapterV2ProbeRulesTests
{
    [Theory]
    [InlineData("Midgard", true)]
    [InlineData("", false)]
    [InlineData("line\nbreak", false)]
    [InlineData("evil\u202Eeman", false)]
    [InlineData("a-very-long-world-name", false)]
    public void A_reported_world_name_is_shown_only_when_short_and_plain(string value, bool shown)
        => Assert.Equal(shown, GameAdapterV2ProbeEngine.IsSafeDisplayCapture(value, 16));

    [Fact]
    public void A_run_boundary_binds_one_process_start_and_one_identity_per_created_source()
    {
        var absent = new ProbeSourceKey(GameAdapterProbeSourceKind.LogFile, "logs/server.log");
        var present = new ProbeSourceKey(GameAdapterProbeSourceKind.LogFile, "logs/old.log");
        ProbeSourceBoundary Source(ProbeSourceBoundaryState state) =>
            new(state, null, 0, ImmutableArray<byte>.Empty, ImmutableArray<byte>.Empty, true);
        var boundary = new GameAdapterV2RunProbeBoundary(
            ImmutableArray<byte>.Empty,
            ImmutableDictionary<ProbeSourceKey, ProbeSourceBoundary>.Empty
                .Add(absent, Source(ProbeSourceBoundaryState.Absent))
                .Add(present, Source(ProbeSourceBoundaryState.Present)));
        var file = new NativeProbeFileIdentity(1, 2, 3, 4, 5);

        // A source that was already present at the boundary cannot be bound as created during the
        // run.
        Assert.False(boundary.TryBindCreatedSource(present, file));
        Assert.True(boundary.TryBindCreatedSource(absent, file));
        // Binding the same file identity again succeeds, but one that differs only in FileIndexLow
        // is refused.
        Assert.True(boundary.TryBindCreatedSource(absent, file));
        Assert.False(boundary.TryBindCreatedSource(absent, file with { FileIndexLow = 9 }));

        var started = DateTimeOffset.UnixEpoch.AddDays(1);
        boundary.BindVerifiedProcessStart(started);
        // A null start is ignored and does not clear the start already bound, while a different
        // start throws.
        boundary.BindVerifiedProcessStart(null);
        Assert.Equal(started, boundary.VerifiedProcessStartedAtUtc);
        Assert.Throws<InvalidDataException>(() => boundary.BindVerifiedProcessStart(started.AddSeconds(1)));
    }
}
