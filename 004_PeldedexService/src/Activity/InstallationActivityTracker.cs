using System.Globalization;
using System.Runtime.CompilerServices;
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Activity;

/// <summary>
/// <para>
/// Shows a server-package installation from the worker queue as one row in the service's
/// activity list. The row is recorded when the job is handed over. It is refreshed whenever the
/// per-package status changes, and it is completed from the status the job ends in.
/// </para>
/// <para>
/// When a stop action is supplied and a <see cref="ActivityStopRegistry"/> is available,
/// <see cref="BeginAsync"/> registers that action. The registry then asks
/// <see cref="StopBlockedReason"/> whether Stop may be offered at that moment.
/// </para>
/// <para>
/// <see cref="BeginAsync"/> records the activity and returns its snapshot. The follow loop
/// then runs in the background and polls only while the job is unfinished.
/// </para>
/// </summary>
internal sealed class InstallationActivityTracker
{
    private readonly PeldedexActivityRecorder activity;
    private readonly GamePackageInstallationStatusStore installationStore;
    private readonly ILogger<InstallationActivityTracker> logger;
    private readonly ActivityStopRegistry stops;

    /// <summary>Why Stop is not offered when there is nothing resumable to stop.</summary>
    internal const string HttpsZipNotStoppable =
        "The official ZIP download can't be stopped partway; it finishes or fails on its own.";

    /// <summary>Why Stop is not offered once the install is being completed.</summary>
    internal const string FinalizingNotStoppable =
        "SteamCMD has finished and Peldedex is completing the install, which can't be stopped. It finishes shortly.";

    public InstallationActivityTracker(
        PeldedexActivityRecorder recorder,
        GamePackageInstallationStatusStore installationStore,
        ILogger<InstallationActivityTracker> logger,
        ActivityStopRegistry stops = null)
    {
        activity = recorder;
        this.installationStore = installationStore;
        this.logger = logger;
        this.stops = stops;
    }

    /// <summary>
    /// Why Stop isn't offered for the install described by <paramref name="status"/> (null when it
    /// is safe to offer): nothing resumable to stop instead, or finalizing already began.
    /// </summary>
    internal static string StopBlockedReason(GamePackageInstallationStatus status, bool resumable)
    {
        // Without a resumable path Stop is refused in every phase, so the phase check below never
        // applies.
        if (!resumable)
        {
            return HttpsZipNotStoppable;
        }

        // A null status yields null, so Stop is offered before the worker has written any phase.
        return status?.Phase is GamePackageInstallationPhase.Completed
                             or GamePackageInstallationPhase.Finalizing
            ? FinalizingNotStoppable
            : null;
    }

