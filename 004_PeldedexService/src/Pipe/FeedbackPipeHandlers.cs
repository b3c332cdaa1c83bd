/*
 * Maps each feedback and diagnostic-report pipe operation to a handler that reads the request
 * payload and calls the feedback or diagnostics coordinator obtained from the shared
 * PipeHandlerContext. It wraps the coordinator's result in a successful response tagged with the
 * caller's request id. The static Operations table is what the dispatcher consumes: each entry
 * names an operation, limits it to the desktop client, supplies the denial text, and reaches the
 * instance handler through the PipeHandlerSet passed to its delegate. Preview creation and upload
 * also pass through the context's progress tracking, which turns the coordinator's final state
 * into an activity status.
 */
namespace Peldedex.Service.Pipe;

/// <summary>Feedback account and diagnostic report operations. See
/// <see cref="PipeOperationTable"/>.</summary>
/// <remarks>Every feedback operation is limited to the verified Peldedex app, and
/// every request still carries the ordinary trusted-caller proof.</remarks>
internal sealed class FeedbackPipeHandlers
{
    /// <summary>
    /// The shared context is the only source of coordinators and progress tracking; each handler
    /// fetches what it needs per call rather than caching it.
    /// </summary>
    private readonly PipeHandlerContext _context;

    public FeedbackPipeHandlers(PipeHandlerContext context) => _context = context;

    /// <summary>
    /// Returned to a caller whose client kind the entry does not allow, so every operation in this
    /// class reports the same refusal text.
    /// </summary>
    internal const string FeedbackDenied =
        "Feedback linking, usage settings and private diagnostics are available only from the verified Peldedex app.";

    /// <summary>
    /// Builds one table entry restricted to PipeClients.DesktopOnly with FeedbackDenied attached;
    /// all thirteen entries in Operations go through this helper, so changing it changes the access
    /// rule for the whole group.
    /// </summary>
    private static PipeOperationEntry Desktop(
        Core.Ipc.PipeOperation operation,
        Func<PipeHandlerSet, PipeCall, Task<Core.Ipc.PipeResponse>> handler) =>
        new(operation, PipeClients.DesktopOnly, handler) { DeniedMessage = FeedbackDenied };

    /// <summary>
    /// Resolved on every call through the context, so each handler uses whatever coordinator the
    /// context holds at that moment.
    /// </summary>
    private Service.Diagnostics.FeedbackCoordinator RequireFeedback() => _context.RequireFeedback();

    private Service.Diagnostics.FeedbackDiagnosticsCoordinator RequireFeedbackDiagnostics() =>
        _context.RequireFeedbackDiagnostics();

    private async Task<Core.Ipc.PipeResponse> GetFeedbackStatusAsync(PipeCall call) =>
        Core.Ipc.PipeResponse.Succeeded(
            call.RequestId,
            await RequireFeedback().GetStatusAsync(call.CancellationToken));

    private async Task<Core.Ipc.PipeResponse> BeginFeedbackPairingAsync(PipeCall call) =>
        Core.Ipc.PipeResponse.Succeeded(
            call.RequestId,
            await RequireFeedback().BeginPairingAsync(call.CancellationToken));

    /// <summary>
    /// Only the payload's Enabled flag is forwarded; the coordinator's returned value, not the
    /// flag, becomes the response body.
    /// </summary>
    private async Task<Core.Ipc.PipeResponse> SetFeedbackUsageAsync(PipeCall call) =>
        Core.Ipc.PipeResponse.Succeeded(
            call.RequestId,
            await RequireFeedback().SetUsageAsync(
                call.Payload<Core.Feedback.SetFeedbackUsagePayload>().Enabled,
                call.CancellationToken));

    private async Task<Core.Ipc.PipeResponse> RevokeFeedbackLinkAsync(PipeCall call) =>
        Core.Ipc.PipeResponse.Succeeded(
            call.RequestId,
            await RequireFeedback().RevokeAsync(call.CancellationToken));

    /// <summary>
    /// The ConfirmRemoteRevocationRequired flag from the payload is passed straight through,
    /// leaving the coordinator to decide what forgetting requires.
    /// </summary>
    private async Task<Core.Ipc.PipeResponse> ForgetFeedbackLinkAsync(PipeCall call) =>
        Core.Ipc.PipeResponse.Succeeded(
            call.RequestId,
            await RequireFeedback().ForgetAsync(
                call.Payload<Core.Feedback.ForgetFeedbackPayload>()
                    .ConfirmRemoteRevocationRequired,
                call.CancellationToken));

