using Peldedex.Core.Edition;

namespace Peldedex.Service.Edition;

/// <summary>
/// What an edition source says this copy is: the edition, an optional test length per start,
/// where the answer came from, why a demo is limited, and the licence behind a full answer.
/// </summary>
public sealed class EditionSourceAnswer
{
    public EditionSourceAnswer(
        PeldedexEditionKind edition,
        int? testMinutesPerStart,
        string source,
        PeldedexLicenceSummary? licence = null,
        PeldedexLimitReason limitReason = PeldedexLimitReason.None)
    {
        Edition = edition;
        TestMinutesPerStart = testMinutesPerStart;
        Source = source;
        Licence = licence;
        LimitReason = limitReason;
    }

    public PeldedexEditionKind Edition { get; }

    public int? TestMinutesPerStart { get; }

    public string Source { get; }

    public PeldedexLicenceSummary? Licence { get; }

    public PeldedexLimitReason LimitReason { get; }

    /// <summary>
    /// A full answer is never limited; a demo answer that names no reason is limited as a demo build.
    /// </summary>
    public PeldedexLimitReason EffectiveReason => Edition == PeldedexEditionKind.Full
        ? PeldedexLimitReason.None
        : LimitReason == PeldedexLimitReason.None ? PeldedexLimitReason.DemoBuild : LimitReason;
}
