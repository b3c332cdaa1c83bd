/*
 * Record of first-run setup progress: started, completed, and when completion happened.
 */
namespace Peldedex.Core.Persistence;

public sealed record FirstRunSetupSettings
{
    public bool Started { get; init; }

    public bool Completed { get; init; }

    public DateTimeOffset? CompletedUtc { get; init; }
}
