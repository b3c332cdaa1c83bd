/*
 * Checks ConsoleOwnerPreparationHistoryPolicy.Validate. It accepts the record of earlier
 * preparations for a new admission and session only when the record is well-formed and names
 * neither current id.
 */
using Peldedex.Service.ConsoleOwner;
using Xunit;

namespace Peldedex.Tests.Service.ConsoleOwner;

public sealed class ConsoleOwnerPreparationHistoryTests
{
    /// <summary>
    /// A length and a 64-character digest, reused for all three stamps of every entry.
    /// </summary>
    private static readonly ConsoleOwnerPreparationFileStamp Stamp = new(64, new string('a', 64));

    private static ConsoleOwnerPreparationHistoryEntry Entry(Guid admission, Guid session) =>
        new(admission, session, Guid.NewGuid(), Stamp, Stamp, Stamp);

    [Fact]
    public void A_first_admission_and_distinct_earlier_ones_are_accepted()
    {
        Guid admission = Guid.NewGuid(), session = Guid.NewGuid();
        // Having no history at all is accepted as a first admission.
        ConsoleOwnerPreparationHistoryPolicy.Validate(null, admission, session);
        ConsoleOwnerPreparationHistoryPolicy.Validate(
            new ConsoleOwnerPreparationHistory([Entry(Guid.NewGuid(), Guid.NewGuid()), Entry(Guid.NewGuid(), Guid.NewGuid())]),
            admission, session);
    }

    [Fact]
    public void Current_ids_repeats_and_bad_stamps_are_refused()
    {
        Guid admission = Guid.NewGuid(), session = Guid.NewGuid(), earlier = Guid.NewGuid();
        // Refused cases: an empty but present history (unlike null), entries reusing the current
        // admission or session, two entries sharing one earlier admission, and a receipt digest of
        // XYZ.
        ConsoleOwnerPreparationHistory[] refused =
        [
            new([]),
            new([Entry(admission, Guid.NewGuid())]),
            new([Entry(Guid.NewGuid(), session)]),
            new([Entry(earlier, Guid.NewGuid()), Entry(earlier, Guid.NewGuid())]),
            new([Entry(Guid.NewGuid(), Guid.NewGuid()) with { Receipt = Stamp with { Sha256 = "XYZ" } }]),
        ];
        foreach (var history in refused)
            Assert.Throws<InvalidDataException>(() => ConsoleOwnerPreparationHistoryPolicy.Validate(history, admission, session));
    }
}
