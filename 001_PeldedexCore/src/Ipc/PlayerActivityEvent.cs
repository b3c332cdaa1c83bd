namespace Peldedex.Core.Ipc;

/// <summary>
/// A player activity event with an optional occurrence time.
/// </summary>
public sealed record PlayerActivityEvent(
    string Activity,
    string PlayerName,
    string PlayerId,
    DateTimeOffset? OccurredAtUtc = null
);
