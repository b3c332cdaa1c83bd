/*
 * Pure helpers behind the restore-from-offsite window. They pick which offsite target to read and
 * decide whether each found server can be restored here, and with what note. They also turn
 * servers, backups, install progress and restore results into display text. RowName, RowGame and
 * the private GameName share one fallback chain: the found server first, then its local match,
 * then its removal record. Sources takes theme brushes from the caller's FrameworkElement, so that
 * element's resources must define GoodBrush and WarningBrush.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;

namespace Peldedex.Desktop;

/// <summary>What can be set up again from offsite copies, and how to say so.</summary>
internal static class RestoreFromOffsiteRules
{
    /// <summary>Why a found server can not be set up automatically.</summary>
    internal const string NoSettingsReason =
        "These backups were made before Peldedex saved server settings with each backup, so it can't tell which game and settings to set up automatically.";

    /// <summary>What an install operation reports, as the backup window's progress read.</summary>
    internal static OperationProgressView InstallationProgress(GamePackageInstallationStatus installation)
    {
        var percent = installation.ProgressPercent;
        // A null, NaN or infinite percent counts as unknown: it is passed on as !hasPercent, the
        // value becomes 0 and the percent text stays empty.
        var hasPercent = percent is { } value && double.IsFinite(value);
        // Values are kept within 0 to 100 before display, so 104.3 shows "100%", 42.5 shows
        // "42.5%" and 7 shows "7%".
        var clamped = hasPercent ? Math.Clamp(percent!.Value, 0, 100) : 0;
        return new OperationProgressView(
            true, !hasPercent, clamped, 100, installation.Message,
            hasPercent ? $"{clamped:0.#}%" : string.Empty,
            Array.Empty<OperationStepView>());
    }

    /// <summary>Month, day and time on one line.</summary>
    internal static string BackupWhen(DateTime local)
    {
        // Both halves follow the current culture, and no year is shown.
        return local.ToString("MMM d", CultureInfo.CurrentCulture) + ", " + local.ToString("t", CultureInfo.CurrentCulture);
    }

    internal static string ServerCount(int count)
    {
        // Only exactly 1 is singular, so 0 reads "0 servers". 1200 reads "1,200 servers" in
        // cultures that group digits with commas.
        return count == 1 ? "1 server" : $"{count:N0} servers";
    }

    /// <summary>Which copies to read: the local copy, then OneDrive, then the first other target.</summary>
    internal static OffsiteTargetKind PreferredTarget(IReadOnlyList<OffsiteTargetKind> targets)
    {
        if (targets.Contains(OffsiteTargetKind.LocalDrive))
        {
            return OffsiteTargetKind.LocalDrive;
        }

        // An empty list falls back to S3 through FirstOrDefault. Otherwise the first listed target
        // wins, so [BackblazeB2, S3] gives BackblazeB2.
        return targets.Contains(OffsiteTargetKind.OneDriveSync) ? OffsiteTargetKind.OneDriveSync : targets.FirstOrDefault(OffsiteTargetKind.S3);
    }

    /// <summary>Whether a server can be set up from offsite copies here, and why when it can not.</summary>
    internal static (bool Restorable, string Note) Restorable(
        OffsiteFoundServer server, bool hasBackupWithSettings, bool thisPcMakesCopies = false)
    {
        // Every true result below needs this: a package id on the server and at least one backup
        // that carries settings.
        var settingsKnown = server.PackageId is not null && hasBackupWithSettings;
        var local = server.Local;
        // A local copy that this PC can't run is no obstacle: restoring creates a new server
        // beside it.
        if (local?.Blocked == true && settingsKnown)
        {
            return (true, "On this PC, but Peldedex can't run it: restoring sets up a new server; the old one stays until you remove it.");
        }

        // A different local server that runs here receives this backup's world and settings.
        if (local is not null && !local.SameServer && !local.Blocked && settingsKnown)
        {
            return (true, $"Already set up here as {local.DisplayName}: restoring puts this backup's world and settings into it, installing the game first if needed.");
        }

        // Reached with settings known only when the local entry is the same server. Reached with
        // settings unknown in any local state.
        if (server.ExistsOnThisPc)
        {
            // Unless the PC cannot run it: then these copies are the way back.
            if (server.Local is not { Blocked: true })
            {
                // Here SameServer false means settings are unknown, because otherwise the case
                // above would have returned. The note names that server so the user knows where to
                // restore from.
                var owner = server.Local is { SameServer: false } mine
                    ? $"Already on this PC as {mine.DisplayName}: restore it from that server's Backups / Restore."
                    : "Already on this PC: restore it from its own Backups / Restore.";
                if (settingsKnown)
                {
                    return (false, owner);
                }

                // Adds why the settings are unknown: either newer local backups with settings are
                // still waiting to be copied, or these copies predate saved settings.
                return (
                    false,
                    owner + " "
                    + (server.Local?.NewerBackupWithSettings == true
                        ? "Its newer backups on this PC have saved settings; they are copied offsite on the next pass."
                        : "These offsite copies are simply old: they were made before Peldedex saved settings with each backup."));
            }
        }

        // Reached when the server is not on this PC, or when it is there but blocked.
        if (!settingsKnown)
        {
            // Counts as abandoned when a removal record exists, or when this PC makes copies yet
            // has no local match. Abandoned servers get a note about removal instead of the
            // add-game hint.
            var abandoned = server.Removed is not null || (server.Local is null && thisPcMakesCopies);
            return (false, (abandoned ? "Removed server. " : string.Empty) + NoSettingsReason + (abandoned ? " Peldedex no longer copies it and leaves these copies alone." : " To use them, add the game with + Add game server first."));
        }

        if (server.Removed is { } removed)
        {
            // The removal time is converted to local time and shown as a culture short date.
            return (true, $"Removed from this PC {removed.RemovedAtUtc.ToLocalTime():d}. Restoring sets it up again with the current game package.");
        }

        // Restorable with an empty note, so there is nothing extra to show.
        return (true, string.Empty);
    }

    internal static string RowToolTip(bool canRestore, string note)
    {
        return canRestore ? "Click to choose or skip this server." : "Can't be restored from here: " + note;
    }

    internal static string RowName(OffsiteFoundServer server)
    {
        // A blank or whitespace name from any source falls through to the game name or the backup
        // date.
        var name = server.DisplayName ?? server.Local?.DisplayName ?? server.Removed?.DisplayName;
        if (!string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        // Without a name: the game, or when the backup was made.
        if (GameName(server) is { } game)
        {
            return game + " server";
        }

        // This uses the creation time of Backups[0], in whatever order the list holds.
        return server.Backups.Count > 0
            ? "Server backed up " + server.Backups[0].CreatedAtUtc.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.CurrentCulture)
            : "Server";
    }

    internal static string RowGame(OffsiteFoundServer server)
    {
        return GameName(server) ?? "Unknown game";
    }

    private static string? GameName(OffsiteFoundServer server)
    {
        // Display names come first. Package ids are used only when every display name is blank.
        var name = server.PackageDisplayName ?? server.Local?.PackageDisplayName ?? server.Removed?.PackageDisplayName;
        if (!string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        // This reads BackupPackageId, not PackageId, so a server known only through its backups
        // still gets a game name.
        var id = server.BackupPackageId ?? server.Removed?.PackageId;
        return string.IsNullOrWhiteSpace(id) ? null : Humanize(id);
    }

    /// <summary>"conan-exiles" as "Conan Exiles".</summary>
    internal static string Humanize(string packageId)
    {
        // Empty parts from doubled or edge hyphens are dropped, so "dedicated--server-" becomes
        // "Dedicated Server". Only the first letter of each part changes case.
        return string.Join(
            ' ',
            packageId.Split('-', StringSplitOptions.RemoveEmptyEntries)
                .Select(part => char.ToUpper(part[0], CultureInfo.CurrentCulture) + part[1..]));
    }

    internal static string ConfirmText(IReadOnlyList<string> names)
    {
        // The names are joined with commas and end with a period, followed by a blank line and the
        // explanation.
        return string.Join(", ", names) + ".\n\n"
            + "Peldedex sets each server up again from its saved settings and installs its game, which can take a while and download several GB. Then it reads the chosen backup back, checks it, and restores the world and settings. Servers stay stopped afterwards.";
    }

    internal static string DoneText(RestoreServerBackupResult result)
    {
        // null means settings were not attempted, so only the stopped state is shown. false shows
        // SettingsProblem, or a default when it is null.
        var settings = result.SettingsRestored is null
            ? ". The server is stopped."
            : result.SettingsRestored == true
              ? ", settings restored. The server is stopped."
              : ". " + (result.SettingsProblem ?? "The settings were not changed.") + " The server is stopped.";
        return "Installed, world restored from " + result.BackupId + settings;
    }

    private static Brush FindBrush(string key, FrameworkElement resources)
    {
        // FindResource throws when the key is missing, and the cast fails if the resource is not a
        // Brush.
        return (Brush)resources.FindResource(key);
    }

    /// <summary>
    /// One row per backup location the configuration names. The folder needs no keys; the B2 and
    /// S3 buckets are usable only with their keys on this PC.
    /// </summary>
    internal static IReadOnlyList<RestoreFromOffsiteWindow.SourceRow> Sources(OffsiteBackupStatus status, FrameworkElement resources)
    {
        var configuration = status.Configuration;
        var rows = new List<RestoreFromOffsiteWindow.SourceRow>();
        // The folder row is always usable. Locations with blank names get no row, so an empty
        // configuration yields an empty list.
        if (!string.IsNullOrWhiteSpace(configuration.DriveFolder))
            rows.Add(KeySourceRow(OffsiteAutosaveRules.Name(OffsiteTargetKind.LocalDrive), configuration.DriveFolder, true, resources));
        if (!string.IsNullOrWhiteSpace(configuration.B2BucketName))
            rows.Add(KeySourceRow(OffsiteAutosaveRules.Name(OffsiteTargetKind.BackblazeB2), configuration.B2BucketName, status.HasB2Credentials, resources));
        if (!string.IsNullOrWhiteSpace(configuration.S3BucketName))
            rows.Add(KeySourceRow(OffsiteAutosaveRules.Name(OffsiteTargetKind.S3), configuration.S3BucketName, status.HasS3Credentials, resources));
        return rows;
    }

    private static RestoreFromOffsiteWindow.SourceRow KeySourceRow(string name, string bucket, bool keys, FrameworkElement resources)
    {
        // One flag drives state, brush, glyph, note and Usable together, so they can't disagree.
        return new()
        {
            Name = name,
            Location = bucket,
            State = keys ? "Keys saved" : "No keys",
            StateBrush = FindBrush(keys ? "GoodBrush" : "WarningBrush", resources),
            Glyph = keys ? "✓" : "!",
            Note = keys ? string.Empty : "Restore the keys file, or enter the keys in Offsite World Backups.",
            Usable = keys
        };
    }
}
