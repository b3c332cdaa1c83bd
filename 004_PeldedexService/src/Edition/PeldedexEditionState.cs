using System.Collections.Generic;
using Peldedex.Core.Edition;

namespace Peldedex.Service.Edition;

/// <summary>
/// The service's one in-memory answer to "what edition am I, and what has any Demo time cost?"
/// </summary>
/// <remarks>Immutable.</remarks>
public sealed record PeldedexEditionState
{
    public PeldedexEditionKind LastEdition { get; init; }
    public bool EverRanAsDemo { get; init; }
    public DateTimeOffset? DemoSinceUtc { get; init; }
    public PeldedexLimitReason LastLimitReason { get; init; }
    public PeldedexEditionUpgradeSummary? Upgrade { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a state created without setting stops never holds a null
    /// list.
    /// </summary>
    public IReadOnlyList<DemoTimeLimitStop> TimeLimitStops { get; init; } = Array.Empty<DemoTimeLimitStop>();
}
