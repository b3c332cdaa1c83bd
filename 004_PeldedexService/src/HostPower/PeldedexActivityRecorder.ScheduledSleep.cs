/*
 * Turns the step at which a scheduled sleep stopped into a fixed message, then completes the
 * activity as Failed with that message and any details.
 */
using Peldedex.Core.Activity;
using Peldedex.Service.HostPower;

namespace Peldedex.Service.Activity;

/// <summary>The scheduled host sleep's failure row: which step of the sleep transaction stopped it.</summary>
internal sealed partial class PeldedexActivityRecorder
{
    /// <summary>
    /// Any phase not listed here falls through to the generic failure text.
    /// </summary>
    public static string DescribeScheduledFailure(HostMaintenancePhase phase) => phase switch
    {
        HostMaintenancePhase.WakeTimer => "Scheduled sleep stopped: the wake timer could not be set.",
        HostMaintenancePhase.StopAndBackup => "Scheduled sleep stopped: the servers could not be stopped and backed up.",
        HostMaintenancePhase.WindowsSleep => "Scheduled sleep failed: Windows did not go to sleep.",
        HostMaintenancePhase.PostWakeUpdate => "Scheduled sleep completed, but the update after waking failed.",
        _ => "Scheduled sleep failed.",
    };

    /// <summary>
    /// The details are passed on unchanged, and only the summary comes from the phase.
    /// </summary>
    public Task<PeldedexActivityItem> CompleteScheduledFailureAsync(
        PeldedexActivityItem activity,
        HostMaintenancePhase phase,
        string? details) =>
        CompleteOperationAsync(activity, DescribeScheduledFailure(phase), PeldedexActivityStatus.Failed, details);
}
