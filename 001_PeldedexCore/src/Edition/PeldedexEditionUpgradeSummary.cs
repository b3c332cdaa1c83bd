/*
 * Immutable record of an upgrade: its time, the servers and backup count kept, the servers left
 * running, and an acknowledgment flag.
 */
namespace Peldedex.Core.Edition;

public sealed record PeldedexEditionUpgradeSummary(
    DateTimeOffset UpgradedAtUtc,
    IReadOnlyList<string> ServersKept,
    int LocalBackupsKept,
    IReadOnlyList<string> RunningServersKeptRunning,
    bool Acknowledged);
