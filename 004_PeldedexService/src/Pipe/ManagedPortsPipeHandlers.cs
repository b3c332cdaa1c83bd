/*
 * Turns each Managed Ports pipe call into a coordinator call and wraps the returned value in a
 * success response that carries the call's request id. The static Operations table binds each
 * PipeOperation to one handler and to the client kinds allowed to call it, and adds a denial
 * message for the restricted ones. Force-refreshed status, saving, both host reservation changes
 * and the router report run inside the context's WithProgressAsync, which hands a step reporter to
 * the work. Apply, rule deletion, profile take-over and allowing an untested package call the
 * coordinator directly. Retired operations stay in the table and answer with an UnknownOperation
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Peldedex.Core.Activity;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Ipc;
using Peldedex.Core.ManagedPorts;
using Peldedex.Service.Activity;
using Peldedex.Service.Diagnostics;
using Peldedex.Service.ManagedPorts;

namespace Peldedex.Service.Pipe;

/* The ManagedPorts stages: the router's status, saving and applying the forwarding
   configuration, removing an old rule, taking over a profile, the Windows reservation of this
   PC's address, allowing an untested router package and reporting the router. Every stage goes
   through the ManagedPortsCoordinator the host wired in: no coordinator, no ManagedPorts. */
internal sealed class ManagedPortsPipeHandlers
{
    /// <summary>
    /// Shared handler context that supplies the coordinator, the developer log, the logger and the
    /// progress wrapper used below.
    /// </summary>
    private readonly PipeHandlerContext context;
    /// <summary>
    /// Used by both the reserve and remove entries in Operations, so the two refusals read the
    /// same.
    /// </summary>
    private const string HostReservationDenied = "Changing this PC's router reservation is available only from verified Peldedex Desktop.";

    public ManagedPortsPipeHandlers(PipeHandlerContext context)
    {
        this.context = context;
    }

    /// <summary>
    /// Looked up on every handler call rather than stored at construction; the retired-operation
    /// handlers never call it.
    /// </summary>
    private ManagedPortsCoordinator RequireManagedPorts()
    {
        return this.context.RequireManagedPorts();
    }

    // The router list is gone: Managed Ports identifies one router and shows it. An older
    // shell asking for the list or a candidate fails loudly here.
    private static PipeResponse ChipStripRetired(PipeCall call)
    {
        // Both LoadManagedPortsRouter and LoadManagedPortsCandidate map here, so either request
        // gets this explanatory text along with the UnknownOperation code.
        return PipeResponse.Failed(call.RequestId, PipeErrorCode.UnknownOperation, "The router list was removed: Managed Ports identifies one router and shows it.");
    }

    // v0.9.139: the router page capture is retired - Managed Ports presents the forwarding
    // table as read, never a screenshot. An older shell asking gets a plain refusal.
    private static PipeResponse ScreenshotRetired(PipeCall call)
    {
        // Shared by the pre-change and the final router evidence capture operations.
        return PipeResponse.Failed(call.RequestId, PipeErrorCode.UnknownOperation, "The router page capture was removed in Peldedex 0.9.139. Managed Ports shows the router forwarding table as read instead.");
    }

    private async Task<PipeResponse> GetManagedPortsStatusAsync(PipeCall call)
    {
        /* No payload: the saved status, no router I/O. A force-refresh reads the router
           under the same CheckChange progress that saving the configuration uses. */
        bool refresh = call.Request.Payload.HasValue && call.Payload<GetManagedPortsStatusPayload>().ForceRefresh;
        // HasValue is tested first, so a call with no payload never reaches Payload<T>() and gets
        // the saved status. A payload with ForceRefresh false gives the same result. Only a
        // payload with ForceRefresh true passes true and the step reporter to GetStatusAsync.
        ManagedPortsStatus status = refresh
            ? await this.context.WithProgressAsync(
                call.Request, call.ClientKind, ManagedPortsCoordinator.CheckChange,
                steps => this.RequireManagedPorts().GetStatusAsync(call.CancellationToken, true, steps))
            : await this.RequireManagedPorts().GetStatusAsync(call.CancellationToken);
        return PipeResponse.Succeeded(call.RequestId, status);
    }

