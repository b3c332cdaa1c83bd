/*
 * Immutable record of a stopped demo run: profile, server, stop time, backup flag, message and
 * minutes per start.
 */
namespace Peldedex.Core.Edition;

public sealed record DemoTimeLimitStop(
    Guid ProfileId,
    string ServerName,
    DateTimeOffset StoppedAtUtc,
    bool BackupKept,
    string Message,
    int MinutesPerStart);
