/*
 * Immutable record carrying three process counts: total, currently active, and terminated.
 */
namespace Peldedex.Service.ConsoleOwner;

internal sealed record ConsoleOwnerOfficialJobAccounting(
    uint TotalProcesses,
    uint ActiveProcesses,
    uint TotalTerminatedProcesses);