    private async Task<PipeResponse> ReportManagedPortsRouterAsync(PipeCall call)
    {
        // The developer log is checked before any logging or report work, so a context without one
        // throws InvalidOperationException and reads nothing from the router.
        DeveloperLogCoordinator coordinator = this.context.DeveloperLog ??
            throw new InvalidOperationException("DeveloperLog");
        bool wrongRouter = call.Payload<ReportManagedPortsRouterPayload>().WrongRouter;
        // With WrongRouter false the suffix is empty and the entry reads "... reported the
        // router". With it true, " as the wrong one" is appended.
        this.context.Logger.LogInformation("{Origin} reported the router{Wrong}", PipeHandlerContext.OriginFor(call.ClientKind), wrongRouter ? " as the wrong one" : string.Empty);
        // Assemble the router report, then hand it to the Developer Log sender. A report that
        // was not sent says so, never a faked reference.
        (string report, ManagedPortsStatus status) = await this.RequireManagedPorts().PrepareRouterReportAsync(wrongRouter, call.CancellationToken);
        // topOutcome and topOutcomeStatus turn a send that returns Sent false into a Failed
        // activity whose text is NotSentMessage. A sent report is marked Succeeded with the
        // change's CompletedMessage.
        SendLogToDevelopersResult result = await this.context.WithProgressAsync(
            call.Request, call.ClientKind, DeveloperLogCoordinator.SendChange,
            steps => coordinator.SendAsync(report, call.CancellationToken, steps),
            topOutcome: result => result.Sent ? DeveloperLogCoordinator.SendChange.CompletedMessage : DeveloperLogReport.NotSentMessage(result),
            topOutcomeStatus: result => result.Sent ? PeldedexActivityStatus.Succeeded : PeldedexActivityStatus.Failed).ConfigureAwait(false);
        // The pipe response succeeds even when sending failed; the failure travels in Sent and the
        // message, which is null when sent. The status is the one PrepareRouterReportAsync
        // returned before sending.
        return PipeResponse.Succeeded(call.RequestId, new ReportManagedPortsRouterResult(result.Sent, result.Reference, result.Sent ? null : DeveloperLogReport.NotSentMessage(result), status));
    }

    private async Task<PipeResponse> SaveManagedPortsConfigurationAsync(PipeCall call)
    {
        Guid requestId = call.RequestId;
        // The payload is deserialized inside the lambda, so a malformed payload fails within the
        // progress wrapper rather than before it starts.
        ManagedPortsStatus status = await this.context.WithProgressAsync(
            call.Request, call.ClientKind, ManagedPortsCoordinator.CheckChange,
            steps => this.RequireManagedPorts().SaveAsync(call.Payload<SaveManagedPortsConfigurationPayload>().Value, call.CancellationToken, steps));
        return PipeResponse.Succeeded(requestId, status);
    }

    private async Task<PipeResponse> ApplyManagedPortsAsync(PipeCall call)
    {
        Guid requestId = call.RequestId;
        // Runs without WithProgressAsync, so this handler reports no progress steps for an apply.
        ManagedPortsStatus status = await this.RequireManagedPorts().ApplyAsync(call.Payload<ApplyManagedPortsPayload>().Value, call.CancellationToken);
        return PipeResponse.Succeeded(requestId, status);
    }

    private async Task<PipeResponse> DeleteOldManagedPortRuleAsync(PipeCall call)
    {
        Guid requestId = call.RequestId;
        // Passes the whole payload to the coordinator, while take-over below passes only its
        // ProfileId.
        ManagedPortsStatus status = await this.RequireManagedPorts().DeleteOldRuleAsync(call.Payload<DeleteOldManagedPortRulePayload>(), call.CancellationToken);
        return PipeResponse.Succeeded(requestId, status);
    }

    private async Task<PipeResponse> TakeOverManagedPortsProfileAsync(PipeCall call)
    {
        Guid requestId = call.RequestId;
        ManagedPortsStatus status = await this.RequireManagedPorts().TakeOverProfileAsync(call.Payload<TakeOverManagedPortsProfilePayload>().ProfileId, call.CancellationToken);
        return PipeResponse.Succeeded(requestId, status);
    }

    private async Task<PipeResponse> ReserveManagedPortsHostAddressAsync(PipeCall call)
    {
        Guid requestId = call.RequestId;
        // Reserve and remove are the only stages here that pass serialized: true, and each one
        // uses its own change descriptor: ReserveChange here and RemoveChange below.
        ManagedPortsStatus status = await this.context.WithProgressAsync(
            call.Request, call.ClientKind, ManagedPortsCoordinator.ReserveChange,
            steps => this.RequireManagedPorts().ReserveHostAddressAsync(call.Payload<ManagedPortsHostReservationPayload>(), call.CancellationToken, steps),
            serialized: true);
        return PipeResponse.Succeeded(requestId, status);
    }

