/*
 * Shows a stall rule from a package manifest reaching a warning through a real log file. A stall
 * rule is added to the test manifest, which is then compiled, materialized and resolved into a
 * runtime profile. The probe engine captures a boundary, the log is written, and the evaluation
 * counts the rule's literal. GameStallDetector then only warns once that count has lasted the
 * rule's sustain time.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Peldedex.Service;
using Peldedex.Service.GameAdapters;
using Peldedex.Tests.Core;
using Xunit;

namespace Peldedex.Tests.Service;

public sealed class GameStallCountTests : IDisposable
{
    private const string Log = "Runtime/SteamCMD/steamapps/common/TestGame/server.log";
    /// <summary>
    /// This is only a path until the test creates folders under it, so Dispose checks that it
    /// exists before deleting.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "peldedex-stall-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, recursive: true);
        }
    }

    [Fact]
    public async Task TheRunsLogLinesWithTheLiteralTripTheStallWarning()
    {
        var manifest = GameAdapterPackageCodecTests.Manifest().Deserialize<GameAdapterPackageV2Manifest>(
            new JsonSerializerOptions { Converters = { new JsonStringEnumConverter(null, false) } })! with
        {
            StallRules = [new GameAdapterStallRuleDefinition
            {
                // The rule warns at 3 matches within a 1 minute window, sustained for 1 minute,
                // and clears below 1 match after 1 minute.
                Id = "lag", SourceRelativePath = Log, Literal = "Can't keep up!", DisplayName = "Lag warnings",
                WindowMinutes = 1, WarnAtCount = 3, SustainMinutes = 1, ClearBelowCount = 1, ClearAfterMinutes = 1
            }]
        };
        var package = GameAdapterPackageV2Compiler.Compile(GameAdapterProfileTests.Verified(manifest));
        var resolved = ResolvedGameAdapterRuntimeProfile.PackageV2(
            GameAdapterProfileV2Materializer.Materialize(package, new GameAdapterProfileSetupV2()), package);
        var paths = PeldedexPaths.Discover(_root, _root);
        var engine = new GameAdapterV2ProbeEngine(paths, new SteamA2sPlayerQuery(), new SteamA2sInfoQuery());
        // The boundary is captured before the log exists, so the lines written after it are the
        // ones this run evaluates.
        var boundary = engine.CapturePostAdoptionBoundary(resolved, CancellationToken.None);
        string log = paths.ResolveRootRelative(Log);
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        // One other line and three lines with the literal, so the count for the rule is 3.
        await File.WriteAllTextAsync(log, "Server started\n" + string.Concat(Enumerable.Repeat("Can't keep up! 2000 ms behind\n", 3)));

        var evaluation = await engine.EvaluateAsync(resolved, boundary, CancellationToken.None);
        var detector = new GameStallDetector(manifest.StallRules);
        var now = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
        // The count reaches 3 at this first observation, but the 1 minute sustain has not passed
        // yet, so there is no warning.
        Assert.Null(detector.Observe(now, evaluation.StallCounts));

        // A minute later with the same count, the sustain time is met and the summary reports 3
        // matches in 1 minute.
        Assert.Equal("Lag warnings (3 in 1 min)", detector.Observe(now.AddMinutes(1), evaluation.StallCounts)?.Summary);
    }
}
