/*
 * Immutable record linking a success probe id and a failure probe id to a port id, with grace,
 * sample-count and restart-limit integers.
 */
namespace Peldedex.Core.Packages;

public sealed record GameAdapterRegistrationWatchdogDefinition
{
    public required string SuccessProbeId { get; init; }

    public required string FailureProbeId { get; init; }

    public required string SteamA2sPortId { get; init; }

    public int GraceSeconds { get; init; }

    public int RequiredFailedSamples { get; init; }

    public int MaximumRestartsPerProcessRun { get; init; }
}
