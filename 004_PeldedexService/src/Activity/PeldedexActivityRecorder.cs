/*
 * Every write builds a new immutable copy of the row with `with` or an initializer and hands it to
 * SaveAsync, which stores it and returns that same copy. All timestamps come from one
 * TimeProvider. Begin calls create Running rows, report calls advance them, and the completion
 * calls close them with status, message and, for data operations, file and byte counts. The static
 * helpers only build user-facing text and have no state.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Persistence;

namespace Peldedex.Service.Activity;

/// <summary>
/// Writes the Activity rows the Service shows: a row begins Running, each report replaces it with
/// a newer copy, and a completion closes it. Every write goes to the activity store; the item each
/// call returns is the one the next call must be given.
/// </summary>
internal sealed partial class PeldedexActivityRecorder
{
    private readonly PeldedexActivityStore _store;
    /// <summary>
    /// Supplying a TimeProvider replaces the system clock for every started, updated and completed
    /// time this recorder writes.
    /// </summary>
    private readonly TimeProvider _time;

    public PeldedexActivityRecorder(PeldedexActivityStore store, TimeProvider? timeProvider = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // A null store throws at construction; a null clock falls back to the system clock.
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Begins a row for one server; the title and first message default to the operation's.</summary>
    public Task<PeldedexActivityItem> BeginAsync(
        ServerProfile profile,
        PeldedexActivityOperation operation,
        CancellationToken cancellationToken,
        PeldedexActivityOrigin origin = PeldedexActivityOrigin.Service,
        string? title = null,
        string? message = null)
    {
        // Checked first because the profile's Id, Package and DisplayName are read before any row
        // exists.
        ArgumentNullException.ThrowIfNull(profile);
        // The default message always uses the operation's own title, lowercased, even when a
        // custom title is passed.
        return BeginCoreAsync(
            profile.Id,
            profile.Package.PackageId,
            profile.DisplayName,
            operation,
            origin,
            title ?? TitleOf(operation),
            message ?? "Starting " + TitleOf(operation).ToLowerInvariant() + " of " + profile.DisplayName + ".",
            cancellationToken);
    }

    /// <summary>Begins a host-level row that belongs to no server.</summary>
    public Task<PeldedexActivityItem> BeginSystemAsync(
        PeldedexActivityOperation operation,
        string title,
        string message,
        CancellationToken cancellationToken,
        PeldedexActivityOrigin origin = PeldedexActivityOrigin.Service)
    {
        // Host rows share the fixed SystemProfileId, the package id "peldedex" and the display
        // name "Peldedex".
        return BeginCoreAsync(
            PeldedexActivityItem.SystemProfileId,
            "peldedex",
            "Peldedex",
            operation,
            origin,
            title,
            message,
            cancellationToken);
    }

    /// <summary>
    /// The clamp keeps progress from going backwards or reaching 100 while running: with the row at
    /// 40, 30 saves 40 and 120 saves 99. Math.Clamp throws when its minimum exceeds 99, so this
    /// must only be called on rows below 100, not on completed ones. Null details keep the previous
    /// details.
    /// </summary>
    public Task<PeldedexActivityItem> ReportProgressAsync(PeldedexActivityItem activity, string message, int percent, string? details = null) =>
        SaveAsync(activity with
        {
            Message = message,
            ProgressPercent = Math.Clamp(percent, activity.ProgressPercent, 99),
            Details = details ?? activity.Details,
            UpdatedAtUtc = _time.GetUtcNow(),
        });

    /// <summary>
    /// Gives no way to pass details, so the row's existing details are kept.
    /// </summary>
    public Task<PeldedexActivityItem> ReportUpdateProgressAsync(PeldedexActivityItem activity, string message, int percent) =>
        ReportProgressAsync(activity, message, percent);

    public Task<PeldedexActivityItem> ReportInstallProgressAsync(PeldedexActivityItem activity, string message, int percent, string? details = null) =>
        ReportProgressAsync(activity, message, percent, details);

    public Task<PeldedexActivityItem> ReportSystemProgressAsync(PeldedexActivityItem activity, string message, int percent, string? details = null) =>
        ReportProgressAsync(activity, message, percent, details);

    /// <summary>Closes a row with the given outcome.</summary>
    public Task<PeldedexActivityItem> CompleteOperationAsync(
        PeldedexActivityItem activity,
        string message,
        PeldedexActivityStatus status = PeldedexActivityStatus.Completed,
        string? details = null)
    {
        // One reading of the clock is used for both times, so a closed row's update and completion
        // times are equal.
        var now = _time.GetUtcNow();
        return SaveAsync(activity with
        {
            Status = status,
            Message = message,
            Details = details ?? activity.Details,
            ProgressPercent = PeldedexActivityItem.MaximumProgressPercent,
            UpdatedAtUtc = now,
            CompletedAtUtc = now,
        });
    }

    /// <summary>Closes a row as failed, or as stopped when the work was cancelled.</summary>
    public Task<PeldedexActivityItem> CompleteExceptionAsync(PeldedexActivityItem activity, Exception exception, string? details = null) =>
        CompleteOperationAsync(
            activity,
            ExceptionMessage(activity, exception),
            exception is OperationCanceledException ? PeldedexActivityStatus.Stopped : PeldedexActivityStatus.Failed,
            details);

    public Task<PeldedexActivityItem> CompleteBackupAsync(PeldedexActivityItem activity, CreateServerBackupResult result)
    {
        // Checked before the message reads result.Backup.
        ArgumentNullException.ThrowIfNull(result);
        // Backups pass null for the safety-backup flag rather than false.
        return SaveCountsAsync(
            activity,
            $"Backed up {activity.DisplayName} ({result.Backup.FileCount} files).",
            result.Backup.FileCount,
            result.Backup.SizeBytes,
            null);
    }

    public Task<PeldedexActivityItem> CompleteRestoreAsync(PeldedexActivityItem activity, RestoreServerBackupResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // The flag is true only when the restore reports a non-empty safety backup id.
        return SaveCountsAsync(
            activity,
            $"Restored {activity.DisplayName} from backup {result.BackupId} ({result.FilesRestored} files).",
            result.FilesRestored,
            result.BytesRestored,
            !string.IsNullOrEmpty(result.SafetyBackupId));
    }

    /// <summary>Closes a world import, from a folder or an archive, with what it copied and the settings it applied.</summary>
    public Task<PeldedexActivityItem> CompleteImportAsync(
        PeldedexActivityItem activity,
        int activeWorldCount,
        int filesCopied,
        long bytesCopied,
        bool safetyBackupCreated,
        string? selectedWorldName,
        WorldImportSettingsApplyResult? settingsUpdate)
    {
        // With 2 worlds, 15 files, "Alpha" selected and 3 settings applied, this reads "Imported 2
        // world(s) into X (15 files). The active world is Alpha. 3 world setting(s) were applied."
        // A null settingsUpdate, or any other status, adds nothing.
        var message = $"Imported {activeWorldCount} world(s) into {activity.DisplayName} ({filesCopied} files)."
            + (string.IsNullOrWhiteSpace(selectedWorldName) ? string.Empty : $" The active world is {selectedWorldName}.")
            + settingsUpdate?.Status switch
            {
                WorldImportSettingsApplyStatus.Applied => $" {settingsUpdate.SelectedSettingCount} world setting(s) were applied.",
                WorldImportSettingsApplyStatus.Failed or WorldImportSettingsApplyStatus.RecoveryRequired => " The world settings were not applied.",
                _ => string.Empty,
            };
        return SaveCountsAsync(activity, message, filesCopied, bytesCopied, safetyBackupCreated);
    }

    public Task<PeldedexActivityItem> CompleteExportAsync(PeldedexActivityItem activity, ExportWorldsResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // As with backups, the safety-backup flag is null.
        return SaveCountsAsync(
            activity,
            $"Exported the worlds of {activity.DisplayName} ({result.Export.FileCount} files).",
            result.Export.FileCount,
            result.Export.SizeBytes,
            null);
    }

    /// <summary>The public text of a failure: a cancellation reads as stopped, anything else names the operation, with the
    /// exception's message only where the activity store takes it (no path, URL or control character, 512 at most).</summary>
    public static string ExceptionMessage(PeldedexActivityItem? activity, Exception exception)
    {
        var what = activity is null ? "The operation" : activity.Title;
        // The length, slash and control-character checks apply to this whole sentence. A title
        // "Backup" and a message naming C:\data gives just "Backup failed."
        var failed = what + " failed: " + exception.Message;
        // Cancellation is tested first, so any OperationCanceledException reads as stopped
        // whatever its message.
        return exception is OperationCanceledException
            ? what + " was stopped."
            : failed.Length > 512 || failed.IndexOfAny(['/', '\\']) >= 0 || failed.Any(char.IsControl) ? what + " failed." : failed;
    }

    /// <summary>One sentence on what an update changed, from the build ids and game versions before and after.</summary>
    public static string DescribeUpdateVersionOutcome(
        string? previousBuildId,
        string? installedBuildId,
        string? previousGameVersion,
        string? installedGameVersion)
    {
        // A blank previous build id never counts as up to date; the match is ordinal and exact.
        if (!string.IsNullOrWhiteSpace(previousBuildId) &&
            string.Equals(previousBuildId, installedBuildId, StringComparison.Ordinal))
        {
            return "Already up to date (build " + installedBuildId + ").";
        }

        // Game versions are preferred over build ids. Nothing before and version "1.2" after gives
        // "Updated to 1.2."; previous "0.9" with nothing after gives "Updated from 0.9 to the
        // latest build."
        var from = previousGameVersion ?? previousBuildId;
        var to = installedGameVersion ?? installedBuildId;
        return from is null
            ? to is null ? "Updated." : "Updated to " + to + "."
            : "Updated from " + from + " to " + (to ?? "the latest build") + ".";
    }

    /// <summary>
    /// Always closes the row as Completed at 100 percent and leaves its details unchanged; callers
    /// with a failure use CompleteExceptionAsync instead.
    /// </summary>
    private Task<PeldedexActivityItem> SaveCountsAsync(PeldedexActivityItem activity, string message, int files, long bytes, bool? safetyBackup)
    {
        var now = _time.GetUtcNow();
        return SaveAsync(activity with
        {
            Status = PeldedexActivityStatus.Completed,
            Message = message,
            ProgressPercent = 100,
            FileCount = files,
            ByteCount = bytes,
            SafetyBackupCreated = safetyBackup,
            UpdatedAtUtc = now,
            CompletedAtUtc = now,
        });
    }

    private Task<PeldedexActivityItem> BeginCoreAsync(
        Guid profileId,
        string packageId,
        string displayName,
        PeldedexActivityOperation operation,
        PeldedexActivityOrigin origin,
        string title,
        string message,
        CancellationToken cancellationToken)
    {
        // Each begin gets a fresh activity id, and its start and update times are equal.
        var now = _time.GetUtcNow();
        // Only this first save passes the caller's token, so a cancellation before the Running row
        // is stored can keep the row from being written at all.
        return SaveAsync(new PeldedexActivityItem
        {
            ActivityId = Guid.NewGuid(),
            ProfileId = profileId,
            PackageId = packageId,
            DisplayName = displayName,
            Operation = operation,
            Origin = origin,
            Status = PeldedexActivityStatus.Running,
            Title = title,
            Message = message,
            StartedAtUtc = now,
            UpdatedAtUtc = now,
        }, cancellationToken);
    }

    // Completions are saved without the caller's token, so a cancelled caller still closes its row.
    private async Task<PeldedexActivityItem> SaveAsync(PeldedexActivityItem activity, CancellationToken cancellationToken = default)
    {
        // If the store throws, the exception reaches the caller and the new copy is not returned,
        // so the caller still holds the previous one.
        await _store.SaveAsync(activity, cancellationToken).ConfigureAwait(false);
        return activity;
    }

    private static string TitleOf(PeldedexActivityOperation operation)
    {
        // Splits the enum name at capitals: "ServerUpdate" gives "Server update".
        var name = operation.ToString();
        var text = new System.Text.StringBuilder(name.Length + 4);
        foreach (var character in name)
        {
            // Each capital after the first becomes a space and a lowercase letter, so a run of
            // capitals is split letter by letter: "ABTest" gives "A b test".
            if (char.IsUpper(character) && text.Length > 0)
            {
                text.Append(' ').Append(char.ToLowerInvariant(character));
            }
            else
            {
                // The first character keeps its case, as do all lowercase letters and digits.
                text.Append(character);
            }
        }

        return text.ToString();
    }
}
