/*
 * Holds one immutable snapshot of the current edition: kind, build, limits, held-back features,
 * licence, demo timers and upgrade details, all set through init-only properties. Callers build
 * new instances with object initializers or `with` rather than mutating one.
 */
using Peldedex.Core.Edition;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Edition;

public sealed record PeldedexEditionStatus
{
    public PeldedexEditionKind Edition { get; init; }

    /// <summary>
    /// Computed from Edition on every read and excluded from JSON, so only Edition itself is
    /// serialized.
    /// </summary>
    [JsonIgnore]
    public bool IsDemo => Edition == PeldedexEditionKind.Demo;

    public PeldedexBuildKind Build { get; init; }

    public PeldedexLimitReason LimitedBecause { get; init; }

    public int? MaximumServers { get; init; }

    public int? MaximumInstalledGames { get; init; }

    public string OneGameLine { get; init; }

    public int? MinutesPerStart { get; init; }

    public IReadOnlyList<HeldBackFeature> HeldBackFeatures { get; init; } = [];

    /// <summary>
    /// Uses an ordinal, case-sensitive match on Id, so "Export" and "export" differ; an empty list
    /// always yields false.
    /// </summary>
    public bool IsHeld(string featureId) =>
        HeldBackFeatures.Any(feature =>
            string.Equals(feature.Id, featureId, StringComparison.Ordinal));

    public bool CameFromDemo { get; init; }

    public string Source { get; init; } = "";

    public PeldedexLicenceSummary? Licence { get; init; }

    public IReadOnlyList<DemoRunTimer> RunTimers { get; init; } = [];

    public IReadOnlyList<DemoTimeLimitStop> TimeLimitStops { get; init; } = [];

    public PeldedexEditionUpgradeSummary? Upgrade { get; init; }

    public DateTimeOffset? FullVersionBadgeUntilUtc { get; init; }

    /// <summary>
    /// One shared instance; every property not set here keeps its default, such as null limits and
    /// empty lists.
    /// </summary>
    public static PeldedexEditionStatus Full { get; } = new()
    {
        Edition = PeldedexEditionKind.Full,
        Source = "default",
    };
}