    private async Task<PipeResponse> RemoveManagedPortsHostReservationAsync(PipeCall call)
    {
        Guid requestId = call.RequestId;
        // Takes the same ManagedPortsHostReservationPayload type as reserving and differs only in
        // the coordinator method and the change descriptor.
        ManagedPortsStatus status = await this.context.WithProgressAsync(
            call.Request, call.ClientKind, ManagedPortsCoordinator.RemoveChange,
            steps => this.RequireManagedPorts().RemoveHostReservationAsync(call.Payload<ManagedPortsHostReservationPayload>(), call.CancellationToken, steps),
            serialized: true);
        return PipeResponse.Succeeded(requestId, status);
    }

    // The owner explicitly allows Peldedex to try a router package that is not verified.
    private async Task<PipeResponse> AllowUntestedManagedPortsRouterPackageAsync(PipeCall call)
    {
        Guid requestId = call.RequestId;
        // Only PackageId is read from the payload. The table entry limits this call to Desktop.
        ManagedPortsStatus status = await this.RequireManagedPorts().AllowUntestedRouterPackageAsync(call.Payload<AllowUntestedManagedPortsRouterPackagePayload>().PackageId, call.CancellationToken);
        return PipeResponse.Succeeded(requestId, status);
    }

    /// <summary>
    /// Built once as a static list. Each lambda receives a handler set h and reaches this class
    /// through h.ManagedPorts; retired entries ignore h. DeniedMessage is set only on entries
    /// narrower than PipeClients.All.
    /// </summary>
    internal static IEnumerable<PipeOperationEntry> Operations { get; } =
    [
        new PipeOperationEntry(PipeOperation.GetManagedPortsStatus, PipeClients.All, static (h, call) => h.ManagedPorts.GetManagedPortsStatusAsync(call)),
        new PipeOperationEntry(PipeOperation.LoadManagedPortsRouter, PipeClients.All, static (_, call) => Task.FromResult(ChipStripRetired(call))),
        new PipeOperationEntry(PipeOperation.LoadManagedPortsCandidate, PipeClients.All, static (_, call) => Task.FromResult(ChipStripRetired(call))),
        new PipeOperationEntry(PipeOperation.CapturePreChangeManagedPortsRouterEvidence, PipeClients.All, static (_, call) => Task.FromResult(ScreenshotRetired(call))),
        new PipeOperationEntry(PipeOperation.CaptureFinalManagedPortsRouterEvidence, PipeClients.All, static (_, call) => Task.FromResult(ScreenshotRetired(call))),
        new PipeOperationEntry(PipeOperation.SaveManagedPortsConfiguration, PipeClients.All, static (h, call) => h.ManagedPorts.SaveManagedPortsConfigurationAsync(call)),
        new PipeOperationEntry(PipeOperation.ApplyManagedPorts, PipeClients.All, static (h, call) => h.ManagedPorts.ApplyManagedPortsAsync(call)),
        new PipeOperationEntry(PipeOperation.DeleteOldManagedPortRule, PipeClients.DesktopAndWeb, static (h, call) => h.ManagedPorts.DeleteOldManagedPortRuleAsync(call)) { DeniedMessage = "Selected router rule deletion is restricted to Native and trusted-LAN Local Web." },
        new PipeOperationEntry(PipeOperation.TakeOverManagedPortsProfile, PipeClients.All, static (h, call) => h.ManagedPorts.TakeOverManagedPortsProfileAsync(call)),
        new PipeOperationEntry(PipeOperation.ReserveManagedPortsHostAddress, PipeClients.DesktopOnly, static (h, call) => h.ManagedPorts.ReserveManagedPortsHostAddressAsync(call)) { DeniedMessage = HostReservationDenied },
        new PipeOperationEntry(PipeOperation.RemoveManagedPortsHostReservation, PipeClients.DesktopOnly, static (h, call) => h.ManagedPorts.RemoveManagedPortsHostReservationAsync(call)) { DeniedMessage = HostReservationDenied },
        new PipeOperationEntry(PipeOperation.AllowUntestedManagedPortsRouterPackage, PipeClients.DesktopOnly, static (h, call) => h.ManagedPorts.AllowUntestedManagedPortsRouterPackageAsync(call)) { DeniedMessage = "Letting Peldedex try an untested router is available only from verified Peldedex Desktop." },
        new PipeOperationEntry(PipeOperation.ReportManagedPortsRouter, PipeClients.DesktopAndWeb, static (h, call) => h.ManagedPorts.ReportManagedPortsRouterAsync(call)) { DeniedMessage = "Reporting the router is available only in Peldedex Desktop and Local Web." },
    ];
}
