using System.Threading.Tasks;

namespace Peldedex.Service;

/// <summary>
/// Process counts for one job; only the three counters are held, nothing else about the job.
/// </summary>
internal sealed record ConsoleOwnerOfficialJobAccounting(
    uint TotalProcesses,
    uint ActiveProcesses,
    uint TotalTerminatedProcesses);

/// <summary>
/// Task exposes change notification; Revision orders successive hints.
/// </summary>
internal sealed record ConsoleOwnerRetainedJobHint(
    long Revision,
    bool Available,
    Task Changed);

internal sealed record ConsoleOwnerOfficialDrainFact(
    ConsoleOwnerOfficialDrainStage Stage,
    bool Truncated);

internal sealed record ConsoleOwnerOfficialDrainFacts(
    ConsoleOwnerOfficialDrainFact Output,
    ConsoleOwnerOfficialDrainFact Error);
