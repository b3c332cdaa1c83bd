/*
 * Serves host power pipe operations: reading power status, setting empty-host sleep, the Windows
 * sleep timeout, the host schedule and schedule overrides, sleeping now, staying awake once,
 * running missed schedules, and managing wake-relay pairings. Handlers delegate to the
 * HostPowerCoordinator from the shared PipeHandlerContext or to its WakeRelay coordinator. Changes
 * that report progress go through context.WithProgressAsync, which takes the request, client kind
 * and a change value and passes a steps reporter into the coordinator call. The override and
 * schedule handlers also supply a builder for the summary text. The static Operations list limits
 * sleep-now and wake-relay operations to desktop and web clients, and missed-schedule runs to
 * desktop only.
 */
using Peldedex.Core.Ipc;
using Peldedex.Core.Power;
using Peldedex.Service.Activity;
using Peldedex.Service.HostPower;
using Peldedex.Service.RemotePortal;

namespace Peldedex.Service.Pipe;

/// <summary>
/// Host availability, power decisions, and wake-relay handlers, extracted from
/// <see cref="PipeHandlerSet"/>. The wake relay may be absent, in which case the
/// <see cref="WakeRelay"/> accessor throws a clear "not available" error.
/// </summary>
internal sealed class HostPowerPipeHandlers(PipeHandlerContext context)
{
    /// <summary>
    /// Resolved from the context on each access, like WakeRelay below.
    /// </summary>
    private HostPowerCoordinator HostPowerCoordinator => context.HostPowerCoordinator;
    /// <summary>
    /// Reading WakeRelay when the coordinator has none throws InvalidOperationException, so any
    /// wake-relay request fails before doing work. In the pairing handlers this access sits inside
    /// the steps lambda, so the throw happens inside WithProgressAsync.
    /// </summary>
    private WakeRelayCoordinator WakeRelay => HostPowerCoordinator.WakeRelay
        ?? throw new InvalidOperationException("Wake through Peldedex Waker is not available in this Peldedex.");

    /// <summary>
    /// Shared denial message for the three wake-relay registrations in Operations.
    /// </summary>
    private const string WakeRelayDenied =
        "Wake through Peldedex Waker is set up only in Peldedex Desktop and Local Web on this PC.";

    private async Task<PipeResponse> GetWakeRelayStatusAsync(PipeCall call)
    {
        var requestId = call.RequestId;
        var snapshot = await WakeRelay.GetStatusAsync(call.CancellationToken);
        return PipeResponse.Succeeded(requestId, snapshot);
    }

    private async Task<PipeResponse> CreateWakePairingAsync(PipeCall call)
    {
        // The payload is read before WithProgressAsync, and the lambda captures its IncludeDiscord
        // flag.
        var payload = call.Payload<CreateWakePairingPayload>();
        var requestId = call.RequestId;
        // No summary builder is given here, unlike the schedule and override handlers.
        var result = await context.WithProgressAsync(
            call.Request,
            call.ClientKind,
            WakeRelayCoordinator.PairingChange,
            steps => WakeRelay.CreatePairingAsync(
                payload.IncludeDiscord,
                call.CancellationToken,
                steps)).ConfigureAwait(false);
        return PipeResponse.Succeeded(requestId, result);
    }

    private async Task<PipeResponse> RemoveWakePairingAsync(PipeCall call)
    {
        var requestId = call.RequestId;
        // Removal takes no payload; only the token and the steps reporter reach the relay.
        var status = await context.WithProgressAsync(
            call.Request,
            call.ClientKind,
            WakeRelayCoordinator.RemoveChange,
            steps => WakeRelay.RemovePairingAsync(call.CancellationToken, steps)).ConfigureAwait(false);
        return PipeResponse.Succeeded(requestId, status);
    }

