using System.Globalization;
using Peldedex.Core.Backup.Offsite;

namespace Peldedex.Desktop;

/// <summary>
/// How an offsite target, its key, and its saved settings are described: the sentences, the
/// badges, and the times. Pure; no window, pipe, or file system.
/// </summary>
internal static class OffsitePresentationRules
{
    /// <summary>The server is off while its own game is being backed up for sleep.</summary>
    internal const string PausedPrefix = "Paused for scheduled sleep";

    /// <summary>
    /// Ordinal prefix match, so a pause problem that adds detail after the prefix still counts.
    /// Null is never a pause.
    /// </summary>
    internal static bool IsPause(string? problem) =>
        problem?.StartsWith(PausedPrefix, StringComparison.Ordinal) == true;

    /// <summary>
    /// A problem that should not read as a failure: the server is paused for its own backup, or
    /// the target needs user attention before it can act. The saved problem text and
    /// OffsiteBackupRules are unchanged.
    /// </summary>
    internal static bool IsQuiet(string? problem) =>
        IsPause(problem) || OffsiteBackupRules.IsWaitingForFolder(problem);

    /// <summary>
    /// One badge for a target row: whether copies run, what they are doing, and what needs
    /// attention. The order is what someone who left the window open should read first.
    /// </summary>
    internal static (string Text, string Brush) Badge(
        OffsiteTargetStatus? target, bool passRunning)
    {
        // A null or disabled target reads as Off before anything else, so a problem saved on a
        // disabled target never shows here.
        if (target is not { Enabled: true })
        {
            return ("Off", "MutedBrush");
        }

        // A saved problem outranks passRunning: the badge reads Paused, Waiting or Needs attention
        // even while a pass is copying.
        if (target.LastProblem is { } problem)
        {
            if (IsPause(problem))
            {
                return ("Paused", "MutedBrush");
            }

            if (OffsiteBackupRules.IsWaitingForFolder(problem))
            {
                return ("Waiting", "MutedBrush");
            }

            return ("Needs attention", "WarningBrush");
        }

        return passRunning ? ("Copying…", "AccentBrush") : ("On", "GoodBrush");
    }

    /// <summary>
    /// The sentence under a target's badge: when it last copied, what happens while it is off,
    /// or the reason it is waiting.
    /// </summary>
    internal static string Describe(OffsiteTargetStatus? target)
    {
        // A null target, or a kind not listed, is worded as "Backup folder".
        string name = target?.Target switch
        {
            OffsiteTargetKind.BackblazeB2 => "Backblaze B2",
            OffsiteTargetKind.S3 => "S3 storage",
            _ => "Backup folder",
        };

        if (target is not { Enabled: true })
        {
            return $"{name} copies are off.";
        }

        if (target.LastProblem is { } problem)
        {
            // Quiet problems are shown word for word. Every other problem gets the retry sentence
            // appended after it.
            return IsQuiet(problem) ? problem : $"{problem} Retrying every 30 minutes.";
        }

        if (target.LastSuccessUtc is { } success)
        {
            // With 3 uploaded and 1 removed this reads "3 copied and verified, 1 removed past
            // retention". With both at 0 it reads "everything was already copied and verified".
            string what = target.CopiesUploadedLastPass + target.CopiesRemovedLastPass == 0
                ? "everything was already copied and verified"
                : $"{target.CopiesUploadedLastPass} copied and verified, " +
                    $"{target.CopiesRemovedLastPass} removed past retention";
            return $"Last check {success.ToLocalTime():g}: {what}. " +
                $"Keeps {target.RetentionCount} per server.";
        }

        return $"On, keeps {target.RetentionCount} per server. The first check runs shortly.";
    }

    /// <summary>
    /// The encryption key shown on the This PC tab: a normal sentence, never a key, while the
    /// service has not reported one yet.
    /// </summary>
    internal static (string Text, string Brush) KeyLine(OffsiteBackupStatus status)
    {
        if (status.EncryptionKeyId is not { } id)
        {
            return ("Cloud copies are encrypted with a key Peldedex makes and keeps on this PC, " +
                "so the bucket alone cannot read them.", "MutedBrush");
        }

        if (status.KeysExportedUtc is { } exported)
        {
            return ("Cloud copies are encrypted with Peldedex's key " + id + ". " +
                $"Keys exported {exported.ToLocalTime():d}.", "MutedBrush");
        }

        // The warning colour is only used when B2 or S3 is on. A backup folder alone keeps it
        // muted.
        return ("Cloud copies are encrypted with Peldedex's key " + id +
            ". Export the keys: if this PC is lost, the cloud copies cannot be read without them.",
            CloudOn(status.Configuration) ? "WarningBrush" : "MutedBrush");
    }