    /// <summary>
    /// Synchronous because the coordinator's GetStatus returns a value directly; the table entry
    /// wraps it in Task.FromResult to fit the async delegate type.
    /// </summary>
    private Core.Ipc.PipeResponse GetFeedbackDiagnostics(PipeCall call) =>
        Core.Ipc.PipeResponse.Succeeded(
            call.RequestId,
            RequireFeedbackDiagnostics().GetStatus());

    private async Task<Core.Ipc.PipeResponse> ListFeedbackDiagnosticReportsAsync(PipeCall call) =>
        Core.Ipc.PipeResponse.Succeeded(
            call.RequestId,
            await RequireFeedbackDiagnostics().ReportsAsync(call.CancellationToken));

    /// <summary>
    /// Runs inside WithProgressAsync so the work receives a steps reporter and the change is
    /// tracked under PreviewChange. The final lambda only chooses the activity status: PreviewReady
    /// maps to Completed and any other state to Failed. The pipe response is Succeeded in both
    /// cases and carries the result, so the client must inspect its State.
    /// </summary>
    private async Task<Core.Ipc.PipeResponse> CreateFeedbackDiagnosticPreviewAsync(PipeCall call) =>
        Core.Ipc.PipeResponse.Succeeded(
            call.RequestId,
            await _context.WithProgressAsync(
                call.Request,
                call.ClientKind,
                Service.Diagnostics.FeedbackDiagnosticsCoordinator.PreviewChange,
                steps => RequireFeedbackDiagnostics().CreatePreviewAsync(
                    call.Payload<Core.Feedback.CreateFeedbackDiagnosticPreviewPayload>().ReportId,
                    call.CancellationToken,
                    steps),
                Service.Diagnostics.FeedbackDiagnosticsCoordinator.PreviewCompletedMessage,
                result => result.State == Core.Feedback.FeedbackDiagnosticsState.PreviewReady
                    ? Core.Activity.PeldedexActivityStatus.Completed
                    : Core.Activity.PeldedexActivityStatus.Failed));

    /// <summary>
    /// Both the preview id and the page offset come from the same
    /// ReadFeedbackDiagnosticPreviewPayload; the coordinator returns one page starting at that
    /// offset.
    /// </summary>
    private async Task<Core.Ipc.PipeResponse> ReadFeedbackDiagnosticPreviewAsync(PipeCall call) =>
        Core.Ipc.PipeResponse.Succeeded(
            call.RequestId,
            await RequireFeedbackDiagnostics().ReadPreviewPageAsync(
                call.Payload<Core.Feedback.ReadFeedbackDiagnosticPreviewPayload>().PreviewId,
                call.Payload<Core.Feedback.ReadFeedbackDiagnosticPreviewPayload>().Offset,
                call.CancellationToken));

    private async Task<Core.Ipc.PipeResponse> UploadFeedbackDiagnosticAsync(PipeCall call)
    {
        // The payload is read once, before the progress wrapper, so the work lambda captures these
        // values rather than reading the request again.
        var payload = call.Payload<Core.Feedback.UploadFeedbackDiagnosticPayload>();
        // The expected SHA-256, byte count and consent travel with the preview and report ids,
        // letting the coordinator compare what is uploaded against what the user previewed. Only
        // the Attached state counts as Completed for the activity record; the response itself is
        // still Succeeded.
        return Core.Ipc.PipeResponse.Succeeded(
            call.RequestId,
            await _context.WithProgressAsync(
                call.Request,
                call.ClientKind,
                Service.Diagnostics.FeedbackDiagnosticsCoordinator.UploadChange,
                steps => RequireFeedbackDiagnostics().UploadAsync(
                    payload.PreviewId,
                    payload.ReportId,
                    payload.ExpectedSha256,
                    payload.ExpectedBytes,
                    payload.Consent,
                    call.CancellationToken,
                    steps),
                Service.Diagnostics.FeedbackDiagnosticsCoordinator.UploadCompletedMessage,
                result => result.State == Core.Feedback.FeedbackDiagnosticsState.Attached
                    ? Core.Activity.PeldedexActivityStatus.Completed
                    : Core.Activity.PeldedexActivityStatus.Failed));
    }

