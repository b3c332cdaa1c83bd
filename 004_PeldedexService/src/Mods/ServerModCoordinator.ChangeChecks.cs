/*
 * Settles, explains and records mod-set changes for one server profile, and blocks server starts
 * when mod state is left over or has drifted. CheckUncheckedAsync compares the server's status
 * with the change history to mark a pending change Applied or Failed. It then clears the set's
 * unchecked marker under the profile gate. For failures it calls Explain, which on Fabric servers
 * reads the tails of latest.log and recent crash reports. FinishAsync stores the set and record
 * and completes the activity entry, using ActivityMessage and DescribeModChange for the text.
 * DownloadMissingAsync fills the content store before deployment, while AdmitStartAsync and Create
 * build the per-profile ModContext and refuse unsafe starts.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Mods;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using Peldedex.Service.Activity;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Mods;

internal sealed partial class ServerModCoordinator : PeriodicWorker
{
    // Settles a change that was applied before Peldedex could tell whether the server came up with it.
    private async Task CheckUncheckedAsync(ModContext context, ModSetDocument set, string changeId, CancellationToken cancellationToken)
    {
        var profileId = context.Profile.Id;
        // Status and history are read outside the gate, so the decision below is recheckd against
        // the stored set before anything is written.
        var status = await _lifecycle.GetStatusAsync(profileId, cancellationToken).ConfigureAwait(false);
        var history = await context.Store.ReadHistoryAsync(cancellationToken).ConfigureAwait(false);
        // The record can be missing from history; the set is still cleared, only the record update
        // is skipped.
        var record = history.Records.FirstOrDefault(item => item.Id == changeId);
        ModChangeOutcome outcome;
        string detail;
        // Running with a process and no detected crash recovery is the only state that can confirm
        // the change.
        if (status.State == ServerState.Running && status.ProcessId != null
            && status.CrashRecoveryDetectedAtUtc is null)
        {
            // Running after the change: it counts once the server reports Game Ready.
            var telemetry = await _lifecycle.GetTelemetryAsync(profileId, cancellationToken).ConfigureAwait(false);
            // Returning leaves UncheckedChangeId set, so a later pass checks again once readiness
            // is reported.
            if (telemetry.Readiness != ServerReadinessState.Ready) return; // not ready yet
            outcome = ModChangeOutcome.Applied;
            detail = "Checked on a later start: the server reached Game Ready with these mods.";
        }
        else if (status.CrashRecoveryDetectedAtUtc is not null || status.State == ServerState.Error
                 && status.DesiredState == DesiredServerState.Running)
        {
            // Reached when crash recovery was detected, or, because && binds before ||, when the
            // state is Error while the desired state is Running.
            outcome = ModChangeOutcome.Failed;
            // Log files are searched from the process start, then the record's completion, then
            // its start, whichever is known first.
            var why = record != null
                ? Explain(context, record.Changes, set.Mods,
                    status.ProcessStartedAtUtc ?? record.CompletedAtUtc ?? record.StartedAtUtc).Detail
                : string.Empty;
            // The reason from Explain begins with a space, so it joins the first sentence
            // directly.
            detail = $"The next start with these mods failed.{why} Peldedex did not roll back on its own: roll back under Restore points to put the earlier mods back.";
        }
        else
        {
            // No outcome is written here, so the marker stays for the next start to settle.
            return; // stopped or never started: the next start is the check
        }
        await WithGateAsync(profileId, async () =>
        {
            // The set is re-read inside the gate; writes use CancellationToken.None so the set and
            // record are not left half updated.
            var current = await context.Store.ReadSetAsync(CancellationToken.None).ConfigureAwait(false);
            // A newer change replaced the marker, so this check's outcome no longer applies.
            if (current.UncheckedChangeId != changeId) return; // another change took over
            await context.Store.WriteSetAsync(current with { UncheckedChangeId = null }, CancellationToken.None).ConfigureAwait(false);
            if (record != null)
                await context.Store.SaveRecordAsync(record with { Outcome = outcome, Detail = detail }, CancellationToken.None).ConfigureAwait(false);
            _lastMessage[profileId] = detail;
        }, cancellationToken).ConfigureAwait(false);
    }

    // Names the mod most likely behind a failed start after the change, and logs where the server's log and crash report are.
    // Fabric is the only loader whose log Peldedex can read for this; other loaders fall back to listing what changed. Returns the short reason and the full note for the detail page.
    private (string Why, string Detail) Explain(ModContext context, IReadOnlyList<ModChange> changes,
        IReadOnlyList<ModSetEntry> mods, DateTimeOffset since)
    {
        // Only added, updated or enabled mods can bring in new code, so removals, disables and
        // moves are left out. For example, Add A, Update A and Remove B give ["A"].
        var changed = changes
            .Where(change => change.Kind is ModChangeKind.Add or ModChangeKind.Update or ModChangeKind.Enable)
            .Select(change => change.Title)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        var reading = new System.Text.StringBuilder();
        ModStartFailureClue? failure = null;
        string? log = null;
        string? report = null;
        if (IsFabric(context))
        {
            var folder = context.Deployment.Folder;
            // Trimming first matters: GetDirectoryName of "…/server/mods/" would return
            // "…/server/mods", while the trimmed form gives "…/server", where logs and
            // crash-reports sit.
            var portableRoot = folder is null ? null : Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(folder));
            if (portableRoot is not null) try
            {
                // Five seconds of slack keeps files written just before the recorded time, while
                // older files from earlier runs are ignored.
                var earliest = since.UtcDateTime.AddSeconds(-5);
                var latest = new FileInfo(Path.Combine(portableRoot, "logs", "latest.log"));
                string? tail = null;
                if (latest.Exists && latest.LastWriteTimeUtc >= earliest)
                {
                    log = latest.FullName;
                    // Only the last 512 KiB of the log is read; a stale log leaves tail null.
                    tail = ReadTail(latest.FullName, 512 * 1024);
                }

                var crashTails = new List<string>();
                var crashes = new DirectoryInfo(Path.Combine(portableRoot, "crash-reports"));
                if (crashes.Exists)
                    foreach (var file in crashes.EnumerateFiles("*.txt")
                        .Where(file => file.LastWriteTimeUtc >= earliest)
                        .OrderByDescending(file => file.LastWriteTimeUtc)
                        .Take(2))
                    {
                        // At most the two newest reports are read; because they are ordered newest
                        // first, ??= keeps the newest path in report.
                        crashTails.Add(ReadTail(file.FullName, 256 * 1024));
                        report ??= file.FullName;
                    }

                // A null tail or an empty crash list is passed through as is.
                failure = FabricStartFailureReader.Read(tail, crashTails, mods);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors are swallowed; the note then falls back to listing
                // the changed mods.
                _logger.LogWarning(exception, "Could not read the server log after a failed mod change for profile {ProfileId}", context.Profile.Id);
            }
        }
        // A clue from the log wins; otherwise the count of changed mods picks the text, and with
        // no changed mods nothing is added.
        if (failure != null) reading.Append(' ').Append(string.Join(" ", failure.Reasons));
        else if (changed.Length > 1) reading.Append($" Nothing in the server's output names one mod. {changed.Length} mods changed at once: add them one at a time to find the one that fails.");
        else if (changed.Length == 1) reading.Append($" {changed[0]} was the only mod that changed.");
        // The short reason is taken before the paths are added, so only Detail carries the file
        // locations.
        var why = reading.ToString();
        if (report != null || log != null)
        {
            _logger.LogWarning("Mod change start failure for profile {ProfileId}: crash report {CrashReport}, full log {FullLog}",
                context.Profile.Id, report ?? "(none)", log ?? "(none)");
        }
        if (report != null) reading.Append($" Crash report: {Shown(report)}.");
        if (log != null) reading.Append($" Full log: {Shown(log)}.");
        return (why, reading.ToString());
    }

    /// <summary>
    /// The loader name must match "fabric" exactly, in ordinal case.
    /// </summary>
    private static bool IsFabric(ModContext context) => context.IsModrinth
        && context.Declaration.Deployment == GameAdapterModDeploymentKind.Folder
        && string.Equals(context.Declaration.Source.Loader, "fabric", StringComparison.Ordinal);

    private string Shown(string path)
    {
        var relative = Path.GetRelativePath(_paths.RootDirectory, path);
        // A path under the Peldedex root is shown relative, for example root C:\P and
        // C:\P\Data\latest.log give Data\latest.log; on another drive GetRelativePath returns a
        // rooted path, so the full path is kept.
        return relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)
            ? path : relative;
    }

    // The end of a long log. Read through a share that allows writing, because the server keeps writing while Peldedex reads.
    private static string ReadTail(string path, int maximumBytes)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // Files no larger than the limit are read whole.
        if (stream.Length > maximumBytes) stream.Seek(-maximumBytes, SeekOrigin.End);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    // Best effort: a failed restart is logged, not thrown.
    private async Task TryStartAsync(Guid profileId)
    {
        // CancellationToken.None lets the restart run even when the caller is stopping.
        try { await _lifecycle.StartAsync(profileId, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Could not restart profile {ProfileId} after a mod change failed early", profileId);
        }
    }

    private async Task FinishAsync(ModContext context, ModChangeRecord record, ModSetDocument? set,
        ModChangeOutcome outcome, string detail, PeldedexActivityItem activity,
        PeldedexActivityStatus status, string? activityMessage = null, string? why = null)
    {
        // A null set leaves the stored set as it is; the set is written before the record.
        if (set != null) await context.Store.WriteSetAsync(set, CancellationToken.None).ConfigureAwait(false);
        await context.Store.SaveRecordAsync(record with
        {
            Outcome = outcome,
            Detail = detail,
            CompletedAtUtc = _time.GetUtcNow()
        }, CancellationToken.None).ConfigureAwait(false);
        _lastMessage[context.Profile.Id] = detail;
        // activityMessage replaces detail for the feed summary only; the record keeps the full
        // detail.
        await _activity.CompleteOperationAsync(activity,
            ActivityMessage(activityMessage ?? detail), status,
            DescribeModChange(context.Profile.DisplayName, record, outcome,
                _time.GetUtcNow() - record.StartedAtUtc, why)).ConfigureAwait(false);
    }

    // A short form of the note for the activity feed: words holding folder paths are left out, and it stops at 500 characters.
    internal static string ActivityMessage(string text)
    {
        // A null separator splits on whitespace; any word with a slash or backslash is dropped.
        // For example, "Full log: Data/x/latest.log." becomes "Full log:".
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Where(word => !word.Contains('\\') && !word.Contains('/'));
        var message = string.Join(' ', words);
        // When every word held a path, a fixed message replaces the empty text.
        if (message.Length == 0) message = "The mod change finished. Open the server's Mods section for its history.";
        // 499 characters, trimmed, plus the ellipsis stay within 500.
        return message.Length <= 500 ? message : message[..499].TrimEnd() + "…";
    }

    internal static string DescribeModChange(string serverName, ModChangeRecord record,
        ModChangeOutcome outcome, TimeSpan took, string? why = null)
    {
        var lines = new List<string> { "Server: " + ActivityDetailText.Label(serverName, "the server") };
        // An empty change list still gets a line, worded differently for a rollback.
        if (record.Changes.Count == 0)
            lines.Add(record.IsRollback ? "Mods: put back as they were at the restore point" : "Mods: no mod changed");
        else
        {
            lines.Add(record.IsRollback ? "Rolled back to the restore point:" : "Mods in this change:");
            lines.AddRange(record.Changes.Select(change =>
            {
                var title = ActivityDetailText.Label(change.Title, "A mod");
                var from = ActivityDetailText.Label(change.FromVersion, "unknown");
                var to = ActivityDetailText.Label(change.ToVersion, "unknown");
                // Any kind not listed, such as a reorder, is described as a move in the load
                // order.
                return change.Kind switch
                {
                    ModChangeKind.Add => "• Added " + title + (change.ToVersion == null ? string.Empty : $" ({to})"),
                    ModChangeKind.Remove => "• Removed " + title,
                    ModChangeKind.Update => $"• Updated {title} from {from} to {to}",
                    ModChangeKind.Enable => "• Turned on " + title,
                    ModChangeKind.Disable => "• Turned off " + title,
                    _ => "• Moved " + title + " in the load order"
                };
            }));
        }
        // The default wording covers Failed and every other outcome not listed.
        lines.Add("Outcome: " + outcome switch
        {
            ModChangeOutcome.Applied => "applied; the server came up with the new mods",
            ModChangeOutcome.RolledBack => "the server did not come up with the new mods, so Peldedex put the previous mods and world back",
            ModChangeOutcome.NotChecked => "applied, but the server was stopped before Peldedex could confirm it came up with them",
            ModChangeOutcome.Interrupted => "interrupted before it finished",
            _ => "not applied; the server keeps its previous mods"
        });
        // A reason is shown only for outcomes that did not finish, and it is shortened with the
        // same path-dropping rule as the feed.
        if (!string.IsNullOrWhiteSpace(why) && outcome is not ModChangeOutcome.Applied and not ModChangeOutcome.NotChecked)
            lines.Add("Why it did not finish: " + ActivityMessage(why));
        lines.Add("Took: " + ActivityDetailText.Duration(took));
        lines.Add(outcome switch
        {
            ModChangeOutcome.Applied => "Every earlier mod set is kept as a restore point; roll back from the server's Mods section if players run into problems.",
            ModChangeOutcome.RolledBack => "What to do next: add the changed mods one at a time from the server's Mods section to find the one that fails.",
            ModChangeOutcome.NotChecked => "What to do next: start the server and watch it come up; roll back from its Mods section if it does not.",
            _ => "What to do next: open the server's Mods section, fix what the summary names, then apply again."
        });
        // ActivityDetailText.Lines joins the lines into the detail text shown with the activity
        // entry.
        return ActivityDetailText.Lines(lines);
    }

    private async Task<IReadOnlyList<ModSetEntry>> DownloadMissingAsync(ModContext context,
        IReadOnlyList<ModSetEntry> mods, Func<string, Task>? progress, CancellationToken cancellationToken)
    {
        // Work happens on a copy so the caller's list is untouched when a workshop entry is
        // replaced.
        var result = mods.ToArray();
        var changed = false;
        for (var index = 0; index < result.Length; index++)
        {
            var mod = result[index];
            // Disabled mods are not deployed, so their files are not fetched.
            if (!mod.Enabled) continue;
            switch (mod.Source)
            {
                case ModSourceKind.Modrinth:
                    // A Modrinth file is present when the store holds content with this hash and
                    // size; the entry itself never changes.
                    if (!await _content.VerifyAsync(mod.Sha512, mod.Size, cancellationToken).ConfigureAwait(false))
                    {
                        if (mod.DownloadUrl == null)
                            throw new InvalidDataException($"Peldedex no longer has {mod.Title} and does not know where to download it.");
                        if (progress != null)
                            await progress.Invoke("Downloading " + mod.Title + ".").ConfigureAwait(false);
                        var file = new ModrinthFile(mod.DownloadUrl, mod.FileName, mod.Sha512, mod.Size,
                            Primary: true);
                        await using var stream = await _api.OpenDownloadAsync(file, cancellationToken).ConfigureAwait(false);
                        // The store is given the expected hash and size along with the downloaded
                        // stream.
                        await _content.AddAsync(stream, mod.Sha512, mod.Size, cancellationToken).ConfigureAwait(false);
                    }
                    break;
                case ModSourceKind.SteamWorkshop:
                    // A pinned bundle whose files are all in the store needs nothing.
                    if (ModSetRules.IsSha512(mod.Sha512)
                        && await WorkshopBundle.IsCompleteAsync(_content, mod.Sha512, cancellationToken).ConfigureAwait(false))
                        break;
                    if (ModSetRules.IsSha512(mod.Sha512))
                    {
                        // A pinned workshop entry missing from the store cannot be fetched again: the Workshop only offers the newest version.
                        throw new InvalidDataException(
                            $"Peldedex no longer has the copy of {mod.Title} this list was pinned to, and the Workshop only offers its newest version. Update it to take the newest.");
                    }
                    if (progress != null)
                        await progress.Invoke("Downloading " + mod.Title + " with SteamCMD.").ConfigureAwait(false);
                    // An unpinned workshop entry is always fetched again and replaced by the
                    // downloaded result.
                    result[index] = await DownloadWorkshopItemAsync(context, mod, progress, cancellationToken).ConfigureAwait(false);
                    changed = true;
                    break;
            }
        }

        // The original list is returned when no workshop entry was replaced, since Modrinth
        // downloads leave entries as they were.
        return changed ? result : mods;
    }

    // Refuses a start while an interrupted mod change is left over and no change is running,
    // or when the mod files on disk no longer match the mod set.
    private async Task AdmitStartAsync(ResolvedGameAdapterRuntimeProfile resolved, CancellationToken cancellationToken)
    {
        var context = Create(resolved);
        // A stored intent with no change running for this profile means an earlier change stopped
        // partway.
        if (!_running.ContainsKey(context.Profile.Id) && await context.Store.ReadIntentAsync(cancellationToken).ConfigureAwait(false) is not null)
            throw new InvalidOperationException("A mod change was interrupted. Open Mods and choose Recover before starting this server.");
        var set = await context.Store.ReadSetAsync(cancellationToken).ConfigureAwait(false);
        var inspection = await context.Deployment.InspectAsync(set.Mods, cancellationToken).ConfigureAwait(false);
        // Unknown files block a start only when the deployment kind asks for that.
        if (context.Deployment.UnknownFilesBlockStart && inspection.UnknownFiles.Count != 0)
            throw new ModFolderUnknownFilesException(inspection.UnknownFiles);
        if (inspection.ChangedFiles.Count != 0 || inspection.MissingFiles.Count != 0)
        {
            // At most five names are listed, changed files before missing ones.
            throw new InvalidOperationException("Mod files changed or went missing (" +
                string.Join(", ", inspection.ChangedFiles.Concat(inspection.MissingFiles).Take(5)) +
                "). Open Mods and choose Repair.");
        }
    }

    private async Task<ModContext> ResolveAsync(Guid profileId, CancellationToken cancellationToken)
    {
        var resolved = await _resolveProfile(profileId, cancellationToken).ConfigureAwait(false);
        return Create(resolved);
    }

    private ModContext Create(ResolvedGameAdapterRuntimeProfile resolved)
    {
        // Throws for a package without a V2 manifest or without a mods section.
        var mods = resolved.CompiledPackageV2?.Manifest.Mods
            ?? throw new NotSupportedException("This server's game package does not support mods.");
        // "D" gives the hyphenated 36-character form of the id, for example
        // Data/Servers/<id>/Peldedex-Mods.
        // The templates are resolved under the Peldedex root, where the cache prune looks for them.
        var resolver = new ConfigPathResolver { coordinator = this, id = resolved.Profile.Id.ToString("D") };
        // Every store file for the profile lives under this resolved root.
        var root = resolver.Resolve("Data/Servers/{profile-id}/Peldedex-Mods");
        var deployment = ModDeployments.Create(mods, resolver.Resolve, root);
        var configPaths = mods.ConfigRelativePaths
            .Select(resolver.ToConfigPath)
            .ToArray();
        var store = new ModServerStore(root);
        // Only Modrinth-sourced packages get a planner; others get null.
        var planner = mods.Source.Provider == GameAdapterModSourceProviderKind.Modrinth
            ? new ModSetPlanner(_api, mods.Source.GameVersion, mods.Source.Loader, mods.FileExtension)
            : null;
        return new ModContext(resolved.Profile, mods, deployment, configPaths, store, planner);
    }
}
