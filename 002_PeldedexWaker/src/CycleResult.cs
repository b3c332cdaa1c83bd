namespace Peldedex.Waker;

/// <summary>
/// What one round with the Portal found: how it answered, whether the PC looked asleep (null when
/// the Portal did not answer), what became of a wake, why it failed, whether Discord asked for it,
/// and the first problem met looking at Discord.
/// </summary>
public sealed record CycleResult(
    PortalAnswer Answer,
    bool? HostAsleep,
    WakeOutcome Wake,
    string? Error,
    bool ViaDiscord,
    string? DiscordProblem);
