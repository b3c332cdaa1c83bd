using Peldedex.Core.Backup.Offsite;

namespace Peldedex.Service.Backups;

internal sealed partial class OffsiteBackupCoordinator
{
    /// <summary>The restore's step numbers for downloading and checking the copy, then decrypting it (OffsiteRestoreSteps[2] and [3]).</summary>
    private const int StepDownloadAndVerify = 3;

    private const int StepDecrypt = 4;

    /// <summary>Adds one server's copies in a place to that place's running summary.</summary>
    private static void RememberCopies(
        IReadOnlyCollection<OffsiteObject> copies, ref int stored, ref long storedBytes, ref int servers, ref DateTimeOffset? newest)
    {
        VerificationSummary summary = new() { stored = stored, storedBytes = storedBytes, servers = servers, newestCopy = newest };
        Merge(copies, ref summary);
        (stored, storedBytes, servers, newest) = (summary.stored, summary.storedBytes, summary.servers, summary.newestCopy);
    }

    /// <summary>True when the failure is the backup folder's drive or share not being there.</summary>
    private static bool IsFolderMissing(Exception exception, string? folder) =>
        exception is DirectoryNotFoundException or DriveNotFoundException
        || exception is IOException && !string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder);
}
