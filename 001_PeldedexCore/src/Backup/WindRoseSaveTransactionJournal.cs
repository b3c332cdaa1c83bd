/*
 * Holds the state of one save transaction: its phase, whether an original existed, island IDs and
 * generation hashes before and after, and whether the active world selection is coordinated.
 */
namespace Peldedex.Core.Backup;

internal sealed record WindRoseSaveTransactionJournal
{
    public const int CurrentSchemaVersion = 3;
    /// <summary>
    /// Defaults to CurrentSchemaVersion unless an initializer sets another value.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public Guid TransactionId { get; init; }
    public WindRoseSaveTransactionPhase Phase { get; init; }
    public bool HadOriginal { get; init; }
    public string? OriginalWorldIslandId { get; init; }
    public string? NewWorldIslandId { get; init; }
    public bool CoordinatesActiveWorldSelection { get; init; }
    public string? OriginalGenerationHash { get; init; }
    public string? NewGenerationHash { get; init; }
}
