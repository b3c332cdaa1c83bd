/*
 * Immutable records: a revision-stamped availability hint that carries a task, and per-stream
 * drain facts with a stage and a truncation flag.
 */
using System.Threading.Tasks;

namespace Peldedex.Service.ConsoleOwner;

internal sealed record ConsoleOwnerRetainedJobHint(
    long Revision,
    bool Available,
    Task Changed);

internal sealed record ConsoleOwnerOfficialDrainFact(
    ConsoleOwnerOfficialDrainStage Stage,
    bool Truncated);

/// <summary>
/// Pairs one drain fact for the output stream with one for the error stream.
/// </summary>
internal sealed record ConsoleOwnerOfficialDrainFacts(
    ConsoleOwnerOfficialDrainFact Output,
    ConsoleOwnerOfficialDrainFact Error);
