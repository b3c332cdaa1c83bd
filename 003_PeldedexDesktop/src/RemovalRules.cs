using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

/// <summary>
/// Wording for removing a server that Peldedex can't drive. The Uninstall dialog's title fact,
/// its consequences and the result feedback stay here so the wording can be reviewed without
/// the WPF host around it.
/// </summary>
internal static class RemovalRules
{
    /// <summary>
    /// Each consequence is a bullet line, and a blank line separates the bullets from the
    /// explanation under them.
    /// </summary>
    internal static string BlockedServerDetail(string displayName)
    {
        return "• Peldedex's record of " + displayName + ": its tile, settings, status and install state\n" +
            "• its game folder, only if you tick Also delete its game folder below\n\n" +
            "Peldedex can't run this server: an older Peldedex set it up, or its game package can't be found. " +
            "Its backups on this PC are kept. Nothing is removed while its game is running.";
    }

    internal static string DeleteGameFolderWarning(string displayName)
    {
        return "This deletes " + displayName + "'s game folder and everything in it, including any saves stored there. " +
            "It can't be undone. If you might want those saves, choose Keep the folder and use Back up saves on its tile " +
            "first. Peldedex never deletes a folder another server uses.";
    }

    /// <summary>The offsite copies, what deleting them costs, on the dialog's danger panel.</summary>
    internal static string DeleteOffsiteWarning(string displayName)
    {
        return "This deletes every offsite copy of " + displayName + " from the backup folder, Backblaze B2 and S3 storage. " +
            "It can't be undone, and the server can't be restored from those copies afterwards.";
    }

    internal static string RemovedBlockedFeedback(RemoveBlockedServerResult result)
    {
        // Checked first, so a deleted folder wins if both flags are set.
        if (result.GameFolderDeleted)
        {
            return result.DisplayName + " was removed with its game folder.";
        }

        // With neither flag set, the sentence says nothing about the game folder.
        return result.GameFolderKept
            ? result.DisplayName + " was removed. Its game folder was kept, with any saves inside it."
            : result.DisplayName + " was removed.";
    }

    /// <summary>The report from deleting a removed server's copies, with the server's name, not its ID.</summary>
    internal static (string Text, FeedbackKind Kind) DeletedCopiesFeedback(DeleteOffsiteServerCopiesResult result)
    {
        // Any problem makes the whole report a Warning, even when some copies were deleted.
        // Problems are joined with single spaces, so each must already read as a full sentence.
        if (result.Problems.Count > 0)
        {
            return ($"Some offsite copies of {result.DisplayName} were not deleted: " +
                $"{string.Join(" ", result.Problems)} The Operations Center has the details.",
                FeedbackKind.Warning);
        }

        // Exactly 1 takes the singular. Other counts, including 0, use the plural, grouped with
        // thousands separators such as "1,234".
        return (result.Deleted == 1
            ? "Deleted 1 offsite copy of " + result.DisplayName + "."
            : $"Deleted {result.Deleted:N0} offsite copies of {result.DisplayName}.", FeedbackKind.Success);
    }

    /// <summary>The feedback for copies deleted once the server is gone.</summary>
    internal static string QueuedDeleteFeedback(string displayName)
    {
        return displayName + "'s offsite backups are deleted once it has been removed.";
    }
}
