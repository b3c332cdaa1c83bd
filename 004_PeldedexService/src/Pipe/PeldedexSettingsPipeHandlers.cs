/*
 * Routes the nine Peldedex-settings backup pipe operations, all open to Desktop and Local Web
 * clients and sharing one denial message. Each handler reads its typed payload, calls the backup
 * coordinator held in the shared handler context, and wraps the result in a success response keyed
 * by the request id. Backup, inspect and restore run through the context's progress wrapper under
 * a named change, which supplies the coordinator's steps argument. Listing offsite copies uses the
 * context's offsite-backup service instead of the coordinator. On a host with no coordinator,
 * every coordinator-backed handler throws rather than answering.
 */
using Peldedex.Core.Backup.PeldedexSettings;
using Peldedex.Core.Ipc;
using Peldedex.Service.Activity;
using Peldedex.Service.PeldedexSettings;

namespace Peldedex.Service.Pipe;

// Peldedex-settings backups. Desktop and its local web passthrough receive the same replies; a host without
// a coordinator refuses the whole family uniformly.
internal sealed class PeldedexSettingsPipeHandlers(PipeHandlerContext context)
{
    /// <summary>
    /// Each entry pairs an operation with the clients allowed to call it, the handler to run, and
    /// the message sent to a client outside that set; the lambda reaches this instance through
    /// h.PeldedexSettings.
    /// </summary>
    internal static IEnumerable<PipeOperationEntry> Operations { get; } =
    [
        new(PipeOperation.GetPeldedexSettingsBackupStatus, PipeClients.DesktopAndWeb,
            (h, call) => h.PeldedexSettings.GetStatusAsync(call)) { DeniedMessage = Denied },
        new(PipeOperation.CreatePeldedexSettingsBackupPhrase, PipeClients.DesktopAndWeb,
            (h, call) => h.PeldedexSettings.CreatePhraseAsync(call)) { DeniedMessage = Denied },
        new(PipeOperation.ConfirmPeldedexSettingsBackupPhrase, PipeClients.DesktopAndWeb,
            (h, call) => h.PeldedexSettings.ConfirmPhraseAsync(call)) { DeniedMessage = Denied },
        new(PipeOperation.RevealPeldedexSettingsBackupPhrase, PipeClients.DesktopAndWeb,
            (h, call) => h.PeldedexSettings.RevealPhraseAsync(call)) { DeniedMessage = Denied },
        new(PipeOperation.SetPeldedexSettingsBackupEnabled, PipeClients.DesktopAndWeb,
            (h, call) => h.PeldedexSettings.SetEnabledAsync(call)) { DeniedMessage = Denied },
        new(PipeOperation.BackUpPeldedexSettingsNow, PipeClients.DesktopAndWeb,
            (h, call) => h.PeldedexSettings.BackUpNowAsync(call)) { DeniedMessage = Denied },
        new(PipeOperation.InspectPeldedexSettingsBackup, PipeClients.DesktopAndWeb,
            (h, call) => h.PeldedexSettings.InspectAsync(call)) { DeniedMessage = Denied },
        new(PipeOperation.ListOffsitePeldedexSettings, PipeClients.DesktopAndWeb,
            (h, call) => h.PeldedexSettings.ListOffsiteAsync(call)) { DeniedMessage = Denied },
        new(PipeOperation.RestorePeldedexSettingsBackup, PipeClients.DesktopAndWeb,
            (h, call) => h.PeldedexSettings.RestoreAsync(call)) { DeniedMessage = Denied },
    ];

    private readonly PipeHandlerContext context = context;

    internal const string Denied = "Peldedex settings backups are available only in Peldedex Desktop and Local Web on this PC.";

    /// <summary>
    /// The coordinator is looked up on every call rather than cached, so each handler sees the
    /// context as it stands then; a null coordinator surfaces as InvalidOperationException from the
    /// handler, not as a normal reply.
    /// </summary>
    private PeldedexSettingsBackupCoordinator Require() => context.PeldedexSettings
        ?? throw new InvalidOperationException("Peldedex settings backups are unavailable in this isolated service host.");

