/*
 * Maps an offsite backup target kind to the text shown for its destination.
 */
using Peldedex.Core.Backup.Offsite;

namespace Peldedex.Desktop;

/// <summary>Display labels for offsite backup destinations.</summary>
internal static class ServerBackupRows
{
    /// <summary>
    /// B2 and S3 get their own labels, and every other value falls back to the folder label.
    /// </summary>
    internal static string PlaceLabel(OffsiteTargetKind target) =>
        target switch
        {
            OffsiteTargetKind.BackblazeB2 => "Backblaze B2",
            OffsiteTargetKind.S3 => "S3 storage",
            _ => "Backup folder",
        };
}