    /// <summary>Overridable so a test can move between polls without waiting seconds.</summary>
    internal TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Records the install as one activity and keeps it in step with the worker until the job ends.
    /// Returns null when the first snapshot could not be written; the install itself still runs.
    /// </summary>
    internal async Task<PeldedexActivityItem> BeginAsync(
        ServerProfile profile,
        GamePackageInstallationStatus queued,
        Task job,
        InstallationActivityContext context,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task> stop = null,
        bool resumable = true)
    {
        PeldedexActivityItem item;
        try
        {
            item = await activity.BeginAsync(
                profile,
                PeldedexActivityOperation.PackageInstall,
                cancellationToken,
                context?.Origin ?? PeldedexActivityOrigin.Server,
                message: StageMessage(queued)).ConfigureAwait(false);

            // Details are attached by a second report carrying the same message and starting
            // progress, so the first snapshot already shows them.
            if (!string.IsNullOrWhiteSpace(context?.Details))
            {
                item = await activity.ReportInstallProgressAsync(
                        item, item.Message, ProgressFor(queued), context.Details)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(
                ex,
                "Could not record the installation activity for profile {ProfileId}",
                profile.Id);
            return null;
        }

        // Shared between the follow loop, which writes it, and the registry's blocked-reason
        // callback, which may read it from another thread. Volatile access lets the callback see
        // the latest phase the loop stored.
        var latest = new StrongBox<GamePackageInstallationStatus>(queued);
        // A registration is made only when both a stop action and a registry exist; otherwise the
        // using below disposes nothing.
        IDisposable registration = stop is null || stops is null
            ? null
            : stops.Register(
                item.ActivityId, stop, () => StopBlockedReason(Volatile.Read(ref latest.Value), resumable));
        // Not awaited: FollowAsync catches every exception itself and disposes the stop
        // registration when it ends, so Stop is offered only while the job is being followed.
        _ = FollowAsync(item, profile, queued, job, latest, registration);
        return item;
    }

    private async Task FollowAsync(
        PeldedexActivityItem activity,
        ServerProfile profile,
        GamePackageInstallationStatus last,
        Task job,
        StrongBox<GamePackageInstallationStatus> latest = null,
        IDisposable registration = null)
    {
        using (registration)
        {
            try
            {
                while (!job.IsCompleted)
                {
                    // Wakes as soon as the job ends instead of waiting out the interval. WhenAny
                    // does not throw when the job faults; the fault is read later through
                    // job.IsFaulted.
                    await Task.WhenAny(job, Task.Delay(PollInterval)).ConfigureAwait(false);
                    // The job may have finished during the delay. The loop then skips the per-poll
                    // refresh and goes straight to the single final read below.
                    if (job.IsCompleted)
                    {
                        break;
                    }

                    GamePackageInstallationStatus current = await installationStore
                        .GetAsync(profile.Id)
                        .ConfigureAwait(false);
                    // A missing status, or one whose message, percent and phase all match the last
                    // reported one, writes nothing. The activity is touched only on a visible
                    // change.
                    if (current is null
                        || (current.Message == last.Message
                            && current.ProgressPercent == last.ProgressPercent
                            && current.Phase == last.Phase))
                    {
                        continue;
                    }

                    // Advanced only on a change, so the next comparison is against what the
                    // activity last showed.
                    last = current;
                    if (latest is not null)
                    {
                        Volatile.Write(ref latest.Value, current);
                    }

                    // Each report returns the item to use next; completion below relies on this
                    // latest one.
                    activity = await this.activity.ReportInstallProgressAsync(
                        activity, StageMessage(current), ProgressFor(current)).ConfigureAwait(false);
                }

                // Read once after the job ends, so the outcome reflects the worker's last write
                // and not the last poll.
                GamePackageInstallationStatus final = await installationStore
                    .GetAsync(profile.Id)
                    .ConfigureAwait(false);

                // A deliberate Stop is reported as stopped rather than failed, naming who asked.
                string stopped = stops?.WasStopRequested(activity.ActivityId) == true
                                 && final?.State == GamePackageInstallationState.Failed
                                 && final.Phase == GamePackageInstallationPhase.Paused
                    ? StoppedMessage(profile, ActivityStopRegistry.DescribeRequester(
                        stops.StopRequestedBy(activity.ActivityId)))
                    : null;

                (string message, PeldedexActivityStatus status) = stopped is null
                    ? Describe(profile, final, job)
                    : (stopped, PeldedexActivityStatus.Stopped);

                await this.activity.CompleteOperationAsync(
                        activity, message, status, DescribeDetails(activity.Details, final, status))
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogWarning(
                    ex,
                    "Could not complete the installation activity for profile {ProfileId}",
                    profile.Id);
            }
        }
    }

    /// <summary>
    /// The final message for an install that was stopped on request.
    /// </summary>
    internal static string StoppedMessage(ServerProfile profile, string stoppedBy)
    {
        string display = string.IsNullOrWhiteSpace(profile.DisplayName)
            ? profile.Package.DisplayName
            : profile.DisplayName;
        // An empty requester adds nothing, so the sentence ends right after "at your request".
        return $"Stopped {display}'s server-package installation at your request"
               + $"{(stoppedBy.Length == 0 ? string.Empty : " " + stoppedBy)}. "
               + "SteamCMD was ended and kept what it downloaded; choose Resume Install on the tile to continue.";
    }

    /// <summary>Pure so the idle-yet-completed races can be tested without a live phase change.</summary>
    internal static (string Message, PeldedexActivityStatus Status) Describe(
        ServerProfile profile,
        GamePackageInstallationStatus final,
        Task job)
    {
        string name = string.IsNullOrWhiteSpace(profile.DisplayName)
            ? profile.Package.DisplayName
            : profile.DisplayName;

        switch (final?.State)
        {
            case GamePackageInstallationState.Installed:
                return ("Installed " + name + "'s server package.",
                    PeldedexActivityStatus.Succeeded);

            // Must come before the plain Failed case. A Paused end without a Stop request
            // is shown as a pause with status Succeeded, because Resume can continue it.
            case GamePackageInstallationState.Failed when final.Phase == GamePackageInstallationPhase.Paused:
                return ("Paused " + name + "'s server-package installation. Resume continues where it stopped.",
                    PeldedexActivityStatus.Succeeded);

            case GamePackageInstallationState.Failed:
                return (Text(final.Message) ?? name + "'s server-package installation failed.",
                    PeldedexActivityStatus.Failed);
        }

        // No final state: a faulted job counts as Failed. A job that completed or was cancelled
        // counts as Unavailable, since nothing says how it ended.
        return job.IsFaulted
            ? (name + "'s server-package installation stopped unexpectedly.", PeldedexActivityStatus.Failed)
            : (name + "'s server-package installation ended without a final status.", PeldedexActivityStatus.Unavailable);
    }

    /// <summary>
    /// One newline-separated block carrying the facts the worker records for the install —
    /// Steam build, package version, installed/required bytes, drive headroom, how long the
    /// download took, and the fastest download rate seen — followed by a next-step hint that
    /// matches the final status.
    /// </summary>
    internal static string DescribeDetails(
        string context, GamePackageInstallationStatus final, PeldedexActivityStatus status)
    {
        var lines = new List<string> { string.IsNullOrWhiteSpace(context) ? null : context.Trim() };

        if (final is not null)
        {
            if (!string.IsNullOrWhiteSpace(final.SteamBuildId))
            {
                lines.Add("Steam build: " + ActivityDetailText.Label(final.SteamBuildId, "unknown"));
            }

            if (!string.IsNullOrWhiteSpace(final.InstalledPackageVersion))
            {
                lines.Add("Peldedex game package: version " + ActivityDetailText.Label(final.InstalledPackageVersion, "unknown"));
            }

            if (final.InstalledSizeBytes is { } installed)
            {
                lines.Add("Installed size: " + ActivityDetailText.Bytes(installed));
            }

            if (final.AvailableDiskBytesAtPreflight is { } free)
            {
                lines.Add("Free disk space before the install: " + ActivityDetailText.Bytes(free)
                    + (final.EstimatedRequiredDiskBytes is { } needed
                        ? " (about " + ActivityDetailText.Bytes(needed) + " needed)"
                        : string.Empty));
            }

            if (final.DownloadStartedAtUtc is { } started
                && final.CompletedAtUtc is { } finished
                && finished >= started)
            {
                lines.Add("Download and install took: " + ActivityDetailText.Duration(finished - started));
            }

            if (final.PeakEthernetReceiveMegabitsPerSecond is { } peak
                && double.IsFinite(peak) && peak > 0d)
            {
                lines.Add("Fastest download speed seen: "
                    + peak.ToString("0.#", CultureInfo.InvariantCulture) + " Mbit per second");
            }
        }

        // The Paused arm must precede the plain Succeeded arm, or a pause would be told
        // the server is ready.
        lines.Add(status switch
        {
            PeldedexActivityStatus.Succeeded when final?.Phase == GamePackageInstallationPhase.Paused
                => "SteamCMD kept what it downloaded. Choose Resume Install on the server's tile to continue.",
            PeldedexActivityStatus.Succeeded => "The server is ready to start from its tile.",
            PeldedexActivityStatus.Stopped
                => "SteamCMD kept what it downloaded. Choose Resume Install on the server's tile to continue.",
            _
                => "What to do next: check that the drive has free space and this PC is online, then choose Retry Install on the server's tile. If it fails again, download diagnostics from the Diagnostics tile.",
        });
        return ActivityDetailText.Lines(lines);
    }

    /// <summary>Shared by the first snapshot and every later refresh so both read the same.</summary>
    internal static string StageMessage(GamePackageInstallationStatus status)
        => Text(status.Message) ?? "Installing the server package.";

    /// <summary>
    /// The status's rounded percentage when it has a finite one; otherwise 5 % while no phase has
    /// started and 15 % once one has.
    /// </summary>
    internal static int ProgressFor(GamePackageInstallationStatus status)
    {
        double? percent = status.ProgressPercent;
        if (percent is not double value || !double.IsFinite(value))
        {
            // Without a usable percent, 5 marks a job still queued and 15 one whose phase has
            // begun, so the bar still moves.
            return status.Phase == GamePackageInstallationPhase.Queued ? 5 : 15;
        }

        // Math.Round rounds halves to even by default: 42.5 gives 42, 43.5 gives 44.
        return (int)Math.Round(value);
    }

    private static string Text(string value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