    private async Task<PipeResponse> GetStatusAsync(PipeCall call)
    {
        var result = await Require().GetStatusAsync(call.CancellationToken).ConfigureAwait(false);
        return PipeResponse.Succeeded(call.RequestId, result);
    }

    private async Task<PipeResponse> CreatePhraseAsync(PipeCall call)
    {
        var phrase = await Require().CreatePhraseAsync(call.CancellationToken).ConfigureAwait(false);
        return PipeResponse.Succeeded(call.RequestId, new RestorePhraseResult(phrase));
    }

    private async Task<PipeResponse> ConfirmPhraseAsync(PipeCall call)
    {
        // The phrase is passed to the coordinator as received, with no check or trimming here.
        var phrase = call.Payload<ConfirmRestorePhrasePayload>().Phrase;
        var result = await Require().ConfirmPhraseAsync(phrase, call.CancellationToken).ConfigureAwait(false);
        return PipeResponse.Succeeded(call.RequestId, result);
    }

    private async Task<PipeResponse> RevealPhraseAsync(PipeCall call)
    {
        var phrase = await Require().RevealPhraseAsync(call.CancellationToken).ConfigureAwait(false);
        return PipeResponse.Succeeded(call.RequestId, new RestorePhraseResult(phrase));
    }

    private async Task<PipeResponse> SetEnabledAsync(PipeCall call)
    {
        var enabled = call.Payload<SetPeldedexSettingsBackupPayload>().Enabled;
        var result = await Require().SetEnabledAsync(enabled, call.CancellationToken).ConfigureAwait(false);
        return PipeResponse.Succeeded(call.RequestId, result);
    }

    private async Task<PipeResponse> BackUpNowAsync(PipeCall call)
    {
        // Require runs inside the lambda, so a missing coordinator throws only after
        // WithProgressAsync has begun the call.
        var result = await context.WithProgressAsync(call.Request, call.ClientKind,
            PeldedexSettingsBackupCoordinator.BackUpChange,
            steps => Require().BackUpNowAsync(steps, call.CancellationToken)).ConfigureAwait(false);

        return PipeResponse.Succeeded(call.RequestId, result);
    }

    private async Task<PipeResponse> InspectAsync(PipeCall call)
    {
        var payload = call.Payload<InspectPeldedexSettingsBackupPayload>();
        // The payload is read before the progress wrapper starts, so Source and Phrase are fixed
        // before any steps run.
        var result = await context.WithProgressAsync(call.Request, call.ClientKind,
            PeldedexSettingsBackupCoordinator.InspectChange,
            steps => Require().InspectAsync(payload.Source, payload.Phrase, steps, call.CancellationToken)).ConfigureAwait(false);

        return PipeResponse.Succeeded(call.RequestId, result);
    }

    private async Task<PipeResponse> ListOffsiteAsync(PipeCall call)
    {
        // This goes to the offsite service rather than Require(), so it does not depend on whether
        // this host has a coordinator.
        var result = await context.RequireOffsiteBackups().ListPeldedexSettingsAsync(call.CancellationToken)
            .ConfigureAwait(false);

        return PipeResponse.Succeeded(call.RequestId, result);
    }

    private async Task<PipeResponse> RestoreAsync(PipeCall call)
    {
        // Unlike InspectAsync, the payload is read inside the lambda, so it is deserialized only
        // when the progress wrapper invokes the work.
        var result = await context.WithProgressAsync(call.Request, call.ClientKind,
            PeldedexSettingsBackupCoordinator.RestoreChange,
            steps => Require().RestoreAsync(call.Payload<RestorePeldedexSettingsPayload>(), steps, call.CancellationToken)).ConfigureAwait(false);

        return PipeResponse.Succeeded(call.RequestId, result);
    }
}
