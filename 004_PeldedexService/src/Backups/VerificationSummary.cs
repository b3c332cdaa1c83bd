namespace Peldedex.Service.Backups;

/// <summary>Running totals of the offsite copies found while verifying the targets.</summary>
internal struct VerificationSummary
{
    internal int stored;
    internal long storedBytes;
    internal int servers;
    internal DateTimeOffset? newestCopy;
}
