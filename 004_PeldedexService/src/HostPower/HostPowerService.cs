/*
 * Combines the host sleep scheduler, the Windows power-plan and sleep-diagnostics readers, a
 * sleep-timeout writer and an optional empty-server sleep monitor behind one coordinator. Each
 * change is first handed to its collaborator, and then a full HostPowerStatus is rebuilt by
 * reading the schedule, power plan, diagnostics and override again. The ProgressedChange
 * descriptors hold the step labels, and the methods report step numbers against those lists
 * through an optional IOperationSteps. When no monitor is supplied, its status is null and calls
 * to it are skipped, except in SleepNowAsync, which throws.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Ipc;
using Peldedex.Core.Power;
using Peldedex.Core.Runtime;
using Peldedex.Service.Activity;
using Peldedex.Service.RemotePortal;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.HostPower;

/// <summary>
/// Brings the host's sleep schedule, Windows power settings and the
/// empty-server sleep timer together into one status.
/// </summary>
internal sealed class HostPowerCoordinator(
    HostSleepScheduler scheduler,
    IWindowsPowerPlanReader powerPlanReader,
    IWindowsSleepDiagnosticsReader sleepDiagnosticsReader,
    IWindowsSleepTimeoutWriter sleepTimeoutWriter,
    EmptySleepMonitor emptySleep = null,
    WakeRelayCoordinator wakeRelay = null)
{
    /// <summary>
    /// SetOverrideAsync itself reports only steps 5 to 7, using indexes 4 to 6, so reordering or
    /// removing entries changes the labels it shows; the earlier steps belong to the scheduler
    /// call, which receives the same steps object.
    /// </summary>
    internal static readonly ProgressedChange OverrideChange = new(
        "Changing Schedule Override",
        ["Wait for schedule access","Read schedule","Turn off All Day if on",
         "Save schedule override","Read power plan","Check sleep support",
         "Wait for override status"],
        Topic: "schedule-override", ActivityKind: PeldedexActivityOperation.ScheduleOverride,
        ActivityTitle: "Schedule Override", CompletedMessage: "");
    internal WakeRelayCoordinator WakeRelay => wakeRelay;

    /// <summary>
    /// SetScheduleAsync reports only the last entry itself, as step number Steps.Count (7) with
    /// Steps[6]; seven entries are required or that index fails.
    /// </summary>
    internal static readonly ProgressedChange ScheduleChange = new(
        "Saving host schedule",
        ["Wait for schedule access","Read schedule","Check wake timer if used",
         "Set/clear timer if needed","Save schedule","Restore timer if needed",
         "Wait for host status"],
        Topic: "host-schedule", ActivityKind: PeldedexActivityOperation.HostPower,
        ActivityTitle: "Host schedule", CompletedMessage: "");

    /// <summary>
    /// Reported as steps 1 and 2 by SetWindowsSleepTimeoutAsync, around the write.
    /// </summary>
    internal static readonly ProgressedChange SleepTimeoutChange = new(
        "Changing Windows sleep", ["Apply sleep timeout", "Wait for host status"],
        Topic: "windows-sleep-timeout", ActivityKind: PeldedexActivityOperation.HostPower,
        ActivityTitle: "Windows sleep timeout",
        CompletedMessage: "The plugged-in Windows sleep timeout was updated.");

    public async Task<HostPowerStatus> SetEmptySleepAsync(
        bool enabled, int delayMinutes, CancellationToken cancellationToken = default)
    {
        // The setting is stored through the scheduler before the monitor is told, so a failed save
        // leaves the running timer unchanged.
        await scheduler.SetEmptySleepAsync(enabled, delayMinutes, cancellationToken)
            .ConfigureAwait(false);
        // With no monitor the setting is still saved, but no timer reacts to it.
        emptySleep?.SettingsChanged(enabled, delayMinutes);
        return await GetStatusAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws InvalidOperationException before any status is read when no monitor was supplied.
    /// </summary>
    public Task<HostPowerStatus> SleepNowAsync(CancellationToken cancellationToken = default)
    {
        (emptySleep ?? throw new InvalidOperationException(
            "Sleep when nobody is playing is not available.")).SleepNow();
        return GetStatusAsync(cancellationToken);
    }

    public Task<HostPowerStatus> StayAwakeOnceAsync(CancellationToken cancellationToken = default)
    {
        // Without a monitor this only returns the current status.
        emptySleep?.StayAwake();
        return GetStatusAsync(cancellationToken);
    }

    /// <summary>
    /// The responseFlushed task is forwarded unchanged to the scheduler.
    /// </summary>
    public Task<RunMissedHostScheduleResult> RunMissedScheduleAsync(
        RunMissedHostSchedulePayload payload, CancellationToken token,
        Task responseFlushed = null) =>
        scheduler.RunMissedScheduleAsync(payload, token, responseFlushed);

    /// <summary>One complete, current picture of the host's sleep settings.</summary>
    public async Task<HostPowerStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        // The four reads run one after another with the same token; cancellation or failure in any
        // of them fails the whole status.
        HostSleepScheduleStatus schedule = await scheduler.GetStatusAsync(cancellationToken)
            .ConfigureAwait(false);
        WindowsPowerPlanStatus powerPlan = await powerPlanReader.ReadAsync(cancellationToken)
            .ConfigureAwait(false);
        WindowsSleepDiagnostics diagnostics = await sleepDiagnosticsReader.ReadAsync(
            cancellationToken).ConfigureAwait(false);
        ScheduleOverrideState scheduleOverride = await scheduler.GetOverrideAsync(cancellationToken)
            .ConfigureAwait(false);
        return new HostPowerStatus(schedule, scheduleOverride, powerPlan,
            diagnostics.Capability, diagnostics.WakeTimers,
            emptySleep?.Status);
    }

    /// <summary>
    /// Delegates with no duration.
    /// </summary>
    public Task<HostPowerStatus> SetOverrideAsync(
        bool enabled, string reason, CancellationToken cancellationToken = default) =>
        SetOverrideAsync(enabled, reason, null, cancellationToken);

    /// <summary>
    /// Delegates with allNight set to false.
    /// </summary>
    public Task<HostPowerStatus> SetOverrideAsync(
        bool enabled, string reason, int? durationHours,
        CancellationToken cancellationToken = default) =>
        SetOverrideAsync(enabled, reason, durationHours, false, cancellationToken);

    public async Task<HostPowerStatus> SetOverrideAsync(
        bool enabled, string reason, int? durationHours, bool allNight,
        CancellationToken cancellationToken = default, IOperationSteps steps = null)
    {
        // The steps object goes to the scheduler so it can report the earlier steps of
        // OverrideChange.
        HostSleepScheduleStatus schedule =
            await scheduler.SetOverrideAsync(enabled, reason, durationHours, allNight,
                cancellationToken, steps).ConfigureAwait(false);
        // Step numbers are 1-based and indexes 0-based: step 5 uses Steps[4], "Read power plan".
        steps?.Report(5, OverrideChange.Steps[4]);

        WindowsPowerPlanStatus powerPlan = await powerPlanReader.ReadAsync(cancellationToken)
            .ConfigureAwait(false);
        steps?.Report(6, OverrideChange.Steps[5]);
        WindowsSleepDiagnostics diagnostics = await sleepDiagnosticsReader.ReadAsync(
            cancellationToken).ConfigureAwait(false);
        steps?.Report(7, OverrideChange.Steps[6]);
        // Read after the override was saved, so the returned state includes it.
        ScheduleOverrideState scheduleOverride = await scheduler.GetOverrideAsync(cancellationToken)
            .ConfigureAwait(false);
        return new HostPowerStatus(schedule, scheduleOverride, powerPlan,
            diagnostics.Capability, diagnostics.WakeTimers,
            emptySleep?.Status);
    }

    public async Task<HostPowerStatus> SetWindowsSleepTimeoutAsync(
        SetWindowsSleepTimeoutPayload payload,
        CancellationToken cancellationToken = default, IOperationSteps steps = null)
    {
        steps?.Report(1, SleepTimeoutChange.Steps[0]);
        await sleepTimeoutWriter.ApplyAsync(payload, cancellationToken).ConfigureAwait(false);
        steps?.Report(2, SleepTimeoutChange.Steps[1]);
        return await GetStatusAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<HostPowerStatus> SetScheduleAsync(
        SetHostSchedulePayload payload,
        CancellationToken cancellationToken = default, IOperationSteps steps = null)
    {
        // The configuration is saved first; if it fails, the empty-sleep timer is not touched.
        await scheduler.SetConfigurationAsync(payload, cancellationToken, steps)
            .ConfigureAwait(false);

        // An All Day schedule turns the empty-sleep timer off.
        if (payload.AllDay) emptySleep?.SettingsChanged(false, scheduler.EmptySleepDelayMinutes);
        // Steps.Count is 7, so this reports step 7 with Steps[6], "Wait for host status", just
        // before the status is read.
        steps?.Report(ScheduleChange.Steps.Count, ScheduleChange.Steps[6]);
        return await GetStatusAsync(cancellationToken).ConfigureAwait(false);
    }
}
