/*
 * Record of three optional Guid identifiers and an AfterSequence that defaults to 0.
 */
namespace Peldedex.Core.Ipc;

public sealed record SteamConsolePayload(
    Guid? ProfileId = null,
    Guid? ActivityId = null,
    Guid? SessionId = null,
    long AfterSequence = 0);
