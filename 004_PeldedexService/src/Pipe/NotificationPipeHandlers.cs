/*
 * Routes notification requests from the pipe to the weekly digest and email services held by a
 * shared handler context. A static table pairs each operation with the clients allowed to call it
 * and a delegate that reaches the matching private method through the handler's Notifications
 * member. Digest status, preview and settings calls wrap the service result in a success response.
 * Saving email settings runs inside an activity record, while both send actions run through the
 * context's progress wrapper.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Ipc;
using Peldedex.Core.Notifications;
using Peldedex.Service.Activity;
using Peldedex.Service.Hosting;
using Peldedex.Service.Notifications;

namespace Peldedex.Service.Pipe;

/// <summary>
/// Notification handlers. Weekly-digest status, preview and settings go to the
/// weekly digest; email settings go to the email channel and are recorded as
/// activity; the "Send now" actions report their stages as they happen.
/// </summary>
internal sealed class NotificationPipeHandlers
{
    /// <summary>
    /// Supplies the digest and email services and the activity and progress helpers; it is set once
    /// in the constructor.
    /// </summary>
    private readonly PipeHandlerContext context;

    public NotificationPipeHandlers(PipeHandlerContext context) => this.context = context;

    /// <summary>
    /// Only SaveEmailSettings is limited to desktop clients, and its DeniedMessage is the text
    /// given to other clients that try it.
    /// </summary>
    internal static IEnumerable<PipeOperationEntry> Operations { get; } =
    [
        new(PipeOperation.GetWeeklyDigestStatus, PipeClients.All, (h, call) =>
            h.Notifications.GetWeeklyDigestStatusAsync(call)),
        new(PipeOperation.PreviewWeeklyDigest, PipeClients.All, (h, call) =>
            h.Notifications.PreviewWeeklyDigestAsync(call)),
        new(PipeOperation.SaveWeeklyDigestSettings, PipeClients.All, (h, call) =>
            h.Notifications.SaveWeeklyDigestSettingsAsync(call)),
        new(PipeOperation.SaveEmailSettings, PipeClients.DesktopOnly, (h, call) =>
            h.Notifications.SaveEmailSettingsAsync(call))
        {
            DeniedMessage = "Email server settings can be changed only in Peldedex Desktop."
        },
        new(PipeOperation.SendTestEmail, PipeClients.All, (h, call) =>
            h.Notifications.SendTestEmailAsync(call)),
        new(PipeOperation.SendWeeklyDigestNow, PipeClients.All, (h, call) =>
            h.Notifications.SendWeeklyDigestNowAsync(call))
    ];

    private async Task<PipeResponse> GetWeeklyDigestStatusAsync(PipeCall call) =>
        PipeResponse.Succeeded(call.RequestId,
            await context.RequireWeeklyDigest().GetStatusAsync(call.CancellationToken));

    private async Task<PipeResponse> PreviewWeeklyDigestAsync(PipeCall call) =>
        PipeResponse.Succeeded(call.RequestId,
            await context.RequireWeeklyDigest().PreviewAsync(call.CancellationToken));

    private async Task<PipeResponse> SaveWeeklyDigestSettingsAsync(PipeCall call) =>
        PipeResponse.Succeeded(call.RequestId,
            await context.RequireWeeklyDigest().SaveSettingsAsync(call.Payload<WeeklyDigestSettings>(),
                call.CancellationToken));

    /// <summary>
    /// The save runs as the action of a system activity, so that call builds the response instead
    /// of PipeResponse.Succeeded. The detail lines follow the result: Configured false with
    /// HasPassword true gives "not fully set up yet", the saved-password line, and the prompt to
    /// fill in server, sender and recipients first.
    /// </summary>
    private async Task<PipeResponse> SaveEmailSettingsAsync(PipeCall call) =>
        await context.RecordSystemActivityAsync(
            call.Request, PeldedexActivityOperation.Notifications,
            "Email settings", "Saving Peldedex's protected email settings.",
            PipeHandlerContext.OriginFor(call.ClientKind),
            () => context.RequireEmail().SaveAsync(
                call.Request.GetRequiredPayload<SaveEmailSettingsPayload>(), call.CancellationToken),
            _ => "The email settings were saved.",
            call.CancellationToken,
            detail: result => ActivityDetailText.Lines(
                $"Email: {(result.Configured ? "set up" : "not fully set up yet")}",
                $"Password: {(result.HasPassword ? "saved, protected for this PC and never shown" : "not saved")}",
                result.Configured
                    ? "Next: use Send test email to check that messages arrive."
                    : "Next: fill in the server, sender and recipients, then use Send test email."));

    /// <summary>
    /// The progress wrapper hands SendTestAsync a step reporter under the TestChange key, so stages
    /// are reported while the send runs.
    /// </summary>
    private async Task<PipeResponse> SendTestEmailAsync(PipeCall call) =>
        PipeResponse.Succeeded(call.RequestId, await context.WithProgressAsync(
            call.Request, call.ClientKind, EmailNotificationChannel.TestChange,
            steps => context.RequireEmail().SendTestAsync(call.CancellationToken, steps)));

    /// <summary>
    /// Follows the test-email pattern but uses SendChange and supplies the result's Detail as
    /// detail text.
    /// </summary>
    private async Task<PipeResponse> SendWeeklyDigestNowAsync(PipeCall call) =>
        PipeResponse.Succeeded(call.RequestId, await context.WithProgressAsync(
            call.Request, call.ClientKind, WeeklyDigestCoordinator.SendChange,
            steps => context.RequireWeeklyDigest().SendNowAsync(call.CancellationToken, steps),
            result => result.Detail));
}