    private async Task<Core.Ipc.PipeResponse> CheckFeedbackDiagnosticSubmissionAsync(PipeCall call) =>
        Core.Ipc.PipeResponse.Succeeded(
            call.RequestId,
            await RequireFeedbackDiagnostics().CheckStatusAsync(
                call.Payload<Core.Feedback.CheckFeedbackDiagnosticSubmissionPayload>().SubmissionId,
                call.CancellationToken));

    /// <summary>
    /// Synchronous like GetFeedbackDiagnostics, so its table entry also uses Task.FromResult.
    /// </summary>
    private Core.Ipc.PipeResponse CancelFeedbackDiagnostics(PipeCall call) =>
        Core.Ipc.PipeResponse.Succeeded(
            call.RequestId,
            RequireFeedbackDiagnostics().Cancel());

    /// <summary>
    /// Forwards the ConfirmWebsiteChecked flag; the coordinator decides what an acknowledgement
    /// without that confirmation means.
    /// </summary>
    private async Task<Core.Ipc.PipeResponse> AcknowledgeFeedbackDiagnosticUncertaintyAsync(PipeCall call) =>
        Core.Ipc.PipeResponse.Succeeded(
            call.RequestId,
            await RequireFeedbackDiagnostics().AcknowledgeUncertainAsync(
                call.Payload<Core.Feedback.AcknowledgeFeedbackDiagnosticUncertaintyPayload>()
                    .ConfirmWebsiteChecked,
                call.CancellationToken));

    /// <summary>
    /// Delegates take the PipeHandlerSet as an argument instead of capturing an instance, so this
    /// static list can be built once and dispatched against any handler set.
    /// </summary>
    internal static IEnumerable<PipeOperationEntry> Operations { get; } =
    [
        Desktop(Core.Ipc.PipeOperation.GetFeedbackStatus,
            (h, call) => h.Feedback.GetFeedbackStatusAsync(call)),

        Desktop(Core.Ipc.PipeOperation.BeginFeedbackPairing,
            (h, call) => h.Feedback.BeginFeedbackPairingAsync(call)),

        Desktop(Core.Ipc.PipeOperation.SetFeedbackUsage,
            (h, call) => h.Feedback.SetFeedbackUsageAsync(call)),

        Desktop(Core.Ipc.PipeOperation.RevokeFeedbackLink,
            (h, call) => h.Feedback.RevokeFeedbackLinkAsync(call)),

        Desktop(Core.Ipc.PipeOperation.ForgetFeedbackLink,
            (h, call) => h.Feedback.ForgetFeedbackLinkAsync(call)),

        Desktop(Core.Ipc.PipeOperation.GetFeedbackDiagnostics,
            (h, call) => Task.FromResult(h.Feedback.GetFeedbackDiagnostics(call))),

        Desktop(Core.Ipc.PipeOperation.ListFeedbackDiagnosticReports,
            (h, call) => h.Feedback.ListFeedbackDiagnosticReportsAsync(call)),

        Desktop(Core.Ipc.PipeOperation.CreateFeedbackDiagnosticPreview,
            (h, call) => h.Feedback.CreateFeedbackDiagnosticPreviewAsync(call)),

        Desktop(Core.Ipc.PipeOperation.ReadFeedbackDiagnosticPreview,
            (h, call) => h.Feedback.ReadFeedbackDiagnosticPreviewAsync(call)),

        Desktop(Core.Ipc.PipeOperation.UploadFeedbackDiagnostic,
            (h, call) => h.Feedback.UploadFeedbackDiagnosticAsync(call)),

        Desktop(Core.Ipc.PipeOperation.CheckFeedbackDiagnosticSubmission,
            (h, call) => h.Feedback.CheckFeedbackDiagnosticSubmissionAsync(call)),

        Desktop(Core.Ipc.PipeOperation.CancelFeedbackDiagnostics,
            (h, call) => Task.FromResult(h.Feedback.CancelFeedbackDiagnostics(call))),

        Desktop(Core.Ipc.PipeOperation.AcknowledgeFeedbackDiagnosticUncertainty,
            (h, call) => h.Feedback.AcknowledgeFeedbackDiagnosticUncertaintyAsync(call))
    ];
}