    private async Task<PipeResponse> GetHostPowerStatusAsync(PipeCall call)
    {
        var requestId = call.RequestId;
        var status = await HostPowerCoordinator.GetStatusAsync(call.CancellationToken);
        return PipeResponse.Succeeded(requestId, status);
    }

    private async Task<PipeResponse> SetEmptySleepAsync(PipeCall call)
    {
        var payload = call.Payload<SetEmptySleepPayload>();
        var requestId = call.RequestId;
        // Enabled and DelayMinutes are passed straight through; no range check happens in this
        // handler.
        var status = await HostPowerCoordinator.SetEmptySleepAsync(
            payload.Enabled,
            payload.DelayMinutes,
            call.CancellationToken);
        return PipeResponse.Succeeded(requestId, status);
    }

    private async Task<PipeResponse> SleepNowAsync(PipeCall call)
    {
        var requestId = call.RequestId;
        var status = await HostPowerCoordinator.SleepNowAsync(call.CancellationToken);
        return PipeResponse.Succeeded(requestId, status);
    }

    private async Task<PipeResponse> StayAwakeOnceAsync(PipeCall call)
    {
        var requestId = call.RequestId;
        var status = await HostPowerCoordinator.StayAwakeOnceAsync(call.CancellationToken);
        return PipeResponse.Succeeded(requestId, status);
    }

    private async Task<PipeResponse> RunMissedHostScheduleAsync(PipeCall call)
    {
        var requestId = call.RequestId;
        // The payload is read inline, and ResponseFlushed from the call goes to the coordinator
        // together with the token.
        var result = await HostPowerCoordinator.RunMissedScheduleAsync(
            call.Payload<RunMissedHostSchedulePayload>(),
            call.CancellationToken,
            call.ResponseFlushed);
        return PipeResponse.Succeeded(requestId, result);
    }

    private async Task<PipeResponse> SetWindowsSleepTimeoutAsync(PipeCall call)
    {
        var requestId = call.RequestId;
        // Unlike CreateWakePairingAsync, the payload is read inside the lambda, so it is parsed
        // only when WithProgressAsync runs the step function. No summary builder is supplied.
        var status = await context.WithProgressAsync(
            call.Request,
            call.ClientKind,
            HostPowerCoordinator.SleepTimeoutChange,
            steps => HostPowerCoordinator.SetWindowsSleepTimeoutAsync(
                call.Payload<SetWindowsSleepTimeoutPayload>(),
                call.CancellationToken,
                steps));
        return PipeResponse.Succeeded(requestId, status);
    }

    private async Task<PipeResponse> SetScheduleOverrideAsync(PipeCall call)
    {
        // Deconstructed so that the request's required payload and the token can be captured by
        // both lambdas below.
        var (request, clientKind, cancellationToken, _) = call;
        var payload = request.GetRequiredPayload<SetScheduleOverridePayload>();
        var requestId = request.RequestId;

        // The summary builder ignores its argument and depends only on Enabled and DurationHours.
        // Enabled with DurationHours 4 gives "enabled for 4 hour(s)", and Enabled with null gives
        // "no automatic expiry". When disabled, the duration is ignored. Reason and AllNight
        // affect only the coordinator call, not the text.
        var status = await context.WithProgressAsync(
                request,
                clientKind,
                HostPowerCoordinator.OverrideChange,
                steps => HostPowerCoordinator.SetOverrideAsync(
                    payload.Enabled,
                    payload.Reason,
                    payload.DurationHours,
                    payload.AllNight,
                    cancellationToken,
                    steps),
                _ => payload.Enabled
                    ? payload.DurationHours is { } hours
                        ? $"Schedule Override was enabled for {hours} hour(s)."
                        : "Schedule Override was enabled with no automatic expiry."
                    : "Schedule Override was disabled; the normal host-sleep schedule is active.")
            .ConfigureAwait(false);
        return PipeResponse.Succeeded(requestId, status);
    }