    internal static (string Text, string Brush) KeysBadge(OffsiteBackupStatus status)
    {
        if (status.KeysExportedUtc is not null)
        {
            return ("Exported", "GoodBrush");
        }

        return CloudOn(status.Configuration)
            ? ("Not exported", "WarningBrush")
            : ("Not exported", "MutedBrush");
    }

    private static bool CloudOn(OffsiteBackupConfiguration configuration) =>
        configuration.B2Enabled || configuration.S3Enabled;

    /// <summary>
    /// What would be locked in if someone chooses Restore: the targets the file describes, and
    /// whether it replaces the key this PC is using. Plain words, no key bytes, in the order the
    /// file lists them.
    /// </summary>
    internal static string RestoreExplanation(
        OffsiteKeysFileContent content, string? currentKeyId)
    {
        List<string> lines = [];
        if (content.BackblazeB2 is { } b2)
        {
            lines.Add("Backblaze B2 bucket " + b2.BucketName);
        }

        if (content.S3 is { } s3)
        {
            lines.Add("S3 bucket " + s3.BucketName);
        }

        lines.AddRange(content.Folders.Select(folder => "backup folder " + folder.Path));

        string targets = lines.Count == 0
            ? "No backup locations."
            : "Locations: " + string.Join(", ", lines) + ".";
        // The plain sentence is used when this PC has no key yet, or already uses the file's first
        // key. Content.Keys must hold at least one key.
        string key = currentKeyId is null ||
            currentKeyId == OffsiteBackupEnvelope.KeyId(content.Keys[0])
                ? "Peldedex uses this file's encryption key."
                : "Peldedex uses this file's encryption key and keeps key " + currentKeyId +
                    " too, so copies made with it can still be restored.";
        return targets + " " + key + " The B2 and S3 keys in the file replace the ones saved " +
            "on this PC.";
    }

    /// <summary>
    /// When the next automatic check happens. Empty when the service has not reported a time
    /// for it, so there is not a fixed time to promise.
    /// </summary>
    internal static string NextCheck(OffsiteBackupStatus status, DateTimeOffset nowUtc)
    {
        // DriveEnabled counts here, unlike CloudOn, so a folder-only setup still gets a next-check
        // line.
        if (!status.Configuration.B2Enabled && !status.Configuration.DriveEnabled &&
            !status.Configuration.S3Enabled)
        {
            return "Offsite copies are off.";
        }

        if (status.PassRunning)
        {
            return "Copying now…";
        }

        if (status.NextCheckUtc is not { } next)
        {
            return string.Empty;
        }

        TimeSpan until = next - nowUtc;
        // A time already past gives a negative span and also lands here, so no negative minutes
        // are shown.
        if (until <= TimeSpan.FromMinutes(1))
        {
            return "Next automatic check in under a minute";
        }

        // 90 minutes away reads "1 h 30 min". 59 min 40 s rounds to "60 min" because it is still
        // under an hour.
        return until.TotalHours >= 1
            ? $"Next automatic check in {(int)until.TotalHours} h {until.Minutes} min"
            : $"Next automatic check in " +
                $"{Math.Max(1, (int)Math.Round(until.TotalMinutes))} min";
    }

    /// <summary>
    /// Same local day shows only the time, the day before shows "Yesterday", and anything older
    /// shows month and day with no year. localNow is compared by its own Date, so it must already
    /// be local.
    /// </summary>
    internal static string FormatWhen(DateTimeOffset whenUtc, DateTimeOffset localNow)
    {
        DateTimeOffset local = whenUtc.ToLocalTime();
        if (local.Date == localNow.Date)
        {
            return local.ToString("t", CultureInfo.CurrentCulture);
        }

        return local.Date == localNow.Date.AddDays(-1)
            ? "Yesterday"
            : local.ToString("MMM d", CultureInfo.CurrentCulture);
    }

    internal static string FormatBytes(long bytes)
    {
        // Decimal steps of 1000, not 1024, capped at TB. For example, 1,536,000 gives "1.5 MB" and
        // 250,000 gives "250 KB".
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = Math.Max(0, bytes);
        int unit = 0;
        while (value >= 1000 && unit < units.Length - 1)
        {
            value /= 1000;
            unit++;
        }

        // Below 1000 the raw count is printed unchanged, with no decimals.
        return unit == 0
            ? $"{bytes} B"
            : value.ToString(value >= 100 ? "0" : "0.0", CultureInfo.CurrentCulture) +
                " " + units[unit];
    }
}
