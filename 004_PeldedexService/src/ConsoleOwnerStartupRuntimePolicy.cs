/*
 * Decides whether a profile's durable runtime status allows startup. The status must be absent, or
 * else be validated, belong to the profile and be authoritatively stopped with no recovery
 * pending.
 */
using Peldedex.Core.Runtime;

namespace Peldedex.Service;

internal static class ConsoleOwnerStartupRuntimePolicy
{
    internal static void RequireStopped(Guid profileId, ServerStatus? status)
    {
        if (profileId == Guid.Empty)
        {
            throw Invalid();
        }
        if (status is null)
        {
            // With no recorded status there is nothing to contradict a stopped state, so it is
            // accepted.
            return;
        }
        ServerStatusValidator.ValidateAndThrow(status);
        // Undefined enum values, a pending unexpected-exit recovery, or either of the two exact
        // save- and installation-recovery error messages all throw.
        if (status.ProfileId != profileId
            || !Enum.IsDefined(status.State)
            || !Enum.IsDefined(status.DesiredState)
            || !CoreKeeperSupervisor.IsAuthoritativelyStopped(status)
            || CoreKeeperSupervisor.IsPendingUnexpectedExitRecovery(status)
            || status.LastError == "Save recovery needs attention. This server's start and save operations are blocked until its interrupted save publication can be recovered safely. Original data and transaction files have been retained; review the local Service log."
            || status.LastError == "Game installation recovery needs attention. This server's start and mutations are blocked until its interrupted binary publication can be recovered safely. Existing data and transaction generations were retained.")
        {
            throw Invalid();
        }
    }

    private static InvalidDataException Invalid() => new(
        "The selected profile's durable runtime state requires recovery or is not stopped.");
}