    private async Task<PipeResponse> SetHostScheduleAsync(PipeCall call)
    {
        var (request, clientKind, cancellationToken, _) = call;
        // The payload is read once and the same instance goes to SetScheduleAsync and the summary.
        var payload = request.GetRequiredPayload<SetHostSchedulePayload>();
        // AllDay takes precedence over WakeMode. Any WakeMode other than WindowsWakeTimers is
        // labelled External Wake-on-LAN.
        var mode = payload.AllDay
            ? "All Day"
            : payload.WakeMode == HostWakeMode.WindowsWakeTimers
                ? "Windows Wake Timers"
                : "External Wake-on-LAN";
        var requestId = request.RequestId;

        // In the AllDay branch the summary is fixed text, so mode and both times are left out.
        // Otherwise the times use the "h:mm tt" pattern: under an English culture, a wake time of
        // 07:30 and a sleep time of 23:00 show as "7:30 AM" and "11:00 PM".
        var status = await context.WithProgressAsync(
                request,
                clientKind,
                HostPowerCoordinator.ScheduleChange,
                steps => HostPowerCoordinator.SetScheduleAsync(
                    payload,
                    cancellationToken,
                    steps),
                _ => payload.AllDay
                    ? "All Day availability is active. Peldedex will not schedule sleep or a wake action."
                    : $"Host schedule saved: {mode}, wake {payload.WakeLocalTime:h:mm tt}, sleep {payload.SleepLocalTime:h:mm tt}.")
            .ConfigureAwait(false);
        return PipeResponse.Succeeded(requestId, status);
    }

    /// <summary>
    /// Host availability, power decisions, and wake-relay handlers' <see cref="PipeOperationEntry"/> registrations.
    /// </summary>
    internal static IEnumerable<PipeOperationEntry> Operations { get; } =
    [
        new(PipeOperation.GetHostPowerStatus, PipeClients.All, (h, call) => h.HostPower.GetHostPowerStatusAsync(call)),
        new(PipeOperation.RunMissedHostSchedule, PipeClients.DesktopOnly,
            (h, call) => h.HostPower.RunMissedHostScheduleAsync(call))
        {
            DeniedMessage = "Running missed host maintenance is available only from verified Peldedex Desktop.",
        },
        new(PipeOperation.SetScheduleOverride, PipeClients.All, (h, call) => h.HostPower.SetScheduleOverrideAsync(call)),
        new(PipeOperation.SetHostSchedule, PipeClients.All, (h, call) => h.HostPower.SetHostScheduleAsync(call)),
        new(PipeOperation.SetHostWindowsSleepTimeout, PipeClients.All, (h, call) => h.HostPower.SetWindowsSleepTimeoutAsync(call)),
        new(PipeOperation.SetHostEmptySleep, PipeClients.All, (h, call) => h.HostPower.SetEmptySleepAsync(call)),
        new(PipeOperation.StayHostAwakeOnce, PipeClients.All, (h, call) => h.HostPower.StayAwakeOnceAsync(call)),
        new(PipeOperation.SleepHostNow, PipeClients.DesktopAndWeb, (h, call) => h.HostPower.SleepNowAsync(call))
        {
            DeniedMessage = "This PC is put to sleep only from Peldedex Desktop and Local Web on this PC.",
        },
        new(PipeOperation.GetWakeRelayStatus, PipeClients.DesktopAndWeb, (h, call) => h.HostPower.GetWakeRelayStatusAsync(call))
        {
            DeniedMessage = WakeRelayDenied,
        },
        new(PipeOperation.CreateWakePairing, PipeClients.DesktopAndWeb, (h, call) => h.HostPower.CreateWakePairingAsync(call))
        {
            DeniedMessage = WakeRelayDenied,
        },
        new(PipeOperation.RemoveWakePairing, PipeClients.DesktopAndWeb, (h, call) => h.HostPower.RemoveWakePairingAsync(call))
        {
            DeniedMessage = WakeRelayDenied,
        },
    ];
}
